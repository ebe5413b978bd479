/*
 * Runs the SchemaElementUId fill once. It sets up the message log first so LogInfo works, then
 * drives the tool with 50000-row batches and no time limit.
 */
namespace ProcessDataStatusMigration.NewColumnsMigration
{
	using System;
	using Terrasoft.Core;

	public class SubProcessSchemaElementUIdMigrationExecutor : BaseExecutor, IExecutor
	{
		public void Execute(UserConnection userConnection)
		{
			InitMsgLog(userConnection);
			LogInfo("Fill SchemaElementUId started.");
			var tool = new SubProcessSchemaElementUIdMigrationTool(50000, DateTime.MaxValue, LogInfo, userConnection);
			tool.Execute();
			LogInfo("Fill SchemaElementUId finished.");
		}
	}
}
