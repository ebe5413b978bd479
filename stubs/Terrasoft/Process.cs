// Stand-in for the platform's process engine (Terrasoft.Core.Process) and its class factory: a plain engine
// over the SysSchema, SysProcessData, SysProcessElementData and SysPrcPersistentStore tables.
namespace Terrasoft.Core.Process
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using Terrasoft.Core.DB;
	using Terrasoft.Core.Entities;

	public enum ProcessStatus
	{
		Inactive = 0,
		Running = 1,
		Completed = 2,
		Error = 3,
		Canceled = 4
	}

	public class FlowElement
	{
		public Guid UId { get; set; }
		public string Name { get; set; }
		public string BpmnElementName { get; set; }
	}

	public class ProcessSchemaStartSignalEvent : FlowElement { }

	public class FlowParallelGateway : FlowElement
	{
		private readonly HashSet<Guid> _flowTokens = new HashSet<Guid>();

		internal HashSet<Guid> FlowTokens => _flowTokens;
	}

	public class SequenceFlow
	{
		public Guid SourceFlowElementUId { get; set; }
		public Guid TargetFlowElementUId { get; set; }
	}

	/// <summary>A process or DCM schema: the MetaData of its SysSchema row.</summary>
	public class FlowSchema
	{
		public bool UseFlowEngine { get; set; }
		public List<FlowElement> FlowElements { get; set; }
		public List<SequenceFlow> SequenceFlows { get; set; } = new List<SequenceFlow>();

		public FlowElement FindFlowElement(string name) => FlowElements.FirstOrDefault(e => e.Name == name);

		public FlowElement FindFlowElement(Guid uId) => FlowElements.FirstOrDefault(e => e.UId == uId);

		public IEnumerable<SequenceFlow> FindSequenceFlowsBySourceUId(Guid uId) =>
			SequenceFlows.Where(f => f.SourceFlowElementUId == uId);

		public FlowElement GetFlowElementInstance(FlowElement element)
		{
			var instance = element.BpmnElementName == "PG" ? new FlowParallelGateway() : new FlowElement();
			instance.UId = element.UId;
			instance.Name = element.Name;
			instance.BpmnElementName = element.BpmnElementName;
			return instance;
		}

		internal static List<SchemaManagerItem> Load(UserConnection userConnection, string columnName, object value)
		{
			var items = new List<SchemaManagerItem>();
			new Select(userConnection).Column("Id").Column("UId").Column("Name").Column("MetaData").From("SysSchema")
				.Where(columnName).IsEqual(Column.Parameter(value))
				.ExecuteReader(reader => {
					var item = new SchemaManagerItem { Id = reader.GetGuid(0), UId = reader.GetGuid(1), Name = reader.GetString(2) };
					if (!reader.IsDBNull(3)) {
						var metaData = JObject.Parse(reader.GetString(3));
						item.Instance = metaData.ToObject<FlowSchema>();
						item.Instance.FlowElements = metaData["FlowElements"].Select(e => (FlowElement)e.ToObject(
							(string)e["BpmnElementName"] == "StartSignalEvent" ? typeof(ProcessSchemaStartSignalEvent) : typeof(FlowElement))).ToList();
					}
					items.Add(item);
				});
			return items;
		}
	}

	/// <summary>A row of SysSchema.</summary>
	public class SchemaManagerItem
	{
		public Guid Id { get; set; }
		public Guid UId { get; set; }
		public string Name { get; set; }
		public FlowSchema Instance { get; set; }
	}

	public class ProcessSchemaManager
	{
		private readonly UserConnection _userConnection;

		public ProcessSchemaManager(UserConnection userConnection) => _userConnection = userConnection;

		public IEnumerable<SchemaManagerItem> GetItems() => FlowSchema.Load(_userConnection, "ManagerName", "ProcessSchemaManager");

		public SchemaManagerItem FindItemByUId(Guid uId) => GetItems().FirstOrDefault(i => i.UId == uId);

		public static bool GetCanUseFlowEngine(UserConnection userConnection, SchemaManagerItem item) => item.Instance.UseFlowEngine;
	}

	public class DcmSchemaManager
	{
		private readonly UserConnection _userConnection;

		public DcmSchemaManager(UserConnection userConnection) => _userConnection = userConnection;

		public SchemaManagerItem FindInstanceByUId(Guid uId) =>
			FlowSchema.Load(_userConnection, "ManagerName", "DcmSchemaManager").FirstOrDefault(i => i.UId == uId);
	}

	public class FlowVisitor
	{
		internal FlowVisitor(Guid processUId) => ProcessUId = processUId;

		internal Guid ProcessUId { get; }

		internal List<FlowElement> VisitedFlowElements { get; } = new List<FlowElement>();
	}

	public interface IProcessComponentSetStateService
	{
		FlowSchema GetFlowSchema(Guid sysSchemaId);
	}

	public interface IFlowSchemaStateService
	{
		FlowVisitor FindFlowVisitor(Guid processUId, FlowSchema flowSchema);
		void SaveFlowVisitor(FlowVisitor flowVisitor);
	}

	/// <summary>Flow schemas from SysSchema.MetaData, flow visitors from SysPrcPersistentStore.</summary>
	public class FlowEngineStateService : IProcessComponentSetStateService, IFlowSchemaStateService
	{
		private readonly UserConnection _userConnection;

		public FlowEngineStateService(UserConnection userConnection) => _userConnection = userConnection;

		private static Column GetVisitorKey(Guid processUId) => Column.Parameter($"flowVisitor:{processUId:D}");

		public FlowSchema GetFlowSchema(Guid sysSchemaId) => FlowSchema.Load(_userConnection, "Id", sysSchemaId).FirstOrDefault()?.Instance;

		public FlowVisitor FindFlowVisitor(Guid processUId, FlowSchema flowSchema)
		{
			FlowVisitor visitor = null;
			new Select(_userConnection).Column("Value").From("SysPrcPersistentStore")
				.Where("Key").IsEqual(GetVisitorKey(processUId))
				.ExecuteReader(reader => {
					visitor = new FlowVisitor(processUId);
					foreach (var item in JObject.Parse(reader.GetString(0))["VisitedFlowElements"]) {
						var uId = (Guid)item["UId"];
						var element = flowSchema.FindFlowElement(uId);
						var instance = element == null ? new FlowElement { UId = uId } : flowSchema.GetFlowElementInstance(element);
						if (instance is FlowParallelGateway gateway && item["FlowTokens"] is JArray tokens) {
							gateway.FlowTokens.UnionWith(tokens.ToObject<List<Guid>>());
						}
						visitor.VisitedFlowElements.Add(instance);
					}
				});
			return visitor;
		}

		public void SaveFlowVisitor(FlowVisitor flowVisitor)
		{
			var value = JsonConvert.SerializeObject(new {
				VisitedFlowElements = flowVisitor.VisitedFlowElements.Select(e => new { e.UId, (e as FlowParallelGateway)?.FlowTokens })
			});
			new Update(_userConnection, "SysPrcPersistentStore").Set("Value", Column.Parameter(value))
				.Where("Key").IsEqual(GetVisitorKey(flowVisitor.ProcessUId)).Execute();
		}
	}

	public class ProcessServiceProvider
	{
		public static ProcessServiceProvider GetInstance() => new ProcessServiceProvider();

		public IProcessComponentSetStateService FlowEngineStateService { get; } =
			new FlowEngineStateService(AppConnection.Current.SystemUserConnection);
	}

	/// <summary>A process or an element of it: a row with Status and PropertiesData {"uid": {"HK1": name, "HK2": status}}.</summary>
	public abstract class ProcessItem
	{
		private readonly string _tableName;
		private readonly JObject _propertiesData;

		protected ProcessItem(UserConnection userConnection, string tableName, Guid uId, byte[] propertiesData)
		{
			UserConnection = userConnection;
			_tableName = tableName;
			UId = uId;
			_propertiesData = JObject.Parse(Encoding.UTF8.GetString(propertiesData));
			Name = (string)Properties["HK1"];
			Status = (ProcessStatus)((int?)Properties["HK2"] ?? 0);
		}

		protected UserConnection UserConnection { get; }
		internal JToken Properties => _propertiesData.First.First;
		public Guid UId { get; }
		public string Name { get; }
		public ProcessStatus Status { get; set; }

		public void WritePropertiesDataToDB(UserConnection userConnection)
		{
			Properties["HK2"] = (int)Status;
			new Update(userConnection, _tableName)
				.Set("Status", Column.Parameter((int)Status))
				.Set("PropertiesData", Column.Parameter(Encoding.UTF8.GetBytes(_propertiesData.ToString())))
				.Where("Id").IsEqual(Column.Parameter(UId))
				.Execute();
		}
	}

	public class ProcessInstance : ProcessItem
	{
		internal ProcessInstance(UserConnection userConnection, Guid uId, byte[] propertiesData)
			: base(userConnection, "SysProcessData", uId, propertiesData) { }

		public void CancelExecution()
		{
			Status = ProcessStatus.Canceled;
			WritePropertiesDataToDB(UserConnection);
		}
	}

	public class ProcessActivity : ProcessItem
	{
		internal ProcessActivity(UserConnection userConnection, Guid uId, byte[] propertiesData, ProcessInstance owner)
			: base(userConnection, "SysProcessElementData", uId, propertiesData) => Owner = owner;

		public ProcessInstance Owner { get; }

		public void CompleteExecuting(Entity activity)
		{
			Status = ProcessStatus.Completed;
			WritePropertiesDataToDB(UserConnection);
		}

		public ProcessNotificationData GetNotificationData() => new ProcessNotificationData { Id = UId, Title = Name };
	}

	public class ProcessNotificationData
	{
		public Guid Id { get; set; }
		public string Title { get; set; }
	}

	/// <summary>Publishes a to-do of a process element: a SysProcessElementToDo row.</summary>
	public class ProcessNotifier
	{
		private readonly UserConnection _userConnection;

		public ProcessNotifier(UserConnection userConnection) => _userConnection = userConnection;

		public void Publish(ProcessNotificationData data) =>
			new Insert(_userConnection).Into("SysProcessElementToDo")
				.Set("Id", Column.Parameter(data.Id))
				.Set("Title", Column.Parameter(data.Title))
				.Execute();
	}

	public interface IProcessEngine
	{
		void AddProcessListener(Entity entity, Guid processElementUId, Query filter);
	}

	/// <summary>Loads only processes whose PropertiesData has HM12 true.</summary>
	public class ProcessEngine : IProcessEngine
	{
		private readonly UserConnection _userConnection;

		public ProcessEngine(UserConnection userConnection) => _userConnection = userConnection;

		public ProcessActivity FindProcessElementByUId(Guid processElementUId)
		{
			ProcessActivity activity = null;
			new Select(_userConnection).Column("e", "PropertiesData").Column("p", "Id").Column("p", "PropertiesData")
				.From("SysProcessElementData").As("e")
				.InnerJoin("SysProcessData").As("p").On("p", "Id").IsEqual("e", "SysProcessId")
				.Where("e", "Id").IsEqual(Column.Parameter(processElementUId))
				.ExecuteReader(reader => {
					var owner = new ProcessInstance(_userConnection, reader.GetGuid(1), (byte[])reader.GetValue(2));
					if ((bool?)owner.Properties["HM12"] == true) {
						activity = new ProcessActivity(_userConnection, processElementUId, (byte[])reader.GetValue(0), owner);
					}
				});
			return activity;
		}

		/// <summary>
		/// A missing row gives null in this stub even when throwExceptionIfNotFound is true,
		/// whereas the platform's engine throws in that case.
		/// </summary>
		public ProcessInstance FindProcessByUId(string processUId, bool throwExceptionIfNotFound)
		{
			ProcessInstance process = null;
			new Select(_userConnection).Column("PropertiesData").From("SysProcessData")
				.Where("Id").IsEqual(Column.Parameter(Guid.Parse(processUId)))
				.ExecuteReader(reader => process = new ProcessInstance(_userConnection, Guid.Parse(processUId), (byte[])reader.GetValue(0)));
			return process;
		}

		/// <summary>Starts the DCM schema for the record: a running process row whose PropertiesData names the record.</summary>
		public void RunDcmProcess(Guid recordId, SchemaManagerItem dcmSchema)
		{
			var processUId = Guid.NewGuid();
			var propertiesData = new JObject {
				[processUId.ToString()] = new JObject {
					["HK1"] = dcmSchema.Name, ["HK2"] = (int)ProcessStatus.Running, ["HM12"] = true, ["RecordId"] = recordId
				}
			};
			new Insert(_userConnection).Into("SysProcessData")
				.Set("Id", Column.Parameter(processUId))
				.Set("SysSchemaId", Column.Parameter(dcmSchema.Id))
				.Set("Status", Column.Parameter((int)ProcessStatus.Running))
				.Set("PropertiesData", Column.Parameter(Encoding.UTF8.GetBytes(propertiesData.ToString())))
				.Set("ModifiedOn", Column.Parameter(DateTime.Now))
				.Execute();
		}

		/// <summary>The entity, linked by its ProcessElementId to the element, is the listener.</summary>
		public void AddProcessListener(Entity entity, Guid processElementUId, Query filter) => entity.Save(false);
	}

	public interface IProcessDataContractFilterConverter
	{
		Query GetActivityFinalStatusFilter(Guid statusColumnUId, Entity activity);
	}

	/// <summary>The filter is a select of that column of that activity.</summary>
	public class ProcessDataContractFilterConverter : IProcessDataContractFilterConverter
	{
		private readonly UserConnection _userConnection;

		public ProcessDataContractFilterConverter(UserConnection userConnection) => _userConnection = userConnection;

		public Query GetActivityFinalStatusFilter(Guid statusColumnUId, Entity activity) =>
			new Select(_userConnection).Column(activity.Schema.Columns.First(c => c.UId == statusColumnUId).Name)
				.From(activity.Schema.Name)
				.Where("Id").IsEqual(Column.Parameter(activity.GetColumnValue("Id")));
	}

	public class SysProcessData : Entity
	{
		public SysProcessData(UserConnection userConnection) : base(userConnection) =>
			Schema = userConnection.EntitySchemaManager.GetInstanceByName("SysProcessData");
	}

	public class SysProcessElementData : Entity
	{
		public SysProcessElementData(UserConnection userConnection) : base(userConnection) =>
			Schema = userConnection.EntitySchemaManager.GetInstanceByName("SysProcessElementData");

		public Guid SysProcessId => Guid.Parse((string)GetColumnValue("SysProcessId"));
	}
}

namespace Terrasoft.Core.Factories
{
	using System.Linq;
	using Terrasoft.Core.Process;

	public class ConstructorArgument
	{
		public ConstructorArgument(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public object Value { get; }
	}

	/// <summary>Gives the one interface that src/ asks for, made with its userConnection argument.</summary>
	public static class ClassFactory
	{
		/// <summary>
		/// Ignores T and every argument except userConnection, and always returns a
		/// ProcessDataContractFilterConverter; the platform's ClassFactory resolves T through its
		/// registered bindings.
		/// </summary>
		public static T Get<T>(params ConstructorArgument[] arguments) =>
			(T)(object)new ProcessDataContractFilterConverter((UserConnection)arguments.First(a => a.Name == "userConnection").Value);
	}
}
