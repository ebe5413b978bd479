using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProcessDataStatusMigration.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Text;
	using Common.Logging;
	using Common.Logging.Simple;
	using Microsoft.Data.Sqlite;
	using Terrasoft.Core;

	/// <summary>A SQLite file made from the application's SQL file, with the executors' log captured.</summary>
	public sealed class TestDatabase : IDisposable
	{
		/// <summary>
		/// This yields NULL unless a SysAdminUnit row named Supervisor exists.
		/// </summary>
		public const string SupervisorContact = "(SELECT ContactId FROM SysAdminUnit WHERE Name = 'Supervisor')";
		private readonly string _file = Path.GetTempFileName();
		private readonly CapturingLoggerFactoryAdapter _log = new CapturingLoggerFactoryAdapter();

		public TestDatabase(string sql)
		{
			// The log adapter is global, which is why test parallelization is disabled for the
			// assembly.
			LogManager.Adapter = _log;
			// The schema and procedure go first so the test rows can use their tables.
			Execute(File.ReadAllText("Database.sql") + File.ReadAllText("tsp_GetProcessActivityStalled.sql") + sql);
		}

		/// <summary>The n-th test Guid, as SQL text.</summary>
		public static string G(int n) => $"'00000000-0000-0000-0000-{n:D12}'";

		/// <summary>PropertiesData as SQL: a BLOB of the JSON, where ' stands for ".</summary>
		public static string Json(string json) => $"CAST('{json.Replace('\'', '"')}' AS BLOB)";

		public UserConnection Connect() => new AppConnection(_file).SystemUserConnection;

		public string[] Log => _log.LoggerEvents.Select(e => e.RenderedMessage).ToArray();

		public void Run<T>() where T : IExecutor, new() => new T().Execute(Connect());

		public void Execute(string sql) => Query(sql, command => command.ExecuteNonQuery());

		/// <summary>The first value that the query reads, as text.</summary>
		public string Query(string sql) => Query(sql, command => {
			var value = command.ExecuteScalar();
			// BLOB values, such as PropertiesData, come back as bytes and are read as UTF-8 text
			// to allow text matching.
			return value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(value);
		});

		private T Query<T>(string sql, Func<SqliteCommand, T> action)
		{
			using (var connection = new SqliteConnection("Data Source=" + _file)) {
				connection.Open();
				var command = connection.CreateCommand();
				command.CommandText = sql;
				return action(command);
			}
		}

		public void Dispose()
		{
			// Pooled connections keep the file open, which can block deleting it.
			SqliteConnection.ClearAllPools();
			File.Delete(_file);
		}
	}
}
