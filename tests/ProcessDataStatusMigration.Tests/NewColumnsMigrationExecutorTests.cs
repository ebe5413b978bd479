/*
 * Seeds a test database per case, runs the migration executors on it and checks the rows, backups
 * and log they leave. HK2 statuses inside PropertiesData must land in the Status columns, and a
 * later NewColumnsMigrationExecutor run must log that the SysProcessData.Status index exists. A
 * running DCM element whose current activity is done must end Completed. Only with
 * FixElementsDataStatus_EnableFixDcmTransitions true does its token reach the following parallel
 * gateway in the stored flow visitor and do backup tables remain. A dry run, switched on by the
 * DryRun environment variable, must add no index or __tmp table and must throw
 * ItemNotFoundException once a table is missing.
 */
namespace ProcessDataStatusMigration.Tests
{
	using System;
	using Terrasoft.Common;
	using Xunit;
	using static TestDatabase;

	public class NewColumnsMigrationExecutorTests
	{
		/// <summary>
		/// One process schema row whose MetaData column is not given; it is the only schema in the
		/// batch and dry-run cases.
		/// </summary>
		private const string PlainSchema = "INSERT INTO SysSchema (Id, UId, Name, ManagerName) VALUES ('00000000-0000-0000-0000-000000000001', " +
			"'00000000-0000-0000-0000-000000000002', 'Plain', 'ProcessSchemaManager');";

