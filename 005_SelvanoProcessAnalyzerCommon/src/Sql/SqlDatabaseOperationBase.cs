/*
 * Wraps one database connection and an optional transaction for a unit of metadata work, opening
 * the connection lazily on first use of Connection, Transaction or CreateCommand. The
 * connection-string constructor owns its connection: the configured factory creates it, a
 * transaction begins on open unless beginTransaction is false, and Dispose rolls back anything
 * uncommitted before closing it. Commit and Rollback end the current transaction and can start the
 * next one. Commands made here join the current transaction. The static OperationWrapper methods
 * build an operation, run work on it, dispose it, and report the query's progress, duration and
 * failures.
 */
using System.Data;
using System.Data.Common;
using System.Reflection;
using Microsoft.Data.SqlClient;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Sql;

public class SqlDatabaseOperationBase : ISqlDatabaseOperation, IDisposable
{
    /// <summary>
    /// Null until the connection is first opened and set back to null on dispose; IsConnectionOpen
    /// tests only this reference, not the connection's state.
    /// </summary>
    private DbConnection _connection;
    private DbTransaction _transaction;
    private readonly bool _connectionOwner;
    private static volatile int _id;
    /// <summary>
    /// The static counter is shared by all instances; Interlocked.Increment gives each new
    /// operation the next number, starting at 1, even when operations are created on several
    /// threads.
    /// </summary>
    protected int? Id = Interlocked.Increment(ref _id);

    private readonly string _connectionString;

    /// <summary>
    /// Decides whether opening the connection also begins a transaction; Commit and
    /// BeginTransaction change it while the connection is still closed.
    /// </summary>
    private bool _beginTransaction;

    private readonly bool _registerConnectionEventListener;

    private bool IsConnectionOpen
    {
        get { return _connection != null; }
    }

    public DbConnection Connection
    {
        get
        {
            // The lock keeps two threads from both seeing no connection and each opening one.
            lock (this)
            {
                if (!IsConnectionOpen)
                {
                    _connection = CreateConnection();

                    _connection.Open();

                    // This must follow Open, because a transaction can only be begun on an open
                    // connection.
                    if (_beginTransaction) Transaction = _connection.BeginTransaction();

                    if (_registerConnectionEventListener) RegisterConnectionEventListener(_connection);
                }
            }

            return _connection;
        }
    }

    public DbTransaction Transaction
    {
        get
        {
            if (_transaction == null)
            {
                // Reading Connection opens it if needed, which begins the transaction when one is
                // due; on an already open connection without a transaction the result stays null.
                _ = Connection;
            }

            return _transaction;
        }
        protected set => _transaction = value;
    }

    private DbConnection CreateConnection()
    {
        return Settings.Default.DatabaseConnectionFactory.CreateMetadataDatabaseConnection(_connectionString);
    }

    public bool TransactionCommittedOrAbortedByAnotherSession { get; protected set; }
    
    /// <summary>
    /// Owns the connection it will create from the string; nothing is opened until first use.
    /// </summary>
    public SqlDatabaseOperationBase(string connectionString, bool beginTransaction = true,
        bool registerConnectionEventListener = true)
    {
        _connectionOwner = true;

        _connectionString = connectionString;
        _beginTransaction = beginTransaction;
        _registerConnectionEventListener = registerConnectionEventListener;
    }

    /// <summary>
    /// Works on a connection (and transaction) opened by someone else; it is closed on dispose only
    /// when this operation is made its owner.
    /// </summary>
    public SqlDatabaseOperationBase(DbConnection connection, bool makeConnectionOwner = false)
        : this(connection, null, makeConnectionOwner)
    {
    }

    /// <summary>
    /// A given connection counts as open from the start, so the getter never reopens it, begins no
    /// transaction and registers no listener; the transaction may be null.
    /// </summary>
    public SqlDatabaseOperationBase(DbConnection connection, DbTransaction transaction, bool makeConnectionOwner = false)
    {
        _connectionOwner = makeConnectionOwner;
        _connection = connection;
        _transaction = transaction;
        _connectionString = connection.ConnectionString;
    }

    ~SqlDatabaseOperationBase()
    {
        // Dispose(false) does no work, so finalization releases nothing.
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
            Functions.SafeActionWrapper(delegate
                {
                    // Only an owner rolls back and closes, so anything uncommitted is rolled back
                    // before the connection is disposed; a borrowed connection is just dropped.
                    if (_connectionOwner && IsConnectionOpen)
                    {
                        Rollback();

                        Connection.Dispose();
                    }

                    _connection = null;
                });
    }

