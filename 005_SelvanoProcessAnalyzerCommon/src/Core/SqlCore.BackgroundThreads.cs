using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Threading;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using ErrorCode = Selvano.Utils.ErrorCode;
using Log = Selvano.Utils.Log;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    public abstract partial class SqlCore
    {
        private void RefreshModelLogSummary(Model model, string modelCacheKey, ref LoadContext context)
        {
            // A model already updated from the log is left alone, so the summary is computed only
            // once per cached model.
            if (model != null && !model.UpdatedFromEventLog)
            {
                // The event log is used only if it is already in the cache. If it is not, the
                // model stays marked as not updated and the next load tries again.
                EventLog log = CacheGetIfAvailable<EventLog>(GetModelEventLogCacheKey(context.modelId));
                if (log != null)
                {
                    model.UpdateFromEventLog(log.TopModelEventLog);
                    // The updated model is stored back under the same key, so later loads see
                    // UpdatedFromEventLog set and skip this work.
                    CacheSet(CacheTypes.ModelMetadata, modelCacheKey, model, model);
                }
            }
        }

        #region Standalone upkeep thread

        /// <summary>
        /// This class is needed to keep the database connections open in standalone mode.
        /// Idle connections may get closed after a while, which causes errors in parts
        /// of the system that keep working on the old, closed, connection.
        ///
        /// As a workaround, we start a background thread that queries the open connections every now and then.
        /// </summary>
        class StandaloneUpkeepThreadManager : IDisposable
        {
            static StandaloneUpkeepThreadManager instance;

            const int IdleAvoidanceTimeout = 60 * 1000;

            StandaloneUpkeepThreadManager(string connectionString, string sandboxConnectionString)
            {
                worker = new Thread(() =>
                {
                    // WaitOne returns true only when finishedEvent is set, which ends the loop.
                    // Otherwise each 60 second timeout triggers one round of pings.
                    while (!finishedEvent.WaitOne(IdleAvoidanceTimeout))
                    {
                        // Perform a small query to keep the connection alive.
                        SqlDatabaseOperation.OperationWrapper(connectionString, false, operation =>
                        {
                            // The 10 second command timeout bounds how long one ping round, and
                            // therefore Stop, can take.
                            operation.CreateCommand("SELECT 1;", CommandType.Text, 10 * 1000/*10s timeout*/).ExecuteScalar();
                        }, "StandaloneUpkeepQuery (MainDB)");

                        //Sandbox is optional
                        if (!string.IsNullOrEmpty(sandboxConnectionString))
                        {
                            // Perform a small query to keep the connection alive.
                            SqlDatabaseOperation.OperationWrapper(sandboxConnectionString, false, operation =>
                            {
                                operation.CreateCommand("SELECT 1;", CommandType.Text, 10 * 1000/*10s timeout*/).ExecuteScalar();
                            }, "StandaloneUpkeepQuery (sandbox)");
                        }
                    }
                })
                { Name = "Standalone upkeep thread", IsBackground = true };
                worker.Start();
            }

            ~StandaloneUpkeepThreadManager()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                // Only the Dispose call path signals and joins the thread. The finalizer path
                // touches nothing, since the event and the thread are managed objects.
                if (disposing)
                {
                    if (finishedEvent != null)
                        finishedEvent.Set();
                    // Join waits for a ping round that is already running, for up to about 10
                    // seconds per database.
                    worker.Join();
                    if (finishedEvent != null)
                    {
                        finishedEvent.Dispose();
                        finishedEvent = null;
                    }
                }
            }

            public static void Start(string connectionString, string sandboxConnectionString)
            {
                instance = new StandaloneUpkeepThreadManager(connectionString, sandboxConnectionString);
            }

            /// <summary>
            /// Calling Stop again, or calling it before Start, does nothing because instance is
            /// cleared here.
            /// </summary>
            public static void Stop()
            {
                if (instance != null)
                {
                    instance.Dispose();
                    instance = null;
                }
            }

            ManualResetEvent finishedEvent = new ManualResetEvent(false);
            readonly Thread worker;
        }

        #endregion