		/// <summary>
		/// Builds the DCM case with the fix setting given as 'true' or 'false'. The case schema's
		/// MetaData has element Stage (…71) flowing into a parallel gateway (…72, BpmnElementName
		/// PG). Process G(21) is running with HM12 true, so the stub engine will load it. Its Stage
		/// element G(31) has Status 0 but HK2 1, and a CurrentActivityId of …41; that activity is
		/// in the status named Done. The visitor stored under flowVisitor:…021 has visited only
		/// Stage. In this verbatim interpolated string, {{ and }} give single braces and "" gives
		/// one quote mark, so MetaData and the visitor value are plain JSON.
		/// </summary>
		private static string DcmCase(string setting) => $@"INSERT INTO SysSettings VALUES ('FixElementsDataStatus_EnableFixDcmTransitions', '{setting}');
			INSERT INTO SysSchema VALUES ({G(1)}, {G(2)}, 'Case', 'DcmSchemaManager', '{{""FlowElements"": [
				{{""UId"": ""00000000-0000-0000-0000-000000000071"", ""Name"": ""Stage""}},
				{{""UId"": ""00000000-0000-0000-0000-000000000072"", ""BpmnElementName"": ""PG""}}],
				""SequenceFlows"": [{{""SourceFlowElementUId"": ""00000000-0000-0000-0000-000000000071"", ""TargetFlowElementUId"": ""00000000-0000-0000-0000-000000000072""}}]}}');
			INSERT INTO SysProcessData (Id, SysSchemaId, Status, PropertiesData) VALUES ({G(21)}, {G(1)}, 1, {Json("{'p': {'HK2': 1, 'HM12': true}}")});
			INSERT INTO SysProcessElementData (Id, SysProcessId, Status, PropertiesData) VALUES ({G(31)}, {G(21)}, 0,
				{Json("{'e': {'HK1': 'Stage', 'HK2': 1, 'CurrentActivityId': '00000000-0000-0000-0000-000000000041'}}")});
			INSERT INTO ActivityStatus VALUES ({G(51)}, 'Done', 1);
			INSERT INTO Activity (Id, StatusId) VALUES ({G(41)}, {G(51)});
			INSERT INTO SysPrcPersistentStore VALUES ({G(61)}, 'Process', 'flowVisitor:00000000-0000-0000-0000-000000000021',
				'{{""VisitedFlowElements"": [{{""UId"": ""00000000-0000-0000-0000-000000000071""}}]}}');";

		/// <summary>
		/// Process rows start at Status 0 and carry HK2 1, 2 and 3; element rows carry HK2 2 and 4.
		/// ProcessDataStatusMigrationTool_RowsCount is 1, so by the test's name the tool must still
		/// reach every row while handling them in batches.
		/// </summary>
		[Fact]
		public void SetsInactiveStatusesFromHK2InBatches()
		{
			using (var db = new TestDatabase($@"{PlainSchema}
				INSERT INTO SysSettings VALUES ('ProcessDataStatusMigrationTool_RowsCount', '1');
				INSERT INTO SysProcessData (Id, ParentId, SysSchemaId, Status, PropertiesData) VALUES
					({G(21)}, NULL, {G(1)}, 0, {Json("{'p': {'HK1': 'Root', 'HK2': 1}}")}),
					({G(22)}, {G(21)}, {G(1)}, 0, {Json("{'p': {'HK1': 'Sub', 'HK2': 2}}")}),
					({G(23)}, {G(21)}, {G(1)}, 0, {Json("{'p': {'HK1': 'Sub', 'HK2': 3}}")});
				INSERT INTO SysProcessElementData (Id, SysProcessId, Status, PropertiesData) VALUES
					({G(31)}, {G(21)}, 0, {Json("{'e': {'HK1': 'Task', 'HK2': 2}}")}),
					({G(32)}, {G(21)}, 0, {Json("{'e': {'HK1': 'Task', 'HK2': 4}}")});")) {
				db.Run<ProcessDataStatusMigrationTool>();
				// GROUP_CONCAT over the Id-ordered subquery lists each Status, so "1,2,3" means
				// every process took its own HK2, the child rows with ParentId set included.
				Assert.Equal("1,2,3", db.Query("SELECT GROUP_CONCAT(Status) FROM (SELECT Status FROM SysProcessData ORDER BY Id)"));
				Assert.Equal("2,4", db.Query("SELECT GROUP_CONCAT(Status) FROM (SELECT Status FROM SysProcessElementData ORDER BY Id)"));
				// Log[^1] is the last logged line, so the tool must end by logging that it
				// finished.
				Assert.Equal("ProcessDataStatusMigrationTool finished", db.Log[^1]);
				db.Run<NewColumnsMigrationExecutor>();
				// Run after the status tool, NewColumnsMigrationExecutor finds an index on
				// SysProcessData.Status already present and must log that instead of throwing.
				Assert.Contains("SysProcessData.Status column already has index", db.Log);
			}
		}

		/// <summary>
		/// Runs the DCM case twice, with the fix setting on and then off; either way the element's
		/// Status must end at 2, which is Completed in ProcessStatus.
		/// </summary>
		[Fact]
		public void CompletesDcmElementOfFinishedActivityAndAddsItsTokenToTheGateway()
		{
			using (var db = new TestDatabase(DcmCase("true"))) {
				db.Run<NewColumnsMigrationExecutor>();
				Assert.Equal("2", db.Query($"SELECT Status FROM SysProcessElementData WHERE Id = {G(31)}"));
				// The HK2 inside the element's PropertiesData is rewritten to 2 as well, so the
				// column and the JSON agree.
				Assert.Contains("\"HK2\": 2", db.Query($"SELECT PropertiesData FROM SysProcessElementData WHERE Id = {G(31)}"));
				// The element backup keeps the earlier HK2 of 1; turning double quotes into single
				// ones lets the check hold whichever quote style the stored JSON uses.
				Assert.Contains("'HK2': 1", db.Query($"SELECT PropertiesData FROM __tmp_SysPrcElDataBackup WHERE Id = {G(31)}").Replace('"', '\''));
				// Visitor backup G(61) holds the value from before the change, so it must not
				// mention the gateway …72.
				Assert.DoesNotContain("72", db.Query($"SELECT Value FROM __tmp_FlowVisitorsBackup WHERE Id = {G(61)}"));
				// The visitor written back now lists gateway …72 with Stage …71 as its one flow
				// token, in the compact JSON that FlowEngineStateService.SaveFlowVisitor produces.
				Assert.Contains("{\"UId\":\"00000000-0000-0000-0000-000000000072\",\"FlowTokens\":[\"00000000-0000-0000-0000-000000000071\"]}",
					db.Query("SELECT Value FROM SysPrcPersistentStore"));
			}
			using (var db = new TestDatabase(DcmCase("false"))) {
				db.Run<NewColumnsMigrationExecutor>();
				Assert.Equal("2", db.Query($"SELECT Status FROM SysProcessElementData WHERE Id = {G(31)}"));
				// With the setting off, no gateway entry carrying FlowTokens is written.
				Assert.DoesNotContain("72\",\"FlowTokens", db.Query("SELECT Value FROM SysPrcPersistentStore"));
				// Neither backup table may exist when the setting is off.
				Assert.Equal("0", db.Query("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('__tmp_FlowVisitorsBackup', '__tmp_SysPrcElDataBackup')"));
			}
		}

		/// <summary>
		/// Dry-run mode comes from the DryRun environment variable, which is process-wide, so the
		/// finally block clears it; otherwise later tests would also run dry.
		/// </summary>
		[Fact]
		public void DryRunChecksTheSchemasAndChangesNothing()
		{
			Environment.SetEnvironmentVariable("DryRun", "1");
			try {
				using (var db = new TestDatabase(PlainSchema)) {
					db.Run<NewColumnsMigrationExecutor>();
					Assert.Equal("Dry run check success", db.Log[^1]);
					// sqlite_master lists every index and table, so a count of 0 means the dry run
					// created no index and no __tmp backup table.
					Assert.Equal("0", db.Query("SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' OR name LIKE '__tmp%'"));
					db.Execute("DROP TABLE SysProcessElementData");
					// With SysProcessElementData dropped, the dry run's schema check must throw
					// ItemNotFoundException instead of logging success.
					Assert.Throws<ItemNotFoundException>(() => db.Run<NewColumnsMigrationExecutor>());
				}
			} finally {
				Environment.SetEnvironmentVariable("DryRun", null);
			}
		}
	}
}
