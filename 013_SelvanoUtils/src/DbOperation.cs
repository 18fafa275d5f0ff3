/*
 * Runs SQL on one connection and an optional transaction, tracking the command in flight so Cancel
 * can stop it. Commit ends the transaction, and Dispose releases the transaction and the
 * connection.
 */
using System.Data;
using System.Data.Common;

namespace Selvano.Utils
{
    /// <summary>
    /// An open database connection with its commands; cancelling stops the command that runs.
    /// Disposing closes the connection.
    /// </summary>
    public class DbOperation : IDisposable
    {
        /// <summary>
        /// Set only while Run executes a command; otherwise null, so Cancel does nothing.
        /// </summary>
        private DbCommand _runningCommand;

        public DbOperation(DbConnection connection, DbTransaction transaction = null)
        {
            Connection = connection;
            Transaction = transaction;
        }

        public DbConnection Connection { get; }

        public DbTransaction Transaction { get; private set; }

        /// <summary>
        /// Seconds a command may run; 0 means no limit.
        /// </summary>
        public int CommandTimeout { get; set; }

        public DbCommand CreateCommand(string sql)
        {
            var command = Connection.CreateCommand();
            command.CommandText = sql;
            // Each command takes the timeout and transaction current when it is created, so
            // commands created after Commit run without a transaction.
            command.CommandTimeout = CommandTimeout;
            command.Transaction = Transaction;
            return command;
        }

        private T Run<T>(string sql, Func<DbCommand, T> action)
        {
            using var command = CreateCommand(sql);
            _runningCommand = command;
            // The finally clears the tracked command before the using disposes it, whether the
            // action returns or throws.
            try
            {
                return action(command);
            }
            finally
            {
                _runningCommand = null;
            }
        }

        public int ExecuteNonQuery(string sql)
        {
            return Run(sql, command => command.ExecuteNonQuery());
        }

        public object ExecuteScalar(string sql)
        {
            return Run(sql, command =>
            {
                var value = command.ExecuteScalar();
                // DBNull is mapped to null, so callers test only for null.
                return value == DBNull.Value ? null : value;
            });
        }

        public T ExecuteReader<T>(string sql, Func<DbDataReader, T> read)
        {
            return Run(sql, command =>
            {
                // The reader closes once read returns, so read must consume everything it needs
                // rather than return a lazy result.
                using var reader = command.ExecuteReader();
                return read(reader);
            });
        }

        /// <summary>
        /// Commits the transaction, when there is one.
        /// </summary>
        public void Commit()
        {
            Transaction?.Commit();
            // Clearing the transaction stops Dispose from disposing it a second time.
            Transaction = null;
        }

        public void Cancel()
        {
            _runningCommand?.Cancel();
        }

        public void Dispose()
        {
            Transaction?.Dispose();
            Connection.Dispose();
        }
    }
}
