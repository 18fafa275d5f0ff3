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
                    {
                        finishedEvent.Set();
                        finishedEvent.Dispose();
                        finishedEvent = null;
                    }
                    // Join waits for a ping round that is already running, for up to about 10
                    // seconds per database.
                    worker.Join();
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

    }
}
