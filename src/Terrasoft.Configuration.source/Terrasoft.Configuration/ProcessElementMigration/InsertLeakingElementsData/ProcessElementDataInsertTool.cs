/*
 * Finds process instances whose stored properties data holds entries for start-signal elements
 * that have no row in SysProcessElementData, and inserts those rows. Execute first makes sure the
 * state table exists and, when it is new or empty, fills it with one not-ready row per
 * SysProcessData record of each qualifying schema. It then repeats CreateLostElementData, each
 * call reading at most _batchCount not-ready rows and either marking them ready outright or
 * inserting their missing elements and then marking them. The loop stops on an empty batch or once
 * the timeout has passed, and an exception only ends the current iteration. A timer logs the share
 * of ready rows while the loop runs.
 */
namespace ProcessDataStatusMigration.InsertLeakingElementsData
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using Terrasoft.Common;
	using Terrasoft.Core;
	using Terrasoft.Core.Configuration;
	using Terrasoft.Core.Entities;
	using Terrasoft.Core.Process;
	using Terrasoft.Core.DB;

	internal class ProcessElementDataInsertTool
	{
		#region constants

		private static string _sysProcessDataTable = "SysProcessData";

		/// <summary>
		/// Must match ElementsDataInsertionStateSchema.TableName.
		/// </summary>
		private static string StateTableName => "__tmpPrcElInsertionState";

		private readonly string _elementDataTableName = "SysProcessElementData";

		#endregion

		#region Fields: Private

		private readonly UserConnection _userConnection;

		private readonly Action<string> _log;
		
		/// <summary>
		/// Row limit for each batch read by CreateLostElementData.
		/// </summary>
		private readonly int _batchCount;
		
		/// <summary>
		/// Compared with DateTime.Now before each iteration of Execute.
		/// </summary>
		private static DateTime _timeoutDate;
		
		/// <summary>
		/// Maps a process schema UId to the UIds of its start-signal events, so each schema is
		/// loaded at most once while it is found.
		/// </summary>
		private readonly Dictionary<Guid, List<Guid>> _schemaElementsCache = new Dictionary<Guid, List<Guid>>();

		#endregion

		#region Constructors: Public

		public ProcessElementDataInsertTool(UserConnection userConnection, Action<string> log, int batchCount, DateTime timeoutDate)
		{
			_userConnection = userConnection;
			_log = log;
			_batchCount = batchCount;
			_timeoutDate = timeoutDate;
		}
		
		#endregion

		#region Methods: Private
		
		/// <summary>
		/// Returns what InitBackupTable reports; Execute treats true as a freshly created table
		/// that still needs its state data.
		/// </summary>
		private bool InitScenarioStateTable()
		{
			var tableSchema = new ElementsDataInsertionStateSchema(_userConnection.SystemEntitySchemaManager);
			var isTableCreated = BaseExecutor.InitBackupTable(_userConnection, tableSchema, _log);
			return isTableCreated;
		}

		/// <summary>
		/// Returns false only when the batch holds no not-ready rows, which ends Execute's loop.
		/// Every row that is handled without error ends up marked ready, so the next call moves on
		/// to new rows.
		/// </summary>
		private bool CreateLostElementData()
		{
			var getLostElementData = new Select(_userConnection)
				.Top(_batchCount)
				.Column("ST", "Id").As("ProcessId")
				.Column("ST", "SchemaUId").As("SchemaUId")
				.Column("SPD", "PropertiesData").As("PropertiesData")
				.From(StateTableName).As("ST")
				.InnerJoin(_sysProcessDataTable)
				.WithHints(Hints.NoLock)
				.As("SPD")
				.On("ST", "Id").IsEqual("SPD", "Id")
				.Where("ST", "Ready").Not().IsEqual(Column.Parameter(true)) as Select;

			var elementsToInsert = new Dictionary<Guid, List<ElementData>>();
			var processesWithoutRunningElements = new List<Guid>();
			getLostElementData.ExecuteReader(reader =>
			{
				var processId = reader.GetGuid(0);
				var schemaUId = reader.GetGuid(1);
				var schemaElements = GetProcessSchemaElements(schemaUId);
				// The stored bytes are decoded as UTF-8 once, then used both for the text search
				// and for the JSON parse.
				var propsBytes = (byte[]) reader.GetValue(2);
				var propsData = Encoding.UTF8.GetString(propsBytes);
				if (LacksElementsData(propsData, schemaElements)) {
					processesWithoutRunningElements.Add(processId);
				} else {
					elementsToInsert[processId] = GetElementsToInsert(schemaUId, propsData);
				}
			});

			if (processesWithoutRunningElements.Count == 0 && elementsToInsert.Count == 0) {
				_log($"all elements ready");
				return false;
			}

			if (processesWithoutRunningElements.Count > 0) {
				MarkProcessesAsReadyInStateTable(processesWithoutRunningElements);
				_log($"{processesWithoutRunningElements.Count} processes without running elements marked as ready");
			}

			if (elementsToInsert.Count > 0) InsertLeakingElements(elementsToInsert);

			return true;
		}
		
		/// <summary>
		/// True when "HM7" does not occur anywhere in the text, or when none of the schema's
		/// start-signal UIds occur in it. The match is a plain, case-insensitive substring search:
		/// text that contains "HM7" and one element UId in the default Guid format gives false, so
		/// that process goes on to be parsed.
		/// </summary>
		private static bool LacksElementsData(string propsData, List<Guid> schemaElements)
		{
			var noDataInside = propsData.IndexOf("HM7", StringComparison.OrdinalIgnoreCase) < 0;
			return noDataInside || !schemaElements.Any(e =>
				propsData.IndexOf(e.ToString(), StringComparison.OrdinalIgnoreCase) > -1);
		}

		private void MarkProcessesAsReadyInStateTable(List<Guid> readyProcessId)
		{
			// Each Update lists at most OracleInMaxItems Ids in its IN clause.
			foreach (var partitionOfIds in readyProcessId.SplitOnChunks(OracleConsts.OracleInMaxItems))
			{
				new Update(_userConnection, StateTableName)
					.Set("Ready", Column.Parameter(true))
					.Where("Id").In(Column.Parameters(partitionOfIds))
					.Execute();
			}
		}
		
		/// <summary>
		/// Expects the "HM7" token under the value of the root's first property to be a list of
		/// objects. In each object, the first property name is a schema element UId and its value
		/// is an array of wrappers, one per element instance, whose "UId" and "HK2" give the row's
		/// Id and Status. Keys that are not among the schema's start signals are skipped.
		/// </summary>
		private List<ElementData> GetElementsToInsert(Guid schemaUId, string propsData)
		{
			var result = new List<ElementData>();
			var parsedData = JObject.Parse(propsData);
			// JObject.First is the first property and its First is that property's value; a root
			// with no properties gives null and an empty result.
			var elementsToInsert = parsedData.First?.First["HM7"];
			if (elementsToInsert == null) return result;
			var schemaElements = GetProcessSchemaElements(schemaUId);
			foreach (JObject elementToken in elementsToInsert)
			{
				var elementData = elementToken.Properties().First();
				var schemaElementId = elementData.Name;
				var schemaElementUid = new Guid(schemaElementId);
				if (!schemaElements.Contains(schemaElementUid)) continue;

				foreach (JObject elementValues in (JArray) elementData.Value)
				{
					var element = elementValues.Properties().First().Value;
					var elementId = element["UId"].Value<string>();
					var elementStatus = element["HK2"].Value<int>();
					var leakingElementData = new ElementData
					{
						SchemaElementUId = schemaElementUid,
						PropertiesData = Encoding.UTF8.GetBytes(elementValues.ToString(Formatting.Indented)),
						Id = new Guid(elementId),
						Status = elementStatus
					};
					result.Add(leakingElementData);
				}
			}

			return result;
		}

		/// <summary>
		/// Collects the Ids of rows that already exist for all processes in the batch, in chunks,
		/// then inserts only the elements not among them, so running the same process again adds no
		/// duplicates. Each process is marked ready right after its own inserts, so a failure
		/// partway keeps the processes finished before it.
		/// </summary>
		private void InsertLeakingElements(Dictionary<Guid, List<ElementData>> elementsToInsert)
		{
			var existElements = new HashSet<Guid>();
			foreach (var partitionOfIds in elementsToInsert.Keys.ToList().SplitOnChunks(OracleConsts.OracleInMaxItems))
			{
				var select = new Select(_userConnection)
					.Column("Id")
					.From(_elementDataTableName)
					.WithHints(Hints.NoLock)
					.Where("SysProcessId").In(Column.Parameters(partitionOfIds)) as Select;

				select.BuildParametersAsValue = true;
				select.ExecuteReader(reader => existElements.Add(reader.GetGuid(0)));
			}

			foreach (var elementsData in elementsToInsert)
			{
				var processId = elementsData.Key;
				var elementData = elementsData.Value.Where(el => !existElements.Contains(el.Id)).ToList();
				foreach (var elData in elementData)
				{
					// Both the creator and the modifier are set to the current user's contact.
					var userContactId = Column.Parameter(((SysAdminUnit) _userConnection.CurrentUser).ContactId);
					new Insert(_userConnection)
						.Into(_elementDataTableName)
						.Set("Id", Column.Parameter(elData.Id))
						.Set("CreatedById", userContactId)
						.Set("ModifiedById", userContactId)
						.Set("SysProcessId", Column.Parameter(processId))
						.Set("SchemaElementUId", Column.Parameter(elData.SchemaElementUId))
						.Set("Status", Column.Parameter(elData.Status))
						.Set("PropertiesData", Column.Parameter(elData.PropertiesData))
						.Execute();
				}

				MarkProcessesAsReadyInStateTable(new List<Guid> {processId});
			}
		}

		/// <summary>
		/// Returns null and logs when the schema cannot be found. Null is not cached, so a later
		/// call for the same UId looks it up again.
		/// </summary>
		private List<Guid> GetProcessSchemaElements(Guid schemaUId)
		{
			if (_schemaElementsCache.TryGetValue(schemaUId, out var cached)) return cached;
			var schemaItemProcessInstance = _userConnection.ProcessSchemaManager.FindItemByUId(schemaUId);
			var processInstance = schemaItemProcessInstance?.Instance;
			if (processInstance == null) {
				_log($"Schema with UId {schemaUId} not found!");
				return null;
			}
			cached = processInstance.FlowElements.OfType<ProcessSchemaStartSignalEvent>()
				.Select(e => e.UId)
				.ToList();
			_schemaElementsCache[schemaUId] = cached;
			return cached;
		}

		/// <summary>
		/// Copies one row per SysProcessData record of the selected schemas, with its ModifiedOn,
		/// the schema's UId taken from SysSchema and Ready set to false. All chunks run on one
		/// connection inside one transaction, committed only after the last chunk.
		/// </summary>
		private void InitScenarioStateData()
		{
			_log("State data init started");
			var schemasWithStartSignals = GetSchemasWithStartSignals();
			_log($"Process schemas to fix: {schemasWithStartSignals.Count}");
			using(var dbExecutor = _userConnection.EnsureDBConnection()) {
				dbExecutor.CommandTimeout = 600; // 10 min
				dbExecutor.StartTransaction();
				foreach (var partitionsOfIds in schemasWithStartSignals.SplitOnChunks(OracleConsts.OracleInMaxItems)) {
					// using nolocks due to large data
					var select = new Select(_userConnection)
						.Column("SPD", "Id").As("Id")
						.Column("SPD", "ModifiedOn").As("ModifiedOn")
						.Column("SS", "UId").As("SchemaUId")
						.Column(Column.Parameter(false)).As("Ready")
						.From(_sysProcessDataTable)
						.WithHints(Hints.NoLock)
						.As("SPD")
						.InnerJoin("SysSchema")
						.WithHints(Hints.NoLock)
						.As("SS")
						.On("SPD", "SysSchemaId").IsEqual("SS", "Id")
						.Where("SysSchemaId").In(Column.Parameters(partitionsOfIds));
					new InsertSelect(_userConnection).Into(StateTableName)
						.Set("Id", "ModifiedOn", "SchemaUId", "Ready")
						.FromSelect(select)
						.Execute(dbExecutor);
				}

				dbExecutor.CommitTransaction();
			}
			_log($"State data init complete. Process instances to fix: {GetScenarioStateDataItemsCount()}");
		}
		
		/// <summary>
		/// Returns SysSchema Ids rather than UIds, because InitScenarioStateData filters
		/// SysProcessData.SysSchemaId by them. Schemas that can use the flow engine are skipped,
		/// and a schema whose instance fails to load is logged and left out.
		/// </summary>
		private List<Guid> GetSchemasWithStartSignals()
		{
			var resList = new List<Guid>();
			foreach (var processSchema in _userConnection.ProcessSchemaManager.GetItems())
			{
				try
				{
					var canUseFlowEngine =
						ProcessSchemaManager.GetCanUseFlowEngine(_userConnection, processSchema);
					if (canUseFlowEngine) continue;
					var schemaHasStartSignals = processSchema.Instance.FlowElements.OfType<ProcessSchemaStartSignalEvent>().Any();
					if (schemaHasStartSignals)
					{
						resList.Add(processSchema.Id);
					}
				}
				catch (Exception e)
				{
					_log("Can't get process schema " + processSchema.Name + " instance: " + e.Message);
				}
			}

			return resList;
		}
		
		private int GetScenarioStateDataItemsCount()
		{
			return new Select(_userConnection)
				.Column(Func.Count("Id"))
				.From(StateTableName)
				.ExecuteScalar<int>();
		}
		
		#endregion

		#region Methods: Public
		
		public void Execute()
		{
			_log($@"[{DateTime.Now:s}] ProcessElementDataInsertExecutor started.");
			// A table that already exists and holds rows is kept along with its Ready flags, so a
			// new run resumes where the last one stopped.
			if (InitScenarioStateTable() || GetScenarioStateDataItemsCount() <= 0)
			{
				InitScenarioStateData();
			}
			var iterations = 0;
			// First fires after 30 seconds and then once a minute, on a timer thread running
			// alongside the loop, until it is disposed below.
			var completionTimer = new Timer(state => PrintCompletionInfo(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
			while (true)
			{
				iterations++;
				if (DateTime.Now > _timeoutDate)
				{
					_log("Execution time exceed. Not finished");
					break;
				}
				_log($"Iteration {iterations}");
				try
				{
					// An exception is logged and the loop goes on, so only an empty batch or the
					// timeout ends it.
					if (CreateLostElementData() == false) break;
					_log($"Iteration {iterations} complete");
				}
				catch (Exception e)
				{
					_log($"Iteration {iterations} failed {e}");
				}
			}
			completionTimer.Dispose();
			_log($@"[{DateTime.Now:s}] ProcessElementDataInsertExecutor finished.");
		}

		/// <summary>
		/// Runs its counts through the system user connection. With 1000 rows of which 250 are
		/// ready, it logs 25%. It returns early on an empty table, which avoids a division by zero.
		/// </summary>
		private void PrintCompletionInfo()
		{
			var connection = _userConnection.AppConnection.SystemUserConnection;
			var allItems = new Select(connection)
				.Column(Func.Count("Id"))
				.From(StateTableName)
				.WithHints(Hints.NoLock)
				.ExecuteScalar<int>();

			if(allItems == 0) return;
			var readyItems = (new Select(connection)
				.Column(Func.Count("Id"))
				.From(StateTableName)
				.WithHints(Hints.NoLock)
				.Where("Ready").IsEqual(Column.Parameter(true)) as Select)
				.ExecuteScalar<int>();
			var completionPercent = Math.Round((double) readyItems / allItems * 100);
			_log($"[{DateTime.Now:s}] {completionPercent}% completed. [{readyItems} of {allItems} instances]");
		}

		#endregion
	}
}
