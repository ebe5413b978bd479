/*
 * Builds an insert tool from the connection, a timeout date and a batch row count taken from the
 * base executor, then runs it. Execute prepares message logging and sends the tool's messages to
 * LogInfo.
 */
namespace ProcessDataStatusMigration.InsertLeakingElementsData
{
	using System;
	using Terrasoft.Core;

	public class ProcessElementDataInsertExecutor : BaseExecutor, IExecutor
	{
		#region Methods: Public
		
		public void Execute(UserConnection mainUserConnection)
		{
			InitMsgLog(mainUserConnection);
			InternalExecute(mainUserConnection, LogInfo);
		}

		/// <summary>
		/// Takes the log action as a parameter, so the insert can run with a logger other than
		/// LogInfo.
		/// </summary>
		internal void InternalExecute(UserConnection mainUserConnection, Action<string> logAction)
		{
			var timeoutDate = GetTimeoutDate(mainUserConnection);
			var batchCount = GetRowsCount(mainUserConnection);
			var tool = new ProcessElementDataInsertTool(mainUserConnection, logAction, batchCount, timeoutDate);
			tool.Execute();
		}

		#endregion
	}
}
