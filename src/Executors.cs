/*
 * Shared support for migration executors: it resolves assemblies by short name, writes progress to
 * the "Operation" log and, once InitMsgLog has run, also to a WebSocket message logger, creates
 * database tables from an entity schema, and reads tuning settings. A setting is looked up first
 * as an environment variable, then in system settings, then falls back to the given default;
 * GetTimeoutDate and GetRowsCount both build on that lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Terrasoft.Common;
using Terrasoft.Core;
using Terrasoft.Core.Configuration;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;
using Terrasoft.Core.Factories;
using Terrasoft.Core.Process;
using Terrasoft.Core.Store;
using Terrasoft.Messaging.Common;
using Terrasoft.Sync;

namespace ProcessDataStatusMigration {
	public class BaseExecutor {
		/// <summary>
		/// Name currently being loaded by the resolve handler; a nested resolve request for the
		/// same name returns null instead of recursing, and the finally block clears it.
		/// </summary>
		private string _currentLoadingAssembly;

		private ILog _operationLog;
		private SyncMsgLogger _msgLogger;

		public BaseExecutor() {
			// Hooks the application domain so a failed load is retried by short name only, with
			// version, culture and key dropped.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;
		}

		protected virtual Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args) {
			var assemblyName = new AssemblyName(args.Name).Name;
			try {
				if (_currentLoadingAssembly == assemblyName) {
					return null; //! Preventing infinite loop.
				}
				_currentLoadingAssembly = assemblyName;
				return Assembly.Load(assemblyName);
			}
			catch (Exception) {
			}
			finally {
				_currentLoadingAssembly = null;
			}
			return null;
		}

		/// <summary>
		/// The logger is created on first use and reused afterwards.
		/// </summary>
		protected ILog OperationLog => _operationLog ?? (_operationLog = LogManager.GetLogger("Operation"));

		protected void LogInfo(string info) {
			OperationLog.InfoFormat("{0}", info);
			// Null until InitMsgLog succeeds, so earlier messages reach only the operation log.
			_msgLogger?.LogInfo("{0}", info);
		}

		protected void InitMsgLog(UserConnection userConnection) {
			try {
				// The WebSocket logger is created only when a message channel manager exists; any
				// exception leaves messages on the operation log alone.
				if (MsgChannelManager.Instance != null) {
					_msgLogger = new SyncMsgLogger(userConnection, Guid.Empty);
					OperationLog.Info("WebSocket log initialized");
				}
			}
			catch (Exception) {
			}
		}

		/// <summary>
		/// Builds the DDL actions needed to match the table to the schema. No actions means nothing
		/// differs, so it returns false without touching the database; true only when actions ran.
		/// </summary>
		public static bool InitBackupTable(UserConnection userConnection, EntitySchema entitySchema, Action<string> logAction) {
			entitySchema.InitializePrimaryInfo();
			var actions = new DBMetaActionCollection(userConnection);
			actions.UserConnection.DBMetaScript.AddEntitySchemaSavingActions(actions, entitySchema, false);
			if (actions.Count > 0) {
				logAction($"Creating table {entitySchema.Name}");
				actions.Execute();
				logAction($"Table {entitySchema.Name} created");
				return true;
			} else {
				logAction($"Table {entitySchema.Name} already exists");
				return false;
			}
		}

		/// <summary>
		/// Environment strings are used as is; other types are parsed as JSON, e.g. "20000" gives
		/// int 20000 and "true" gives true. Blank variables fall through to system settings.
		/// </summary>
		protected T GetSettingsValue<T>(string name, T defValue, UserConnection userConnection) {
			var envValue = Environment.GetEnvironmentVariable(name);
			if (!string.IsNullOrWhiteSpace(envValue)) {
				LogInfo($"[{name}] defined in environment variable");
				if (typeof(T) == typeof(string)) {
					return (T)(object)envValue;
				}
				return JsonConvert.DeserializeObject<T>(envValue);
			} else if (SysSettings.TryGetValue(userConnection, name, out object value)) {
				LogInfo($"[{name}] defined in system settings");
				return (T)value;
			}
			return defValue;
		}

		protected DateTime GetTimeoutDate(UserConnection userConnection) {
			// -1 means no limit: e.g. 30 gives now plus 30 minutes, 0 gives now, and unset or any
			// negative value gives DateTime.MaxValue.
			var timeoutMinutes = GetSettingsValue("UpdateScenarioOperationSettings_MinutesTimeout", -1, userConnection);
			return timeoutMinutes > -1
				? DateTime.Now.AddMinutes(timeoutMinutes)
				: DateTime.MaxValue;
		}

		/// <summary>
		/// A per-executor setting named after the runtime type, e.g.
		/// NewColumnsMigrationExecutor_RowsCount, overrides the shared one, which defaults to
		/// 50000. The inner lookup always runs first, so its log line can appear even when the
		/// outer one wins.
		/// </summary>
		protected int GetRowsCount(UserConnection userConnection) {
			return
				GetSettingsValue(
					$"{GetType().Name}_RowsCount",
					GetSettingsValue("UpdateScenarioOperationSettings_RowsCount", 50000, userConnection),
					userConnection
				);
		}
	}
}
