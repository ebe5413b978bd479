/*
 * Defines a backup copy of the process element data schema that inherits the parent's columns. It
 * gives the copy its own identity, name and flags.
 */
namespace ProcessDataStatusMigration.NewColumnsMigration
{
	using System;
	using Terrasoft.Core.Entities;
	using Terrasoft.Core.Configuration;

	public class SysProcessElementDataBackupSchema : SysProcessElementDataSchema
	{
		public const string SchemaName = "__tmp_SysPrcElDataBackup";

		public SysProcessElementDataBackupSchema(EntitySchemaManager entitySchemaManager) : base(entitySchemaManager)
		{
		}

		public SysProcessElementDataBackupSchema(SysProcessElementDataBackupSchema source, bool isShallowClone) : base(source, isShallowClone)
		{
		}

		public SysProcessElementDataBackupSchema(SysProcessElementDataBackupSchema source) : base(source)
		{
		}

		protected override void InitializeProperties()
		{
			// The base setup runs first, and the identity and name are assigned after it, so these
			// values are the ones that remain.
			base.InitializeProperties();
			UId = new Guid("ec49b912-a235-460f-a5b5-ecb9afb3c41a");
			Name = SchemaName;

			ParentSchemaUId = new Guid("a195aa99-8c5b-47e0-a9a6-9bac0ddd5bd0");
			// The backup is stored as a table, not as a database view.
			IsDBView = false;
			UseDenyRecordRights = false;
		}

	}

}