    /// <summary>
    /// A hook called right after an owned connection is opened, when
    /// registerConnectionEventListener was true; it is empty here.
    /// </summary>
    protected virtual void RegisterConnectionEventListener(DbConnection connection)
    {
    }
    public void Rollback(bool beginNewTransactionAfterRollback = false)
    {
        // A committed or rolled-back transaction has no Connection, so only a live transaction is
        // rolled back.
        if (IsConnectionOpen && Transaction?.Connection != null)
        {
            try
            {
                ProgressHelper.AddMessage("Database query rollback", ErrorCode.Success, "Rollback");
                
                Transaction.Rollback();
            }
            catch (Exception ex)
            {
                // A failed rollback is logged with the current stack trace and not rethrown, and
                // the transaction is still disposed afterwards.
                var errorMsg = string.Format(
                    "Exception occurred during rollback:" + Environment.NewLine +
                    "{0}" + Environment.NewLine +
                    "Current stack trace:" + Environment.NewLine +
                    "{1}", ex, Environment.StackTrace);
                Log.WriteLogEntry(errorMsg, ErrorCode.ExceptionOccurred, null, "Rollback");
            }

            Transaction.Dispose();
            Transaction = null;
        }

        // With the flag a new transaction is begun, opening the connection if it is closed;
        // otherwise the transaction is cleared.
        Transaction = beginNewTransactionAfterRollback ? Connection.BeginTransaction() : null;
    }

    /// <summary>
    /// Ids of the projects where the user has all the given permissions, read from the role
    /// assignments of the metadata database.
    /// </summary>
    public virtual List<long> GetProjectIdsWithPermissions(IEnumerable<PermissionType> permissionTypes, int userId, bool excludeDeletedProjects = false)
    {
        // The context is built from the connection string alone, not from this operation's
        // connection or transaction, and is disposed when the method returns.
        using var context = Entities.PaContext.CreateContextForConnectionString(_connectionString);
        return context.GetProjectIdsWithPermissions(permissionTypes, userId, excludeDeletedProjects);
    }

    public virtual void Commit(bool beginNewTransactionAfterCommit = false)
    {
        // Nothing can be committed before the connection opens; the flag only decides whether
        // opening it will begin a transaction.
        if (!IsConnectionOpen)
        {
            _beginTransaction = beginNewTransactionAfterCommit;
            return;
        }

        if (Transaction != null)
        {
            try
            {
                Transaction?.Commit();
            }
            catch (Exception ex)
            {
                var errorMsg = string.Format(
                    "Exception occurred during commit:" + Environment.NewLine +
                    "{0}" + Environment.NewLine +
                    "Current stack trace:" + Environment.NewLine +
                    "{1}", ex, Environment.StackTrace);
                // Commit failures are logged and then rethrown so callers know the data was not
                // saved.
                Log.WriteLogEntry(errorMsg, ErrorCode.ExceptionOccurred, null, "Commit");
                // The exception is rethrown before the transaction is disposed or cleared, so the
                // transaction stays set for a later Rollback or Dispose.
                throw;
            }

            Transaction?.Dispose();
            Transaction = null;
        }

        if (!beginNewTransactionAfterCommit) return;

        // Reached when the caller asks to continue in a new transaction, whether or not one was
        // just committed.
        Transaction = Connection.BeginTransaction();
    }

    /// <summary>
    /// Makes the following commands run in a transaction: the open one, or a new one (when the
    /// connection opens, if it is not open yet).
    /// </summary>
    public void BeginTransaction()
    {
        if (!IsConnectionOpen)
        {
            _beginTransaction = true;
            return;
        }

        // An existing transaction is kept, so repeated calls start no second one.
        if (_transaction == null) Transaction = Connection.BeginTransaction();
    }

    /// <summary>
    /// Query for the project of the model given by modelIdSql (a parameter or column name).
    /// </summary>
    public static string GetProjectIdByModelIdSql(string modelIdSql)
    {
        // modelIdSql is inserted as text, so it must be a parameter or column name, never a value.
        return $"SELECT MOD_PROJECT_ID FROM {SqlUtils.MODEL_TABLE} WHERE MOD_ID = {modelIdSql}";
    }

