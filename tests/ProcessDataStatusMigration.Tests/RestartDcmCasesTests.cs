/*
 * Checks that restarting DCM cases for a record cancels its running processes of DcmSchemaManager
 * schemas and starts that schema again for the record. A SysEntityCommonPrcEl row ties a record to
 * a process element.
 */
namespace ProcessDataStatusMigration.Tests
{
	using System;
	using Xunit;
	using static TestDatabase;

	public class RestartDcmCasesTests
	{
		/// <summary>A running process of the schema, linked by its element to the record (of the n-th test Guids).</summary>
		private static string LinkedProcess(int n, string schemaId, string recordId) => $@"
			INSERT INTO SysProcessData (Id, SysSchemaId, Status, PropertiesData) VALUES ({G(n)}, {schemaId}, 1, {Json("{'p': {'HK2': 1}}")});
			INSERT INTO SysProcessElementData (Id, SysProcessId) VALUES ({G(n + 1)}, {G(n)});
			INSERT INTO SysEntityCommonPrcEl VALUES ({G(n + 2)}, {recordId}, {G(4)}, {G(n + 1)});";

		[Fact]
		public void CancelsDcmProcessesOfTheRecordAndRunsItsDcmSchemaAgain()
		{
			// Processes 10 and 20 run the Case schema on record 7, process 30 runs it on record 8,
			// and process 40 runs the plain schema on record 7.
			using (var db = new TestDatabase($@"CREATE TABLE Opportunity (Id Guid, Title Text);
				INSERT INTO Opportunity VALUES ({G(7)}, 'First'), ({G(8)}, 'Second');
				INSERT INTO SysSchema (Id, UId, Name, ManagerName) VALUES ({G(3)}, {G(4)}, 'Opportunity', 'EntitySchemaManager'),
					({G(1)}, {G(2)}, 'Case', 'DcmSchemaManager'), ({G(5)}, {G(6)}, 'Plain', 'ProcessSchemaManager');"
				+ LinkedProcess(10, G(1), G(7)) + LinkedProcess(20, G(1), G(7)) + LinkedProcess(30, G(1), G(8)) + LinkedProcess(40, G(5), G(7)))) {
				var userConnection = db.Connect();
				// A record Guid with no linked processes changes nothing.
				new NewColumnsMigrationExecutor().RestartDcmCases(userConnection, Guid.NewGuid(), "Opportunity");
				Assert.Equal("4", db.Query("SELECT COUNT(*) FROM SysProcessData WHERE Status = 1"));
				new NewColumnsMigrationExecutor().RestartDcmCases(userConnection, new Guid(G(7).Trim('\'')), "Opportunity");
				// SUBSTR from position 35 keeps the Guid's last two digits, and only processes 10
				// and 20 get status 4.
				Assert.Equal("10,20", db.Query("SELECT GROUP_CONCAT(SUBSTR(Id, 35)) FROM SysProcessData WHERE Status = 4"));
				// Process 30's data lacks record 7's Guid, so both of these are new runs.
				Assert.Equal("2", db.Query($@"SELECT COUNT(*) FROM SysProcessData WHERE Status = 1 AND SysSchemaId = {G(1)}
					AND CAST(PropertiesData AS TEXT) LIKE '%00000000-0000-0000-0000-000000000007%'"));
				// Processes 30 and 40 and the two new runs.
				Assert.Equal("4", db.Query("SELECT COUNT(*) FROM SysProcessData WHERE Status = 1"));
			}
		}
	}
}
