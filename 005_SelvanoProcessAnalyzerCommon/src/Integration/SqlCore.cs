/*
 * Manages SQL Server integration data tables. Each table has a metadata row in
 * PA_INTEGRATION_TABLE and a physical table named PA_INTEGRATION_DATA_<id>. On the read side,
 * GetIntegrationTables loads metadata rows, then adds row counts from partition statistics and
 * column names from empty SELECTs. On the import side, the ImportRows overloads resolve a table id
 * (from a name if needed) and hand it to ImportRowsByTableId, which clears, widens and bulk-copies
 * the table. ImportDataTableFromTemporaryTable does the same resolution but merges from a staging
 * table instead. Both import paths finish in OnImportFinished, which appends to the table's log
 * and fires the injected callback. Methods with no caller-supplied operation open their own
 * through SqlDatabaseOperation.OperationWrapper, using the stored connection string and managers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
  public class SqlCore : IIntegrationCore
  {

    public string ConnectionString { get; private set; }

    private readonly ISessionManagerBase sessionManager;
    public ISessionManagerBase SessionManager { get { return sessionManager; } }

    private readonly IActivationManager activationManager;

    public IActivationManager ActivationManager { get { return activationManager; } }

    /// <summary>
    /// The bulk-copy timeout and batch size are applied to every SqlBulkCopy in
    /// ImportRowsByTableId. OnImportFinished invokes the callback with the table id after each log
    /// update, on both success and failure paths.
    /// </summary>
    public SqlCore(ISessionManagerBase sessionManager, IActivationManager activationManager, string connectionString, int bulkCopyTimeout, int bulkCopyBatchSize, Action<long> onImportFinishedAction)
    {
      this.sessionManager = sessionManager;
      this.activationManager = activationManager;
      ConnectionString = connectionString;
      _bulkCopyTimeout = bulkCopyTimeout;
      _bulkCopyBatchSize = bulkCopyBatchSize;
      _onImportFinishedAction = onImportFinishedAction;
    }

    readonly int _bulkCopyTimeout;
    readonly int _bulkCopyBatchSize;
    /// <summary>
    /// OnImportFinished invokes this delegate directly with no null check, so callers must supply
    /// one.
    /// </summary>
    readonly Action<long> _onImportFinishedAction;

    /// <summary>
    /// COL_COUNT counts the data table's columns from INFORMATION_SCHEMA minus one. For example, a
    /// data table with four physical columns reports 3. A metadata row with no physical table joins
    /// no columns, so COUNT gives 0 and COL_COUNT is -1. IMPORTS is always 0. With IncludeLogs
    /// false, NULL is selected in place of ITA_LOG. whereConditions is inserted into the text
    /// verbatim.
    /// </summary>
    private static string GetImportTableRetrievalSql(string whereConditions, IDictionary<string, string> parameters)
    {
      var includeLog = Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "IncludeLogs", true);
      return String.Format(@"
SELECT 
  ITA_ID,
  ITA_PROJECT_ID,
  ITA_NAME, 
  ITA_DESCRIPTION,
  ITA_FLAGS,
  ITA_CREATED_DATE,
  ITA_CREATED_BY,
  ITA_LAST_MODIFIED_DATE,
  ITA_LAST_MODIFIED_BY,
  ITA_LAST_IMPORT_DATE,
  ITA_LAST_IMPORT_BY,
  {2},
  CAST(COUNT(COLUMN_NAME) - 1 AS BIGINT) COL_COUNT,
  CAST(0 AS BIGINT) IMPORTS
FROM 
  {0} 
LEFT OUTER JOIN 
	INFORMATION_SCHEMA.COLUMNS
ON TABLE_NAME = 'PA_INTEGRATION_DATA_' + CAST(ITA_ID AS VARCHAR)
WHERE 
  {1}
GROUP BY ITA_ID, ITA_PROJECT_ID, ITA_NAME, ITA_DESCRIPTION, ITA_FLAGS, ITA_CREATED_DATE, ITA_CREATED_BY, ITA_LAST_MODIFIED_DATE, ITA_LAST_MODIFIED_BY, ITA_LAST_IMPORT_DATE,
  ITA_LAST_IMPORT_BY, ITA_LOG
ORDER BY
  ITA_NAME ASC, ITA_CREATED_DATE DESC;
",/*0*/"PA_INTEGRATION_TABLE",/*1*/whereConditions,/*2*/(includeLog ? "ITA_LOG" : "NULL"));
    }

    /// <summary>
    /// Returns an empty sequence without querying when no project or id qualifies. Otherwise it
    /// runs three queries in order: metadata, row counts, and column names. The last two are keyed
    /// by physical table name and fill in the objects created by the first.
    /// </summary>
    public IEnumerable<IntegrationTable> GetIntegrationTables(IEnumerable<long> integrationTableIds, IDictionary<string, string> parameters = null, Func<IEnumerable<long>> getProjectIdsFunc = null)
    {
      using(new DebugTimer("", true))
        return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager,false, operation =>
        {
          var checkProject = true;
          string queryWhere;
          if(integrationTableIds == null)
          {
            // get all IDs and only retun the ones on which user has VIEW permission
            var includeDeleted = !Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "IncludeDeletedProjects", false);
            var projectIds = getProjectIdsFunc != null ? getProjectIdsFunc() : operation.GetProjectIdsWithPermissions(new[] { PermissionType.View }, SessionManager.CurrentUserId, includeDeleted);
            if(!projectIds.Any())
              return Enumerable.Empty<IntegrationTable>();
            // The WHERE clause is already limited to projects the user can view, so the per-item
            // permission filter at the end is skipped.
            checkProject = false;
            queryWhere = "(ITA_PROJECT_ID IN (" + String.Join(",", projectIds) + "))";
          }
          else
          {
            // Materialises the ids once so Any and String.Join do not enumerate a lazy sequence
            // twice.
            var idsList = integrationTableIds as List<long> ?? integrationTableIds.ToList();
            if(!idsList.Any())
              return Enumerable.Empty<IntegrationTable>();

            // When ProjectIdUsed is true, the supplied ids are matched against ITA_PROJECT_ID
            // instead of table ids. For example, ids {4} then return every table of project 4.
            var columnName = Selvano.Utils.Functions.GetParameterValue(parameters, "ProjectIdUsed", false, true) ? "ITA_PROJECT_ID" : "ITA_ID";
            
            queryWhere =  "(" + columnName + " IN (" + String.Join(",", idsList) + "))";
          }
          
          var cmd = operation.CreateCommand(GetImportTableRetrievalSql(queryWhere, parameters));
          // Keys are physical table names so later result rows, which carry only TABLE_NAME, can
          // be matched to their metadata object. GROUP BY ITA_ID yields one row per id, so Add
          // sees no duplicate key.
          var dic = new Dictionary<string, IntegrationTable>();
          using(var reader = cmd.ExecuteStackReader())
          {
            while(reader.Read())
            {
              var item = IntegrationTable.CreateFromDatabase(this, reader);
              var tableName = Functions.GetIntegrationTableName(item.Id);
              dic.Add(tableName, item);
            }
          }

          // get rows
          var sqlRows = String.Format(
@"
 SELECT COALESCE(SUM(ROW_COUNT), 0) AS ROW_COUNT, T2.TABLE_NAME
 FROM SYS.DM_DB_PARTITION_STATS T1
 INNER JOIN
 (
	SELECT OBJECT_ID(TABLE_NAME, N'U') OBJ_ID, TABLE_NAME
	FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_NAME IN ('{0}')
  ) AS T2
  ON T1.OBJECT_ID=T2.OBJ_ID
  WHERE INDEX_ID=0 OR INDEX_ID=1 
  GROUP BY T2.TABLE_NAME"
, String.Join("', '", dic.Keys.ToList())
                  );
                // Sums row_count only for index_id 0 (heap) or 1 (clustered index), so rows are
                // not counted again for nonclustered indexes. Tables without a physical table
                // produce no row and keep their default Rows value.
                if(!String.IsNullOrEmpty(sqlRows))
                {
                  using(var nrReader = operation.CreateCommand(sqlRows).ExecuteStackReader())
                  {
                    while(nrReader.Read())
                    {
                      // The stack reader takes columns in SELECT order, so ROW_COUNT must stay
                      // first and TABLE_NAME second.
                      var rows = nrReader.GetInt64();
                      var name = nrReader.GetString();
                      dic[name].Rows = rows;
                    }
                  }
                }

                // get columns
                string
                  commandText = String.Join(";", dic.Keys
                    .Select(tableName => "\r\nIF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = '" + tableName + "')) \r\nBEGIN\r\n  SELECT TOP 0 NULL AS '" + tableName + "', *\r\n  FROM " + tableName + "\r\nEND\r\n" ));

                if(!String.IsNullOrEmpty(commandText))
                {
                  using(var cReader = operation.CreateCommand(commandText).ExecuteStackReader())
                  {
                    do
                    {
                      // A result set with no fields is skipped, so only SELECTs that actually ran
                      // are read.
                      if(cReader.FieldCount > 0)
                      {
                          var columns = Enumerable.Range(0, cReader.FieldCount).Select(i => cReader.GetName(i)).ToList();
                          // The alias column names the dictionary key, and Skip(2) drops it plus
                          // the table's first physical column. For example, names
                          // [PA_INTEGRATION_DATA_7, IDA_ID, Case, Time] give ColumnNames [Case,
                          // Time].
                          dic[columns[0]].ColumnNames = columns.Skip(2).ToList();
                      }
                    } while(cReader.NextResult());
                  }
                }
                
            var list = dic.Select(item => item.Value).ToList();

            // When explicit ids were given, each result is kept only if the user has View
            // permission on its project.
            if(checkProject)
              list = list.Where(item => SessionManager.UserHasPermission(new[] { PermissionType.View }, ModelViewId.CreateForProject(item.ProjectId))).ToList();
            return list;
        }, "GetIntegrationTables");
    }

    /// <summary>
    /// Runs on an operation supplied by the caller. In order, it optionally clears the table,
    /// enforces the 300-column limit, aligns caption casing, creates or widens the physical table,
    /// commits, and bulk-copies the rows. The import log is written on both success and failure.
    /// </summary>
    private long ImportRowsByTableId(SqlDatabaseOperation operation, long tableId, SimpleDataTable rows, IDictionary<string, string> parameters = null)
    {
      try
      {
        try
        {
          // Append defaults to true. A false value requires Delete permission and empties the
          // table before inserting.
          var append = Selvano.Utils.Functions.GetParameterValue(parameters, "Append", true, true);

          if(!append)
          {
            sessionManager.CheckUserPermission(new[] { PermissionType.Delete });
            operation.DeleteDataFromIntegrationTable(tableId);
            // Writes Append back as true so a later call with the same dictionary adds to the rows
            // just imported rather than clearing them again.
            parameters["Append"] = true.ToString();
          }

          // An empty row set returns after any clearing, without creating columns or writing a log
          // entry.
          if(rows.Rows.Count == 0)
            return tableId;

          var existingColumns = GetUserColumnNames(operation, tableId);
          // The merge is case-insensitive and excludes IDA_ID. For example, existing [Case, Time]
          // with incoming [case, Cost] gives [Case, Time, Cost], so newColumns is [Cost] and the
          // count checked against 300 is 3.
          var newColumnNameList = existingColumns.Union(rows.Columns.Select(item => item.Caption), StringComparer.InvariantCultureIgnoreCase).ToList();
          var newColumns = newColumnNameList.Except(existingColumns, StringComparer.InvariantCultureIgnoreCase).ToList();
          if(newColumnNameList.Count > 300)
          {
            var exceptionDetails = "Maximum number of columns in a data table is 300."+Environment.NewLine;
            if(existingColumns.Count > 0)
            {
              exceptionDetails += $"The current data table contains {existingColumns.Count} columns. Can not import {newColumns.Count} new columns.";
            }
            else
            {
              exceptionDetails += $"Can not import {rows.Columns.Count} columns.";
            }
            throw UserInputErrorOperation.Make(exceptionDetails, "Maximum number of columns exceeded");
          }
          // Incoming captions take the stored casing of matching existing columns. This matters
          // because SqlBulkCopy column mappings are matched case-sensitively against the
          // destination table.
          rows.Columns.Each(c =>
          {
            var existing = existingColumns.Find(item =>
              String.Equals(item, c.Caption, StringComparison.InvariantCultureIgnoreCase));
            if(existing != null)
              c.Caption = existing;
          });

          // The table definition is committed before the bulk copy so that the copy writes into
          // the created or widened table on the same connection and transaction.
          var tableName = operation.CreateIntegrationDataTableIfNeeded(tableId, rows.Columns);
          operation.Commit(true);

          var dataReader = rows.GetDataTableReader();
          // KeepNulls writes source nulls as nulls instead of letting destination column defaults
          // apply.
          using(var bulkCopy = new SqlBulkCopy((SqlConnection)operation.Connection, SqlBulkCopyOptions.KeepNulls, (SqlTransaction)operation.Transaction)
          {
            BulkCopyTimeout = _bulkCopyTimeout,
            BatchSize = _bulkCopyBatchSize
          })
          {
            // Assumes the reader's field order equals rows.Columns, because each index is used to
            // read the caption from the collection.
            for(var i = 0; i < dataReader.FieldCount; i++)
              bulkCopy.ColumnMappings.Add(rows.Columns[i].Caption, rows.Columns[i].Caption);
            bulkCopy.DestinationTableName = tableName;
            bulkCopy.WriteToServer(dataReader);
          }
        }
        catch(Exception ex)
        {
          try
          {
            // The error goes into ITA_LOG and is committed so it persists even though the
            // exception is rethrown. Failures while logging are swallowed so the original
            // exception is the one that propagates.
            OnImportFinished(operation, tableId, String.Format("Error occurred during import:{0}{1}", Environment.NewLine, ex.GetFullExceptionText()));
            operation.Commit();
          }
          catch(Exception)
          {
            //silence intentionally
          }
          throw;
        }

        // Produces a log line such as "<now> \tUser id: 12 \tSuccessfully imported 500 rows having
        // 8 columns."
        OnImportFinished(operation, tableId, String.Format("{2} \tUser id: {3} \tSuccessfully imported {0} rows having {1} columns.",
                                                            rows.Rows.Count, rows.Columns.Count, DateTime.Now, sessionManager.CurrentUserId));
        return tableId;
      }
      catch(FaultException<OperationAborted> ex)
      {
        // Rethrows the innermost of at most two nested inner exceptions in place of the fault
        // wrapper. A fault with no inner exception is rethrown unchanged.
        if(ex.InnerException != null)
        {
          if(ex.InnerException.InnerException != null)
            throw ex.InnerException.InnerException;
          throw ex.InnerException;
        }
        throw;
      }
    }

    /// <summary>
    /// The table name defaults to "DataTable". Create permission on the project is checked before
    /// the name is resolved to an id, and the resolved id is committed before the merge runs.
    /// </summary>
    public long ImportDataTableFromTemporaryTable(SqlDatabaseOperationBase baseOperation, long projectId, string temporaryTableName, SimpleDataTable.ColumnCollection columns, IDictionary<string, string> parameters = null)
    {
      var tableName = Selvano.Utils.Functions.GetParameterValue(parameters, "DataTableName", "DataTable", true);
      if(string.IsNullOrEmpty(tableName))
        throw UnsupportedOperation.Make(String.Format("Invalid TableName '{0}' was given as parameter.", tableName ?? "<null>"), "Unsupported operation.");

      using(var operation = new SqlDatabaseOperation(baseOperation, sessionManager, activationManager))
      using(new DebugTimer("", true))
      {
        sessionManager.CheckUserPermission(new[]{PermissionType.Create}, ModelViewId.CreateForProject(projectId));
        
        // As we have no actual record of the import from which we could get the integration table id, we need to search it by name
        
        // We head to database twice here, but we have no better way to get the ID from the name
        var tableId =operation.GetIntegrationTableId(projectId, tableName); 
        operation.Commit(true);

        return ImportDataTableFromTemporaryTable(operation, tableId, temporaryTableName, columns, parameters);
      }
    }

    /// <summary>
    /// Merges a staging table into the integration data table and then drops the staging table. The
    /// clear, column-limit and logging rules match ImportRowsByTableId, but captions are not
    /// re-cased here.
    /// </summary>
    private long ImportDataTableFromTemporaryTable(SqlDatabaseOperation operation, long tableId, string temporaryTableName, SimpleDataTable.ColumnCollection columns, IDictionary<string, string> parameters = null)
    {
      try
      {
        try
        {
          var append = Selvano.Utils.Functions.GetParameterValue(parameters, "Append", true, true);
          if(!append)
          {
            sessionManager.CheckUserPermission(new[] { PermissionType.Delete });
            operation.DeleteDataFromIntegrationTable(tableId);
            parameters["Append"] = true.ToString();
          }

          // Check if new columns needed
          var incomingColumns = columns.Select(c => c.Caption).ToList();
          var existingColumns = GetUserColumnNames(operation, tableId);
          
          // This Union uses the default case-sensitive comparer while Except ignores case. For
          // example, existing [Case] with incoming [case] gives a count of 2 but no new columns.
          var newColumnList = existingColumns.Union(incomingColumns).ToList();
          var newColumns = newColumnList.Except(existingColumns, StringComparer.InvariantCultureIgnoreCase).ToList();

          if(newColumnList.Count > 300)
          {
            var exceptionDetails = "Maximum number of columns in a data table is 300." + Environment.NewLine;
            if(existingColumns.Count > 0)
            {
              exceptionDetails += $"The current data table contains {existingColumns.Count} columns. Can not import {newColumns.Count} new columns.";
            }
            else
            {
              exceptionDetails += $"Can not import {columns.Count} columns.";
            }
            throw UserInputErrorOperation.Make(exceptionDetails, "Maximum number of columns exceeded");
          }

          var tableName = operation.CreateIntegrationDataTableIfNeeded(tableId, columns);
          operation.Commit(false);
          // Doubles any closing bracket so a caption can sit inside [ ]. For example, a]b becomes
          // [a]]b].
          var quotedColumns = incomingColumns.Select(item => item.Replace("]", "]]")).ToList();
          // Rows are matched on the first incoming column alone. Matched rows get every column
          // updated, and unmatched rows are inserted. The DROP is in the same batch after the
          // MERGE, so a failed MERGE leaves the staging table in place. An empty column collection
          // fails at quotedColumns[0].
          var commandText = $@"
-- PASQLCore ImportCaseExtraDataFromTemporaryTable Attributes
MERGE INTO {tableName} AS TargetAttributeTable
USING
(
  SELECT 
	{String.Join(",", quotedColumns.Select(item => "[" + item + "]"))}
  FROM 
	{temporaryTableName}
) AS Source
ON  TargetAttributeTable.[{quotedColumns[0]}] = Source.[{quotedColumns[0]}]
WHEN MATCHED THEN
  UPDATE SET {String.Join(", ", quotedColumns.Select(item =>"TargetAttributeTable.[" + item + "] = Source.[" + item +"]"))} 
WHEN NOT MATCHED THEN
  INSERT  (
    {String.Join(",", quotedColumns.Select(item => "[" + item + "]"))} 
  ) VALUES ({String.Join(", ", quotedColumns.Select(item => "Source.[" + item + "]"))});

DROP TABLE {temporaryTableName};

";

          operation.CreateCommand(commandText).ExecuteNonQuery();
        }
        catch(Exception ex)
        {
          try
          {
            OnImportFinished(operation, tableId, "Error occurred during import:" + Environment.NewLine + ex.GetFullExceptionText());
            operation.Commit(false);
          }
          catch(Exception)
          {
            //silence intentionally
          }

          throw;
        }

        OnImportFinished(operation, tableId, String.Format("{0} \tUser id: {1} \tSuccessfully updated table having {2} columns.", 
                                                            DateTime.Now, sessionManager.CurrentUserId, columns.Count));

        return tableId;
      }
      catch(FaultException<OperationAborted> ex)
      {
        if(ex.InnerException != null)
        {
          if(ex.InnerException.InnerException != null)
            throw ex.InnerException.InnerException;
          throw ex.InnerException;
        }
        throw;
      }
    }

    /// <summary>
    /// The wrapper is opened with true, and the operation is committed only after
    /// ImportRowsByTableId has returned, including its log update.
    /// </summary>
    public long ImportRows(long tableId, SimpleDataTable rows, IDictionary<string, string> parameters = null)
    {
      return SqlDatabaseOperation.OperationWrapper(ConnectionString,sessionManager, activationManager, true, operation =>
      {
        var result = ImportRowsByTableId(operation, tableId, rows, parameters);

        operation.Commit();

        return result;
      }, "ImportRows (tableId)");
    }

    /// <summary>
    /// Resolves the id from the project and table name, then commits the whole import once the
    /// inner call returns.
    /// </summary>
    public long ImportRows(long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null)
    {
      return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, true, operation =>
      {
        var result = ImportRows(operation, projectId, tableName, rows, parameters);

        operation.Commit();

        return result;
      }, "ImportRows (tablename)");
    }

    /// <summary>
    /// Uses the caller's base operation. The table name defaults to "DataTable", and this overload
    /// issues no final Commit after the bulk copy itself.
    /// </summary>
    public long ImportRows(SqlDatabaseOperationBase baseOperation, long projectId, SimpleDataTable rows, IDictionary<string, string> parameters = null)
    {
      var tableName = Selvano.Utils.Functions.GetParameterValue(parameters, "DataTableName", "DataTable", true);
      using(var operation = new SqlDatabaseOperation(baseOperation, sessionManager, activationManager))
        return ImportRows(operation, projectId, tableName, rows, parameters);
    }

    /// <summary>
    /// Requires a non-empty table name and Create permission on the project. The id lookup is
    /// committed before importing so the import starts from a committed table id.
    /// </summary>
    private long ImportRows(SqlDatabaseOperation operation, long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null)
    {
      using (new DebugTimer("", true))
      {
        if (string.IsNullOrEmpty(tableName))
          throw UnsupportedOperation.Make(String.Format("Invalid TableName '{0}' was given as parameter.", tableName ?? "<null>"), "Unsupported operation.");

        sessionManager.CheckUserPermission(new[] { PermissionType.Create }, ModelViewId.CreateForProject(projectId));

        // As we have no actual record of the import from which we could get the 
        // integration table id, we need to search it by name
        var tableId = operation.GetIntegrationTableId(projectId, tableName); // We head to database twice here, but we have no better way to get the ID from the name
        operation.Commit(true);

        return ImportRowsByTableId(operation, tableId, rows, parameters);
      }
    }

    /// <summary>
    /// Clears the rows of one table inside a transaction created on the caller's base operation,
    /// and commits it.
    /// </summary>
    public void DeleteDataFromIntegrationTable(SqlDatabaseOperationBase baseOperation, long tableId)
    {
      using(new DebugTimer("", true))
      using(var operation = SqlDatabaseOperation.CreateWithTransaction(baseOperation, sessionManager, activationManager, true))
      {
        operation.DeleteDataFromIntegrationTable(tableId);
        operation.Commit();
      }
    }

    /// <summary>
    /// Appends the message after a newline, "----" and another newline. COALESCE makes the first
    /// entry work on a NULL log. A current user id of 0 is stored as NULL in ITA_LAST_IMPORT_BY.
    /// The callback runs after the UPDATE executes but before any caller commits.
    /// </summary>
    public void OnImportFinished(SqlDatabaseOperation operation, long tableId, string message)
    {
      var cmd = operation.CreateCommand(@"
UPDATE PA_INTEGRATION_TABLE
SET 
  ITA_LOG = COALESCE(CONVERT(NVARCHAR(MAX), ITA_LOG), '') + @message,
  ITA_LAST_IMPORT_DATE = @now,
  ITA_LAST_IMPORT_BY = @userId
WHERE 
  ITA_ID = @tableId;
");
      cmd.Parameters.AddWithValue("@tableId", tableId);
      cmd.Parameters.AddWithValue("@message", Environment.NewLine + "----" + Environment.NewLine + message);
      cmd.Parameters.AddWithValue("@now", DateTime.Now);
      cmd.Parameters.AddWithValue("@userId", sessionManager.CurrentUserId == 0 ? (object)DBNull.Value : sessionManager.CurrentUserId);
      cmd.ExecuteNonQuery();

      _onImportFinishedAction(tableId);
    }

    List<string> GetUserColumnNames(SqlDatabaseOperationBase operation, long tableId)
    {
      // Lists the physical table's columns in column_id order, leaving out IDA_ID. When no such
      // table exists, Object_ID returns NULL and no row matches.
      var cmd = operation.CreateCommand(String.Format(@"
SELECT name FROM sys.columns 
WHERE Object_ID = Object_ID(N'PA_INTEGRATION_DATA_{0}', N'U') AND (name <> 'IDA_ID')
ORDER BY column_id ASC
", tableId));
      List<string> result = null;
      cmd.ExecuteCancelableStackReader(reader => result = reader.GetStringList());
      return result;
    }

    public List<string> GetUserColumnNames(long tableId)
    {
      // Opens its own operation with false and delegates to the private overload.
      return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, false, operation => GetUserColumnNames(operation, tableId), "GetUserColumnNames");
    }

    /// <summary>
    /// Builds a SELECT over a table's user columns, or over one column, and returns null when there
    /// are no user columns or the requested column is not found. All out parameters are assigned
    /// before any return. For example, maxCount 10 with IncludeRowId gives SELECT TOP 10 IDA_ID,
    /// &lt;sanitized columns&gt; FROM PA_INTEGRATION_DATA_&lt;id&gt;.
    /// </summary>
    public string GetTableQueryCommandString(SqlDatabaseOperationBase operation, long tableId, int? maxCount, IDictionary<string, string> parameters, 
                                              out List<SqlParameter> sqlParameters, out string dataTableName, out string singleColumnPrettyName, 
                                              out List<string> columnNames, out bool getAllContents, string extraColumnsSql = null)
    {
      // getAllContents starts true only with no limit or Int32.MaxValue. It is cleared by
      // IncludeRowId or by a single-column request.
      getAllContents = !maxCount.HasValue || maxCount == Int32.MaxValue;

      var projectId = operation.GetProjectIdForIntegrationTableId(tableId);

      // A table with no project is reported as unauthorized access rather than as not found.
      if(projectId == null)
        throw UnauthorizedAccess.Make();
      
      sessionManager.CheckUserPermission(new[] { PermissionType.View }, ModelViewId.CreateForProject(projectId.Value));

      var singleColumnOnly = Selvano.Utils.Functions.GetParameterValue(parameters, "IncludeSingleColumnOnly", "", true);
      var includeTableName = Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "IncludeTableName", true);

      dataTableName = includeTableName
        ? GetTableName(operation, tableId)
        : null;
      singleColumnPrettyName = null;
      var dbTableName = Functions.GetIntegrationTableName(tableId);
      columnNames = GetUserColumnNames(operation, tableId);
      var includeRowId = Selvano.Utils.Functions.GetParameterValue(parameters, "IncludeRowId", false, true);
      getAllContents = getAllContents && !includeRowId;

      sqlParameters = new List<SqlParameter>();

      if(columnNames.Count == 0)
      {
        return null;
      }

      string columnsSql;

      if(String.IsNullOrEmpty(singleColumnOnly))
      {
        columnsSql = string.Join(",", columnNames.Select(item => $"{operation.SanitizeDbIdentifier(item)}"));
        
        if(!string.IsNullOrEmpty(extraColumnsSql))
        {
          columnsSql += columnsSql.IfNotEmptyReturn(",") + extraColumnsSql;
        }
      }
      else
      {
        getAllContents = false;
        singleColumnOnly = Selvano.Utils.Functions.ConvertToScriptName(singleColumnOnly);
        // Matches the requested column by comparing both names after ConvertToScriptName. The
        // stored spelling is returned as the pretty name and used for the SELECT.
        singleColumnPrettyName = columnNames.FirstOrDefault(item => singleColumnOnly.Equals(Selvano.Utils.Functions.ConvertToScriptName(item)));
        if (singleColumnPrettyName == null)
        {
          return null;
        }
        columnsSql = operation.SanitizeDbIdentifier(singleColumnPrettyName);
      }

      // These parameters are returned through sqlParameters for the caller to attach to its
      // command.
      sqlParameters.Add(new SqlParameter("@tableId", tableId));
      sqlParameters.Add(new SqlParameter("@projectId", projectId));

      return string.Format(@"
SELECT
  {2}
  {3}
  {1}
FROM
  {0}
",
dbTableName, columnsSql, maxCount.HasValue ? string.Format("TOP {0}", maxCount) : "",
includeRowId ? "IDA_ID," : ""
);
    }

    private static string GetTableName(SqlDatabaseOperationBase operation, long tableId)
    {
      var query = String.Format(@"
SELECT
  ITA_NAME
FROM
  {0}
 WHERE
    ITA_ID = @tableId;
", "PA_INTEGRATION_TABLE");
      var cmd = operation.CreateCommand(query);
      cmd.Parameters.AddWithValue("@tableId", tableId);
      return cmd.ExecuteScalar().ToString();
    }

    /// <summary>
    /// ExecuteScalar returns null when no row matches, giving a null id. Otherwise the first
    /// matching ITA_ID is converted to long.
    /// </summary>
    public long? GetTableIdByName(long projectId, string tableName)
    {
      return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, false, operation =>
      {
      var query = String.Format(@"
SELECT 
  ITA_ID 
FROM 
  {0} 
WHERE 
  ITA_PROJECT_ID = @projectId AND ITA_NAME = @tableName			
	", "PA_INTEGRATION_TABLE");
      var cmd = operation.CreateCommand(query);
      cmd.Parameters.AddWithValue("@projectId", projectId);
      cmd.Parameters.AddWithValue("@tableName", tableName);
      var result = cmd.ExecuteScalar();
      if(result == null)
        return (long?)null;
      return Convert.ToInt64(result);
      }, "GetTableIdByName");
    }

    /// <summary>
    /// Returns the same id when a metadata row exists, and null otherwise.
    /// </summary>
    public long? VerifyTableId(long tableId)
    {
      return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, false, operation =>
      {
        var query = String.Format(@"
SELECT 
  ITA_ID 
FROM 
  {0} 
WHERE 
  ITA_ID = @tableId			
	", "PA_INTEGRATION_TABLE");
        var cmd = operation.CreateCommand(query);
        cmd.Parameters.AddWithValue("@tableId", tableId);
        var result = cmd.ExecuteScalar();
        if(result == null)
          return (long?)null;
        return Convert.ToInt64(result);
      }, "VerifyTableId");
    }

    public void ValidateDatabaseQuotas(DatabaseQuotaDefinitions quotas)
    {
       SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, false, operation =>
       {
         // Runs three SELECTs in one batch: the metadata row count, the largest column count minus
         // one over all data tables, and the largest row count. The three Test calls read these
         // result sets in order, so the SELECT order must match the call order.
         using(var reader = operation.CreateCommand(String.Format(@"

SELECT
  COUNT(1) AS IntegrationTableCount
FROM
  {0};

SELECT
  MAX(CCount) AS MaxIntegrationTableColumnCount
FROM
  (
    SELECT COUNT(1) - 1 AS CCount
    FROM sys.columns 
    WHERE 
      Object_ID IN (SELECT (Object_ID(TABLE_NAME, N'U'))  FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_NAME LIKE 'PA_INTEGRATION_DATA_%')
    GROUP BY
	  Object_ID
  ) AS x;

SELECT
  MAX(RCount) AS MaxIntegrationTableRowCount
FROM
  (
    SELECT COALESCE(SUM(row_count),0) AS RCount
    FROM sys.dm_db_partition_stats
    WHERE 
      (index_id=0 OR index_id=1) AND
      object_id IN ( SELECT (Object_ID(TABLE_NAME, N'U'))  FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_NAME LIKE 'PA_INTEGRATION_DATA_%')  
    GROUP BY
      object_id
  ) AS x;
", "PA_INTEGRATION_TABLE")).ExecuteStackReader())
         {
           QuotaExceeded.Test(reader, quotas.MaxNumIntegrationTables, QuotaExceeded.Type.NumIntegrationTables, "Quota for objects of type {0} exceeded. Database contains tables that are larger than allowed for your product activation. Please contact SELVANO.");
           QuotaExceeded.Test(reader, quotas.MaxNumIntegrationTableColumns, QuotaExceeded.Type.NumIntegrationTableColumns, "Quota for objects of type {0} exceeded. Database contains tables that are larger than allowed for your product activation. Please contact SELVANO.", false);
           QuotaExceeded.Test(reader, quotas.MaxNumIntegrationTableRows, QuotaExceeded.Type.NumIntegrationTableRows, "Quota for objects of type {0} exceeded. Database contains tables that are larger than allowed for your product activation. Please contact SELVANO.", false);
         }
      }, "ValidateDatabaseQuotas");
    }

    /// <summary>
    /// Every id is resolved to its project before anything is deleted, so one unknown id aborts the
    /// whole call. Delete permission is checked once per distinct project. For example, tables 3
    /// and 4 in project 1 and table 9 in project 2 give two checks. tableIds is enumerated again by
    /// DeleteIntegrationTables.
    /// </summary>
    public void DeleteDataTables(IEnumerable<long> tableIds, IDictionary<string, string> parameters = null)
    {
      SqlDatabaseOperation.OperationWrapper(ConnectionString, SessionManager, ActivationManager, true, operation =>
      {
        var projectIds = new HashSet<long>();
        foreach(var tableId in tableIds)
        {
          var projectId = operation.GetProjectIdForIntegrationTableId(tableId);
          if(projectId == null)
            throw UnauthorizedAccess.Make();
          projectIds.Add(projectId.Value);
        }

        foreach(var projectId in projectIds)
        {
          sessionManager.CheckUserPermission(new[] { PermissionType.Delete }, ModelViewId.CreateForProject(projectId));
        }
        operation.DeleteIntegrationTables(tableIds);
        operation.Commit();
      }, "DeleteDataTables");
    }

    public long GetNumRowsInTable(long tableId)
    {
      var tableName = Functions.GetIntegrationTableName(tableId);

      return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, false, operation =>
      {
          // Sums heap or clustered-index partition rows. A missing table yields no group, so
          // ExecuteScalar returns null and Convert.ToInt64 turns that into 0.
          return Convert.ToInt64(operation.CreateCommand(@"
SELECT COALESCE(SUM(row_count),0) AS RCount
FROM sys.dm_db_partition_stats
WHERE 
  (index_id=0 OR index_id=1) AND
  object_id IN ( SELECT (Object_ID(TABLE_NAME, N'U'))  FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_NAME = '"+tableName+@"')  
GROUP BY
  object_id
").ExecuteScalar());
      }, "GetNumRowsInTable");
    }
  }
}
