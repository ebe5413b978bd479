/*
 * Finds process activities that have stalled and tries to resume each one as the user it belongs
 * to. GetBadActivities reads rows from the tsp_GetProcessActivityStalled procedure, and Execute
 * groups them by user name. ExecuteForUser then opens one connection per user, and InternalExecute
 * handles each element on that connection. When the engine cannot find an element, InternalExecute
 * adds an HM12 flag to the process PropertiesData, clears the cache and looks the element up
 * again. It then either completes the element or restores its listener and notification. Execute
 * must assign _mainUserConnection before the other methods use it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Common.Logging;
using Newtonsoft.Json.Linq;
using Terrasoft.Common;
using Terrasoft.Core;
using Terrasoft.Core.Configuration;
using Terrasoft.Core.DB;
using Terrasoft.Core.Factories;
using Terrasoft.Core.Process;
using Terrasoft.Core.Scheduler;
using Terrasoft.Core.Store;

namespace ProcessDataStatusMigration {
	public class ProcessRunner : BaseExecutor, IExecutor {
		private UserConnection _mainUserConnection;

		public void Execute(UserConnection mainUserConnection) {
			_mainUserConnection = mainUserConnection;
			InitMsgLog(mainUserConnection);
			LogInfo("Running stopped processes started.");
			// All rows are read into memory before any element is processed.
			var badElementsIds = GetBadActivities();

			LogInfo($"Stopped elements found {badElementsIds.Count}");
			// Each distinct user name gets one login, and elements keep the order the reader
			// returned them in.
			foreach (var userElements in badElementsIds.GroupBy(r => r.UserName).ToList()) {
				LogInfo($"Processing Activities for {userElements.Key}");
				// An exception thrown by ExecuteForUser itself, outside the per-element try, is
				// not caught here and ends Execute.
				ExecuteForUser(userElements.Key, connection => {
					foreach (var element in userElements) {
						try {
							LogInfo($"Running stopped processes for {element.ElementUId}.");
							InternalExecute(connection, element);
						} catch (Exception e) {
							LogInfo(e.ToString());
						}
					}
				});
			}
			LogInfo($"Running stopped processes finished.");
		}

		private void InternalExecute(UserConnection currentUserConnection, UserTaskInfo elementInfo) {
			ProcessActivity currentElement;
			try {
				// ItemNotFoundException skips the element, while a null result goes on to the
				// recovery branch.
				currentElement = currentUserConnection.ProcessEngine.FindProcessElementByUId(elementInfo.ElementUId);
			} catch (ItemNotFoundException exc) {
				LogInfo(exc.Message);
				return;
			}
			if (currentElement == null) {
				try {
					var procElementEntity = new SysProcessElementData(currentUserConnection);
					// If either record is missing, currentElement stays null, and the check below
					// logs "not found".
					if (procElementEntity.FetchFromDB(elementInfo.ElementUId, true)) {
						var procDataEntity = new SysProcessData(currentUserConnection);
						if (procDataEntity.FetchFromDB(procElementEntity.SysProcessId, true)) {
							var propertiesData = procDataEntity.GetBytesValue("PropertiesData");
							var propertiesStr = Encoding.UTF8.GetString(propertiesData);
							// This is a case-insensitive search of the raw text. If HM12 is
							// already present, the method returns without logging and without
							// completing the element.
							if (propertiesStr.IndexOf("HM12", StringComparison.OrdinalIgnoreCase) > -1) {
								return;
							}
							var propertiesObj = JObject.Parse(propertiesStr);
							// This takes the value of the root's first property: for {"a":{"x":1}}
							// it yields {"x":1}. If that value is not an object, the assignment
							// below throws, and the outer catch logs the error and returns.
							var caseSettings = propertiesObj.First?.First;
							if (caseSettings == null) {
								LogInfo($"Element {elementInfo.ElementUId} can not parse data");
								return;
							}
							caseSettings["HM12"] = true;
							procDataEntity.SetBytesValue("PropertiesData", Encoding.UTF8.GetBytes(propertiesObj.ToString()));
							procDataEntity.Save(false);
							// The root cache is cleared so that the lookup below sees the saved
							// PropertiesData instead of a cached copy.
							dynamic cacheStore = CacheStoreUtilities.GetRootStore(currentUserConnection.RequestData);
							cacheStore.Clear();
							currentElement = currentUserConnection.ProcessEngine.FindProcessElementByUId(elementInfo.ElementUId);
						}
					}
				} catch (Exception ex) {
					LogInfo(ex.Message);
					return;
				}
				if (currentElement == null) {
					LogInfo($"Element {elementInfo.ElementUId} not found");
					return;
				}
			}
			var activityEntity = currentUserConnection.EntitySchemaManager.GetInstanceByName("Activity").CreateEntity(currentUserConnection);
			// If no Activity row has this id, the element is skipped and nothing is logged.
			if (activityEntity.FetchFromDB(elementInfo.ActivityId, true)) {
				try {
					if (!elementInfo.IsWrongResultSelected) {
						LogInfo($"Completing element {elementInfo.ElementUId} ({currentElement.Name}) in process {currentElement.Owner.Name}");
						currentElement.CompleteExecuting(activityEntity);
					} else {
						LogInfo($"Restoring listener for activity: {elementInfo.ActivityId} (element: {currentElement.UId} of {currentElement.Owner.UId})");
						// The UId of the Status column is needed by the filter converter below.
						var activityStatusColumn = activityEntity.Schema.Columns.GetByName("Status").UId;
						//установка результата Забраков в ресет, тк Забраков - конечный результат для активности,
						//а т.к. это активность РЕСЕТ - слушателя не установится
						activityEntity.SetColumnValue("ResultId", null);
						activityEntity.SetColumnValue("StatusId", new Guid("394D4B84-58E6-DF11-971B-001D60E938C6"));
						var arg =
							new ConstructorArgument("userConnection", currentUserConnection);
						// The converter is resolved with the per-user connection. It builds the
						// final-status filter from the entity after StatusId has been reset.
						var filter = ClassFactory
							.Get<IProcessDataContractFilterConverter>(arg)
							.GetActivityFinalStatusFilter(activityStatusColumn, activityEntity);

						// The activity is linked to the element before the listener is registered
						// for that element.
						activityEntity.SetColumnValue("ProcessElementId", currentElement.UId);
						currentUserConnection.IProcessEngine.AddProcessListener(activityEntity, currentElement.UId, filter);
						RestoreNotification(currentUserConnection, currentElement);
					}
					LogInfo("Success");
				} catch (Exception exc) {
					LogInfo($"Error: {exc}");
				}
			}
		}

		/// <summary>
		/// Counts SysProcessElementToDo rows with the notification's Id and publishes only when
		/// there are none, so repeated runs create no duplicate.
		/// </summary>
		private void RestoreNotification(UserConnection currentUserConnection, ProcessActivity element) {
			var notificationData = element.GetNotificationData();
			var notificationCount = new Select(currentUserConnection)
								.WithHints(Hints.NoLock)
								.Column(Func.Count("Id")).From("SysProcessElementToDo")
									.Where("Id").IsEqual(Column.Parameter(notificationData.Id))
									.ExecuteScalar<int>();
			if (notificationCount > 0) {
				return;
			}
			new ProcessNotifier(currentUserConnection).Publish(notificationData);
			LogInfo($"Notification for element {element.UId} created.");
		}

		public void ExecuteForUser(string userName, Action<UserConnection> action) {
			var sessionId = Guid.NewGuid().ToString();
			// The thread principal and the new connection share the same fresh session id. The
			// principal is not reset afterwards.
			Thread.CurrentPrincipal = TerrasoftPrincipal.Create(userName, sessionId);
			var userConnection = new UserConnection(this._mainUserConnection.AppConnection) {
				SessionId = sessionId
			};
			userConnection.Initialize();
			// Initialize runs before Login, and the connection is disposed when the action returns
			// or throws.
			userConnection.Login(userName);

			using (userConnection) {
				action(userConnection);
			}
		}


		private List<UserTaskInfo> GetBadActivities() {
			var result = new List<UserTaskInfo>();
			// Columns are read by position: 0 element UId, 1 activity id, 2 user name, 3 integer
			// flag.
			var spProcCheck = new StoredProcedure(_mainUserConnection, "tsp_GetProcessActivityStalled");
			using (DBExecutor dbExecutor = _mainUserConnection.EnsureDBConnection()) {
				using (IDataReader reader = spProcCheck.ExecuteReader(dbExecutor)) {
					while (reader.Read()) {
						var task = new UserTaskInfo {
							ElementUId = reader.GetGuid(0),
							ActivityId = reader.GetGuid(1),
							UserName = reader.GetString(2),
							IsWrongResultSelected = Convert.ToBoolean(reader.GetInt32(3))
						};
						result.Add(task);
					}
				}
			}
			return result;
		}

		#region class UserTaskInfo

		/// <summary>
		/// Holds one row of the stalled-activity procedure's result.
		/// </summary>
		class UserTaskInfo {

			/// <summary>Идентификатор элемента бизнес-процесса BpmnIdentifier.</summary>
			public Guid ElementUId { get; set; }

			/// <summary>Идентификатор задачи Activity.</summary>
			public Guid ActivityId { get; set; }

			/// <summary>Имя пользователя, ожидающего запуск задачи.</summary>
			public string UserName { get; set; }

			/// <summary>Выбрана ли в задаче точка, вызывающа неожиданное завершение.</summary>
			public bool IsWrongResultSelected { get; set; }
		}
		#endregion class UserTaskInfo
	}
}
