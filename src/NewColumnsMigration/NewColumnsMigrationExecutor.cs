/*
 * Runs the process data status migration: after a possible dry-run check it indexes the Status
 * columns of SysProcessData and SysProcessElementData, optionally creates backup tables, then
 * passes batch size and deadline to the helpers that fill statuses, fill
 * SubProcessSchemaElementUId and insert missing element data, in that order. RestartDcmCases is a
 * separate entry point that cancels and reruns the case processes tied to one record. Both entry
 * points call InitMsgLog first so their LogInfo output also reaches the message logger.
 */
using Common.Logging;
using ProcessDataStatusMigration.NewColumnsMigration;
using Terrasoft.Common;
using Terrasoft.Core;
using Terrasoft.Core.Configuration;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;
using Terrasoft.Core.Process;
using Terrasoft.Core.Store;
using Terrasoft.Sync;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;

namespace ProcessDataStatusMigration {
	internal static class OracleConsts {
		/// <summary>
		/// Largest number of items allowed in one Oracle IN list, kept as a shared constant.
		/// </summary>
		public static int OracleInMaxItems { get; } = 1000;
	}

	public class NewColumnsMigrationExecutor : BaseExecutor, IExecutor {
		/// <summary>
		/// IsIndexed must be set on the loaded schema before the actions are built, otherwise no
		/// difference is found; with no actions the index already exists and nothing runs.
		/// </summary>
		void InitIndexOnStatusColumn(UserConnection userConnection, string entitySchemaName) {
			var esqSchema = userConnection.EntitySchemaManager.GetInstanceByName(entitySchemaName);
			esqSchema.Columns.GetByName("Status").IsIndexed = true;
			var actions = new DBMetaActionCollection(userConnection);
			actions.UserConnection.DBMetaScript.AddEntitySchemaSavingActions(actions, esqSchema, false);
			if (actions.Count > 0) {
				LogInfo($"Creating index for {esqSchema.Name}.Status column");
				actions.Execute();
				LogInfo($"Index for {esqSchema.Name}.Status column created");
			} else {
				LogInfo($"{esqSchema.Name}.Status column already has index");
			}
		}

		public void RestartDcmCases(UserConnection userConnection, Guid entityId, string entitySchemaName) {
			InitMsgLog(userConnection);
			LogInfo($"RestartDcmCases for {entitySchemaName} {entityId} started");
			var entitySchema = userConnection.EntitySchemaManager.GetInstanceByName(entitySchemaName);
			var entity = entitySchema.CreateEntity(userConnection);
			// Record not found: nothing is restarted and no finish message is logged.
			if (!entity.FetchFromDB(entityId, true)) {
				return;
			}

			// Finds processes whose elements listen for this record's entity via
			// SysEntityCommonPrcEl, keeping only those whose schema belongs to the DCM schema
			// manager.
			var query = new Select(userConnection)
				.Column("process", "Id").As("ProcessId")
				.Column("schema", "UId").As("ProcessSchemaUId")
				.From("SysEntityCommonPrcEl").As("signal")
				.InnerJoin("SysProcessElementData").As("el").On("el", "Id").IsEqual("signal", "ProcessElementId")
				.InnerJoin("SysProcessData").As("process").On("process", "Id").IsEqual("el", "SysProcessId")
				.InnerJoin("SysSchema").As("schema").On("schema", "Id").IsEqual("process", "SysSchemaId")
				.Where("RecordId").IsEqual(Column.Parameter(entityId))
				.And("EntitySchemaUId").IsEqual(Column.Parameter(entitySchema.UId))
				.And("schema", "ManagerName").IsEqual(Column.Parameter("DcmSchemaManager")) as Select;
			// Rows are collected first so that cancelling and starting processes happens after the
			// reader has finished.
			var casesToCancel = new List<Tuple<Guid, string>>();
			query.ExecuteReader((reader) => {
				var dcmSchemaUId = reader.GetColumnValue<Guid>("ProcessSchemaUId");
				var processId = reader.GetColumnValue<Guid>("ProcessId");
				// Rows with an empty process Id are skipped.
				if (processId.IsEmpty()) {
					return;
				}
				casesToCancel.Add(Tuple.Create(dcmSchemaUId, processId.ToString()));
			});
			var engine = userConnection.ProcessEngine;
			foreach (var item in casesToCancel) {
				// Rows whose DCM schema can't be found are ignored. Each remaining row starts a
				// new case, so two rows for the same schema start two cases.
				var dcmSchema = userConnection.DcmSchemaManager.FindInstanceByUId(item.Item1);
				if(dcmSchema != null) {
					var processId = item.Item2;
					LogInfo($"Canceling process {processId}");
					// If the old process can't be found the null check skips cancelling, and the
					// new case is still started.
					engine.FindProcessByUId(processId, true)?.CancelExecution();
					engine.RunDcmProcess(entityId, dcmSchema);
				}
			}
			LogInfo($"RestartDcmCases finished");
		}

