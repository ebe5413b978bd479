/*
 * Fills the SchemaElementUId column of child SysProcessData rows in repeated batches. Each pass
 * reads up to batch-size rows still missing the value, takes a GUID from each row's JSON
 * PropertiesData, and writes it back grouped by value. Updated rows no longer match the read
 * filter, so the next pass moves on. The loop stops when a read yields no usable rows or the
 * termination date has passed.
 */
namespace ProcessDataStatusMigration.NewColumnsMigration
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using Newtonsoft.Json.Linq;
	using Terrasoft.Common;
	using Terrasoft.Core;
	using Terrasoft.Core.DB;

	public class SubProcessSchemaElementUIdMigrationTool
	{
		private int _batchSize;
		private DateTime _terminationDate;
		private Action<string> _log;
		private UserConnection _userConnection;

		public SubProcessSchemaElementUIdMigrationTool(int batchSize, DateTime terminationDate,
			Action<string> log, UserConnection userConnection)
		{
			_batchSize = batchSize;
			_terminationDate = terminationDate;
			_log = log;
			_userConnection = userConnection;
		}

		public void Execute()
		{
			// The deadline is checked only after a pass that updated rows, so one batch can run
			// past it; DateTime.MaxValue turns the check off.
			while(!FillSchemaElementUIdForSubProcesses())
			{
				if(DateTime.Now > _terminationDate)
				{
					_log("Execution time exceed. Not finished");
					break;
				}
			}
		}

		private class ProcessDataInfo
		{
			public Guid Id { get; set; }
			public Guid SchemaElementUId { get; set; }
		}

		private List<ProcessDataInfo> ReadProcessDataInfo()
		{
			var result = new List<ProcessDataInfo>();
			((Select)new Select(_userConnection)
					.Top(_batchSize)
					.Column("Id")
					.Column("PropertiesData")
					.From("SysProcessData")
				.WithHints(Hints.NoLock)
					.Where("ParentId")
					.Not().IsNull()
						.And("SchemaElementUId")
						.IsNull()
					.OrderByDesc("ModifiedOn"))
					.ExecuteReader(reader =>
					{
						var item = new ProcessDataInfo
						{
							Id = reader.GetGuid(0)
						};
						var value = (byte[])reader.GetValue(1);
						// The JSONPath matches an HK6 property on any top-level member. Rows
						// without it, or whose value is not a GUID, are left out and stay
						// unfilled.
						var jToken = JToken.Parse(Encoding.UTF8.GetString(value))
							.SelectToken("$.*.HK6");
						if(jToken == null)
						{
							return;
						}
						if(Guid.TryParse(jToken.Value<string>(), out Guid schemaElementUIdValue))
						{
							item.SchemaElementUId = schemaElementUIdValue;
							result.Add(item);
						}
					});
			return result;
		}

		private bool FillSchemaElementUIdForSubProcesses()
		{
			var data = ReadProcessDataInfo();
			if(data.Count == 0)
			{
				return true;
			}
			foreach(var item in data.GroupBy(i => i.SchemaElementUId))
			{
				var schemaElementUId = item.Key;
				// Chunking keeps each IN list within the Oracle item limit, and grouping lets one
				// update set the same value for a whole chunk.
				foreach(var batch in item.ToList().SplitOnChunks(OracleConsts.OracleInMaxItems))
				{
					var ids = batch.Select(c => c.Id).ToList();
					if(ids.Count == 0)
					{
						continue;
					}
					var updateQuery = new Update(_userConnection, "SysProcessData")
							.Set("SchemaElementUId", Column.Parameter(schemaElementUId))
							.Set("ModifiedOn", Column.Parameter(DateTime.Now.Date))
						.Where("Id")
						.In(Column.Parameters(ids)) as Update;
					updateQuery.BuildParametersAsValue = true;
					updateQuery.Execute();
				}
			}
			_log($"{data.Count} items updated");
			return false;
		}
	}
}