    /// <summary>
    /// The projects of the given models, one for each model found (models without a project are left out).
    /// </summary>
    public List<long> GetProjectIdsForModelIds(IEnumerable<long> modelIds)
    {
        // Runs one query per id in input order. For ids [5, 7] where model 7 has no project, the
        // result is [project of 5], and a repeated id yields its project twice. An empty list runs
        // no query and leaves the connection unopened.
        var ids = modelIds.ToList();
        var result = new List<long>();
        for (int i = 0; i < ids.Count; i++)
        {
            using var cmd = CreateCommand(GetProjectIdByModelIdSql("@modelId"));
            cmd.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ids[i] });
            var projectId = cmd.ExecuteScalar();
            // ExecuteScalar gives null when no model row matches and DBNull when the project
            // column is null; both cases are skipped.
            if (projectId != null && projectId != DBNull.Value)
                result.Add(Convert.ToInt64(projectId));
        }
        return result;
    }

    /// <summary>
    /// Runs the procedure on the command and disposes the command afterwards.
    /// </summary>
    public static T SqlCommandWrapper<T>(SqlCommand command, Func<SqlCommand, T> procedure)
    {
        // The command is disposed whether procedure returns or throws.
        using (command)
            return procedure(command);
    }

    /// <summary>
    /// The timeout is in seconds, as CommandTimeout is; reading Connection opens the connection if
    /// needed, and the command joins the current transaction.
    /// </summary>
    public SqlCommand CreateCommand(string commandStr = null, CommandType commandType = CommandType.Text,
        int timeout = 10000)
    {
        if (Connection is SqlConnection sqlConnection)
            return sqlConnection.CreateCommand(Transaction as SqlTransaction, commandStr, commandType, timeout);
        throw UnsupportedOperation.Make("Local Connection is not of type SqlConnection", "Unsupported operation.");
    }

    public string SanitizeDbIdentifier(string identifierName)
    {
        return Connection.SanitizeDbIdentifier(identifierName);
    }

    /// <summary>
    /// The project of the data table (PA_INTEGRATION_TABLE), or null when the table is not found or belongs to no project.
    /// </summary>
    public long? GetProjectIdForIntegrationTableId(long tableId)
    {
        using var cmd = CreateCommand("SELECT ITA_PROJECT_ID FROM PA_INTEGRATION_TABLE WHERE ITA_ID = @tableId");
        cmd.Parameters.Add(new SqlParameter("@tableId", SqlDbType.BigInt) { Value = tableId });
        var result = cmd.ExecuteScalar();
        // Null for no matching row and DBNull for a row without a project both come back as null.
        return result != null && result != DBNull.Value ? Convert.ToInt64(result) : null;
    }

    public static TResult OperationWrapper<TResult, TOperation>(Func<TOperation> operationConstructor,
        Func<TOperation, TResult> func, string dbOperationName, int? logOnlyOperationsExceedingMs = default)
        where TOperation : SqlDatabaseOperationBase
    {
        // The operation is disposed after func returns or throws; one that owns its connection
        // then rolls back whatever func did not commit.
        using var operation = operationConstructor.Invoke();

        return OperationWrapper(() => func(operation), dbOperationName, logOnlyOperationsExceedingMs);
    }

    public static void OperationWrapper<TOperation>(Func<TOperation> operationConstructor,
        Action<TOperation> action, string dbOperationName, int? logOnlyOperationsExceedingMs = default)
        where TOperation : SqlDatabaseOperationBase
    {
        // Adapts the action to the result-returning overload; the returned 0 is discarded.
        OperationWrapper(operationConstructor, operation =>
        {
            action.Invoke(operation);
            return 0;
        }, dbOperationName, logOnlyOperationsExceedingMs);
    }

    public static TResult OperationWrapper<TResult>(
        Func<TResult> func,
        string dbOperationName,
        int? logOnlyOperationsExceedingMs = default)
    {
        var functionName = MethodBase.GetCurrentMethod().GetMethodNameForLogging();
        // The timer measures func and is disposed when the method returns or throws.
        using var timer = new DebugTimer("", true, functionName);

        void AddExceptionMessage(Exception ex, bool aborted)
        {
            ProgressHelper.AddMessage(functionName, $"Database query {(aborted ? "aborted" : "failed")}: '{dbOperationName ?? "<unknown>"}'  {timer.GetElapsedTimeString()}. {ex.Message}",
                Log.GetExceptionSeverity(ex, false), false);
        }

        // A start message is written only for a named operation that has no threshold.
        if (!string.IsNullOrEmpty(dbOperationName) && !logOnlyOperationsExceedingMs.HasValue)
            ProgressHelper.AddMessage(functionName, $"Database query started: '{dbOperationName}'",
                ErrorCode.OperationInProgress, true);

        try
        {
            var result = func();

            // Without a name no success message is written, though failures are still reported as
            // '<unknown>'.
            if (!string.IsNullOrEmpty(dbOperationName))
            {
                if (logOnlyOperationsExceedingMs.HasValue)
                {
                    // With a threshold only slow queries are reported: with 500 ms, an 800 ms
                    // query logs a message and a 300 ms query logs none.
                    if (timer.DurationAsTimeSpan.TotalMilliseconds > logOnlyOperationsExceedingMs.Value)
                        ProgressHelper.AddMessage(functionName, $"Database query took longer than {logOnlyOperationsExceedingMs} ms to finish: '{dbOperationName}' {timer.GetElapsedTimeString()}.",
                            ErrorCode.Success, true);
                }
                else
                {
                    ProgressHelper.AddMessage(functionName, $"Database query completed: '{dbOperationName}' {timer.GetElapsedTimeString()}.",
                        ErrorCode.OperationInProgress, true);
                }
            }

            return result;
        }
        catch (SqlException ex)
        {
            AddExceptionMessage(ex, false);
            // SqlExceptions are reported and passed to HandleWrapperSqlException before being
            // rethrown.
            Functions.HandleWrapperSqlException(ex);
            throw;
        }
        catch (ThreadInterruptedException ex)
        {
            // Interrupted threads and OperationAborted faults are reported as aborted rather than
            // failed; every exception is rethrown.
            AddExceptionMessage(ex, aborted: true);
            throw;
        }
        catch (FaultException<OperationAborted> ex)
        {
            AddExceptionMessage(ex, true);
            throw;
        }
        catch (FaultException<UnauthorizedAccess> ex)
        {
            AddExceptionMessage(ex, false);

            throw;
        }
        catch (Exception ex)
        {
            AddExceptionMessage(ex, false);
            throw;
        }
    }
}