		public void Execute(UserConnection userConnection) {
			InitMsgLog(userConnection);
			LogInfo("ProcessDataStatusMigrationTool started (v. 11.09.2018)");
			// A dry run only checks that the two schemas load; no index, table or data is changed.
			if (CheckDryRun(userConnection)) {
				return;
			}
			InitIndexOnStatusColumn(userConnection, "SysProcessData");
			InitIndexOnStatusColumn(userConnection, "SysProcessElementData");
			// Defaults to true when the setting is missing; when false the backup tables are not
			// created and the helper is told not to fix DCM transitions.
			var enableFixDcmTransitions = SysSettings.GetValue(userConnection, "FixElementsDataStatus_EnableFixDcmTransitions", true);

			if (enableFixDcmTransitions) {
				InitBackupTable(userConnection, new FlowVisitorsBackupSchema(userConnection.SystemEntitySchemaManager), LogInfo);
				InitBackupTable(userConnection, new SysProcessElementDataBackupSchema(userConnection.SystemEntitySchemaManager), LogInfo);
			}

			// Batch size and deadline are read once and shared by every step below.
			var rowsCount = GetRowsCount(userConnection);
			LogInfo($"Batch size:  {rowsCount}");
			var timeoutDate = GetTimeoutDate(userConnection);
			try {
				LogInfo("Filling statuses");
				var migrationHelper = new NewColumnsMigrationHelper(userConnection, LogInfo, rowsCount);
				// Status filling runs before the SubProcessSchemaElementUId and leaking element
				// steps, and all three work against the same deadline.
				migrationHelper.FixElementsData(timeoutDate, enableFixDcmTransitions);

				LogInfo("Filling SubProcessSchemaElementUId");
				var subProcessMigrationTool = new SubProcessSchemaElementUIdMigrationTool(rowsCount, timeoutDate, LogInfo, userConnection);
				subProcessMigrationTool.Execute();
				var leakingDataInsertExecutor = new InsertLeakingElementsData.ProcessElementDataInsertExecutor();
				leakingDataInsertExecutor.InternalExecute(userConnection, LogInfo);
			} catch (Exception e) {
				// Чтебы не затерать логи. Кидаем ошибку ПОСЛЕ логирования
				LogInfo("ERROR:");
				LogInfo(e.ToString());
				// A bare throw keeps the original stack trace.
				throw;
			}
			LogInfo("ProcessDataStatusMigrationTool finished");
		}

		/// <summary>
		/// Any non-blank DryRun environment value turns the run into a check; reaching the success
		/// message means both schema lookups returned without error.
		/// </summary>
		private bool CheckDryRun(UserConnection userConnection) {
			var toolDryRun = Environment.GetEnvironmentVariable("DryRun");
			if (!string.IsNullOrWhiteSpace(toolDryRun)) {
				LogInfo("Dry run check started");
				userConnection.EntitySchemaManager.GetInstanceByName("SysProcessData");
				userConnection.EntitySchemaManager.GetInstanceByName("SysProcessElementData");
				LogInfo("Dry run check success");
				return true;
			}
			return false;
		}
	}
}
