using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// Progress handler of the operations that the in-memory core runs for a session: the operation and its
    /// progress are kept by the core's operation log.
    /// </summary>
    public class CoreClient : CoreClientBase
    {
        private readonly InMemoryCore _core;
        private readonly Session.Session _session;
        private long _operationId;

        public CoreClient(Session.Session session, InMemoryCore core = null) : base(session)
        {
            _session = session;
            _core = core ?? (InMemoryCore)CoreInterface.Instance;
        }

        public override bool OperationCanceled { get; protected set; }

        public override long InitializeProgressHandler(ModelViewId ids, string operationName, string addtitionalData, long maxValue, bool isConnectionAttempt)
        {
            base.InitializeProgressHandler(ids, operationName, addtitionalData);
            _operationId = _core.StartOperation(_session?.Id, _session?.UserId, _session?.UserIpAddress, ids, operationName, addtitionalData, maxValue, false);
            return _operationId;
        }

        public override long GetCurrentOperationId() => _operationId;

        public override void IncreaseProgressMaximum(long amount, bool ensureMinimumRemainingSteps = false)
            => _core.IncreaseProgressMaximum(_operationId, amount, ensureMinimumRemainingSteps);

        /// <summary>
        /// An advance (also by zero, as ProgressHelper.CheckOperationAborted makes it) first aborts an operation that was cancelled.
        /// </summary>
        public override void AdvanceProgress(long amount = 1)
        {
            CheckIfOperationCanceled();
            _core.AdvanceProgress(_operationId, amount);
        }

        public override void PushProgressLevel() => _core.PushProgressLevel(_operationId);

        public override void PopProgressLevel() => _core.PopProgressLevel(_operationId);

        public override void AddMessage(string messageType, string message, bool forced = false) => Log.WriteLogEntry($"{messageType} {message}");

        public override void UpdateLastMessagePollingTime(DateTime lastMessagePollingTime) => _core.UpdateTheLastPollingTime(_operationId, lastMessagePollingTime);

        public override bool OnException(Exception exception)
        {
            _core.OnOperationException(this, exception);
            return false;
        }

        public override void CancelOperation()
        {
            OperationCanceled = true;
            _core.CancelOperation(_session?.Id, new[] { _operationId });
        }

        public override void OnOperationAborted()
        {
            OperationCanceled = true;
        }

        public override void CheckIfOperationCanceled() => _core.OperationManager.CheckIfOperationCancelled(_operationId);

        /// <summary>
        /// The operation ends: its end time, and its cancellation when it was cancelled.
        /// </summary>
        public override void FinishProgressHandler()
        {
            if (_operationId != 0)
                _core.OperationManager.EndOperation(_operationId, OperationCanceled, OperationWrapper?.OperationData, _session?.Id);
        }

        /// <summary>
        /// The service has no progress window.
        /// </summary>
        public override void HideProgress()
        {
        }

        public override void SetProgressTopMost(bool isTopMost)
        {
        }

        public override void OnFirstOperationProgressReceived(OperationProgress progress)
        {
        }

        /// <summary>
        /// A call that runs in the background as an operation of its own; the service finds it by its operation id.
        /// </summary>
        public class Worker
        {
            public Worker(ComplexOperationWrapper operation)
            {
                Operation = operation;
            }

            public ComplexOperationWrapper Operation { get; }
        }

        public static class Client
        {
            /// <summary>
            /// The calls running in the background by operation id ("WorkerOperationId" of their request).
            /// </summary>
            public static readonly ConcurrentDictionary<string, Worker> Workers = new ConcurrentDictionary<string, Worker>();

            public static class Commands
            {
                /// <summary>
                /// Parameter names of the user calls (GetUsers, SetUser).
                /// </summary>
                public enum UserCommands
                {
                    UsersOnly,
                    GroupsOnly,
                    IncludeRoles,
                    AddRoles,
                    RemoveRoles,
                    AddGroups,
                    RemoveGroups
                }
            }

            /// <summary>
            /// Parameter names of the user's own calls (SetUser with a new password).
            /// </summary>
            public enum TeamsCommands
            {
                Password
            }
        }

        /// <summary>
        /// Runs a call of the session as an operation of the core: the session is the current one of the thread,
        /// the operation gets the function name and the request parameters, and the function gets the operation id.
        /// In the background the call is registered in <see cref="Client.Workers"/> while it runs, and the default value is returned.
        /// </summary>
        public static long? GetOperationIdByWorkerOperationId(string workerOperationId)
            => workerOperationId != null && Client.Workers.TryGetValue(workerOperationId, out var worker) ? worker.Operation.OperationId : null;

        /// <summary>
        /// Runs a call of the session as an operation of the core (see above).
        /// </summary>
        public static T CoreInterfaceCallWrapper<T>(Func<long?, T> func, Session.Session session, ModelViewId ids, string additionalData, string functionName,
            bool runInBackground, bool startOperation, InMemoryCore core, int timeout, object requestBody, bool logRequestBody, IDictionary<string, string> requestParameters)
        {
            if (logRequestBody && requestBody != null)
                Log.WriteLogEntry($"{functionName} request body: {JToken.FromObject(requestBody)}");

            T Run()
            {
                core.SessionManager.SetSessionForChildThread(session);
                if (!startOperation)
                    return func(null);

                using var operation = new ComplexOperationWrapper(session, new CoreClient(session, core), ids, functionName,
                    additionalData ?? Utils.GetAdditionalDataString(requestParameters));
                var workerKey = operation.OperationId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (runInBackground)
                    Client.Workers[workerKey] = new Worker(operation);
                // A query with a QueryIdentifier is kept under the server session of its client, where
                // api/analysis/cancel and a later query asking to cancel earlier ones with the identifier find it.
                var serverSessionId = core.SessionManager.CurrentServerSessionId;
                core.PossiblyCancelOperationsBeforeQuery(serverSessionId, requestParameters);
                core.AddOperation(serverSessionId, operation.OperationId, requestParameters);
                try
                {
                    return func(operation.OperationId);
                }
                catch (FaultException<OperationAborted>)
                {
                    operation.OnOperationAborted();
                    throw;
                }
                catch (AggregateException e) when (e.Flatten().InnerExceptions.All(inner => inner is FaultException<OperationAborted>))
                {
                    // the parallel parts of a cancelled operation each abort: the operation was aborted
                    operation.OnOperationAborted();
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.Flatten().InnerExceptions[0]).Throw();
                    throw;
                }
                catch (Exception e)
                {
                    operation.OnException(e);
                    throw;
                }
                finally
                {
                    Client.Workers.TryRemove(workerKey, out _);
                    core.RemoveOperation(serverSessionId, operation.OperationId, requestParameters.GetParameterValue("QueryIdentifier"));
                }
            }

            if (!runInBackground)
                return Run();

            var task = Task.Run(Run);
            return timeout > 0 && task.Wait(timeout) ? task.Result : default;
        }
    }
}
