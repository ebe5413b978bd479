/*
 * Holds one process element's identifiers, integer status, element and manager names, and a flag
 * that starts false; it has no logic of its own.
 */
namespace ProcessDataStatusMigration.NewColumnsMigration
{
	using System;

	internal class ProcessElementData
	{
		public Guid Id { get; set; }

		public int Status { get; set; }

		public Guid ActivityId { get; set; }

		public bool NeedFixPropertiesData { get; set; } = false;

		public Guid ProcessSchemaId { get; set; }

		public Guid ProcessUId { get; set; }

		public string ElementName { get; set; }

		public string ManagerName { get; set; }
	}
}
