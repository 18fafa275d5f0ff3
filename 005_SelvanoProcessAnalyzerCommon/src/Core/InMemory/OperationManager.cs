/*
 * Tracks the lifecycle and cancellation of long-running operations, recording each one both as a
 * row in the operation status table and as an entry in an in-memory dictionary of cancellation
 * flags. StartOperation inserts the row and registers its id locally. CancelOperation sets the
 * cancel flags locally and in the database. A one-shot timer, re-armed after every run, copies
 * cancellations made by other application instances from the database into the local flags.
 * Working code calls CheckIfOperationCancelled, which reads only those local flags and throws when
 * it finds a cancel. EndOperation then stamps the end time and drops the local entry, and helpers
 * run work under built-in or background sessions.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Script;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using static Selvano.Utils.Constants;
using static Selvano.Utils.ProgressHelper;
using static Selvano.Utils.Functions;
using static Selvano.ProcessAnalyzer.Common.Sql.Entities.PaContext;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    public class OperationManager
    {
        /// <summary>
        /// Delay before the first poll and between the end of one poll and the start of the next;
        /// the poller also passes it to OperationWrapper with its database call.
        /// </summary>
        private const int OPERATION_CANCELLATION_POLLING_INTERVAL_MS = 1000;
        /// <summary>
        /// Supplies the database access, the session manager, the model manager and the database
        /// version used by every method here.
        /// </summary>
        private readonly InMemoryCore _inMemoryCore;

        /// <summary>
        /// Operations being processed, along with
        /// cancellation request flags.
        /// </summary>
        private ConcurrentDictionary<long, OperationStatus.FlagsType> _runningOperations = new();

        /// <summary>
        /// Static, so every OperationManager in the process reads and writes the same mapping from
        /// sessions and query identifiers to operation ids.
        /// </summary>
        private static readonly OperationRegistry CoreOperationRegistry = new OperationRegistry();

        // Single registry instance shared across all OperationManager instances
        private OperationRegistry OperationRegistry => CoreOperationRegistry;

        #region Dispose
        // Flag: Has Dispose already been called?
        private volatile bool _disposed;

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
            // Nothing is left for the finalizer to do once explicit disposal has stopped the
            // timer.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Used for disposing all necessary things when it is time to dispose this object explicitly
        /// by calling <see cref="Dispose()" />.
        /// </summary>
        /// <param name="disposing">
        /// True if disposing was initiated from calling <see cref="Dispose()" />.
        /// False if disposing is done by garbage collector.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Only explicit disposal does work; the finalizer path touches no managed objects such
            // as the timer.
            if (disposing)
            {
                // Set before taking the lock, so a poll callback already waiting on the lock sees
                // it on entry and returns without re-arming the timer.
                _disposed = true;
                // Shares the poller's lock, so the timer cannot be disposed in the middle of a
                // poll that is about to call Change on it.
                lock (_operationPollerLock)
                {
                    _workerTimer?.Dispose();
                    // Cleared so the null-conditional Change at the end of any later poll does
                    // nothing.
                    _workerTimer = null;
                }
            }
        }

        /// <summary>
        /// Finalizer. Used for disposing all necessary resources in the case <see cref="Dispose()" />
        /// didn't happen.
        /// </summary>
        ~OperationManager()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Runs as a one-shot timer with period Infinite that each poll re-arms, so polls never
        /// overlap even when a database call is slow.
        /// </summary>
        private Timer _workerTimer;
        private object _operationPollerLock = new();
        public OperationManager(InMemoryCore inMemoryCore)
        {
            _inMemoryCore = inMemoryCore;
            // The first poll fires after one interval and never repeats on its own;
            // OperationCancellationPoller schedules each following run.
            _workerTimer = new Timer(OperationCancellationPoller, null, OPERATION_CANCELLATION_POLLING_INTERVAL_MS, Timeout.Infinite);
        }

        private void OperationCancellationPoller(object b)
        {
            lock (_operationPollerLock)
            {
                // Returning here without re-arming the timer ends polling for good.
                if (_disposed)
                {
                    return;
                }

                // Fetch operations started in the current process along with their cancellation request flag.
                var operationsToTrack = _runningOperations
                            .Where(op => !op.Value.HasFlag(OperationStatus.FlagsType.Canceled))
                            .Select(op => op.Key)
                            .ToList();

                // With nothing to track, or with periodic database updates turned off, the
                // database is skipped, but the timer is still re-armed below.
                if (operationsToTrack.Count > 0 && SessionManager.EnablePeriodicDatabaseUpdates)
                {
                    try
                    {
                        //Check if any of the operations have been canceled in the database
                        //(sent to cancel from another instance of the application)
                        var databaseCancellationFlags = OperationWrapper(_inMemoryCore, dbContext =>
                        {
                            return dbContext.OperationStatuses
                                .Where(o => operationsToTrack.Contains(o.Id) && (o.Flags & OperationStatus.FlagsType.Canceled) == OperationStatus.FlagsType.Canceled)
                                .Select(o => new { o.Id, o.Flags })
                                .ToList();
                        }, nameof(OperationCancellationPoller), OPERATION_CANCELLATION_POLLING_INTERVAL_MS);

                        // Counts every returned row. For example, with 5 tracked operations of
                        // which 2 were canceled elsewhere, the log reads "Number of operations
                        // being processed: 5 (of which 2 are being cancelled)".
                        var numberOfCanceledOperationStatuses = 0;
                        foreach (var operation in databaseCancellationFlags)
                        {
                            // Update the cancellation request flags for the operation if it
                            // was canceled in another process.
                            if (_runningOperations.TryGetValue(operation.Id, out var knownCancellationFlags))
                            {
                                // A compare-and-swap that copies the database flags, including
                                // CanceledByNewQuery, only if the local value is still the one
                                // just read. If another thread canceled or removed the entry in
                                // between, that change wins.
                                _runningOperations.TryUpdate(operation.Id, operation.Flags.Value, knownCancellationFlags);
                            }
                            numberOfCanceledOperationStatuses++;
                        }

                        var message = (numberOfCanceledOperationStatuses != 0) ?
                            $"Number of operations being processed: {operationsToTrack.Count} (of which {numberOfCanceledOperationStatuses} {((numberOfCanceledOperationStatuses > 1) ? "are" : "is")} being cancelled)"
                            : $"Number of operations being processed: {operationsToTrack.Count}";

                        Log.WriteLogEntry(message, functionName: MethodBase.GetCurrentMethod().GetMethodNameForLogging());
                    }
                    catch (Exception exception)
                    {
                        // Errors are logged and swallowed so that execution reaches the re-arm and
                        // polling carries on next interval.
                        Log.WriteLogEntryForException(exception, null, null, methodName: nameof(OperationCancellationPoller));
                    }
                }

                // Re-armed while still holding the lock, and skipped once Dispose has nulled the
                // timer.
                _workerTimer?.Change(OPERATION_CANCELLATION_POLLING_INTERVAL_MS, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Starts operation and writes operation start to <c>InMemory</c>database.
        /// </summary>
        /// <param name="sessionId">Id of session</param>
        /// <param name="ids">Ids to identify the model and view.</param>
        /// <param name="operationName">Name of operation.</param>
        /// <param name="additionalData">Additional data to write to log.</param>
        internal long StartOperation(string sessionId, int? userId, ModelViewId ids, string operationName, object additionalData)
        {
            // The id is registered locally only after the database insert has succeeded and
            // returned it. Starting with flags None makes the operation visible to the poller and
            // to CheckIfOperationCancelled.
            return OperationWrapper(_inMemoryCore, dbContext =>
            {
                var operationId = dbContext.WriteOperationLogEntry(sessionId, userId, ids, operationName, additionalData, _inMemoryCore.DatabaseVersion);
                _runningOperations[operationId] = OperationStatus.FlagsType.None;
                Log.WriteLogEntry($"Started operation {operationId}", functionName: MethodBase.GetCurrentMethod().GetMethodNameForLogging());
                return operationId;
            }, nameof(StartOperation));
        }

        /// <summary>
        /// Writes message to operation table. Model must be selected.
        /// </summary>
        /// <param name="message">Message to write.</param>
        /// <param name="parameters">Method parameters.</param>
        /// <param name="exception">Exception to write. First line is written to message and whole exception to additional data.</param>
        internal void WriteOperationLogEntry(string message, IDictionary<string, string> parameters = null, Exception exception = null, int? userId = null, [CallerMemberName] string caller = null)
        {
            // Forwards the caller's own member name, so the entry names the method that logged
            // rather than this overload, and it records no model or view ids.
            WriteOperationLogEntry(
                sessionId: _inMemoryCore.SessionManager.CurrentSessionId,
                userId: userId,
                ids: null,
                parameters: parameters,
                message: message,
                exception: exception,
                caller: caller);
        }

        /// <summary>
        /// Writes message to operation table. Model must be selected.
        /// </summary>
        /// <param name="sessionId">SessionId of that session that initiated operation.</param>        
        /// <param name="ids">Ids to identify the model and view.</param>
        /// <param name="message">Message to write.</param>
        /// <param name="parameters">Method parameters.</param>
        /// <param name="exception">Exception to write. First line is written to message and whole exception to additional data.</param>
        internal void WriteOperationLogEntry(string sessionId, int? userId, ModelViewId ids, IDictionary<string, string> parameters = null, string message = null, Exception exception = null, DateTime? startTime = null, [CallerMemberName] string caller = null)
        {
            OperationWrapper(_inMemoryCore.ConnectionString, (PaContext dbContext) =>
            {
                // When no start time is given, start and end are both set to this same instant.
                var now = DateTime.Now;
                dbContext.WriteOperationLogEntry(sessionId, userId, ids, caller, parameters, _inMemoryCore.DatabaseVersion, startTime ?? now, now, message, exception);
            }, nameof(WriteOperationLogEntry));
        }

        /// <summary>
        /// Adds cancel flag to operation table model.
        /// </summary>
        /// <param name="operationIds">Ids of the operations to cancel. If null, the unfinished operations of the session are canceled.</param>        
        public void CancelOperation(string sessionId, IEnumerable<long> operationIds = null, bool canceledByNewQuery = false)
        {
            // Captured outside the database lambda so the log lines inside it carry this method's
            // name.
            var functionName = MethodBase.GetCurrentMethod().GetMethodNameForLogging();
            var operationIdsList = operationIds?.ToList();

            // An empty list cancels nothing, while a null list means every unfinished operation of
            // the session; the two cases must stay distinct.
            if (operationIdsList?.Count == 0)
                return;

            // CanceledByNewQuery is always set together with Canceled, so checks for Canceled
            // still match it.
            var flags = OperationStatus.FlagsType.Canceled;
            if (canceledByNewQuery)
                flags |= OperationStatus.FlagsType.CanceledByNewQuery;

            // The local flags change first, so CheckIfOperationCancelled in this process reacts at
            // once instead of waiting for the next poll. Ids not running here are skipped locally
            // but still updated in the database.
            operationIdsList?.Each(operationId =>
            {
                if (_runningOperations.TryGetValue(operationId, out var knownCancellationFlags))
                {
                    // Overwrites the whole flag value, and only when the entry still holds the
                    // value just read.
                    _runningOperations.TryUpdate(operationId, flags, knownCancellationFlags);
                }
            });

            OperationWrapper(_inMemoryCore, dbContext =>
            {
                IQueryable<DbOperationStatus> query;
                if (operationIdsList != null)
                {
                    var operationIdsStr = string.Join(",", operationIdsList);
                    Log.WriteLogEntry($"Canceling operations having ids: {operationIdsStr}", functionName: functionName);
                    // Rows with an end time are already finished and are never touched by the
                    // cancel.
                    query = dbContext.OperationStatuses.Where(o => operationIdsList.Contains(o.Id) && o.EndTime == null);
                }
                else
                {
                    Log.WriteLogEntry($"Canceling operations started by session: {sessionId}", functionName: functionName);
                    // Guid.Parse throws on a session id that is not a valid GUID, and that
                    // exception escapes CancelOperation.
                    var parsedSessionId = sessionId == null ? (Guid?)null : Guid.Parse(sessionId);
                    query = dbContext.OperationStatuses.Where(o => o.SessionId == parsedSessionId && o.EndTime == null);
                }

                // Wraps the transaction in the context's execution strategy, so a retrying
                // strategy can rerun the whole delegate, including BeginTransaction, after a
                // transient failure.
                var executionStrategy = dbContext.Database.CreateExecutionStrategy();
                executionStrategy.Execute(() =>
                {
                    using (var transaction = dbContext.Database.BeginTransaction())
                    {
                        // A deferred query that is embedded as a subquery in the script log
                        // update, so script logs are picked by the same filter as the operations.
                        var operationIdsToCancel = query.Select(operation => operation.Id);

                        // Cancel all script logs that are not yet cancelled
                        dbContext.ScriptLogs
                            .Where(log => log.OperationId.HasValue && operationIdsToCancel.Contains(log.OperationId.Value) && log.Type == (int)ScriptLog.TypeType.Script)
                            .ExecuteUpdate(update => update
                            .SetProperty(log => log.Flags, log => (log.Flags ?? 0) | (int)LogEntry.FlagsType.Canceled));

                        // A round-trip timestamp that is stored only when Message is null, so an
                        // existing message such as exception text is kept.
                        var currentTime = DateTime.Now.ToString("O");
                        query.ExecuteUpdate(s => s
                            .SetProperty(o => o.Flags, o => (o.Flags ?? OperationStatus.FlagsType.None) | flags)
                            .SetProperty(o => o.Message, o => o.Message != null ? o.Message : currentTime));

                        // Both updates commit together, or neither does.
                        transaction.Commit();
                    }
                });
            }, $"CancelOperation (Ids: {operationIdsList?.ToPrettyString()})");
        }

        /// <summary>
        /// None of the operations are cancelled until query has returned at least one row to client.
        /// </summary>
        public void CancelQueryOperation(string sessionId, IEnumerable<string> queryIdentifiers)
        {
            // Asks the registry which operations of the session match the given query identifiers.
            var operations = OperationRegistry.GetOperations(sessionId, queryIdentifiers);
            if (operations.Any())
            {
                // Passes explicit ids, so the null session id is never parsed or used as a filter.
                CancelOperation(null, operations);
            }
        }

        /// <summary>
        /// Common operation cancelling if same query has started to be executed more than once without 
        /// first query call being finished.
        /// </summary>
        internal void PossiblyCancelOperationsBeforeQuery(string sessionId, IDictionary<string, string> parameters)
        {
            // The shared registry decides which earlier operations this new query replaces; a null
            // result means none.
            var operations = OperationRegistry.GetOperationsToCancelBeforeQuery(sessionId, parameters);

            if (operations != null)
            {
                // The CanceledByNewQuery flag makes the replaced operation abort with
                // CANCELED_BY_NEW_QUERY instead of the user-cancel code.
                CancelOperation(null, operations, canceledByNewQuery: true);
            }
        }

        internal void AddOperation(string sessionId, long operationId, string queryIdentifier)
        {
            // Registers the operation in the shared registry under the key "QueryIdentifier" so
            // later lookups by query can find it.
            OperationRegistry.AddOperation(sessionId, operationId, new Dictionary<string, string> { { "QueryIdentifier", queryIdentifier } });
        }

        internal void RemoveOperation(string sessionId, long operationId, string queryIdentifier)
        {
            OperationRegistry.RemoveOperation(sessionId, operationId, queryIdentifier);
        }

        internal void EndOperation(IComplexOperationWrapper operationWrapper)
        {
            // The current session's id is passed on so that the session's LastAccess is refreshed
            // when the operation ends.
            var sessionId = _inMemoryCore.SessionManager.CurrentSessionId;
            if (operationWrapper != null)
            {
                EndOperation(
                  operationId: operationWrapper.OperationId,
                  cancelled: operationWrapper.Canceled,                
                  operationData: operationWrapper.OperationData,
                  sessionId: sessionId);
            }
        }

        internal void EndOperation(long operationId, bool cancelled, JToken operationData, string sessionId)
        {
            string printType = cancelled ? "cancelled" : "finished";
            string tagId = $"EndOperation (Operation {printType}) (Id: {operationId})";
            try
            {
                OperationWrapper(_inMemoryCore, dbContext =>
                {
                    var now = DateTime.Now;
                    // Only a canceled operation receives a timestamp message, and it is written
                    // only if no message exists yet.
                    var message = cancelled ? $"{now:O}" : null;
                    var flags = cancelled ? OperationStatus.FlagsType.Canceled : OperationStatus.FlagsType.None;
                    var scriptLogFlags = cancelled ? LogEntry.FlagsType.Canceled : LogEntry.FlagsType.None;
                    // Sensitive values are stripped from the operation data before it is stored as
                    // the operation's parameters.
                    var additionalData = Utils.RemoveSensitiveData(operationData);

                    var executionStrategy = dbContext.Database.CreateExecutionStrategy();
                    executionStrategy.Execute(() =>
                    {
                        using (var transaction = dbContext.Database.BeginTransaction())
                        {
                            // The EndTime filter makes a repeated EndOperation call leave the
                            // status row untouched, so the first end time and flags stand.
                            dbContext.OperationStatuses
                                .Where(o => o.Id == operationId && o.EndTime == null)
                                .ExecuteUpdate(update => update
                                .SetProperty(o => o.Flags, o => (o.Flags ?? OperationStatus.FlagsType.None) | flags)
                                .SetProperty(o => o.EndTime, now)
                                .SetProperty(o => o.Parameters, additionalData)
                                .SetProperty(o => o.Message, o => cancelled ? o.Message ?? message : o.Message));

                            // Script logs keep any end time they already have; only the cancel
                            // bit, or no bit, is ORed into their flags.
                            dbContext.ScriptLogs
                                .Where(log => log.OperationId == operationId && log.Type == (int)ScriptLog.TypeType.Script)
                                .ExecuteUpdate(update => update
                                .SetProperty(log => log.Flags, log => (log.Flags ?? 0) | (int)scriptLogFlags)
                                .SetProperty(log => log.EndTime, log => log.EndTime ?? now));

                            if (sessionId != null)
                            {
                                // The session id is parsed inside the update's filter, so a
                                // malformed id fails inside the transaction and nothing commits.
                                dbContext.Sessions
                                    .Where(s => s.SessionId == Guid.Parse(sessionId))
                                    .ExecuteUpdate(update => update
                                    .SetProperty(s => s.LastAccess, now));
                            }

                            transaction.Commit();
                        }
                    });

                }, tagId);
            }
            finally
            {
                // Runs even when the database update throws, so the poller stops tracking the
                // operation and cancellation checks stop firing for it.
                _runningOperations.TryRemove(operationId, out _);
            }
        }

        /// <summary>
        /// Checks whether the operation has been cancelled and aborts it if so.
        /// </summary>
        /// <param name="operationId">Operation id to check.</param>
        public void CheckIfOperationCancelled(long operationId)
        {
            // Check operation cancellation via local cache
            if (_runningOperations.TryGetValue(operationId, out var flags) && flags.HasFlag(OperationStatus.FlagsType.Canceled))
            {
                // Checked first because a replacement cancel also carries Canceled; the exception
                // code lets callers tell a replaced query from a user cancel.
                if (flags.HasFlag(OperationStatus.FlagsType.CanceledByNewQuery))
                {
                    Log.WriteLogEntry($"Operation canceled by another query. Operation id: {operationId} will be aborted.", ErrorCode.Warning, functionName: nameof(CheckIfOperationCancelled));
                    throw OperationAborted.Make("Operation was cancelled because it was replaced by a new operation.", ExceptionCodes.CANCELED_BY_NEW_QUERY);
                }
                else 
                {
                    Log.WriteLogEntry($"Operation cancel detected. Operation id: {operationId} will be aborted.", ErrorCode.Warning, functionName: nameof(CheckIfOperationCancelled));
                    throw OperationAborted.Make("Operation was cancelled by a user.", ExceptionCodes.USER_CANCELLED_OPERATION);
                }
            }
        }

        /// <summary>
        /// Updates operation table with current time to show that server is running.
        /// </summary>
        internal void UpdateTheLastPollingTime(long operationId, DateTime time)
        {
            string operationName = $"UpdateTheLastPollingTime (Id: {operationId})";

            // Runs as a background task so the caller does not wait for the database, and only an
            // unfinished operation gets the new time.
            RunBackgroundTask(() => OperationWrapper(_inMemoryCore, dbContext =>
            {
                dbContext.OperationStatuses
                .Where(os => os.Id == operationId && os.EndTime == null)
                .ExecuteUpdate(s => s.SetProperty(o => o.LastPollingTime, time));
            }, operationName), operationName);
        }

        /// <summary>
        /// Gets OperationStatus for operation.
        /// </summary>
        /// <param name="sessionId">Session whose latest operation is returned when no operation id is given.</param>
        /// <param name="operationId">Id of the operation, or 0.</param>
        internal OperationStatus GetOperationStatus(string sessionId, long operationId)
        {
            return ExecutionStrategyWrapper(_inMemoryCore, dbContext =>
            {
                // ReadUncommitted lets this read see rows still being written in other open
                // transactions.
                using (var transaction = dbContext.Database.BeginTransaction(IsolationLevel.ReadUncommitted))
                {
                    IQueryable<DbOperationStatus> query;
                    // Id 0 selects the newest operation of the session (the highest id), skipping
                    // rows with the OperationCollection flag.
                    if (operationId == 0)
                    {
                        // Guid.Parse throws on a null or malformed session id; this only happens
                        // when no operation id is given.
                        var sessionGuid = Guid.Parse(sessionId);
                        query = dbContext.OperationStatuses
                            .Where(o => o.SessionId == sessionGuid && (o.Flags & OperationStatus.FlagsType.OperationCollection) == 0)
                            .OrderByDescending(o => o.Id);
                    }
                    else
                    {
                        query = dbContext.OperationStatuses.Where(o => o.Id == operationId);
                    }

                    var defaultDate = Constants.NULL_DATE_TIME;
                    // AsEnumerable moves the mapping into memory so the constructor and
                    // JObject.Parse can run. Null columns become 0, Guid.Empty, NULL_DATE_TIME or
                    // an empty JSON object, and the result is null when no row matches.
                    return query
                        .AsNoTracking()
                        .AsEnumerable()
                        .Select(o => new OperationStatus(
                            o.Id,
                            o.SessionId ?? Guid.Empty,
                            o.RequestId,
                            o.UserId ?? 0,
                            "",
                            o.ViewId ?? 0,
                            o.ModelId ?? 0,
                            "",
                            o.StartTime ?? defaultDate,
                            o.EndTime ?? defaultDate,
                            (int?)o.Flags ?? 0,
                            o.Name,
                            o.Message,
                            o.AdditionalData,
                            o.LastPollingTime ?? defaultDate,
                            JObject.Parse(o.Parameters ?? "{}")))
                        .FirstOrDefault();
                }
            }, nameof(GetOperationStatus));
        }

        /// <summary>
        /// Adds exception to message and additional data of operation.
        /// </summary>
        /// <param name="progressHandler">Client having operation session info.</param>
        /// <param name="exception">Exception to log to database.</param>
        internal void OnOperationException(IProgressHandler progressHandler, Exception exception)
        {
            var operationId = progressHandler.GetCurrentOperationId();
            UpdateOperationException(operationId, exception);
        }

        internal void UpdateOperationException(long operationId, Exception exception)
        {
            // Id 0 stands for no current operation, so there is nothing to update.
            if (operationId == 0)
            {
                return;
            }

            try
            {
                OperationWrapper(_inMemoryCore, dbContext =>
                {
                    // The full exception text replaces any earlier message, including a cancel
                    // timestamp.
                    var message = exception.GetFullExceptionText();
                    dbContext.OperationStatuses.Where(os => os.Id == operationId)
                    .ExecuteUpdate(s => s.SetProperty(o => o.Message, o => message));
                }, "OnOperationException (Update Operation Status)");
            }
            catch (Exception)
            { }
        }

        internal T CreateImplicitOperationIfNeeded<T>(Func<T> func, string methodNameForLogging, IDictionary<string, string> executionParameters)
        {
            var session = _inMemoryCore.SessionManager.CurrentSession;

            // Wraps the work in a new operation only when the session has no operation and no
            // progress handler is set; otherwise the function runs as it is.
            if (!session.OperationId.HasValue && ProgressHelper.Handler == null)
            {
                if (!session.OperationId.HasValue)
                {
                    // The model and view ids are derived from the execution parameters so the
                    // implicit operation row is tied to them.
                    var ids = _inMemoryCore.ModelManager.GetModelViewId(executionParameters);
                    var client = new CoreClient(session, _inMemoryCore);
                    // The wrapper lives until func returns or throws, so the operation's end is
                    // recorded either way.
                    using var _ = new ComplexOperationWrapper(
                        progressHandler: client,
                        id: ids,
                        operationName: methodNameForLogging,
                        additionalData: executionParameters);

                    return func();
                }
            }

            return func();
        }

        #region Build In Operations

        internal void BuildInSessionOperation(string sessionName, string operationName, Dictionary<long, HashSet<PermissionType>> permission, Action operationFunction, ModelViewId modelViewId = null, object additionalData = null, bool throwException = false)
        {
            Session.Session usedSession = null;
            Session.Session buildInSession = null;
            try
            {
                AddMessage(operationName + " start.", methodName: nameof(BuildInSessionOperation));
                // Creates a temporary built-in session with the given permissions; the finally
                // block logs it off afterwards.
                buildInSession = _inMemoryCore.SessionManager.InitializeForBuiltInSession(sessionName, permission);

                using (var operationWrapper = new ComplexOperationWrapper(
                          progressHandler: new CoreClient(buildInSession, _inMemoryCore),
                          id: modelViewId,
                          operationName: operationName,
                          additionalData: additionalData))
                {
                    try
                    {
                        // The session is read after the wrapper is built and assigned again inside
                        // the operation delegate, so operationFunction runs under that same
                        // session.
                        usedSession = _inMemoryCore.SessionManager.CurrentSession;

                        global::Selvano.Utils.ExtensionMethods.ExecuteCancelableOperation(
                         operationName: operationName,
                         operation: () =>
                         {
                             _inMemoryCore.SessionManager.CurrentSession = usedSession;
                             operationFunction();
                             return true;
                         }, onCancel: () => { }, useOwnThread: false);
                    }
                    catch (Exception exception)
                    {
                        // Failures are logged and recorded on the operation through OnException.
                        // They are rethrown only when throwException is set, and otherwise
                        // swallowed.
                        Log.WriteLogEntry(operationName + " failed", ErrorCode.Error, functionName: nameof(BuildInSessionOperation));
                        Log.WriteLogEntryForException(exception, null, null, methodName: nameof(BuildInSessionOperation));

                        operationWrapper.OnException(exception);
                        if (throwException)
                        {
                            throw;
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    // Stays null if session initialization threw, in which case there is nothing
                    // to log off.
                    if (buildInSession != null)
                    {
                        _inMemoryCore.SessionManager.LogOff(buildInSession.Id, null, buildInSession, nameof(BuildInSessionOperation));
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLogEntry(sessionName + ". Session log off fails after operation.", ErrorCode.Error, functionName: nameof(BuildInSessionOperation));
                    Log.WriteLogEntryForException(e, null, null, methodName: nameof(BuildInSessionOperation));

                    // Rethrowing from this finally replaces any exception already propagating from
                    // the operation itself.
                    if (throwException)
                    {
                        throw;
                    }
                }
            }
        }

        internal void OperationWithBackgroundSession(string itemName, string operationName, Action executeAction, Action<Thread> addItem, Action removeItem)
        {
            // Only a multi-threaded session manager gets a separate thread; otherwise the action
            // runs on the caller's thread and neither addItem nor removeItem is called.
            if (_inMemoryCore.SessionManager is MultiThreadedSessionManager)
            {
                // Read on the caller's thread, because CurrentSession seen from the new thread
                // refers to that thread's own session.
                var currentSession = _inMemoryCore.SessionManager.CurrentSession;
                // Stores the parent operation's id in the background operation's data, linking the
                // two.
                var additionalData = new { operationId = currentSession.OperationId };
                var fullOperationName = operationName + " background operation";

                var thread = new Thread(o =>
                {
                    // The background session must exist before the wrapper is built, since the
                    // wrapper's client reads CurrentSession.
                    _inMemoryCore.SessionManager.CreateBackgroundSession(currentSession);
                    using (var complexOperation = new ComplexOperationWrapper(
                        progressHandler: new CoreClient(_inMemoryCore.SessionManager.CurrentSession, _inMemoryCore),
                        id: null,
                        operationName: operationName,
                        additionalData: additionalData))
                    {
                        try
                        {
                            executeAction();
                        }
                        catch (FaultException<OperationAborted>)
                        {
                            // An abort is recorded as an aborted operation with a warning, not as
                            // an error.
                            complexOperation.OnOperationAborted();
                            AddMessage(fullOperationName + " aborted", ErrorCode.Warning, methodName: nameof(OperationWithBackgroundSession));
                        }
                        catch (Exception exception)
                        {
                            complexOperation.OnException(exception);
                            AddMessage(fullOperationName + " exception" + ": " + exception, ErrorCode.Error, methodName: nameof(OperationWithBackgroundSession));
                        }
                        finally
                        {
                            Log.WriteLogEntry(operationName + " thread for " + itemName + " end.", functionName: nameof(OperationWithBackgroundSession));
                            // Runs whatever the outcome, so the item added before the thread
                            // started is always removed.
                            removeItem();
                        }
                    }
                })
                {
                    // A background thread does not keep the process alive when the program ends.
                    IsBackground = true,
                    Name = operationName + " thread " + itemName
                };

                Log.WriteLogEntry(operationName + " thread for " + itemName + " start.", functionName: nameof(OperationWithBackgroundSession));
                // Called before Start, so removeItem on the new thread can never run before
                // addItem.
                addItem(thread);
                thread.Start();
            }
            else
            {
                executeAction();
            }
        }

        #endregion
        
        /// <summary>
        /// Clears the cache.
        /// </summary>
        public void ClearCache()
        {
            // Replaces the dictionary instead of clearing it, which drops every tracked operation.
            // CheckIfOperationCancelled then no longer throws for those operations, and the poller
            // stops checking them.
            _runningOperations = new ConcurrentDictionary<long, OperationStatus.FlagsType>();
        }
    }
}
