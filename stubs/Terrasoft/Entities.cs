// Stand-in for the platform's Terrasoft.Core.Entities: schemas read from the SQLite tables or built in code,
// and entities that load and save one row by Id.
namespace Terrasoft.Core.Entities
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Terrasoft.Common;
	using Terrasoft.Core.DB;

	public class DataValueType
	{
		public string Name { get; set; }
	}

	public class DataValueTypeManager
	{
		public DataValueType GetInstanceByName(string name) => new DataValueType { Name = name };
	}

	public class SystemValueManager
	{
		public object GetInstanceByName(string name) => name;
	}

	public enum EntitySchemaColumnUsageType
	{
		Advanced
	}

	public enum EntitySchemaColumnDefSource
	{
		Const,
		SystemValue
	}

	public class EntitySchemaColumnDef
	{
		public EntitySchemaColumnDefSource Source { get; set; }
		public object ValueSource { get; set; }
	}

	public class EntitySchemaColumn
	{
		public EntitySchemaColumn(EntitySchema parentSchema, DataValueType dataValueType) => DataValueType = dataValueType;

		public DataValueType DataValueType { get; }
		public Guid UId { get; set; }
		public string Name { get; set; }
		public EntitySchemaColumnUsageType UsageType { get; set; }
		public Guid CreatedInSchemaUId { get; set; }
		public Guid ModifiedInSchemaUId { get; set; }
		public Guid CreatedInPackageId { get; set; }
		public EntitySchemaColumnDef DefValue { get; set; }
		public bool IsIndexed { get; set; }
	}

	public class EntitySchemaColumnCollection : List<EntitySchemaColumn>
	{
		/// <summary>A lookup column is found by its name without the Id suffix too ("Status" is StatusId).</summary>
		public EntitySchemaColumn GetByName(string name) =>
			Find(c => c.Name == name) ?? Find(c => c.Name == name + "Id") ?? throw new ItemNotFoundException($"Column {name} not found");
	}

	public class EntitySchema
	{
		public EntitySchema(EntitySchemaManager entitySchemaManager)
		{
			EntitySchemaManager = entitySchemaManager;
			InitializeProperties();
		}

		public EntitySchema(EntitySchema source, bool isShallowClone) : this(source.EntitySchemaManager) => Columns.AddRange(source.Columns);

		public EntitySchema(EntitySchema source) : this(source, false) { }

		public static Guid BaseSchemaUId { get; } = new Guid("6b6b3c2e-b1d7-4cf7-9d0e-2d9d26b2a1e0");

		public EntitySchemaManager EntitySchemaManager { get; }
		public DataValueTypeManager DataValueTypeManager { get; } = new DataValueTypeManager();
		public SystemValueManager SystemValueManager { get; } = new SystemValueManager();
		public EntitySchemaColumnCollection Columns { get; } = new EntitySchemaColumnCollection();
		public Guid UId { get; set; }
		public Guid RealUId { get; set; }
		public string Name { get; set; }
		public Guid ParentSchemaUId { get; set; }
		public Guid CreatedInPackageId { get; set; }
		public bool ExtendParent { get; set; }
		public bool IsDBView { get; set; }
		public bool UseDenyRecordRights { get; set; }
		public EntitySchemaColumn PrimaryColumn { get; set; }
		public EntitySchemaColumn ModifiedOnColumn { get; set; }

		protected virtual void InitializeProperties() { }
		protected virtual void InitializePrimaryColumn() { }
		protected virtual void InitializeModifiedOnColumn() { }
		protected virtual void InitializeColumns() { }

		public void InitializePrimaryInfo()
		{
			InitializePrimaryColumn();
			InitializeModifiedOnColumn();
			InitializeColumns();
		}

		/// <summary>Adds columns given as "Name:DataValueType".</summary>
		protected void AddColumns(params string[] columns)
		{
			foreach (var column in columns.Select(c => c.Split(':'))) {
				Columns.Add(new EntitySchemaColumn(this, DataValueTypeManager.GetInstanceByName(column[1])) { Name = column[0] });
			}
		}

		public virtual Entity CreateEntity(UserConnection userConnection) => new Entity(userConnection) { Schema = this };
		public virtual object Clone() => new EntitySchema(this);
		public virtual EntitySchema CloneShallow() => new EntitySchema(this, true);
	}

	/// <summary>The schema of a table: its columns, which of them are indexed, and its UId from SysSchema.</summary>
	public class EntitySchemaManager
	{
		private readonly UserConnection _userConnection;

		public EntitySchemaManager(UserConnection userConnection) => _userConnection = userConnection;

		public EntitySchema GetInstanceByName(string name)
		{
			var schema = new EntitySchema(this) { Name = name };
			_userConnection.EnsureDBConnection().Execute(
				"SELECT c.name, c.type, EXISTS(SELECT 1 FROM pragma_index_list(@P0) l, pragma_index_info(l.name) i WHERE i.name = c.name) " +
				"FROM pragma_table_info(@P0) c", new object[] { name }, command => {
					using (var reader = command.ExecuteReader()) {
						while (reader.Read()) {
							schema.Columns.Add(new EntitySchemaColumn(schema, new DataValueType { Name = reader.GetString(1) }) {
								Name = reader.GetString(0), UId = Guid.NewGuid(), IsIndexed = reader.GetBoolean(2)
							});
						}
					}
					return 0;
				});
			if (schema.Columns.Count == 0) {
				throw new ItemNotFoundException($"Entity schema {name} not found");
			}
			new Select(_userConnection).Column("UId").From("SysSchema")
				.Where("Name").IsEqual(Column.Parameter(name))
				.And("ManagerName").IsEqual(Column.Parameter("EntitySchemaManager"))
				.ExecuteReader(reader => schema.UId = reader.GetGuid(0));
			return schema;
		}
	}

	public class Entity
	{
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
		private readonly Dictionary<string, object> _changedValues = new Dictionary<string, object>();

		public Entity(UserConnection userConnection) => UserConnection = userConnection;

		public UserConnection UserConnection { get; }
		public EntitySchema Schema { get; set; }

		protected internal object GetColumnValue(string name) => _values[name];

		public bool FetchFromDB(object id, bool useDisplayValues)
		{
			var select = new Select(UserConnection);
			Schema.Columns.ForEach(c => select.Column(c.Name));
			select.From(Schema.Name).Where("Id").IsEqual(Column.Parameter(id)).ExecuteReader(reader => {
				for (var i = 0; i < reader.FieldCount; i++) {
					_values[reader.GetName(i)] = reader.GetValue(i);
				}
			});
			return _values.Count > 0;
		}

		public byte[] GetBytesValue(string name) => _values[name] as byte[];

		public void SetBytesValue(string name, byte[] value) => SetColumnValue(name, value);

		public void SetColumnValue(string name, object value) => _values[name] = _changedValues[name] = value;

		/// <summary>
		/// In this stub, Save always writes an UPDATE matched by Id and always gives true, so a row
		/// that does not yet exist is never created; the platform's Save inserts a row for a new
		/// entity.
		/// </summary>
		public bool Save(bool validateRequired)
		{
			var update = new Update(UserConnection, Schema.Name);
			foreach (var value in _changedValues) {
				update.Set(value.Key, Column.Parameter(value.Value));
			}
			update.Where("Id").IsEqual(Column.Parameter(_values["Id"])).Execute();
			_changedValues.Clear();
			return true;
		}
	}

	public class SystemEntity : Entity
	{
		public SystemEntity(UserConnection userConnection) : base(userConnection) { }
	}
}
