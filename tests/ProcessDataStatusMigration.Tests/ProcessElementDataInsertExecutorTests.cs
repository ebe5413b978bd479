/*
 * Checks that ProcessElementDataInsertExecutor adds element rows only for start signal entries of
 * a process's HM7 data that are missing, as the test's name puts it. Schemas differ only in their
 * UseFlowEngine flag. The processes cover a schema with and without the flow engine, an empty
 * PropertiesData and an entry that is already stored. Exactly one row may be inserted, both rows
 * of __tmpPrcElInsertionState must end ready, and the log must report that all elements are ready.
 */
namespace ProcessDataStatusMigration.Tests
{
	using ProcessDataStatusMigration.InsertLeakingElementsData;
	using Xunit;
	using static TestDatabase;

	public class ProcessElementDataInsertExecutorTests
	{
		/// <summary>
		/// Builds one VALUES tuple for SysSchema. ToString().ToLower() turns True/False into the
		/// JSON literals true/false. The MetaData always holds element …051, which the stub's
		/// FlowSchema.Load makes a ProcessSchemaStartSignalEvent because its BpmnElementName is
		/// StartSignalEvent.
		/// </summary>
		private static string Schema(int id, bool useFlowEngine) =>
			$"({G(id)}, {G(id + 10)}, 'Schema', 'ProcessSchemaManager', '{{\"UseFlowEngine\": {useFlowEngine.ToString().ToLower()}, \"FlowElements\": " +
			"[{\"UId\": \"00000000-0000-0000-0000-000000000051\", \"BpmnElementName\": \"StartSignalEvent\"}]}')";

		[Fact]
		public void InsertsOnlyTheMissingStartSignalElements()
		{
			// HM7 is a list of objects keyed by element UId. Start element …051 has entries a (UId
			// …061, HK2 2) and b (UId …062, HK2 1); …071, which no schema defines, has entry c
			// (UId …063).
			var hm7 = "{'p': {'HM7': [{'00000000-0000-0000-0000-000000000051': [{'a': {'UId': '00000000-0000-0000-0000-000000000061', 'HK2': 2}}," +
				" {'b': {'UId': '00000000-0000-0000-0000-000000000062', 'HK2': 1}}]}," +
				" {'00000000-0000-0000-0000-000000000071': [{'c': {'UId': '00000000-0000-0000-0000-000000000063', 'HK2': 1}}]}]}}";
			// G(21) runs on the schema without the flow engine and already has element row G(61);
			// G(22) has no HM7; G(23) has the same HM7 on the flow-engine schema.
			using (var db = new TestDatabase($@"INSERT INTO SysSchema VALUES {Schema(1, false)}, {Schema(2, true)};
				INSERT INTO SysProcessData (Id, SysSchemaId, PropertiesData) VALUES ({G(21)}, {G(1)}, {Json(hm7)}),
					({G(22)}, {G(1)}, {Json("{'p': {}}")}), ({G(23)}, {G(2)}, {Json(hm7)});
				INSERT INTO SysProcessElementData (Id, SysProcessId) VALUES ({G(61)}, {G(21)});")) {
				db.Run<ProcessElementDataInsertExecutor>();
				// Two rows in all means a single insert across the three processes.
				Assert.Equal("2", db.Query("SELECT COUNT(*) FROM SysProcessElementData"));
				// The one new row is G(62) under G(21), for start element …051. Its Status of 1
				// matches entry b's HK2, and it is created and modified by the Supervisor contact.
				Assert.Equal("1", db.Query($@"SELECT COUNT(*) FROM SysProcessElementData WHERE Id = {G(62)} AND SysProcessId = {G(21)}
					AND SchemaElementUId = '00000000-0000-0000-0000-000000000051' AND Status = 1
					AND CreatedById = {SupervisorContact} AND ModifiedById = {SupervisorContact}"));
				Assert.Equal("2", db.Query("SELECT COUNT(*) FROM __tmpPrcElInsertionState WHERE Ready = 1"));
				Assert.Equal("2", db.Query("SELECT COUNT(*) FROM __tmpPrcElInsertionState"));
				// Log[^2] is the second-to-last line, so the ready message must come just before
				// one final log line.
				Assert.Equal("all elements ready", db.Log[^2]);
			}
		}
	}
}
