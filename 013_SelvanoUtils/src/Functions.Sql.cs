using System.Data.Common;

namespace Selvano.Utils
{
    public static partial class Functions
    {
        /// <summary>
        /// Runs clean-up work (dispose, closing queues) that must not throw: a failure is logged as
        /// a warning and goes no further.
        /// </summary>
        public static void SafeActionWrapper(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log.WriteLogEntryForException(e, ErrorCode.Warning);
            }
        }

        /// <summary>
        /// Called by the database operation wrappers on a SQL error: a query the server stopped
        /// because the client canceled it becomes OperationAborted; any other error returns, and
        /// the caller rethrows or retries it.
        /// </summary>
        public static void HandleWrapperSqlException(DbException exception)
        {
            if (exception.Message.Contains("Operation cancelled by user", StringComparison.OrdinalIgnoreCase))
                throw OperationAborted.Make(exception.Message);
        }
    }
}
