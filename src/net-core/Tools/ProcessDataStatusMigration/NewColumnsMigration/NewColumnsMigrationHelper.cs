/*
 * Backfills the Status column of SysProcessData and SysProcessElementData rows that are still
 * Inactive. It reads each row's status and element name from the JSON in its PropertiesData and
 * writes them back in batches. FixElementsData loops until a timeout, and each pass hands a batch
 * loader (GetProcessData or GetElementsData) to FixStatus, which groups the rows by status and
 * runs chunked updates in one transaction. For DCM element data whose linked activity is finished,
 * the status becomes Completed. Optionally the process's flow visitor is repaired so that a
 * following parallel gateway holds a token from that element, after backups are copied to temp
 * tables. Child-process data is filled before root-process data.
 */
namespace ProcessDataStatusMigration.NewColumnsMigration
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using Common.Logging;
	using Newtonsoft.Json.Linq;
	using Terrasoft.Common;
	using Terrasoft.Core;
	using Terrasoft.Core.DB;
	using Terrasoft.Core.Process;

	internal class NewColumnsMigrationHelper
	{
		/// <summary>
		/// Batch size, applied as Top to both loader queries.
		/// </summary>
		private readonly int _processElementDataRowCount;
		private readonly UserConnection _userConnection;
		private readonly IProcessComponentSetStateService _processComponentSetStateService;
		private readonly IFlowSchemaStateService _flowSchemaStateService;
		/// <summary>
		/// Reads the non-public _flowTokens field of FlowParallelGateway through reflection;
		/// FlowTokensFunc casts its value to HashSet&lt;Guid&gt;.
		/// </summary>
		private readonly FieldInfo _flowTokensFieldInfo =
			typeof(FlowParallelGateway).GetField("_flowTokens", BindingFlags.NonPublic | BindingFlags.Instance);
		private readonly PropertyInfo _visitedElementsPropertyInfo =
			typeof(FlowVisitor).GetProperty("VisitedFlowElements", BindingFlags.NonPublic | BindingFlags.Instance);

		private Action<string> Logger { get; set; }

		/// <summary>
		/// While true, GetProcessData selects only rows with a ParentId. FixElementsData clears it
		/// once child rows and element rows are done, so root rows are picked up next.
		/// </summary>
		private bool _enableRootProcessDataFilter = true;
		/// <summary>
		/// One stamp, the UTC date with its time at midnight, written as ModifiedOn by every update
		/// made by this instance.
		/// </summary>
		private readonly DateTime _operationExecutionDate = DateTime.UtcNow.Date;

		/// <summary>
		/// FixStageTransitions adds gateway instances to the list returned here and then saves the
		/// visitor.
		/// </summary>
		private List<FlowElement> FlowVisitedElementsFunc(FlowVisitor visitor)
			=> (List<FlowElement>)_visitedElementsPropertyInfo.GetValue(visitor);

		private HashSet<Guid> FlowTokensFunc(FlowElement gw)
			=> (HashSet<Guid>)_flowTokensFieldInfo.GetValue(gw);
		/// <summary>
		/// rowsCount is the batch size. The engine's state service is cast to
		/// IFlowSchemaStateService, so it must implement both interfaces or the constructor throws.
		/// </summary>
		public NewColumnsMigrationHelper(UserConnection userConnection, Action<string> logger,
			int rowsCount)
		{
			_userConnection = userConnection;
			Logger = logger;
			_processComponentSetStateService = ProcessServiceProvider.GetInstance().FlowEngineStateService;
			_flowSchemaStateService = (IFlowSchemaStateService)_processComponentSetStateService;
			_processElementDataRowCount = rowsCount;
		}

		/// <summary>
		/// Returns true only when the loader yields no rows, meaning the table has nothing left to
		/// fill. Otherwise it updates the batch and returns false so the caller asks for another
		/// batch.
		/// </summary>
		private bool FixStatus(Func<IList<ProcessElementData>> elementDataFunc, string schemaName,
			Action<IList<ProcessElementData>> action = null)
		{
			using(var dBExecutor = _userConnection.EnsureDBConnection())
			{
				var processElements = elementDataFunc.Invoke();
				if(processElements.IsEmpty())
				{
					return true;
				}
				// The four per-status updates commit together, so a failed batch leaves none of
				// its rows changed.
				dBExecutor.StartTransaction();
				SetStatus(processElements, (int)ProcessStatus.Running, schemaName);
				SetStatus(processElements, (int)ProcessStatus.Completed, schemaName);
				SetStatus(processElements, (int)ProcessStatus.Error, schemaName);
				SetStatus(processElements, (int)ProcessStatus.Canceled, schemaName);
				dBExecutor.CommitTransaction();
				// The follow-up action runs after the commit and is not part of the transaction.
				action?.Invoke(processElements);
			}
			return false;
		}

		/// <summary>
		/// Repeats batches until every phase reports empty or until the local clock passes
		/// timeoutDate, which is checked only at the end of a pass.
		/// </summary>
		public void FixElementsData(DateTime timeoutDate, bool fixDcmTransitions)
		{
			var finishedSysProcessData = false;
			var finishedFixedSysProcessData = false;
			var finishedSysProcessElementData = false;
			var iteration = 0L;
			Logger($"Timeout date: {timeoutDate}. Now: {DateTime.Now}");
			do
			{
				iteration++;
				Logger($"Iteration {iteration} {DateTime.Now:HH:mm:ss}");
				// The short-circuit stops querying a table once it has returned an empty batch.
				finishedSysProcessData = finishedSysProcessData
					|| FixStatus(GetProcessData, "SysProcessData");
				finishedSysProcessElementData = finishedSysProcessElementData
					|| FixStatus(GetElementsData, "SysProcessElementData",
						processFixInfo =>
						{
							if(!fixDcmTransitions)
							{
								return;
							}
							// Only elements flagged by EnrichWithActivityStatus and now Completed
							// get their flow visitors repaired. Errors are logged, not rethrown,
							// so the batch loop continues.
							var toFixVisitor = processFixInfo.Where(i => i.NeedFixPropertiesData
								&& i.Status == (int)ProcessStatus.Completed).ToList();
							try
							{
								FixStageTransitions(toFixVisitor, _processComponentSetStateService,
									_flowSchemaStateService);
							}
							catch (Exception e)
							{
								Logger(e.ToString());
							}
						});
				// Trace: on the first pass where both flags are true, the root filter is switched
				// off and a root batch is filled. Each later pass fills one more root batch. The
				// pass after an empty root batch returns.
				if (finishedSysProcessData && finishedSysProcessElementData)
				{
					if(finishedFixedSysProcessData)
					{
						return;
					}
					if(_enableRootProcessDataFilter)
					{
						_enableRootProcessDataFilter = false;
						Logger($"Filling process data status for root processes.");
					}
					finishedFixedSysProcessData = FixStatus(GetProcessData, "SysProcessData");
				}
			}
			while(DateTime.Now <= timeoutDate);
			// Reached only when the timeout passes before all phases finish.
			Logger("Timeout! Not finished.");
		}

		/// <summary>
		/// Groups the elements by process so each flow visitor is loaded and saved once. For each
		/// element it rewrites the properties data, finds the first outgoing sequence flow whose
		/// target is a "PG" element, and makes sure that gateway is in the visited list with the
		/// element's UId among its tokens.
		/// </summary>
		private void FixStageTransitions(IList<ProcessElementData> toFixVisitor,
			IProcessComponentSetStateService flowEngineStateService, IFlowSchemaStateService flowSchemaStateService)
		{
			if(toFixVisitor.Count == 0)
			{
				return;
			}
			var groupedData = toFixVisitor.GroupBy(i => new
			{
				i.ProcessUId,
				i.ProcessSchemaId
			});
			foreach(var processInfo in groupedData)
			{
				var flowSchema = flowEngineStateService.GetFlowSchema(processInfo.Key.ProcessSchemaId);
				if(flowSchema == null)
				{
					continue;
				}
				var processUId = processInfo.Key.ProcessUId;
				var flowVisitor = flowSchemaStateService.FindFlowVisitor(processUId, flowSchema);
				if(flowVisitor == null)
				{
					continue;
				}
				var changed = false;
				foreach (var elementData in processInfo)
				{
					try
					{
						// Runs before the schema lookup, so the properties data is rewritten even
						// when the element is missing from the schema. Failures are logged and the
						// element is still processed.
						FixStatusInPropertiesData(elementData.Id);
					}
					catch (Exception e)
					{
						Logger(e.ToString());
					}
					var element = flowSchema.FindFlowElement(elementData.ElementName);
					if(element == null)
					{
						continue;
					}
					var gatewayInfo = flowSchema.FindSequenceFlowsBySourceUId(element.UId)
						.Select(sf => new
						{
							sf,
							gw = flowSchema.FindFlowElement(sf.TargetFlowElementUId)
						}).Where(c =>
						{
							return c.gw != null && c.gw.BpmnElementName == "PG";
						}).Select(c => new
						{
							c.gw,
							c.sf
						}).FirstOrDefault();
					if(gatewayInfo == null)
					{
						continue;
					}
					var items = FlowVisitedElementsFunc(flowVisitor);
					// When the gateway was never visited, a fresh instance is created, appended
					// and marks the visitor changed.
					var itemToFix = items.FirstOrDefault(e => e.UId == gatewayInfo.gw.UId);
					if(itemToFix == null)
					{
						itemToFix = flowSchema.GetFlowElementInstance(gatewayInfo.gw);
						items.Add(itemToFix);
						changed = true;
					}
					// HashSet.Add returns false for a token already present, so rerunning on a
					// fixed visitor saves nothing.
					if(FlowTokensFunc(itemToFix).Add(element.UId))
					{
						changed = true;
					}
				}
				if(changed)
				{
					// The persisted visitor is copied to the backup table before it is
					// overwritten.
					BackupVisitor(processUId);
					flowSchemaStateService.SaveFlowVisitor(flowVisitor);
				}
			}
			Logger($"Flow visitor fixed for {toFixVisitor.Count} items");
		}

		/// <summary>
		/// Copies the row's current PropertiesData into __tmp_SysPrcElDataBackup, then marks the
		/// engine's element Completed and writes its properties back. It does nothing when the
		/// engine has no element with that id.
		/// </summary>
		private void FixStatusInPropertiesData(Guid elementDataId)
		{
			var activity = _userConnection.ProcessEngine.FindProcessElementByUId(elementDataId);
			if(activity == null)
			{
				return;
			}
			new InsertSelect(_userConnection)
					.Into("__tmp_SysPrcElDataBackup")
					.Set("Id", "PropertiesData")
				.FromSelect(new Select(_userConnection)
						.Column("Id")
						.Column("PropertiesData")
						.From("SysProcessElementData")
					.Where("Id")
					.IsEqual(Column.Parameter(elementDataId)))
				.Execute();
			activity.Status = ProcessStatus.Completed;
			activity.WritePropertiesDataToDB(_userConnection);
		}

		/// <summary>
		/// The store key is "flowVisitor:" plus the process UId in hyphenated "D" format, and every
		/// matching row is copied.
		/// </summary>
		private void BackupVisitor(Guid processUId)
		{
			new InsertSelect(_userConnection)
				.Into("__tmp_FlowVisitorsBackup")
				.Set("Id", "GroupKey", "Key", "Value")
				.FromSelect(new Select(_userConnection)
						.Column("Id")
						.Column("GroupKey")
						.Column("Key")
						.Column("Value")
						.From("SysPrcPersistentStore")
					.Where("Key")
					.IsEqual(Column.Parameter(
						$"flowVisitor:{processUId:D}")))
				.Execute();
		}

		/// <summary>
		/// Updates only the items whose parsed status equals status. Ids are split into chunks of
		/// OracleInMaxItems to keep each IN list within that limit, so n ids produce n divided by
		/// the limit, rounded up, update statements.
		/// </summary>
		private void SetStatus(IList<ProcessElementData> processFixInfo, int status, string schemaName)
		{
			var ids = processFixInfo.Where(i => i.Status == status)
				.Select(i => i.Id)
				.ToList();
			if(ids.Count == 0)
			{
				return;
			}
			foreach(var item in ids.SplitOnChunks(OracleConsts.OracleInMaxItems))
			{
				new Update(_userConnection, schemaName)
						.Set("ModifiedOn", Column.Parameter(_operationExecutionDate))
						.Set("Status", Column.Const(status))
					.Where("Id")
					.In(Column.Parameters(item))
					.Execute();
			}
			var statusName = Enum.GetName(typeof(ProcessStatus), status);
			Logger($"Status set to {statusName} for {ids.Count} {schemaName} items");
		}

		private IList<ProcessElementData> GetProcessData()
		{
			// Selects rows still Inactive and having PropertiesData. Rows updated by FixStatus
			// leave this filter, so each call yields a new batch.
			var query = (Select)new Select(_userConnection)
					.Top(_processElementDataRowCount)
					.Column("SPD", "Id")
					.Column("SPD", "PropertiesData")
					.From("SysProcessData")
						.As("SPD")
					.WithHints(Hints.NoLock)
					.Where("SPD", "Status").IsEqual(Column.Const((int)ProcessStatus.Inactive))
						.And("SPD", "PropertiesData").Not().IsNull();
			if(_enableRootProcessDataFilter)
			{
				query.And("SPD", "ParentId").Not().IsNull();
			}
			query.OrderByDesc("SPD", "ParentId")
				.OrderByDesc("SPD", "ModifiedOn");
			// The "$.*." prefix looks for the HK2 and HK1 tokens under any top-level property of
			// the JSON.
			return PopulateItems(query, "SysProcessData", "$.*.");
		}

		/// <summary>
		/// Column 0 must be the Guid id and column 1 the UTF-8 JSON bytes; HK2 gives the integer
		/// status and HK1 the element name. A row with missing tokens or bad JSON throws, and the
		/// wrapped exception ends the whole read.
		/// </summary>
		private List<ProcessElementData> PopulateItems(Select query, string itemName, string propPath,
		Action<IDataReader, ProcessElementData, JToken> action = null)
		{
			var items = new List<ProcessElementData>();
			query.ExecuteReader(
				reader =>
				{
					var data = new ProcessElementData
					{
						Id = reader.GetGuid(0)
					};
					try
					{
						var value = (byte[])reader.GetValue(1);
						var jToken = JToken.Parse(Encoding.UTF8.GetString(value));
						var statusToken = jToken.SelectToken($"{propPath}HK2");
						var nameToken = jToken.SelectToken($"{propPath}HK1");
						data.ElementName = nameToken.Value<string>();
						data.Status = statusToken.Value<int>();
						action?.Invoke(reader, data, jToken);
						items.Add(data);
					}
					catch(Exception e)
					{
						throw new Exception($"Error while parsing data for {itemName} {data.Id}", e);
					}
				});
			return items;
		}

		/// <summary>
		/// The column order matters: the callback reads the schema id, process UId and manager name
		/// by indexes 2, 3 and 4. The "$.." prefix searches the JSON at any depth.
		/// </summary>
		private IList<ProcessElementData> GetElementsData()
		{
			var query = (Select)new Select(_userConnection)
					.Top(_processElementDataRowCount)
					.Column("SPED", "Id").As("ProcessElementUId")
					.Column("SPED", "PropertiesData")
					.Column("SPD", "SysSchemaId")
					.Column("SPD", "Id").As("ProcessUId")
					.Column("SS", "ManagerName")
					.From("SysProcessElementData")
						.As("SPED")
					.WithHints(Hints.NoLock)
					.InnerJoin("SysProcessData")
						.As("SPD")
					.WithHints(Hints.NoLock)
						.On("SPD", "Id")
						.IsEqual("SPED", "SysProcessId")
					.InnerJoin("SysSchema")
						.As("SS")
					.WithHints(Hints.NoLock)
						.On("SS", "Id")
						.IsEqual("SPD", "SysSchemaId")
					.Where("SPED", "Status").IsEqual(Column.Const((int)ProcessStatus.Inactive))
					.And("SPED", "PropertiesData").Not().IsNull()
					.OrderByDesc("SPED", "ModifiedOn");
			var result = PopulateItems(query, "SysProcessElementData", $"$..", 
				(reader, processElementData, token) =>
				{
					processElementData.ProcessSchemaId = reader.GetGuid(2);
					processElementData.ProcessUId = reader.GetGuid(3);
					processElementData.ManagerName = reader.GetString(4);
					// CurrentActivityId is optional, but a value that is not a Guid makes
					// Guid.Parse throw, which PopulateItems wraps.
					var activityIdToken = token.SelectToken("$..CurrentActivityId", false);
					if(activityIdToken != null)
					{
						processElementData.ActivityId = Guid.Parse(activityIdToken.Value<string>());
					}
				});
			EnrichWithActivityStatus(_userConnection, ref result, (int)ProcessStatus.Completed);
			return result;
		}

		/// <summary>
		/// Picks elements from DcmSchemaManager schemas that have an activity and are not yet at
		/// statusToSet. It queries those activities in chunks, joined to a status whose Finish flag
		/// is true. Each returned row sets statusToSet and NeedFixPropertiesData on every element
		/// linked to that activity.
		/// </summary>
		private void EnrichWithActivityStatus(UserConnection connection, 
			ref List<ProcessElementData> elements, int statusToSet)
		{
			var dcmElementsWithActivity = elements.Where(elementData => elementData.ActivityId.IsNotEmpty() 
				&& elementData.Status != statusToSet
				&& "DcmSchemaManager".Equals(elementData.ManagerName, StringComparison.OrdinalIgnoreCase))
				.ToList();
			if(dcmElementsWithActivity.Count == 0)
			{
				return;
			}
			foreach(var items in
				dcmElementsWithActivity.Select(s => s.ActivityId).ToList().SplitOnChunks(OracleConsts.OracleInMaxItems))
			{
				((Select)new Select(connection)
						.Column("a", "Id")
						.Column("as", "Finish")
						.From("Activity").As("A")
						.WithHints(Hints.NoLock)
						.InnerJoin("ActivityStatus").As("as")
						.WithHints(Hints.NoLock)
						.On("a", "StatusId")
						.IsEqual("as", "Id")
						.Where("a", "Id").In(Column.Parameters(items))
						.And("as", "Finish").IsEqual(Column.Parameter(true)))
					.ExecuteReader(reader =>
					{
						var activityId = reader.GetGuid(0);
						dcmElementsWithActivity.Where(f => f.ActivityId == activityId)
							.ForEach(e => { e.NeedFixPropertiesData = true; e.Status = statusToSet; });
					});
			}
		}
	}
}
