/*
 * Defines the temporary state table "__tmpPrcElInsertionState" as a system entity schema with four
 * columns, plus a small holder for one element row. Id and ModifiedOn are built by the primary and
 * modified-on overrides, then added to the column list together with SchemaUId and Ready. Every
 * column carries this schema's UId and package as its origin. Ready defaults to False, so a row
 * starts out pending until the insertion tool sets it to true. The clone overrides return this
 * same type, so copies keep its columns.
 */
namespace ProcessDataStatusMigration.InsertLeakingElementsData
{
	using System;
	using Terrasoft.Core;
	using Terrasoft.Core.Entities;

	/// <summary>
	/// One element row taken from a process's properties data and waiting to be inserted: its own
	/// Id, the schema element it belongs to, its JSON as UTF-8 bytes, and its status.
	/// </summary>
	internal class ElementData
	{
		public Guid Id { get; set; }
		public Guid SchemaElementUId { get; set; }
		public byte[] PropertiesData { get; set; }
		public int Status { get; set; }
	}

	public class ElementsDataInsertionStateSchema : EntitySchema
	{
		private static readonly Guid SchemaUId = new Guid("858c4260-b79c-47cb-a69c-d82c8009e7f6");

		private static readonly Guid PackageId = new Guid("{66E9E705-64B4-4DDA-925E-D1E05A389EB6}");

		/// <summary>
		/// Must stay equal to the tool's StateTableName, which repeats this literal; otherwise the
		/// tool would read and update a different table.
		/// </summary>
		public const string TableName = "__tmpPrcElInsertionState";

		public ElementsDataInsertionStateSchema(EntitySchemaManager entitySchemaManager) : base(entitySchemaManager)
		{
		}

		public ElementsDataInsertionStateSchema(EntitySchema source, bool isShallowClone) : base(source, isShallowClone)
		{
		}

		public ElementsDataInsertionStateSchema(ElementsDataInsertionStateSchema source) : base(source)
		{
		}

		protected override void InitializeProperties()
		{
			base.InitializeProperties();
			UId = SchemaUId;
			Name = TableName;
			ParentSchemaUId = EntitySchema.BaseSchemaUId;
			CreatedInPackageId = PackageId;
		}

		protected override void InitializePrimaryColumn()
		{
			base.InitializePrimaryColumn();
			PrimaryColumn = CreateIdColumn();
		}

		protected override void InitializeModifiedOnColumn()
		{
			base.InitializeModifiedOnColumn();
			ModifiedOnColumn = CreateModifiedOnColumn();
		}

		/// <summary>
		/// Adds the Id and ModifiedOn columns built by the overrides above, then the SchemaUId and
		/// Ready columns.
		/// </summary>
		protected override void InitializeColumns()
		{
			base.InitializeColumns();
			base.Columns.Add(PrimaryColumn);
			base.Columns.Add(ModifiedOnColumn);
			base.Columns.Add(CreateSchemaUIdColumn());
			base.Columns.Add(CreateReadyColumn());
		}

		protected virtual EntitySchemaColumn CreateIdColumn()
		{
			return new EntitySchemaColumn(this, DataValueTypeManager.GetInstanceByName("Guid"))
			{
				UId = new Guid("{AE0E45CA-C495-4FE7-A39D-3AB7278E1617}"),
				Name = "Id",
				UsageType = EntitySchemaColumnUsageType.Advanced,
				CreatedInSchemaUId = SchemaUId,
				ModifiedInSchemaUId = SchemaUId,
				CreatedInPackageId = PackageId,
				DefValue = new EntitySchemaColumnDef
				{
					Source = EntitySchemaColumnDefSource.SystemValue,
					ValueSource = SystemValueManager.GetInstanceByName("AutoGuid")
				}
			};
		}

		/// <summary>
		/// The False constant default makes newly inserted rows count as not ready, and the index
		/// supports the tool's repeated filters on this flag.
		/// </summary>
		protected virtual EntitySchemaColumn CreateReadyColumn()
		{
			return new EntitySchemaColumn(this, base.DataValueTypeManager.GetInstanceByName("Boolean"))
			{
				UId = new Guid("e30ae298-303c-4e5c-964a-c79b7a44ebfa"),
				Name = "Ready",
				UsageType = EntitySchemaColumnUsageType.Advanced,
				CreatedInSchemaUId = SchemaUId,
				ModifiedInSchemaUId = SchemaUId,
				CreatedInPackageId = PackageId,
				DefValue = new EntitySchemaColumnDef
				{
					Source = EntitySchemaColumnDefSource.Const,
					ValueSource = "False"
				},
				IsIndexed = true
			};
		}

		/// <summary>
		/// Filled with the current date and time when no value is given.
		/// </summary>
		protected virtual EntitySchemaColumn CreateModifiedOnColumn()
		{
			return new EntitySchemaColumn(this, base.DataValueTypeManager.GetInstanceByName("DateTime"))
			{
				UId = new Guid("{9928edec-4272-425a-93bb-48743fee4b04}"),
				Name = "ModifiedOn",
				UsageType = EntitySchemaColumnUsageType.Advanced,
				CreatedInSchemaUId = SchemaUId,
				ModifiedInSchemaUId = SchemaUId,
				CreatedInPackageId = PackageId,
				IsIndexed = true,
				DefValue = new EntitySchemaColumnDef
				{
					Source = EntitySchemaColumnDefSource.SystemValue,
					ValueSource = SystemValueManager.GetInstanceByName("CurrentDateTime")
				}
			};
		}

		/// <summary>
		/// Has no default, so every insert must supply it; the tool fills it from the joined
		/// SysSchema row.
		/// </summary>
		protected virtual EntitySchemaColumn CreateSchemaUIdColumn()
		{
			return new EntitySchemaColumn(this, base.DataValueTypeManager.GetInstanceByName("Guid"))
			{
				UId = new Guid("{7d0ebf5c-c523-46d4-ac73-f68806944b35}"),
				Name = "SchemaUId",
				UsageType = EntitySchemaColumnUsageType.Advanced,
				CreatedInSchemaUId = SchemaUId,
				ModifiedInSchemaUId = SchemaUId,
				CreatedInPackageId = PackageId,
				IsIndexed = true
			};
		}

		/// <summary>
		/// Rows of this schema are handled as system entities.
		/// </summary>
		public override Entity CreateEntity(UserConnection userConnection)
		{
			return new SystemEntity(userConnection);
		}

		/// <summary>
		/// A full copy made through the copy constructor, so the clone stays an
		/// ElementsDataInsertionStateSchema.
		/// </summary>
		public override object Clone()
		{
			return new ElementsDataInsertionStateSchema(this);
		}

		public override EntitySchema CloneShallow()
		{
			return new ElementsDataInsertionStateSchema(this, isShallowClone: true);
		}
	}
}
