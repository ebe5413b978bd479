/*
 * Describes a persistent-store entity schema with a fixed UId and name. Its constructors and clone
 * overrides keep copies as this same type, so the property setup below carries over to them.
 */
namespace ProcessDataStatusMigration.NewColumnsMigration
{
	using System;
	using Terrasoft.Core.Configuration;
	using Terrasoft.Core.Entities;

	public class FlowVisitorsBackupSchema : SysPersistentStoreSchema
	{
		public static Guid SchemaUId { get; } = new Guid("b5b77eca-6db0-4d32-b1c9-bc30c6f17118");
		public const string SchemaName = "__tmp_FlowVisitorsBackup";
		public FlowVisitorsBackupSchema(EntitySchemaManager entitySchemaManager) : base(entitySchemaManager)
		{
		}
		public FlowVisitorsBackupSchema(FlowVisitorsBackupSchema source, bool isShallowClone) : base(source, isShallowClone)
		{
		}
		public FlowVisitorsBackupSchema(FlowVisitorsBackupSchema source) : base(source)
		{
		}
		protected override void InitializeProperties()
		{
			base.InitializeProperties();
			// UId and RealUId share the fixed GUID, so every instance has the same schema
			// identity. The schema sits under the persistent store parent without extending it, as
			// a plain table with no record rights.
			UId = SchemaUId;
			RealUId = SchemaUId;
			Name = SchemaName;
			ParentSchemaUId = SysPersistentStoreSchemaUId;
			ExtendParent = false;
			IsDBView = false;
			UseDenyRecordRights = false;
		}
		public override Entity CreateEntity(Terrasoft.Core.UserConnection userConnection)
		{
			return new Entity(userConnection) { Schema = this };
		}
		public override object Clone()
		{
			return new FlowVisitorsBackupSchema(this);
		}
		public override EntitySchema CloneShallow()
		{
			return new FlowVisitorsBackupSchema(this, true);
		}
	}
}
