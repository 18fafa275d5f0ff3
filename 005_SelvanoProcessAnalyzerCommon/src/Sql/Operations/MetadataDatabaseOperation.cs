/*
 * Wraps a typed database request so that each call runs inside its own short-lived PaContext, and
 * is timed and logged through ProgressHelper. Subclasses supply only the abstract
 * Execute(PaContext, TRequest), and callers use the public Execute(TRequest). That method turns
 * the caller's file, member and line into a label, creates a context for the stored connection
 * string, runs the subclass body, then disposes the context. When logOnlyOperationsExceedingMs is
 * zero or less, it logs a start message (if the name is non-empty) and a completion message. When
 * the threshold is positive, it logs only runs that took longer than the threshold. Every failure
 * is logged and then rethrown.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Sql.Operations
{
    /// <summary>
    /// Represents an abstract operation on the metadata tables in a PA database
    /// </summary>
    /// <typeparam name="TRequest">Request type for this operation</typeparam>
    /// <typeparam name="TResponse">Response type for this operation</typeparam>
    internal abstract class MetadataDatabaseOperation<TRequest, TResponse>
    {
        private readonly string connectionString;
        /// <summary>
        /// Threshold in milliseconds. Zero or less logs every run at start and completion; a
        /// positive value logs only runs slower than this value.
        /// </summary>
        private readonly int logOnlyOperationsExceedingMs;
        private readonly string operationName;

        /// <summary>
        /// Executor for the metadata operation
        /// </summary>
        /// <param name="dbContext"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        internal abstract Task<TResponse> Execute(PaContext dbContext, TRequest request);

        protected MetadataDatabaseOperation(string connectionString, string operationName = null, int logOnlyOperationsExceedingMs = 0)
        {
            this.connectionString = connectionString;
            this.logOnlyOperationsExceedingMs = logOnlyOperationsExceedingMs;
            // A null name falls back to the runtime type name, so InMemoryCoreOperation, which
            // passes null, logs under the concrete subclass name.
            this.operationName = operationName ?? GetType().Name;
        }

        /// <summary>
        /// Execute the operation
        /// </summary>
        /// <param name="request">Request to be executed</param>
        /// <param name="callerName">Caller function name</param>
        /// <param name="callerFile">Caller file path</param>
        /// <param name="callerLine">Caller line number</param>
        /// <returns>Async task</returns>
        public virtual async Task<TResponse> Execute(TRequest request,
            [CallerMemberName] string callerName = "",
            [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0)
        {
            var functionName = FormatCallerInfo(callerName, callerFile, callerLine);
            // The timer starts before the context is created, so reported durations include
            // context creation as well as the subclass work.
            using var timer = new DebugTimer(operationName, true, functionName);
            try
            {
                if (!string.IsNullOrEmpty(operationName) && logOnlyOperationsExceedingMs <= 0)
                {
                    ProgressHelper.AddMessage(functionName, $"Database query started: '{operationName}'", ErrorCode.DatabaseQuery,
                        true);
                }

                try
                {
                    // A fresh context is created for each call and disposed by the await using
                    // block, so no context state carries over between executions.
                    var dbContext = PaContext.CreateContextForConnectionString(connectionString);

                    await using (dbContext)
                    {
                        var r = await Execute(dbContext, request);
                        if (logOnlyOperationsExceedingMs > 0)
                        {
                            // Example: with a threshold of 500, a query taking 620 ms logs a
                            // DatabaseQuerySlow message, and one taking 300 ms logs nothing.
                            if (timer.DurationAsTimeSpan.TotalMilliseconds >
                                logOnlyOperationsExceedingMs)
                            {
                                ProgressHelper.AddMessage(functionName,
                                    $"Database query took longer than {logOnlyOperationsExceedingMs} ms to finish: '{operationName}' {timer.GetElapsedTimeString()}.",
                                    ErrorCode.DatabaseQuerySlow, true);
                            }
                        }
                        else
                        {
                            ProgressHelper.AddMessage(functionName, $"Database query completed: '{operationName}' {timer.GetElapsedTimeString()}.", ErrorCode.DatabaseQuery, true);
                        }
                        return r;
                    }
                }
                catch (SqlException ex)
                {
                    // SQL errors are logged and handed to Functions.HandleWrapperSqlException; if
                    // that call returns, the original exception is rethrown.
                    MakeErrorMessage(ex, false);
                    Functions.HandleWrapperSqlException(ex);
                    throw;
                }
                catch (ThreadInterruptedException ex)
                {
                    // Interruptions and OperationAborted faults are reported as "aborted";
                    // unauthorized access and every other exception are reported as "failed".
                    MakeErrorMessage(ex, true);
                    throw;
                }
                catch (FaultException<OperationAborted> ex)
                {
                    MakeErrorMessage(ex, true);
                    throw;
                }
                catch (FaultException<UnauthorizedAccess> ex)
                {
                    MakeErrorMessage(ex, false);
                    throw;
                }
                catch (Exception ex)
                {
                    MakeErrorMessage(ex, false);
                    throw;
                }
            }
            finally
            {
            }

            // Severity comes from Log.GetExceptionSeverity, and the elapsed time shows how long
            // the query ran before it threw.
            void MakeErrorMessage(Exception ex, bool aborted)
            {
                ProgressHelper.AddMessage(functionName,
                    $"Database query {(aborted ? "aborted" : "failed")}: '{operationName ?? "<unknown>"}'  {timer.GetElapsedTimeString()}. {ex.Message}",
                    Log.GetExceptionSeverity(ex), false);
            }
        }

        private static string FormatCallerInfo(string callerName, string callerFile, int callerLine)
        {
            var filename = Path.GetFileNameWithoutExtension(callerFile);
            return $"{filename}.{callerName}:{callerLine}";
        }
    }
}
