/*
 * Checks that the sub-process migration copies the HK6 value from PropertiesData into
 * SchemaElementUId of rows that have a parent, leaves other rows untouched and logs the count.
 */
namespace ProcessDataStatusMigration.Tests
{
	using ProcessDataStatusMigration.NewColumnsMigration;
	using Xunit;
	using static TestDatabase;

	public class SubProcessSchemaElementUIdMigrationExecutorTests
	{
		[Fact]
		public void FillsSchemaElementUIdOfSubProcessesFromHK6()
		{
			// Row 1 has no parent and row 4 has no HK6, so only rows 2 and 3 qualify.
			using (var db = new TestDatabase($@"INSERT INTO SysProcessData (Id, ParentId, PropertiesData, ModifiedOn) VALUES
				({G(1)}, NULL, {Json("{'p': {'HK6': '00000000-0000-0000-0000-000000000011'}}")}, '2020-01-01'),
				({G(2)}, {G(1)}, {Json("{'p': {'HK6': '00000000-0000-0000-0000-000000000012'}}")}, '2020-01-01'),
				({G(3)}, {G(1)}, {Json("{'p': {'HK6': '00000000-0000-0000-0000-000000000012'}}")}, '2020-01-01'),
				({G(4)}, {G(1)}, {Json("{'p': {'HK1': 'No HK6'}}")}, '2020-01-01');")) {
				db.Run<SubProcessSchemaElementUIdMigrationExecutor>();
				Assert.Equal("2", db.Query($"SELECT COUNT(*) FROM SysProcessData WHERE SchemaElementUId = {G(12)} AND ModifiedOn > '2020-01-01'"));
				// Rows 1 and 4 keep a null value and their ModifiedOn.
				Assert.Equal("2", db.Query("SELECT COUNT(*) FROM SysProcessData WHERE SchemaElementUId IS NULL AND ModifiedOn = '2020-01-01'"));
				Assert.Contains("2 items updated", db.Log);
			}
		}
	}
}
