/*
 * Checks ProcessRunner on processes whose waiting element (Status 1) has an activity in the Done
 * status. The runner must complete such elements and must log and skip an element whose process
 * row is gone. For an activity with a wrong result, it must restore the listener and the missing
 * to-do and leave the element waiting. It must also set HM12 on a process before completing its
 * element, since the stub engine loads only processes that have it.
 */
namespace ProcessDataStatusMigration.Tests
{
	using Xunit;
	using static TestDatabase;

	public class ProcessRunnerTests
	{
		/// <summary>
		/// Seeded into Alice's SysAdminUnit row and used as the default activity owner.
		/// </summary>
		private const string Alice = "'00000000-0000-0000-0000-000000000009'";

		/// <summary>A process, its waiting element and the finished activity of that element (of the n-th test Guids).</summary>
		private static string StalledActivity(int n, string processProperties, string resultId = "NULL", string ownerId = Alice) => $@"
			INSERT INTO SysProcessData (Id, PropertiesData) VALUES ({G(n)}, {Json(processProperties)});
			INSERT INTO SysProcessElementData (Id, SysProcessId, Status, PropertiesData) VALUES ({G(n + 1)}, {G(n)}, 1, {Json("{'e': {'HK1': 'Task', 'HK2': 1}}")});
			INSERT INTO Activity VALUES ({G(n + 2)}, 'Task', {G(1)}, {resultId}, {ownerId}, {G(n + 1)});";

		/// <summary>
		/// Every database gets user Alice and ActivityStatus G(1), named Done, which is the status
		/// StalledActivity gives its activities.
		/// </summary>
		private static TestDatabase CreateDatabase(string sql) => new TestDatabase($@"
			INSERT INTO SysAdminUnit VALUES ({G(8)}, 'Alice', {Alice});
			INSERT INTO ActivityStatus VALUES ({G(1)}, 'Done', 1);" + sql);

		/// <summary>
		/// Process G(10) is deleted after seeding, so element G(11) cannot be loaded: the stub
		/// engine joins the element to its process row and finds none. The runner must log that and
		/// leave G(11) at 1 while completing G(21) to 2.
		/// </summary>
		[Fact]
		public void CompletesWaitingElementsOfFinishedActivities()
		{
			using (var db = CreateDatabase(StalledActivity(10, "{'p': {'HM12': true}}") + StalledActivity(20, "{'p': {'HM12': true}}")
				+ $"DELETE FROM SysProcessData WHERE Id = {G(10)};")) {
				db.Run<ProcessRunner>();
				Assert.Contains("Element 00000000-0000-0000-0000-000000000011 not found", db.Log);
				Assert.Equal("1", db.Query($"SELECT Status FROM SysProcessElementData WHERE Id = {G(11)}"));
				Assert.Equal("2", db.Query($"SELECT Status FROM SysProcessElementData WHERE Id = {G(21)}"));
			}
		}

		[Fact]
		public void RestoresListenerAndToDoOfActivityWithWrongResult()
		{
			// Both activities have result G(2) and the Supervisor contact as owner; only element
			// G(21) already has a to-do.
			using (var db = CreateDatabase(StalledActivity(10, "{'p': {'HM12': true}}", G(2), SupervisorContact)
				+ StalledActivity(20, "{'p': {'HM12': true}}", G(2), SupervisorContact)
				+ $"INSERT INTO SysProcessElementToDo VALUES ({G(21)}, 'Task');")) {
				db.Run<ProcessRunner>();
				// The second run must not add anything the first one already restored.
				db.Run<ProcessRunner>();
				// Activity G(12) must lose its result, take the given status Id and be saved with
				// ProcessElementId G(11); the stub's AddProcessListener persists the listener by
				// saving that entity.
				Assert.Equal("1", db.Query($@"SELECT COUNT(*) FROM Activity WHERE Id = {G(12)} AND ResultId IS NULL
					AND StatusId = '394D4B84-58E6-DF11-971B-001D60E938C6' AND ProcessElementId = {G(11)}"));
				Assert.Equal("1", db.Query($"SELECT Status FROM SysProcessElementData WHERE Id = {G(11)}"));
				// Each to-do Id appears once and there are two, so G(11) got its missing to-do and
				// neither run made a duplicate; the stub's ProcessNotifier uses the element's Id
				// as the to-do Id.
				Assert.Equal("1,1", db.Query("SELECT GROUP_CONCAT(c) FROM (SELECT COUNT(*) c FROM SysProcessElementToDo GROUP BY Id)"));
				Assert.Equal("2", db.Query("SELECT COUNT(*) FROM SysProcessElementToDo"));
			}
		}

		/// <summary>
		/// The process lacks HM12, without which the stub engine will not load its element, so the
		/// runner must write HM12 true into PropertiesData and then complete G(11).
		/// </summary>
		[Fact]
		public void MakesProcessLoadableBeforeCompletingItsElement()
		{
			using (var db = CreateDatabase(StalledActivity(10, "{'p': {'HK1': 'Not loaded'}}"))) {
				db.Run<ProcessRunner>();
				Assert.Contains("\"HM12\": true", db.Query($"SELECT PropertiesData FROM SysProcessData WHERE Id = {G(10)}"));
				Assert.Equal("2", db.Query($"SELECT Status FROM SysProcessElementData WHERE Id = {G(11)}"));
			}
		}
	}
}