#if SQLCORE_NESTED_PROGRESSUPDATER // older copy of Core/ProgressUpdater.cs, which builds
        #region ProgressUpdater

        class ProgressUpdater : IDisposable
        {
            const ErrorCode UpdaterErrorCode = (ErrorCode)(-2);
            /// <summary>
            /// SQL Server error 208 is "Invalid object name", raised here when the status table no
            /// longer exists.
            /// </summary>
            const int SqlInvalidObjectNameError = 208;

            AutoResetEvent workAvailable = new AutoResetEvent(false);
            Thread worker;
            volatile bool finished;
            List<WorkItem> currentList = new List<WorkItem>();
            List<WorkItem> workList = new List<WorkItem>();

            readonly Dictionary<long, int> numProgressLevelsForOperation = new Dictionary<long, int>();

            public ProgressUpdater(string connectionString)
            {
                worker = new Thread(() =>
                    {
                        try
                        {
                            while (!finished)
                            {
                                // The one second timeout lets the loop see finished even when no
                                // further Set arrives.
                                if (workAvailable.WaitOne(1000))
                                {
                                    if (finished)
                                        break;

                                    lock(this)
                                    {
                                        // Set can be signalled after the items it announced were
                                        // already taken by an earlier swap, so an empty list is
                                        // possible and is skipped.
                                        if (finished || currentList.Count == 0)
                                            continue;

                                        // Swap the lists so we can clear the list without interfering with the other thread
                                        var lst = currentList;
                                        // Producers only ever add to currentList under the lock,
                                        // and the worker only reads workList outside it. So after
                                        // the swap the database writes run without blocking
                                        // AdvanceProgress or IncreaseProgressMaximum callers.
                                        currentList = workList;
                                        workList = lst;
                                    }
                                    SqlDatabaseOperation.OperationWrapper(connectionString, true, operation =>
                                    {
                                        // if we get Sql Exception "Invalid Object name" because the table has been deleted we continue processing
                                        foreach (var workItem in workList)
                                        {
                                            // Once finished is set, the rest of the batch is
                                            // abandoned and no commit is issued for it.
                                            if (finished)
                                                return;
                                            int retry = 5;
                                            bool success = false;
                                            while (!success)
                                            {
                                                if (finished)
                                                    return;
                                                try
                                                {
                                                    var item = workItem; // get a stack copy of the item before entering deadlock shielded command
                                                    SqlUtils.ExecuteDeadlockingAction(() =>
                                                    {
                                                        item.Execute(operation);
                                                    });
                                                    success = true;
                                                }
                                                catch (SqlException ex)
                                                {
                                                    if (finished)
                                                        return;
                                                    // Only a missing table is retried. Any other
                                                    // SqlException leaves the operation wrapper and ends
                                                    // the worker thread through the outer catch, which
                                                    // logs it and rethrows.
                                                    if (ex.Number != SqlInvalidObjectNameError)
                                                        throw;
                                                    // The counter is tested before it is decremented, so
                                                    // one item gets up to six attempts. After the last
                                                    // one the item is skipped and the loop moves on to
                                                    // the next item.
                                                    if (retry-- == 0)
                                                        break;
                                                    Thread.Sleep(1);
                                                }
                                            }
                                        }
                                        // Force committing in case of multiple users performing imports in parallel: changes the progress bar value by committing more frequently.
                                        operation.Commit(false);
                                    }, "ProgressUpdater");
                                    // workList must be empty before the next swap makes it
                                    // currentList again, or already executed items would be sent a
                                    // second time.
                                    workList.Clear();

                                    if (finished)
                                        return;
                                }
                            }
                        }
                        catch (ThreadAbortException)
                        {
                        }
                        catch(Exception ex)
                        {
                            Log.WriteLogEntryForException(ex, UpdaterErrorCode, 1);
                            throw;
                        }
                    }) { Name = "Progress updater thread", IsBackground = true};
                worker.Start();
            }

            ~ProgressUpdater()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try
                    {
                        // The flag is set before the event so the woken worker sees it at its
                        // first check and exits rather than starting another batch.
                        finished = true;
                        workAvailable.Set();
                        // If the worker is still busy after 60 seconds, the handle is disposed
                        // anyway and only a log entry records the timeout.
                        if (!worker.Join(60000))   // 60 seconds for the worker to complete if timeout, just log because not so critical
                            Log.WriteLogEntry("ProgressUpdater worker thread did not finish properly within allotted time.", UpdaterErrorCode, null, 1);
                        workAvailable.Dispose();
                        workAvailable = null;
                        worker = null;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLogEntryForException(ex, UpdaterErrorCode, 1);
                        throw;
                    }
                }
            }

            int GetNumProgressLevels(long operationId)
            {
                int numLevels;
                if (numProgressLevelsForOperation.TryGetValue(operationId, out numLevels))
                    return numLevels;
                return 0;
            }

            /// <summary>
            /// This method is used to advance the progress of a long operation.
            ///
            /// If the given operationId has a progress level pushed to it, the call has no effect.
            /// </summary>
            public void AdvanceProgress(long operationId, long amount)
            {
                if (amount == 0)
                    return;
                lock (this)
                {
                    // While any progress level is pushed for this operation, advances are dropped,
                    // not queued for later.
                    if (GetNumProgressLevels(operationId) > 0)
                        return;

                    var item = new AdvanceProgressWorkItem(operationId, amount);
                    // Combine if possible
                    foreach (var wi in currentList)
                        if (wi.Combine(item))
                            return;
                    currentList.Add(item);
                    workAvailable.Set();
                }
            }

            /// <summary>
            /// This method is used to increase the step boundary of a long operation.
            ///
            /// It takes the same filters as AdvanceProgress.
            /// </summary>
            public void IncreaseProgressMaximum(long operationId, long amount, bool ensureMinimumRemainingSteps)
            {
                // A zero amount is still queued when ensureMinimumRemainingSteps is set, because
                // the flag alone makes the item meaningful.
                if (amount == 0 && !ensureMinimumRemainingSteps)
                    return;

                lock (this)
                {
                    if (GetNumProgressLevels(operationId) > 0)
                        return;

                    var item = new IncreaseProgressWorkItem(operationId, amount, ensureMinimumRemainingSteps);
                    // Combine if possible
                    foreach (var wi in currentList)
                        if (wi.Combine(item))
                            return;
                    currentList.Add(item);
                    workAvailable.Set();
                }
            }

            /// <summary>
            /// This method is called to indicate that a phase that needs a progress bar has started.
            ///
            /// It only causes the AdvanceProgress and IncreaseProgressMaximum functions to have no effect for the specified operation id.
            ///
            /// The same phase (with it's own progress bar) may contain multiple nested subphases
            /// that also need collapsing of the calls. For this reason we use a counter on top of a flag.
            /// </summary>
            /// <param name="operationId"></param>
            public void PushProgressLevel(long operationId)
            {
                lock (this)
                {
                    int numLevels;
                    // An operation with no entry counts as zero levels, so the first push stores
                    // 1.
                    if (!numProgressLevelsForOperation.TryGetValue(operationId, out numLevels))
                        numLevels = 0;
                    numProgressLevelsForOperation[operationId] = numLevels + 1;
                }
            }

            /// <summary>
            /// This call must be paired with a PushProgressLevel call.
            /// </summary>
            /// <param name="operationId"></param>
            public void PopProgressLevel(long operationId)
            {
                lock (this)
                {
                    int numLevels;
                    if (numProgressLevelsForOperation.TryGetValue(operationId, out numLevels))
                    {
                        // The entry is removed when the count reaches zero, which keeps the
                        // dictionary from growing with finished operations. A pop without a
                        // matching entry does nothing.
                        if (--numLevels > 0)
                        {
                            numProgressLevelsForOperation[operationId] = numLevels;
                            return;
                        }
                        numProgressLevelsForOperation.Remove(operationId);
                    }
                }
            }

            abstract class WorkItem
            {
                public abstract void Execute(SqlDatabaseOperation operation);
                public abstract bool Combine(WorkItem other);
            }

            class AdvanceProgressWorkItem : WorkItem
            {
                readonly long operationId;
                long amount;

                public AdvanceProgressWorkItem(long operationId, long amount)
                {
                    this.operationId = operationId;
                    this.amount = amount;
                }

                public override void Execute(SqlDatabaseOperation operation)
                {
                    // Only operations that have not ended are changed, so late updates for a
                    // finished operation affect no rows.
                    const string sql = @"
UPDATE PA_OPERATION_STATUS
SET
  OPE_VALUE += @amount
WHERE
  OPE_ID=@operationId AND
  OPE_END_TIME IS NULL;
";
                    // An SqlException here is swallowed, so a failed advance never reaches the
                    // retry logic and never aborts the rest of the batch. IncreaseProgressWorkItem
                    // has no such catch.
                    try
                    {
                        var cmd = SqlUtils.CreateCommand(operation.Connection, operation.Transaction, sql, CommandType.Text);
                        cmd.Parameters.Add(new SqlParameter("@operationId", SqlDbType.BigInt) { Value = operationId });
                        cmd.Parameters.Add(new SqlParameter("@amount", SqlDbType.BigInt) { Value = amount });
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException)
                    {
                    }
                }

                public override bool Combine(WorkItem other)
                {
                    var ww = other as AdvanceProgressWorkItem;
                    if (ww == null)
                        return false;
                    if (operationId == ww.operationId)
                    {
                        amount += ww.amount;
                        return true;
                    }
                    return false;
                }
            }

            class IncreaseProgressWorkItem : WorkItem
            {
                readonly long operationId;
                long amount;
                readonly bool ensureMinimumRemainingSteps;

                public IncreaseProgressWorkItem(long operationId, long amount, bool ensureMinimumRemainingSteps)
                {
                    this.operationId = operationId;
                    this.amount = amount;
                    this.ensureMinimumRemainingSteps = ensureMinimumRemainingSteps;
                }

                public override void Execute(SqlDatabaseOperation operation)
                {
                    const string sql = @"
UPDATE PA_OPERATION_STATUS
SET
  OPE_MAX_VALUE += @amount
WHERE
  OPE_ID=@operationId AND
  OPE_END_TIME IS NULL;
";

                    var cmd = SqlUtils.CreateCommand(operation.Connection, operation.Transaction, sql, CommandType.Text);
                    cmd.Parameters.Add(new SqlParameter("@operationId", SqlDbType.BigInt) { Value = operationId });
                    cmd.Parameters.Add(new SqlParameter("@amount", SqlDbType.BigInt) { Value = amount });
                    cmd.ExecuteNonQuery();
                }

                public override bool Combine(WorkItem other)
                {
                    var ww = other as IncreaseProgressWorkItem;
                    if (ww == null)
                        return false;
                    // Items carrying ensureMinimumRemainingSteps are never merged, so each one
                    // stays a separate work item.
                    if (operationId == ww.operationId && !ensureMinimumRemainingSteps && !ww.ensureMinimumRemainingSteps)
                    {
                        amount += ww.amount;
                        return true;
                    }
                    return false;
                }
            }
        }

        #endregion
#endif
    }
}
