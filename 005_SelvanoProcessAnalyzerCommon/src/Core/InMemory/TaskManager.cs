/*
 * Brokers work between server-side scripts and on-premise gateways. A gateway registers under a
 * name and project and receives a task pool id. AddTask queues a task on a gateway found by
 * project and name; GetTasks hands queued tasks to the polling gateway and records any attached
 * data flow. ImportStreamedDataFrameToDataFlow feeds uploaded chunks, logs, errors and completion
 * into that recorded flow, and PerformTaskUsingOnPremiseGateway ties these together by queuing a
 * task and collecting its data flow.
 */
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    public class TaskManager
    {
        private readonly InMemoryCore _core;
        /// <summary>
        /// Keyed by task pool id. Entries are removed by UnregisterGateway and by the removal
        /// callback each gateway receives at construction.
        /// </summary>
        private readonly ConcurrentDictionary<string, OnPremiseGateway> _gateways = new ConcurrentDictionary<string, OnPremiseGateway>();        
        /// <summary>
        /// Data flows handed out through GetTasks, keyed by data flow id; code here removes an
        /// entry only when a chunk arrives with dataFlowCompleted set.
        /// </summary>
        private readonly ConcurrentDictionary<string, DataFlow> _registeredDataFlows = new ConcurrentDictionary<string, DataFlow>();
        public TaskManager(InMemoryCore core)
        {
            _core = core;
        }

        /// <summary>
        /// Called by a polling gateway. An unknown pool id throws GatewayNotFound; otherwise, after
        /// a read-permission check on the gateway's project (0 when it has none), the heartbeat is
        /// reset and the gateway's tasks are returned, each taken task passing through the
        /// callback.
        /// </summary>
        public IList<ClientTask> GetTasks(string taskPoolId)
        {
            if (!_gateways.TryGetValue(taskPoolId, out var gateway))
            {
                throw GatewayNotFound.Make(taskPoolId,
                    $"Unable to find task pool with id {taskPoolId}");
            }

            _core.SessionManager.CheckUserPermissionForProject(Constants.PERMISSIONS_READ, gateway.ProjectId ?? 0);

            // Polling restarts the gateway's heartbeat timer with
            // OnPremiseGatewayWithoutHeartbeatTimeout.
            gateway.ResetHeartbeat(Constants.OnPremiseGatewayWithoutHeartbeatTimeout);

            var tasks = gateway.GetTasks((clientTask, dataFlow) =>
            {
                if (dataFlow != null)
                {
                    // Recording the flow here lets later uploads, which carry only the flow id,
                    // find it in ImportStreamedDataFrameToDataFlow.
                    _registeredDataFlows[dataFlow.Id] = dataFlow;

                    dataFlow.LogWriterAction?.Invoke(null,
                        DateTime.Now,
                        $"On-premise gateway has taken the data flow {dataFlow.Id} from task pool {gateway.Name} in project {gateway.ProjectId} to be processed on-premise.",
                        ErrorCode.Info);
                }

                Log.WriteLogEntry(
                    $"On-premise gateway from session {_core.SessionManager.CurrentSession.Id} has taken a task of type {clientTask.Type} from task pool {gateway.Name} in project {gateway.ProjectId} to be processed on-premise.",
                    ErrorCode.Info);
            });

            return tasks;
        }

        /// <summary>
        /// When a script id is given, that script's project id replaces the passed projectId. After
        /// a read-permission check, with a null project checked as 0, a new gateway is added under
        /// its task pool id and that id is returned for later polling.
        /// </summary>
        public string RegisterGateway(string name, long? projectId, long? scriptId)
        {
            if (scriptId != null)
            {
                projectId = _core.GetScript(scriptId.Value).ProjectId;
            }

            _core.SessionManager.CheckUserPermissionForProject(Constants.PERMISSIONS_READ, projectId ?? 0);

            var gateway = new OnPremiseGateway(name, projectId,
                (gtw) => _gateways.Remove(gtw.TaskPoolId, out var removedGateway));
            // TryAdd returns false when the task pool id is already present, and registration is
            // then refused.
            if (!_gateways.TryAdd(gateway.TaskPoolId, gateway))
            {
                throw UnsupportedOperation.Make(
                    $"A on-premise gateway having name {name} has already been registered for project having id {projectId ?? 0}");
            }

            Log.WriteLogEntry(
                $"Registered a new on-premise gateway named {gateway.Name} in project {gateway.ProjectId} having task pool id {gateway.TaskPoolId} by session {_core.SessionManager.CurrentSessionId}.",
                ErrorCode.Info);

            gateway.ResetHeartbeat(Constants.OnPremiseGatewayWithoutHeartbeatTimeout);

            return gateway.TaskPoolId;
        }

        /// <summary>
        /// An unknown id returns without effect. Only the call whose TryRemove succeeds disposes
        /// the gateway, so two racing calls dispose it once.
        /// </summary>
        public void UnregisterGateway(string onPremiseGatewayId)
        {
            if (!_gateways.TryGetValue(onPremiseGatewayId, out var gateway))
            {
                return;
            }

            _core.SessionManager.CheckUserPermissionForProject(Constants.PERMISSIONS_READ, gateway.ProjectId ?? 0);

            if (_gateways.TryRemove(onPremiseGatewayId, out gateway))
            {
                gateway.Dispose();
            }
        }

        /// <summary>
        /// A null or empty name throws, and so does finding no match. A match needs equal
        /// ProjectId, where null matches only null, and an exact, case-sensitive name.
        /// </summary>
        private OnPremiseGateway GetGatewayByName(long? projectId, string onPremiseGatewayName)
        {
            if (string.IsNullOrEmpty(onPremiseGatewayName))
            {
                throw UnsupportedOperation.Make(
                    $"On-premise gateway has not been configured. Perhaps you should use ScriptLauncher with UseLegacyClientSideImport set to false in order to perform this operation?");
            }

            var gateway = _gateways.Values.FirstOrDefault(item =>
                item.ProjectId == projectId &&
                item.Name == onPremiseGatewayName);

            if (gateway == null)
            {
                throw UnsupportedOperation.Make(
                    $"Unable to get on-premise gateway named {onPremiseGatewayName} for project having id {projectId}");
            }

            return gateway;
        }

        public void AddTask(long? projectId, string onPremiseGatewayName, ClientTask task)
        {
            _core.SessionManager.CheckUserPermissionForProject(Constants.PERMISSIONS_READ, projectId ?? 0);

            var gateway = GetGatewayByName(projectId, onPremiseGatewayName);

            gateway.AddTask(task);
        }

        /// <summary>
        /// Receives one uploaded chunk for a data flow. If the flow is unknown or already
        /// completed, the method logs the attempt with any on-premise log entries, writes that
        /// message into the script's latest log record when permitted, and throws. Otherwise it
        /// checks permission on the flow's project, appends the log and frame, fails the flow if an
        /// error was sent, and completes and unregisters it when dataFlowCompleted is set.
        /// </summary>
        public void ImportStreamedDataFrameToDataFlow(string responseDataFlowId, Stream stream, bool dataFlowCompleted, string log, string dataFlowError, long? scriptId)
        {
            // The frame is deserialized before the lookup, so its row and column counts can be
            // reported even for a rejected chunk.
            var frame = SimpleDataTable.DeserializeUnsafe(stream);

            if(!_registeredDataFlows.TryGetValue(responseDataFlowId, out var registeredDataFlow) || registeredDataFlow.IsCompleted)
            {
                var message = $"{DateTime.Now:O} \t{ErrorCode.Error} \t{(scriptId != null? scriptId : "null")} \t" +
                    (dataFlowError == null ? $"An attempt was made to import {(dataFlowCompleted ? "the last" : "a")} chunk ({frame.Rows.Count} rows, {frame.Columns.Count} columns) of data to data flow {responseDataFlowId} after it had been closed in the server-side." :
                    $"An attempt was made to set data flow {responseDataFlowId} to error state due to error in on-premise side: {dataFlowError} after it had been closed in the server-side.");

                if (!string.IsNullOrWhiteSpace(log))
                {
                    message += " On-premise log had the following entries:" + Environment.NewLine;
                    // log is parsed as a JSON array of objects; each one is split into time, code
                    // and text and written as one tab-separated line starting with
                    // "RemoteClient:".
                    var logRecords = Newtonsoft.Json.Linq.JArray.Parse(log);
                    var string_builder = new System.Text.StringBuilder();
                    var time = default(DateTime);
                    string logEntry = null;
                    var errorCode = default(ErrorCode);
                    foreach (var logRecord in logRecords.Cast<Newtonsoft.Json.Linq.JObject>())
                    {
                        DataFlow.ExtractLogEntryParts(logRecord, out time, out logEntry, out errorCode);
                        string_builder.AppendLine($"RemoteClient: \t{time:O} \t{errorCode} \t{logEntry}");
                    }
                    message += string_builder;
                }

                Log.WriteLogEntry(message, ErrorCode.Error);

                if (scriptId != null)
                {
                    using (PaContext context = PaContext.CreateContextForConnectionString(_core.ConnectionString))
                    {
                        long? scriptLogId = Common.CoreObject.Script.GetMaxScriptLogIdForScriptRun(context, (long)scriptId);
                        // Only the log of a script the user may read (as GetScripts filters) is written.
                        if (scriptLogId != null && Common.CoreObject.Script.GetScripts(_core, context, new[] { scriptId.Value }, null, false).Any())
                        {
                            Common.CoreObject.Script.UpdateLogRecord(context, scriptLogId.Value, null, message, null, null, true);
                        }
                    } // using 
                }

                throw UnsupportedOperation.Make("Unable to find a DataFlow having id " + responseDataFlowId);
            }

            _core.SessionManager.CheckUserPermissionForProject(Constants.PERMISSIONS_READ, registeredDataFlow.ProjectId ?? 0);

            if (log != null)
            {
                registeredDataFlow.AddLog(log);
            }

            // The frame is added before Fail, so an erroring chunk's rows are still passed to the
            // flow.
            registeredDataFlow.Add(frame);

            if (dataFlowError != null)
            {
                registeredDataFlow.Fail(dataFlowError);

                var message = $"Data flow {registeredDataFlow.Id} was set to error state due to error in on-premise side: {dataFlowError}.";
                registeredDataFlow.LogWriterAction?.Invoke(null,
                    DateTime.Now,
                    message,
                    ErrorCode.Error);

                Log.WriteLogEntry(message, ErrorCode.Error);
            }

            if (frame.Rows.Count > 0)
            {
                var message = $"On-premise gateway has imported a chunk ({frame.Rows.Count} rows, {frame.Columns.Count} columns) of data to data flow {registeredDataFlow.Id}.";
                registeredDataFlow.LogWriterAction?.Invoke(null,
                    DateTime.Now,
                    message,
                    ErrorCode.Info);

                Log.WriteLogEntry(message, ErrorCode.Info);
            }

            // Completion is handled last. Removing the flow from _registeredDataFlows sends any
            // later chunk for this id down the rejection path above.
            if (dataFlowCompleted)
            {
                registeredDataFlow.Complete();

                _registeredDataFlows.Remove(responseDataFlowId, out var removedValue);

                var message = "Data flow " + registeredDataFlow.Id + " was set to completed state.";
                registeredDataFlow.LogWriterAction?.Invoke(null,
                    DateTime.Now,
                    message,
                    ErrorCode.Info);

                Log.WriteLogEntry(message, ErrorCode.Info);
            }
        }

        /// <summary>
        /// Queues the task on the named gateway, then calls Collect on the task's data flow with
        /// the current cancellation token. On an idle timeout, the current operation is cancelled
        /// and OperationAborted is thrown; on a flow error, a PasqlError carrying the flow's error
        /// is thrown; otherwise the collected table is returned.
        /// </summary>
        public SimpleDataTable PerformTaskUsingOnPremiseGateway(long? projectId,
            string onPremiseGateway,
            DataFlowWorkItemTask clientTask,
            Action<string> addErrorLogEntryAction)
        {
            AddTask(projectId, onPremiseGateway, clientTask);

            var cancellationToken = ProgressHelper.CancellationToken;
            var dataFlow = clientTask.DataFlow;
            var result = dataFlow.Collect(cancellationToken);

            if (dataFlow.IdleTimeoutTriggered)
            {
                // The placeholder is filled with ClientSideOperationWithoutHeartbeatTimeout, the
                // same value written to the error log entry.
                const string message =
                    "Operation was cancelled due to heartbeat not being received within last {0} ms.";
                addErrorLogEntryAction(
                    string.Format("Client side heartbeat not received within {0} ms. Aborting script.",
                        Constants.ClientSideOperationWithoutHeartbeatTimeout));
                _core.CancelOperation(null, new[] { ProgressHelper.Handler.GetCurrentOperationId() });
                throw OperationAborted.Make(
                    string.Format(message, Constants.ClientSideOperationWithoutHeartbeatTimeout),
                    global::Selvano.Utils.ExceptionCodes.HeartBeatNotReceived);
            }
            if (dataFlow.HasError)
            {
                addErrorLogEntryAction("Client side execution had error.");
                var exception = PasqlError.Make("Client Exception", "Pasql error.");
                // The fault detail's Context is set to the data flow's error text, so that text
                // goes with the exception.
                ExceptionUtils.HandleSubclassedFaultExceptionDetail<ErrorContext>(exception, detail => detail.Context = dataFlow.Error);
                throw exception;
            }

            return result;
        }
    }
}
