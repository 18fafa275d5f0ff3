using System;
using System.Threading;

namespace Selvano.Utils
{
    public static class ExceptionHandlers
    {

        /// <summary>
        /// Logs and optionally re-throws an exception.
        /// </summary>
        /// <typeparam name="T">The expected return type.</typeparam>
        /// <param name="functionName">A name of the function, which will generate the log.</param>
        /// <param name="func">The caller function.</param>
        /// <param name="reThrow">A value indicating whether to re-throw the exception.</param>
        /// <returns>T</returns>
        public static T ExceptionCatcher<T>(string functionName, Func<T> func, bool reThrow = true)
        {
            try
            {
                return func();
            }
            catch (Exception e)
            {
                // The log entry is written before any rethrow, so every failure is recorded even
                // when the caller handles it.
                Log.WriteLogEntryForException("ExceptionCatcher<T>", functionName, e, ErrorCode.Error);
                if (reThrow)
                {
                    // Bare "throw" rethrows the caught exception with its original stack trace;
                    // "throw e" would reset the trace to this line.
                    throw;
                }
                else
                {
                    // When the failure is swallowed the caller gets null for reference types and
                    // zero or false for value types, so it cannot tell a failure from a genuine
                    // default result.
                    return default(T);
                }
            }
        }

        /// <summary>
        /// Logs and optionally re-throws an exception.
        /// </summary>
        /// <param name="functionName">A name of the function, which will generate the log.</param>
        /// <param name="action">The caller function.</param>
        /// <param name="reThrow">A value indicating whether to re-throw the exception.</param>
        public static void ExceptionCatcher(string functionName, Action action, bool reThrow = true)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log.WriteLogEntryForException("ExceptionCatcher", functionName, e, ErrorCode.Error);
                if (reThrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Queues an action on the thread pool which generates exception logs.
        /// </summary>
        /// <param name="functionName">A name of the function, which will generate the log.</param>
        /// <param name="action">The caller function.</param>
        public static void QueueWorkItemWithExceptionCatching(string functionName, Action action)
        {
            // reThrow is false because an exception escaping a thread pool work item would end the
            // process; here it is only logged.
            ThreadPool.QueueUserWorkItem((stateObj) => { ExceptionCatcher(functionName, action, false); });
        }
    }
}
