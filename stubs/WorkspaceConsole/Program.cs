// Stand-in for the host's part of the platform's WorkspaceConsole: `<database file> <executor type name>`
// runs that executor of the ProcessDataStatusMigration assembly as the system user, logging to the console.
namespace WorkspaceConsole
{
	using System;
	using System.Reflection;
	using System.Text;
	using Common.Logging;
	using Common.Logging.Simple;
	using Terrasoft.Core;

	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2) {
				Console.Error.WriteLine("Usage: WorkspaceConsole <database file> <executor type name>");
				return 1;
			}
			LogManager.Adapter = new ConsoleLoggerFactoryAdapter();
			var appConnection = new AppConnection(args[0]);
			var executorType = Assembly.Load("ProcessDataStatusMigration").GetType(args[1], true);
			var executor = (IExecutor)Activator.CreateInstance(executorType);
			executor.Execute(appConnection.SystemUserConnection);
			return 0;
		}
	}

	public class ConsoleLoggerFactoryAdapter : AbstractSimpleLoggerFactoryAdapter
	{
		public ConsoleLoggerFactoryAdapter() : base(LogLevel.All, true, false, true, "HH:mm:ss") { }

		protected override ILog CreateLogger(string name, LogLevel level, bool showLevel, bool showDateTime,
			bool showLogName, string dateTimeFormat) =>
			new ConsoleLogger(name, level, showLevel, showDateTime, showLogName, dateTimeFormat);
	}

	public class ConsoleLogger : AbstractSimpleLogger
	{
		public ConsoleLogger(string logName, LogLevel logLevel, bool showLevel, bool showDateTime, bool showLogName,
			string dateTimeFormat) : base(logName, logLevel, showLevel, showDateTime, showLogName, dateTimeFormat) { }

		protected override void WriteInternal(LogLevel level, object message, Exception exception)
		{
			var text = new StringBuilder();
			FormatOutput(text, level, message, exception);
			Console.WriteLine(text);
		}
	}
}
