/*
 * Runs the SQL Server work behind integration tables on top of SqlDatabaseOperationBase, carrying
 * a session manager for the current user and permission checks and an optional activation manager
 * for quota adjustment. It keeps metadata rows in PA_INTEGRATION_TABLE and one physical table per
 * entry, named PA_INTEGRATION_DATA_{id}, whose schema grows as new columns appear. An instance
 * either opens its own connection, or shares the connection and transaction of another operation,
 * or wraps a bare connection. The static factory and OperationWrapper helpers choose among these.
 * Deletes drop the physical tables in the same batch that removes the metadata rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Sql;
using ExtensionMethods = Selvano.Utils.ExtensionMethods;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
  public class SqlDatabaseOperation : SqlDatabaseOperationBase
  {
    /// <summary>
    /// Supplies CurrentUserId for inserts and quota queries, and performs the Create permission
    /// check.
    /// </summary>
    private readonly ISessionManagerBase sessionManager = null;
    /// <summary>
    /// May be null. GetUserQuota then uses the role-based limits unchanged.
    /// </summary>
    private readonly IActivationManager activationManager = null;

    /// <summary>
    /// Opens its own operation from a connection string. This is the only constructor that passes
    /// true as the last base argument.
    /// </summary>
    public SqlDatabaseOperation(string connectionString, ISessionManagerBase sessionManager, IActivationManager activationManager, bool beginTransaction = true)
      : base(connectionString, beginTransaction, true) 
    {
      this.sessionManager = sessionManager;
      this.activationManager = activationManager;
    }

    /// <summary>
    /// Joins the connection and transaction already held by another operation.
    /// </summary>
    public SqlDatabaseOperation(SqlDatabaseOperationBase baseOperation, ISessionManagerBase sessionManager, IActivationManager activationManager = null)
      : base(baseOperation.Connection, baseOperation.Transaction, false)
    {
      this.sessionManager = sessionManager;
      this.activationManager = activationManager;
    }

    /// <summary>
    /// Wraps a connection with no transaction. CreateWithTransaction uses this when the base
    /// operation has no open transaction.
    /// </summary>
    public SqlDatabaseOperation(System.Data.Common.DbConnection connection, ISessionManagerBase sessionManager, IActivationManager activationManager)
      : base(connection, null, false) 
    {
      this.sessionManager = sessionManager;
      this.activationManager = activationManager;
    }

    public static SqlDatabaseOperation CreateWithTransaction(SqlDatabaseOperationBase baseOperation, ISessionManagerBase sessionManager, IActivationManager activationManager, bool beginTransaction = true)
    {
      // Without an open transaction the operation is built on the bare connection and, when
      // beginTransaction asks for it, begins its own transaction; otherwise it joins the existing one.
      var db = baseOperation.Transaction == null ? new SqlDatabaseOperation(baseOperation.Connection, sessionManager, activationManager) : new SqlDatabaseOperation(baseOperation, sessionManager, activationManager);
      if (beginTransaction) db.BeginTransaction();
      return db;
    }

    #region Create / Update
    /// <summary>
    /// Running this twice is harmless: the table is created only when absent, and each column is
    /// added only when no column with that caption exists. Because the CREATE comes first in the
    /// same batch, the ALTERs always find the table.
    /// </summary>
    internal string CreateIntegrationDataTableIfNeeded(long tableId, SimpleDataTable.ColumnCollection columns)
    {
      var tableName = Functions.GetIntegrationTableName(tableId);
      // Within the string literal, quotes in the caption are doubled, so O'Brien becomes
      // N'O''Brien'. The column identifier itself goes through SanitizeDbIdentifier, and the
      // column type comes from DatabaseType.
      var columnsClause = string.Join("", columns.Select(column => string.Format(@"
IF NOT EXISTS (SELECT * FROM sys.columns 
               WHERE Name = N'{0}' and Object_ID = Object_ID(N'{1}', N'U'))    
BEGIN
  ALTER TABLE {1} ADD {2} {3};
END;
", column.Caption.Replace("'", "''"), tableName, SanitizeDbIdentifier(column.Caption), column.DatabaseType)));

      var sql = string.Format(@"
IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = '{0}'))
BEGIN
  CREATE TABLE {0} (
    IDA_ID BIGINT IDENTITY NOT NULL PRIMARY KEY
  );
END;
{1}
", tableName, columnsClause);

      CreateCommand(sql, CommandType.Text, 10000).ExecuteNonQuery();

      return tableName;
    }

    /// <summary>
    /// Looks up the table by project and name and returns its id; otherwise it inserts a new
    /// metadata row and returns the new identity.
    /// </summary>
    internal long GetIntegrationTableId(long projectId, string tableName)
    {
      // First get and return the table id if it exists

var sql = string.Format(@"
SELECT ITA_ID FROM {0} WHERE ITA_PROJECT_ID = @projectId AND ITA_NAME = @tableName
", "PA_INTEGRATION_TABLE");

      var command = CreateCommand(sql, CommandType.Text, 10000);
      command.Parameters.AddWithValue("@projectId", projectId);
      command.Parameters.AddWithValue("@tableName", tableName);

      var result = command.ExecuteScalar();

      // ExecuteScalar returns null when no row matches, which means the table does not exist yet.
      var id = result == null ? default(long?) : Convert.ToInt64(result);

      if (id != null)
        return id.Value;

      // Check for permission
      sessionManager.CheckUserPermission(new[] { PermissionType.Create }, null);

sql = string.Format(@"
INSERT INTO {0} 
    (ITA_PROJECT_ID, ITA_NAME, ITA_CREATED_DATE, ITA_CREATED_BY, ITA_LAST_MODIFIED_DATE, ITA_LAST_MODIFIED_BY) 
  VALUES 
    (@projectId, @tableName, @now, @userId, @now, @userId); 
  SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
", "PA_INTEGRATION_TABLE");

      command = CreateCommand(sql, CommandType.Text, 10000);
      command.Parameters.AddWithValue("@projectId", projectId);
      command.Parameters.AddWithValue("@tableName", tableName);
      // The creation date and the last-modified date get the same local timestamp, and both user
      // columns get the current user.
      command.Parameters.AddWithValue("@now", DateTime.Now);
      command.Parameters.AddWithValue("@userId", sessionManager.CurrentUserId);

      // The trailing SELECT returns the identity value of this insert, cast to BIGINT, so GetInt64
      // can read it.
      using (var reader = command.ExecuteStackReader()) { reader.Read(); return reader.GetInt64(); };
    }

    internal string GetIntegrationTableName(long tableId)
    {
      var sql = string.Format(@"
SELECT ITA_NAME FROM {0} WHERE ITA_ID = @tableId;

", "PA_INTEGRATION_TABLE");

      var command = CreateCommand(sql, CommandType.Text, 10000);
      command.Parameters.AddWithValue("@tableId", tableId);

      // Reads the stored logical name, not the PA_INTEGRATION_DATA_ physical name.
      using (var reader = command.ExecuteStackReader()) { reader.Read(); return reader.Reader.GetString(0); };
    }

    internal Quota GetUserQuota()
    {
      // Sentinel that stands for "no limit" inside SQL, so that MAX can combine roles. When any
      // role leaves a limit null, that limit becomes unlimited.
      const long unlimited = 999999999999L;
      // The first result set covers the user's global roles (URO_PROJECT_ID IS NULL) that carry
      // the CreateModel permission, either directly or through group membership. The second result
      // set counts the tables this user created.
      var sql = string.Format(@"
SELECT
  COUNT(1),
  MAX(COALESCE(ROL_MAX_NUM_INTEGRATION_TABLES, CAST({5} AS BIGINT))),
  MAX(COALESCE(ROL_INTEGRATION_TABLE_MAX_NUM_COLUMNS, CAST({5} AS BIGINT))),
  MAX(COALESCE(ROL_INTEGRATION_TABLE_MAX_NUM_ROWS, CAST({5} AS BIGINT)))
FROM
  {0}
    LEFT OUTER JOIN {1} ON
      URO_USER_ID = USR_ID OR
      URO_USER_ID IN (SELECT USG_GROUP_ID FROM PA_USER_GROUP WHERE USG_MEMBER_ID = USR_ID)
    LEFT OUTER JOIN {2} ON
      URO_ROLE_ID = ROL_ID
    LEFT OUTER JOIN {3} ON
      ROP_ROLE_ID = ROL_ID
    LEFT OUTER JOIN {4} ON
      PER_ID = ROP_PERMISSION_ID
WHERE
  USR_ID = @userId AND URO_PROJECT_ID IS NULL AND PER_NAME='CreateModel';

SELECT
  COUNT(1)
FROM 
  {6}
WHERE
  ITA_CREATED_BY = @userId;
", "PA_USER", "PA_USER_ROLE", "PA_ROLE", "PA_ROLE_PERMISSION", "PA_PERMISSION", unlimited, "PA_INTEGRATION_TABLE");

      var command = CreateCommand(sql, CommandType.Text, 10000);
      command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = sessionManager.CurrentUserId });

      long? maxTables = null, maxColumns = null, maxRows = null;

      using (var reader = command.ExecuteStackReader())
      {
        if (reader.Read())
          if (reader.GetInt32() > 0)
          {
            //At least one row from the query above: Valid statistics and role information.
            maxTables = reader.GetInt64();
            if (maxTables == unlimited)
              maxTables = null;

            maxColumns = reader.GetInt64();
            if (maxColumns == unlimited)
              maxColumns = null;

            maxRows = reader.GetInt64();
            if (maxRows == unlimited)
              maxRows = null;
          }
          else
          {
            maxTables = 0L;
            maxColumns = 0L;
            maxRows = 0L;
          }

        // Moves to the second result set, which holds this user's table count.
        reader.NextResult();
        reader.Read();

        //Note that there is no test for global permissions /using activationManager here, this is handled in activation manager
        if (activationManager != null)
          activationManager.AdjustIntegrationQuota(ref maxTables, ref maxColumns, ref maxRows);

        return new Quota(reader.GetInt32(), maxTables, maxColumns, maxRows);
      }
    }

    internal class Quota
    {
      public bool CanCreateMoreTables { get; private set; }
      public long? MaxNumTables { get; private set; }
      public long? MaxNumTableColumns { get; private set; }
      public long? MaxNumTableRows { get; private set; }

      public Quota(long numTables, long? maxNumTables, long? maxNumTableColumns, long? maxNumTableRows)
      {
        // Creation is allowed when there is no limit or when fewer tables exist than the limit. A
        // limit of 5 with 4 tables allows one more, 5 tables allows none, and a limit of 0 never
        // allows creation.
        CanCreateMoreTables = !maxNumTables.HasValue || ((maxNumTables.Value - numTables) > 0);
        MaxNumTables = maxNumTables;
        MaxNumTableColumns = maxNumTableColumns;
        MaxNumTableRows = maxNumTableRows;
      }

      /// <summary>
      /// Lets a caller set the create flag directly instead of deriving it from counts.
      /// </summary>
      public Quota(bool canCreateMoreTables, long? maxNumTables, long? maxNumTableColumns, long? maxNumTableRows)
      {
        CanCreateMoreTables = canCreateMoreTables;
        MaxNumTables = maxNumTables;
        MaxNumTableColumns = maxNumTableColumns;
        MaxNumTableRows = maxNumTableRows;
      }

      /// <summary>
      /// Replaces only the per-table column and row limits; the table limit and the create flag
      /// stay as they were.
      /// </summary>
      public void SetIntegrationTableQuotas(long? maxNumTableColumns, long? maxNumTableRows)
      {
        MaxNumTableColumns = maxNumTableColumns;
        MaxNumTableRows = maxNumTableRows;
      }
    }
    #endregion

    #region imported Columns
    /// <summary>
    /// Counts the columns of any table with this name across all schemas, then subtracts one for
    /// the IDA_ID key. Three imported columns give 4 - 1 = 3, and a missing table gives 0 - 1 = -1.
    /// </summary>
    public long GetColumnCount(string importTableName)
    {
      var sql = @"
SELECT Count(*) FROM INFORMATION_SCHEMA.Columns where TABLE_NAME = @tableName;
";

      var command = CreateCommand(sql, CommandType.Text, 10000);
      // A null name is sent as DBNull. No TABLE_NAME equals NULL, so this also yields -1.
      command.Parameters.AddWithValue("@tableName", (object)importTableName ?? DBNull.Value);

      var res = command.ExecuteScalar();
      return Convert.ToInt64(res) - 1;
    }
    #endregion

    #region Delete

    private IList<long> GetTableIdsInProject(long projectId)
    {
      var sql = string.Format(@"
SELECT ITA_ID FROM {0} WHERE ITA_PROJECT_ID = @projectId
", "PA_INTEGRATION_TABLE");

      var command = CreateCommand(sql, CommandType.Text, 10000);
      command.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });

      using (var reader = command.ExecuteStackReader())
        return reader.GetInt64List();
    }

    public void OnDeleteProject(long projectId)
    {
      var tableIds = GetTableIdsInProject(projectId);

      // Builds one guarded DROP for each data table in the project. With no tables the string is
      // empty, and only the metadata DELETE runs.
      var tableDelSql = string.Join("", tableIds.Select(item => string.Format(@"
IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = '{0}')) 
BEGIN
  DROP TABLE {0};
END;
", Functions.GetIntegrationTableName(item))));

      // The drops and the metadata delete go out as one batch, inside the operation's transaction
      // when it has one.
      var sql = string.Format(@"
{0}
DELETE FROM {1} WHERE ITA_PROJECT_ID = @projectId;
", tableDelSql, "PA_INTEGRATION_TABLE");

      var command = CreateCommand(sql, CommandType.Text, 10000);
      command.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });

      command.ExecuteCancelableNonQuery();
    }

    public void DeleteIntegrationTables(IEnumerable<long> tableIds)
    {
      // Required here, because an empty list would produce an empty "IN ()" list, which is invalid
      // SQL.
      if (!tableIds.Any())
        return;

      var tableDelSql = string.Join("", tableIds.Select(item => string.Format(@"
IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = '{0}')) 
BEGIN
  DROP TABLE {0};
END;
", Functions.GetIntegrationTableName(item))));

      var sql = string.Format(@"
{0}
DELETE FROM {1} WHERE ITA_ID in ({2});
", tableDelSql, "PA_INTEGRATION_TABLE", string.Join(",", tableIds));

      CreateCommand(sql, CommandType.Text, 10000).ExecuteCancelableNonQuery();
    }

    /// <summary>
    /// Drops only the physical data table. The PA_INTEGRATION_TABLE row stays, and
    /// CreateIntegrationDataTableIfNeeded can later rebuild the table.
    /// </summary>
    public void DeleteDataFromIntegrationTable(long tableId)
    {
      var sql = string.Format(@"
IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = '{0}')) 
BEGIN
  DROP TABLE {0};
END;
", Functions.GetIntegrationTableName(tableId));

      CreateCommand(sql, CommandType.Text, 10000).ExecuteCancelableNonQuery();
    }


    #endregion

    public static TResult OperationWrapper<TResult>(string connectionString, ISessionManagerBase sessionManager, IActivationManager activationManager, bool beginTransaction, Func<SqlDatabaseOperation, TResult> func, string dbOperationName)
    {
      // Hands a factory to the base wrapper, which builds the operation only when it runs the
      // callback.
      return OperationWrapper(() => new SqlDatabaseOperation(connectionString, sessionManager, activationManager, beginTransaction), func, dbOperationName);
    }

    public static void OperationWrapper(string connectionString, ISessionManagerBase sessionManager, IActivationManager activationManager, bool beginTransaction, Action<SqlDatabaseOperation> action, string dbOperationName)
    {
      OperationWrapper(() => new SqlDatabaseOperation(connectionString, sessionManager, activationManager, beginTransaction), action, dbOperationName);
    }
  }
}
