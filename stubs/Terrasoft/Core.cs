// Stand-in for the platform's application and user connections (Terrasoft.Core) and the small services
// beside them: system settings, users, the cache store, principals and message channels.
namespace Terrasoft.Core
{
	using System;
	using System.Collections.Generic;
	using Microsoft.Data.Sqlite;
	using Terrasoft.Common;
	using Terrasoft.Core.Configuration;
	using Terrasoft.Core.DB;
	using Terrasoft.Core.Entities;
	using Terrasoft.Core.Process;

	public interface IExecutor
	{
		void Execute(UserConnection userConnection);
	}

	/// <summary>The application on a SQLite database file; its system user is Supervisor.</summary>
	public class AppConnection
	{
		public AppConnection(string databaseFile)
		{
			ConnectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, Mode = SqliteOpenMode.ReadWrite }.ToString();
			Current = this;
			SystemUserConnection = new UserConnection(this);
			SystemUserConnection.Initialize();
			SystemUserConnection.Login("Supervisor");
		}

		internal static AppConnection Current { get; private set; }

		internal string ConnectionString { get; }

		public UserConnection SystemUserConnection { get; }
	}

	public class UserConnection : IDisposable
	{
		private DBExecutor _dbExecutor;

		public UserConnection(AppConnection appConnection) => AppConnection = appConnection;

		public AppConnection AppConnection { get; }
		public string SessionId { get; set; }
		public SysAdminUnit CurrentUser { get; private set; }
		public Dictionary<string, object> RequestData { get; } = new Dictionary<string, object>();
		public EntitySchemaManager EntitySchemaManager => new EntitySchemaManager(this);
		public EntitySchemaManager SystemEntitySchemaManager => EntitySchemaManager;
		public ProcessSchemaManager ProcessSchemaManager => new ProcessSchemaManager(this);
		public DcmSchemaManager DcmSchemaManager => new DcmSchemaManager(this);
		public ProcessEngine ProcessEngine => new ProcessEngine(this);
		public IProcessEngine IProcessEngine => ProcessEngine;
		public DBMetaScript DBMetaScript { get; } = new DBMetaScript();

		public void Initialize() => _dbExecutor = new DBExecutor(AppConnection.ConnectionString);

		public void Login(string userName)
		{
			new Select(this).Column("Id").Column("ContactId").From("SysAdminUnit")
				.Where("Name").IsEqual(Column.Parameter(userName))
				.ExecuteReader(reader => CurrentUser = new SysAdminUnit { Id = reader.GetGuid(0), Name = userName, ContactId = reader.GetGuid(1) });
			if (CurrentUser == null) {
				throw new ItemNotFoundException($"User {userName} not found");
			}
		}

		public DBExecutor EnsureDBConnection() => _dbExecutor;

		public void Dispose() => _dbExecutor.Close();
	}
}

namespace Terrasoft.Core.Configuration
{
	using System;
	using Terrasoft.Core.DB;
	using Terrasoft.Core.Entities;

	public class SysAdminUnit
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public Guid ContactId { get; set; }
	}

	/// <summary>Values of the SysSettings table by Code; whole numbers come back as Int32.</summary>
	public static class SysSettings
	{
		public static bool TryGetValue(UserConnection userConnection, string code, out object value)
		{
			var found = false;
			object result = null;
			new Select(userConnection).Column("Value").From("SysSettings")
				.Where("Code").IsEqual(Column.Parameter(code))
				.ExecuteReader(reader => {
					found = true;
					var text = reader.IsDBNull(0) ? null : reader.GetString(0);
					result = int.TryParse(text, out var number) ? number : text;
				});
			value = result;
			return found;
		}

		public static T GetValue<T>(UserConnection userConnection, string code, T defValue) =>
			TryGetValue(userConnection, code, out var value) ? (T)Convert.ChangeType(value, typeof(T)) : defValue;
	}

	public class SysPersistentStoreSchema : EntitySchema
	{
		public SysPersistentStoreSchema(EntitySchemaManager entitySchemaManager) : base(entitySchemaManager) { }
		public SysPersistentStoreSchema(SysPersistentStoreSchema source, bool isShallowClone) : base(source, isShallowClone) { }
		public SysPersistentStoreSchema(SysPersistentStoreSchema source) : base(source) { }

		public static Guid SysPersistentStoreSchemaUId { get; } = new Guid("2f0e4c36-3a4b-4bd4-9a4e-7c8d1a5e6b21");

		protected override void InitializeProperties()
		{
			UId = SysPersistentStoreSchemaUId;
			Name = "SysPrcPersistentStore";
		}

		protected override void InitializeColumns() => AddColumns("Id:Guid", "GroupKey:Text", "Key:Text", "Value:Text");
	}

	public class SysProcessElementDataSchema : EntitySchema
	{
		public SysProcessElementDataSchema(EntitySchemaManager entitySchemaManager) : base(entitySchemaManager) { }
		public SysProcessElementDataSchema(SysProcessElementDataSchema source, bool isShallowClone) : base(source, isShallowClone) { }
		public SysProcessElementDataSchema(SysProcessElementDataSchema source) : base(source) { }

		protected override void InitializeProperties()
		{
			UId = new Guid("a195aa99-8c5b-47e0-a9a6-9bac0ddd5bd0");
			Name = "SysProcessElementData";
		}

		protected override void InitializeColumns() =>
			AddColumns("Id:Guid", "SysProcessId:Guid", "SchemaElementUId:Guid", "Status:Integer", "PropertiesData:Binary",
				"CreatedById:Guid", "ModifiedById:Guid", "ModifiedOn:DateTime");
	}
}

namespace Terrasoft.Core.Store
{
	using System.Collections.Generic;

	public static class CacheStoreUtilities
	{
		/// <summary>The store of a connection is its request data.</summary>
		public static IDictionary<string, object> GetRootStore(IDictionary<string, object> requestData) => requestData;
	}
}

namespace Terrasoft.Core.Scheduler
{
	using System.Security.Principal;

	public static class TerrasoftPrincipal
	{
		public static IPrincipal Create(string userName, string sessionId) => new GenericPrincipal(new GenericIdentity(userName), new string[0]);
	}
}

namespace Terrasoft.Messaging.Common
{
	/// <summary>A console host has no message channels.</summary>
	public class MsgChannelManager
	{
		public static MsgChannelManager Instance => null;
	}
}

namespace Terrasoft.Sync
{
	using System;
	using Terrasoft.Core;

	/// <summary>Logs to the message channels, of which a console host has none (MsgChannelManager.Instance is null).</summary>
	public class SyncMsgLogger
	{
		public SyncMsgLogger(UserConnection userConnection, Guid channelId) { }

		public void LogInfo(string format, params object[] args) { }
	}
}
