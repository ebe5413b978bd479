/*
 * Gives the inherited NewColumnsMigrationExecutor behaviour a public parameterless constructor.
 */
namespace ProcessDataStatusMigration {
	public class ProcessDataStatusMigrationTool : NewColumnsMigrationExecutor {
		public ProcessDataStatusMigrationTool() {}
	}
}
