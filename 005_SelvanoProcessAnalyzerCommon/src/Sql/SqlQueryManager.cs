/*
 * Executes each SQL batch on a dedicated new thread while the caller blocks until it finishes. The
 * worker opens its own database operation from the stored connection string, runs the command and
 * hands a stack reader to the caller's function. The result comes back boxed in
 * WorkerThread.Result and is cast to T. A worker exception is captured and rethrown on the caller
 * with its original stack, and an abort of the waiting caller cancels the running SQL command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Threading;
using Selvano.Utils;
using System.Runtime.ExceptionServices;

namespace Selvano.ProcessAnalyzer.Common.Sql
{
    public class SqlQueryManager
    {
        /// <summary>
        /// Starts its thread in the constructor; WorkFinished is signalled whether the work
        /// returned or threw.
        /// </summary>
        class WorkerThread
        {
            public Thread Thread;
            public SqlCommand SqlCommand;
            public object Result;
            public ExceptionDispatchInfo ExceptionDispatchInfo;

            public ManualResetEvent WorkFinished = new ManualResetEvent(false);

            public WorkerThread(Func<WorkerThread, object> start)
            {
                Thread = new Thread(() =>
                {
                    // if unhandled exception
                    try
                    {
                        // start receives this wrapper so that it can publish its SqlCommand for
                        // Cancel.
                        Result = start(this);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLogEntryForException(ex, ErrorCode.RESERVED_RANGE_OTHER_ERROR_CODE);
                        ExceptionDispatchInfo = ExceptionDispatchInfo.Capture(ex);
                    }

                    // Set after the catch, so the waiting caller is released on success and on
                    // failure alike.
                    WorkFinished.Set();
                });

                string threadName = Thread.Name = string.Format("{0} - SQL Worker", Thread.ManagedThreadId);
                
                Log.WriteLogEntry(string.Format("Launching worker thread id {0} named {1}", Thread.ManagedThreadId, threadName));

                Thread.Start();
            }

            public void Cancel()
            {
                // SqlCommand is assigned only once the worker has created it, so a cancel before
                // that point does nothing.
                if (SqlCommand != null)
                    SqlCommand.Cancel();
            }
        }

        public SqlQueryManager(string connectionString)
        {
            _connectionString = connectionString;
        }

        string _connectionString;

        /// <summary>
        /// Runs the SQL command in a worker thread and passes a stack reader over its results to the given function.
        /// </summary>
        public T RunSqlStackReader<T>(string commandStr, IEnumerable<SqlParameter> parameters, Func<SqlDataStackReader, T> func, string dbOperationName = "RunSqlStackReader")
        {
            // The worker thread is already running when this constructor returns.
            var startThread = new WorkerThread(wrkr => SqlDatabaseOperationBase.OperationWrapper(() => SqlDatabaseOperation.GetSafeOperation(_connectionString), operation =>
            {
                var command = wrkr.SqlCommand = operation.CreateCommand(commandStr, CommandType.Text, 10000);

                try
                {
                    command.Parameters.AddRange(parameters.ToArray());

                    using (var reader = command.ExecuteSynchronousStackReader())
                    {
                        return func(reader);
                    }
                }
                finally
                {
                    // The reader is disposed before the command, and the command is disposed even
                    // when execution or func throws.
                    if (command != null) command.Dispose();
                }
            }, dbOperationName));

            try
            {
                // Blocks until the worker signals, with no timeout.
                startThread.WorkFinished.WaitOne();
            }
            catch (ThreadAbortException ex)
            {
                Thread.ResetAbort();
                Log.WriteLogEntryForException(ex, ErrorCode.RESERVED_RANGE_OTHER_ERROR_CODE);

                startThread.Cancel();


                throw OperationAborted.Make();
            }
            

            if (startThread.ExceptionDispatchInfo != null)
            {
                // Rethrows the worker's exception with its original stack trace.
                startThread.ExceptionDispatchInfo.Throw();
            }

            // Result is held as object, so value-type results are unboxed here.
            return (T)startThread.Result;
        }
    }
}
