/*
 * Stores, imports, lists, queries and deletes integration tables in a SQL Server database, along
 * with their data tables. Public entry points either open their own operation through
 * SqlDatabaseOperation.OperationWrapper with the stored connection string, or wrap an operation
 * the caller supplies. Private helpers take the open operation, so that several steps share one
 * connection and transaction. The rows of each integration table live in a separate table named
 * PA_INTEGRATION_DATA_ followed by the table id, and its IDA_ID column is treated as internal and
 * hidden from user column lists. Imports append a line to the table's ITA_LOG column through
 * OnImportFinished whether they succeed or fail, and imports, table deletion and column queries
 * check permissions through the session manager.
 */
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.Utils;
using Selvano.Utils.ObjectQuery;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
    /// <summary>
    /// Holds only the injected managers, the connection string and the bulk copy settings, and
    /// keeps no per-call state, so each method works only through the operation it opens or
    /// receives.
    /// </summary>
    public class SqlCore : IIntegrationCore
    {
        private readonly ISessionManagerBase sessionManager;
        private readonly IActivationManager activationManager;
        /// <summary>
        /// Timeout (SqlBulkCopy counts it in seconds) and batch size used only by the bulk copy in
        /// ImportRowsByTableId.
        /// </summary>
        private readonly int _bulkCopyTimeout;
        private readonly int _bulkCopyBatchSize;

        /// <summary>
        /// Set once in the constructor and passed to every OperationWrapper call in this class.
        /// </summary>
        public string ConnectionString { get; private set; }

        public ISessionManagerBase SessionManager { get { return sessionManager; } }
        public IActivationManager ActivationManager { get { return activationManager; } }


        public SqlCore(ISessionManagerBase sessionManager, IActivationManager activationManager, string connectionString, int bulkCopyTimeout, int bulkCopyBatchSize)
        {
            this.sessionManager = sessionManager;
            this.activationManager = activationManager;
            ConnectionString = connectionString;
            _bulkCopyTimeout = bulkCopyTimeout;
            _bulkCopyBatchSize = bulkCopyBatchSize;
        }

        /// <summary>
        /// Builds the listing query with {0} as the metadata table, {1} as the caller's WHERE text
        /// and {2} as either ITA_LOG or NULL. The LEFT JOIN to INFORMATION_SCHEMA.COLUMNS on the
        /// data table name makes COL_COUNT the data table's column count minus one for IDA_ID. A
        /// table with no data table yet counts 0 columns and so gets -1. IMPORTS is always 0.
        /// </summary>
        private static string GetImportTableRetrievalSql(string whereConditions, IDictionary<string, string> parameters)
        {
            // Defaults to true when the parameter is missing, so the log text is returned unless a
            // caller opts out.
            var includeLogs = Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "IncludeLogs", true);
            return 
            string.Format
            (
  @"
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
", "PA_INTEGRATION_TABLE", whereConditions, includeLogs ? "ITA_LOG" : "NULL"
            );
        }

        /// <summary>
        /// Runs three queries on one operation: table metadata, then row counts, then column names,
        /// all keyed by data table name. With null ids it lists the tables of every project the
        /// current user can read, or of the projects getProjectIdsFunc returns. Otherwise the ids
        /// are table ids, or project ids when ProjectIdUsed is set, and the result is filtered
        /// afterwards by read permission.
        /// </summary>
        public IEnumerable<IntegrationTable> GetIntegrationTables(IEnumerable<long> integrationTableIds, IDictionary<string, string> parameters = null, Func<IEnumerable<long>> getProjectIdsFunc = null)
        {
            using (new DebugTimer())
                return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, false, (SqlDatabaseOperation operation) =>
                {
                    // Only the explicit-id path needs the permission filter at the end; the
                    // project path is already limited to permitted projects.
                    var includeUnpublishedTables = true;
                    string whereCondition;
                    if (integrationTableIds == null)
                    { // Get all tables from projects that have access
                        // The value passed on is the negation of IncludeDeletedProjects, so when
                        // the parameter is absent true is passed.
                        var includeDeleted = !Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "IncludeDeletedProjects", false);
                        var projectIds = getProjectIdsFunc == null ?
                            operation.GetProjectIdsWithPermissions(new[] { PermissionType.Read }, SessionManager.CurrentUserId, includeDeleted):
                            getProjectIdsFunc();
                        // Returning here also avoids building an empty "IN ()" list, which SQL
                        // Server rejects.
                        if (!projectIds.Any())
                            return Enumerable.Empty<IntegrationTable>();
                        includeUnpublishedTables = false;
                        // For example, projects 3 and 7 give "(ITA_PROJECT_ID IN (3,7))"; the ids
                        // are longs, so only digits and commas reach the SQL.
                        whereCondition = string.Format("(ITA_PROJECT_ID IN ({0}))", string.Join(",", projectIds));
                    }
                    else
                    {
                        // Materialises the sequence once so that it is not enumerated twice, once
                        // by Any and once by Join.
                        var integrationTableIdsList = integrationTableIds as List<long> ?? integrationTableIds.ToList();
                        if (!integrationTableIdsList.Any()) // Nothing to fetch, return empty set
                            return Enumerable.Empty<IntegrationTable>();
                        // With ProjectIdUsed set, the ids are matched against ITA_PROJECT_ID, so
                        // every table of those projects is returned instead of single tables.
                        var useProjectIds = Selvano.Utils.Functions.GetParameterValue(parameters, "ProjectIdUsed", false, true);
                        var idColname = useProjectIds ? "ITA_PROJECT_ID" : "ITA_ID";
                        whereCondition = string.Format("({0} IN ({1}))", idColname, string.Join(",", integrationTableIdsList));
                    }

                    var cmd = operation.CreateCommand(GetImportTableRetrievalSql(whereCondition, parameters));
                    // Keyed by data table name because the row count and column queries below
                    // report physical table names, and those are mapped back through this key.
                    var result = new Dictionary<string, IntegrationTable>();
                    using (var reader = cmd.ExecuteStackReader())
                    {
                        while (reader.Read())
                        {
                            var table = IntegrationTable.CreateFromDatabase(this, reader);
                            var tableName = Functions.GetIntegrationTableName(table.Id);
                            result.Add(tableName, table);
                        }
                    }

                    // Append row counts and column names
                    string getRowCountSql = string.Format(@"
 SELECT COALESCE(SUM(ROW_COUNT), 0) AS ROW_COUNT, T2.TABLE_NAME
 FROM SYS.DM_DB_PARTITION_STATS T1
 INNER JOIN
 (
	SELECT OBJECT_ID(TABLE_NAME, N'U') OBJ_ID, TABLE_NAME
	FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_NAME IN ('{0}')
  ) AS T2
  ON T1.OBJECT_ID=T2.OBJ_ID
  WHERE INDEX_ID=0 OR INDEX_ID=1 
  GROUP BY T2.TABLE_NAME", string.Join("', '", result.Keys.ToList()));
                    // Row counts come from partition statistics of the heap (index 0) or clustered
                    // index (1), summed per table, so the data itself is not scanned. Tables
                    // without a physical data table return no row and keep their default Rows.
                    if (!string.IsNullOrEmpty(getRowCountSql))
                    {
                        using (var reader2 = operation.CreateCommand(getRowCountSql).ExecuteStackReader())
                        {
                            while (reader2.Read())
                            {
                                long rowCount = reader2.GetInt64();
                                string tableName = reader2.GetString();
                                // The returned TABLE_NAME comes from the IN list built from the
                                // keys, so the indexer finds the entry.
                                result[tableName].Rows = rowCount;
                            }
                        }
                    }

                    // Builds one batch of IF EXISTS blocks, one per table. Each block returns an
                    // empty result set whose first column is aliased to the table name and whose
                    // other columns are the table's own, so only column metadata is read.
                    string getColumnsSql = string.Join(";", result.Keys.Select(tableName => @"
IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = '" + tableName + @"')) 
BEGIN
  SELECT TOP 0 NULL AS '" + tableName + @"', *
  FROM " + tableName + @"
END
"));
                    // When no tables were found, Join returns an empty string and the column query
                    // is skipped.
                    if (!string.IsNullOrEmpty(getColumnsSql))
                    {
                        using (var reader2 = operation.CreateCommand(getColumnsSql).ExecuteStackReader())
                        {
                            do
                            {
                                // Guards against result positions that carry no columns.
                                if (reader2.FieldCount > 0)
                                {
                                    // For PA_INTEGRATION_DATA_5 with columns IDA_ID, A and B, the
                                    // names are [PA_INTEGRATION_DATA_5, IDA_ID, A, B], the key is
                                    // the first name and ColumnNames becomes [A, B]. This relies
                                    // on IDA_ID being the first column of the data table.
                                    List<string> columns = Enumerable.Range(0, reader2.FieldCount).Select(reader2.GetName).ToList();
                                    result[columns[0]].ColumnNames = columns.Skip(2).ToList(); // Skip the table name column and the 'IDA_ID' column
                                }
                            } while (reader2.NextResult());
                        }
                    }

                    var r = result.Select(item => item.Value).ToList();
                    if (includeUnpublishedTables)
                    {
                        // Tables in projects the user cannot read are dropped silently rather than
                        // raising an error.
                        r = r.Where(item => SessionManager.UserHasPermission(new[] { PermissionType.Read }, ModelViewId.CreateForProject(item.ProjectId))).ToList();
                    }
                    return r;
                }, MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Imports an in-memory table into the data table of tableId on the given operation. It
        /// optionally clears existing rows, enforces the 300 user-column limit, aligns column name
        /// case with the existing columns, creates the table or its missing columns, commits, and
        /// then bulk copies the rows. Failures are logged to ITA_LOG and rethrown; an
        /// OperationAborted fault is unwrapped to its cause.
        /// </summary>
        private long ImportRowsByTableId(SqlDatabaseOperation operation, long tableId, SimpleDataTable rows, IDictionary<string, string> parameters = null)
        {
            try
            {
                try
                {
                    // Append defaults to true, so existing rows are kept unless the caller passes
                    // false.
                    var appendToExistingTable = Selvano.Utils.Functions.GetParameterValue(parameters, "Append", true);
                    if (!appendToExistingTable)
                    {
                        sessionManager.CheckUserPermission(new[] { PermissionType.Delete }, null);
                        operation.DeleteDataFromIntegrationTable(tableId);
                        // Writes Append back into the caller's dictionary, so later calls reusing
                        // the same dictionary append instead of clearing again.
                        parameters["Append"] = true.ToString();
                    }
                    // An empty input only clears the data when Append is false; it adds no columns
                    // and writes no log entry.
                    if (rows.Rows.Count == 0)
                    {
                        return tableId;
                    }
                    var existingColumns = GetUserColumnNames(operation, tableId);
                    // Both the union and the difference ignore case. For example, existing [Name,
                    // Cost] and incoming [name, Date] give columns [Name, Cost, Date] and
                    // newColumns [Date], which is within the limit.
                    var columns = existingColumns.Union(rows.Columns.Select(item => item.Caption), StringComparer.InvariantCultureIgnoreCase).ToList();
                    var newColumns = columns.Except(existingColumns, StringComparer.InvariantCultureIgnoreCase).ToList();

                    // The limit counts user columns only, because GetUserColumnNames excludes
                    // IDA_ID. For example, 299 existing columns plus 2 new ones gives 301 and
                    // fails with "contains 299 columns. Can not import 2 new columns."
                    if (columns.Count > 300)
                    {
                        string errorMessage = "Maximum number of columns in a data table is 300." + Environment.NewLine;
                        if (existingColumns.Count > 0)
                        {
                            errorMessage += string.Format("The current data table contains {0} columns. Can not import {1} new columns.", existingColumns.Count, newColumns.Count);
                        }
                        else
                        {
                            errorMessage += string.Format("Can not import {0} columns.", rows.Columns.Count);
                        }
                        throw UserInputErrorOperation.Make(errorMessage, "Maximum number of columns exceeded");
                    }

                    // Correct any possible differences in the column letter case between the table from user and the existing table
                    rows.Columns.Each(c =>
                    {
                        // Renames incoming captions to the stored spelling, so the column mappings
                        // below use the exact existing names. A caption with no match is a new
                        // column and keeps its own spelling.
                        var updatedName = existingColumns.Find(item => String.Equals(item, c.Caption, StringComparison.InvariantCultureIgnoreCase));
                        if (updatedName != null)
                        {
                            c.Caption = updatedName;
                        }
                    });

                    // Receives every incoming column and returns the physical table name used as
                    // the bulk copy destination.
                    var tableName = operation.CreateIntegrationDataTableIfNeeded(tableId, rows.Columns);

                    if (rows.Rows.Count == 0)
                    {
                        operation.Commit(false);
                        return tableId; // getting new empty column only, return earlier
                    }

                    operation.Commit(true); // Required to get information schema actions visible outside the transaction

                    // The reader exposes the fields in the same order as rows.Columns, which is
                    // why the mapping loop can index both by i.
                    var reader = rows.GetDataTableReader();
                    // KeepNulls writes source nulls as nulls instead of applying column defaults,
                    // and the copy runs on the operation's own connection and transaction.
                    using (var sqlBulk = new SqlBulkCopy(operation.Connection, SqlBulkCopyOptions.KeepNulls, operation.Transaction) { BulkCopyTimeout = _bulkCopyTimeout, BatchSize = _bulkCopyBatchSize })
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Mappings are made by name, so data table columns left out of the
                            // input, such as IDA_ID, get no value from the copy.
                            sqlBulk.ColumnMappings.Add(rows.Columns[i].Caption, rows.Columns[i].Caption);
                        }

                        sqlBulk.DestinationTableName = tableName;
                        sqlBulk.WriteToServer(reader);
                    }
                }
                catch (Exception ex)
                {
                    // Logging the failure is best effort: any exception from logging or committing
                    // is swallowed, so the bare throw below rethrows the original import
                    // exception.
                    try
                    {
                        OnImportFinished(operation, tableId, "Error occurred during import:" + Environment.NewLine + ex.GetFullExceptionText());
                        operation.Commit(false);
                    }
                    catch (Exception)
                    {
                    }
                    throw;
                }
                // Logs the timestamp, user id, row count and column count; the ImportRows
                // overloads that use OperationWrapper commit after this method returns.
                OnImportFinished(operation, tableId, string.Format("{0} \tUser id: {1} \tSuccessfully imported {2} rows having {3} columns.", DateTime.Now, sessionManager.CurrentUserId, rows.Rows.Count, rows.Columns.Count));

                return tableId;
            }
            catch (FaultException<OperationAborted> ex)
            {
                // Rethrow the original cause of the aborted operation
                if (ex.InnerException != null)
                {
                    // Rethrows the deepest of up to two nested inner exceptions, so callers see
                    // the underlying error rather than the fault wrapper.
                    if (ex.InnerException.InnerException != null)
                        throw ex.InnerException.InnerException;
                    throw ex.InnerException;
                }
                throw;
            }
        }

        /// <summary>
        /// Resolves the data table name, "DataTable" by default, to a table id within the project
        /// under CreateChildren permission. It then commits and merges the contents of the named
        /// temporary table into that table. An explicitly empty name is rejected before any
        /// database work.
        /// </summary>
        public long ImportDataTableFromTemporaryTable(SqlDatabaseOperationBase baseOperation, long projectId, string temporaryTableName, SimpleDataTable.ColumnCollection columns, IDictionary<string, string> parameters = null)
        {
            var dataTableNameUser = Selvano.Utils.Functions.GetParameterValue(parameters, "DataTableName", "DataTable");

            if (string.IsNullOrEmpty(dataTableNameUser))
                throw UnsupportedOperation.Make(string.Format("Invalid TableName '{0}' was given as parameter.", dataTableNameUser ?? "<null>"), "Unsupported operation.");

            // Wraps the caller's operation, so the work shares its connection, and the wrapper is
            // disposed when the import ends.
            using (var operation = new SqlDatabaseOperation(baseOperation, SessionManager, ActivationManager))
            using (new DebugTimer())
            {
                sessionManager.CheckUserPermission(new[] { PermissionType.CreateChildren }, ModelViewId.CreateForProject(projectId));
                var tableId = operation.GetIntegrationTableId(projectId, dataTableNameUser);
                operation.Commit(true);
                return ImportDataTableFromTemporaryTable(operation, tableId, temporaryTableName, columns, parameters);
            }
        }

        /// <summary>
        /// Upserts rows from temporaryTableName into the data table of tableId. Append handling and
        /// the 300-column limit work as in ImportRowsByTableId; then the table's columns are
        /// ensured and committed. One batch runs a MERGE keyed on the first column, followed by a
        /// DROP of the temporary table. Errors are logged to ITA_LOG and rethrown, and an
        /// OperationAborted fault is unwrapped the same way.
        /// </summary>
        private long ImportDataTableFromTemporaryTable(SqlDatabaseOperation operation, long tableId, string temporaryTableName, SimpleDataTable.ColumnCollection columns, IDictionary<string, string> parameters = null)
        {
            try
            {
                try
                {
                    var appendToExistingTable = Selvano.Utils.Functions.GetParameterValue(parameters, "Append", true);
                    if (!appendToExistingTable)
                    {
                        sessionManager.CheckUserPermission(new[] { PermissionType.Delete }, null);
                        operation.DeleteDataFromIntegrationTable(tableId);
                        parameters["Append"] = true.ToString();
                    }

                    // This caption list drives every column list in the MERGE in the same order,
                    // and its first entry is the key used to match rows.
                    var newColumnNames = columns.Select(c => c.Caption).ToList();
                    var existingColumns = GetUserColumnNames(operation, tableId);
                    var columnNames = existingColumns.Union(newColumnNames).ToList();
                    var newColumns = columnNames.Except(existingColumns, StringComparer.InvariantCultureIgnoreCase).ToList();

                    // The count here is of the union of existing and incoming names; the message
                    // reports how many existing columns there are and how many are new.
                    if (columnNames.Count > 300)
                    {
                        string errorMessage = "Maximum number of columns in a data table is 300." + Environment.NewLine;
                        if (existingColumns.Count > 0)
                        {
                            errorMessage += string.Format("The current data table contains {0} columns. Can not import {1} new columns.", existingColumns.Count, newColumns.Count);
                        }
                        else
                        {
                            errorMessage += string.Format("Can not import {0} columns.", columns.Count);
                        }
                        throw UserInputErrorOperation.Make(errorMessage, "Maximum number of columns exceeded");
                    }

                    var tableName = operation.CreateIntegrationDataTableIfNeeded(tableId, columns);
                    operation.Commit(false); // Commit, as the additional of rows is happening outside the current transaction. Reports and other queries use READ UNCOMMITED, so read don't happen before the entire transaction is commited.

                    // For columns [Id, Amount] this produces ON TargetAttributeTable.[Id] =
                    // Source.[Id], UPDATE SET TargetAttributeTable.[Id] = Source.[Id],
                    // TargetAttributeTable.[Amount] = Source.[Amount], and INSERT ([Id],[Amount])
                    // VALUES (Source.[Id], Source.[Amount]). SQL Server rejects a MERGE in which
                    // one target row matches several source rows, so key values in the temporary
                    // table must be unique.
                    string upsertRowsSql =
                    string.Format(@"
-- PASQLCore ImportCaseExtraDataFromTemporaryTable Attributes
MERGE INTO {2} AS TargetAttributeTable
USING
(
  SELECT 
	{4}
  FROM 
	{1}
) AS Source
ON  TargetAttributeTable.[{5}] = Source.[{5}]
WHEN MATCHED THEN
  UPDATE SET {3} 
WHEN NOT MATCHED THEN
  INSERT  (
    {4} 
  ) VALUES ({0});

DROP TABLE {1};

", string.Join(", ", newColumnNames.Select(item => "Source.[" + EscapeIdentifier(item) + "]")), // {0}
   temporaryTableName, // {1}
   tableName, // {2}
   string.Join(", ", newColumnNames.Select(item => "TargetAttributeTable.[" + EscapeIdentifier(item) + "] = Source.[" + EscapeIdentifier(item) + "]")), // {3}
   string.Join(",", newColumnNames.Select(item => "[" + EscapeIdentifier(item) + "]")), // {4}
   EscapeIdentifier(newColumnNames[0]));  // {5} Using the first column as row id
                    var cmd = operation.CreateCommand(upsertRowsSql);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Same best-effort failure logging as the bulk import: errors from logging are
                    // swallowed and the original exception is rethrown.
                    try
                    {
                        OnImportFinished(operation, tableId, "Error occurred during import:" + Environment.NewLine + ex.GetFullExceptionText());
                        operation.Commit(false);
                    }
                    catch (Exception)
                    {
                    }
                    throw;
                }
                // Logs the timestamp, user id and the number of columns merged; no row count is
                // available on this path.
                OnImportFinished(operation, tableId, string.Format(string.Format("{0} \tUser id: {1} \tSuccessfully updated table having {2} columns.", DateTime.Now, sessionManager.CurrentUserId, columns.Count)));

                return tableId;
            }
            catch (FaultException<OperationAborted> ex)
            {
                // Rethrow the original cause of the aborted operation
                if (ex.InnerException != null)
                {
                    if (ex.InnerException.InnerException != null)
                        throw ex.InnerException.InnerException;
                    throw ex.InnerException;
                }
                throw;
            }
        }

        /// <summary>
        /// Doubles closing brackets so that a name can sit inside [ ]; for example, "a]b" becomes
        /// "a]]b". It does not add the brackets itself, and a null name is returned as null.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Imports into an existing table id on a fresh operation and commits once the bulk copy
        /// and the log entry are done.
        /// </summary>
        public long ImportRows(long tableId, SimpleDataTable rows, IDictionary<string, string> parameters = null)
        {
            return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, true, (SqlDatabaseOperation operation) =>
            {
                var tableUpdated = ImportRowsByTableId(operation, tableId, rows, parameters);
                operation.Commit(false);
                return tableUpdated;
            }, MethodInfo.GetCurrentMethod().Name + " (tableId)");
        }

        /// <summary>
        /// Same as the id overload, but the project id and table name are resolved to an id first.
        /// </summary>
        public long ImportRows(long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null)
        {
            return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, true, (SqlDatabaseOperation operation) =>
            {
                var tableUpdated = ImportRows(operation, projectId, tableName, rows, parameters);
                operation.Commit(false);
                return tableUpdated;
            }, MethodInfo.GetCurrentMethod().Name + " (tablename)");
        }

        /// <summary>
        /// Uses the DataTableName parameter, "DataTable" by default, and runs on a wrapper around
        /// the caller's operation.
        /// </summary>
        public long ImportRows(SqlDatabaseOperationBase baseOperation, long projectId, SimpleDataTable rows, IDictionary<string, string> parameters = null)
        {
            var dataTableNameUser = Selvano.Utils.Functions.GetParameterValue(parameters, "DataTableName", "DataTable");
            using (var operation = new SqlDatabaseOperation(baseOperation, SessionManager, ActivationManager))
            {
                return ImportRows(operation, projectId, dataTableNameUser, rows, parameters);
            }
        }

        /// <summary>
        /// Rejects a missing name, checks CreateChildren permission on the project, resolves the
        /// table id and commits that step before importing, as the temporary-table path does.
        /// </summary>
        private long ImportRows(SqlDatabaseOperation operation, long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null)
        {
            using (new DebugTimer())
            {
                if (string.IsNullOrEmpty(tableName))
                    throw UnsupportedOperation.Make(string.Format("Invalid TableName '{0}' was given as parameter.", tableName ?? "<null>"), "Unsupported operation.");

                sessionManager.CheckUserPermission(new[] { PermissionType.CreateChildren }, ModelViewId.CreateForProject(projectId));
                var tableId = operation.GetIntegrationTableId(projectId, tableName);
                operation.Commit(true);
                return ImportRowsByTableId(operation, tableId, rows, parameters);
            }
        }

        /// <summary>
        /// Clears the rows of one data table in its own transaction over the caller's operation,
        /// then commits.
        /// </summary>
        public void DeleteDataFromIntegrationTable(SqlDatabaseOperationBase baseOperation, long tableId)
        {
            using (new DebugTimer())
            using (var operation = SqlDatabaseOperation.CreateWithTransaction(baseOperation, SessionManager, ActivationManager))
            {
                operation.DeleteDataFromIntegrationTable(tableId);
                operation.Commit(false);
            }
        }

        /// <summary>
        /// Appends to ITA_LOG and stamps the last import date and user. COALESCE turns a null log
        /// into an empty string; without it, the first append would concatenate with NULL and leave
        /// the log NULL.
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
            // Each entry is preceded by a newline and a "----" line, which separates entries in
            // the accumulated log.
            cmd.Parameters.AddWithValue("@message", Environment.NewLine + "----" + Environment.NewLine + message);
            cmd.Parameters.AddWithValue("@now", DateTime.Now);
            // A current user id of 0 is stored as NULL.
            cmd.Parameters.AddWithValue("@userId", sessionManager.CurrentUserId == 0 ? (object)DBNull.Value : sessionManager.CurrentUserId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns existing data table column names from the integration data table, excluding internal columns.
        /// </summary>
        private List<string> GetUserColumnNames(SqlDatabaseOperationBase operation, long tableId)
        {
            // Object_ID returns NULL when the data table does not exist, so the query then returns
            // no names. Ordering by column_id keeps the list in physical column order, which the
            // import paths use as the leading part of their column unions.
            var cmd = operation.CreateCommand(string.Format(@"
SELECT name FROM sys.columns 
WHERE Object_ID = Object_ID(N'PA_INTEGRATION_DATA_{0}', N'U') AND (name <> 'IDA_ID')
ORDER BY column_id ASC
", tableId));
            List<string> result = null;
            cmd.ExecuteCancelableStackReader(reader => { result = reader.GetStringList(); });
            return result;
        }

        /// <summary>
        /// Public form that opens its own operation and delegates to the private overload.
        /// </summary>
        public List<string> GetUserColumnNames(long tableId)
        {
            return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, false, (SqlDatabaseOperation operation) =>
            {
                return GetUserColumnNames(operation, tableId);
            }, MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Builds the SELECT text for a data table and returns null when the table has no user
        /// columns, or when the requested single column is not found. It first requires read
        /// permission on the owning project. A table id with no project raises UnauthorizedAccess,
        /// so a missing table is reported the same way as a forbidden one.
        /// </summary>
        public string GetTableQueryCommandString(SqlDatabaseOperationBase operation, long tableId, int? maxCount, IDictionary<string, string> parameters, out List<SqlParameter> sqlParameters, out string dataTableName, out string singleColumnPrettyName)
        {
            var projectId = operation.GetProjectIdForIntegrationTableId(tableId);
            if (!projectId.HasValue)
            {
                throw UnauthorizedAccess.Make();
            }
            sessionManager.CheckUserPermission(new[] { PermissionType.Read }, ModelViewId.CreateForProject(projectId.Value));
            // IncludeSingleColumnOnly is compared after ConvertToScriptName is applied to both
            // sides, and the matching stored name comes back through singleColumnPrettyName.
            var singleColumnOnly = Selvano.Utils.Functions.GetParameterValue(parameters, "IncludeSingleColumnOnly", "");
            var includeTableNames = Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "IncludeTableName", true);
            // IncludeTableName defaults to true and then costs an extra query for ITA_NAME.
            dataTableName = includeTableNames ? GetTableName(operation, tableId) : null;
            singleColumnPrettyName = null;
            var integrationDataTableName = Functions.GetIntegrationTableName(tableId);
            var columns = GetUserColumnNames(operation, tableId);
            var includeRowId = Selvano.Utils.Functions.GetParameterValue(parameters, "IncludeRowId", false);
            sqlParameters = new List<SqlParameter>();
            // sqlParameters is already assigned an empty list here, so every out value is set even
            // on this early null return.
            if (columns.Count == 0)
            {
                return null;
            }

            string columnsSql;
            if (string.IsNullOrEmpty(singleColumnOnly))
            {
                columnsSql = string.Join(",", columns.Select(item => string.Format("{0}", operation.SanitizeDbIdentifier(item))));
            }
            else
            {
                singleColumnOnly = Selvano.Utils.Functions.ConvertToScriptName(singleColumnOnly);
                singleColumnPrettyName = columns.FirstOrDefault(item => singleColumnOnly.Equals(Selvano.Utils.Functions.ConvertToScriptName(item)));

                if (singleColumnPrettyName == null)
                {
                    return null;
                }
                columnsSql = operation.SanitizeDbIdentifier(singleColumnPrettyName);

            }
            sqlParameters.Add(new SqlParameter("@tableId", tableId));
            sqlParameters.Add(new SqlParameter("@projectId", projectId));

            // The placeholders appear in the order {2}, {3}, {1}. For example, maxCount 10 with
            // IncludeRowId set and one column gives "SELECT TOP 10 IDA_ID, <column> FROM
            // PA_INTEGRATION_DATA_5".
            var cmd = string.Format(@"
SELECT
  {2}
  {3}
  {1}
FROM
  {0}
", integrationDataTableName, columnsSql, maxCount.HasValue ? string.Format("TOP {0}", maxCount) : "", includeRowId ? "IDA_ID," : "");
            return cmd;
        }

        /// <summary>
        /// Get the query text as an sql command. 
        /// </summary>
        /// <param name="singleColumnPrettyName">the name of the requested single column as found in the table; <c>null</c> if the column was not found</param>
        private SqlCommand GetTableQueryCommand(SqlDatabaseOperationBase operation, long tableId, int? maxCount, out string dataTableName, out bool tableExists, out string singleColumnPrettyName, IDictionary<string, string> parameters = null)
        {
            // tableExists is false both when the table has no columns and when the requested
            // single column is missing; in either case no command is created.
            var cmd = GetTableQueryCommandString(operation, tableId, maxCount, parameters, out List<SqlParameter> sqlParameters, out dataTableName, out singleColumnPrettyName);
            tableExists = !string.IsNullOrEmpty(cmd);
            if (!tableExists)
            {
                return null;
            }
            var command = operation.CreateCommand(cmd);
            command.Parameters.AddRange(sqlParameters.ToArray());
            return command;
        }

        /// <summary>
        /// Reads ITA_NAME for one id through a parameterised query and returns it as a string.
        /// </summary>
        private static string GetTableName(SqlDatabaseOperationBase operation, long tableId)
        {
            var cmd = operation.CreateCommand(string.Format(@"
SELECT
  ITA_NAME
FROM
  {0}
 WHERE
    ITA_ID = @tableId;
", "PA_INTEGRATION_TABLE"));
            cmd.Parameters.AddWithValue("@tableId", tableId);
            return cmd.ExecuteScalar().ToString();
        }

        /// <summary>
        /// Returns null when no row matches. If several rows match, ExecuteScalar takes the first
        /// column of the first row.
        /// </summary>
        public long? GetTableIdByName(long projectId, string tableName)
        {
            return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, false, (SqlDatabaseOperation operation) =>
            {
                var cmd = operation.CreateCommand(string.Format(@"
SELECT 
  ITA_ID 
FROM 
  {0} 
WHERE 
  ITA_PROJECT_ID = @projectId AND ITA_NAME = @tableName			
", "PA_INTEGRATION_TABLE"));
                cmd.Parameters.AddWithValue("@projectId", projectId);
                cmd.Parameters.AddWithValue("@tableName", tableName);
                var result = cmd.ExecuteScalar();
                if (result == null)
                    return (long?)null;
                return Convert.ToInt64(result);
            }, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Echoes the id back when a metadata row exists and returns null otherwise, which lets
        /// callers test existence.
        /// </summary>
        public long? VerifyTableId(long tableId)
        {
            return SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, false, (SqlDatabaseOperation operation) =>
            {
                var cmd = operation.CreateCommand(string.Format(@"
SELECT 
  ITA_ID 
FROM 
  {0} 
WHERE 
  ITA_ID = @tableId			
", "PA_INTEGRATION_TABLE"));
                cmd.Parameters.AddWithValue("@tableId", tableId);
                var result = cmd.ExecuteScalar();
                if (result == null)
                    return (long?)null;
                return Convert.ToInt64(result);
            }, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Runs one batch that returns three single-value result sets, in the order the Test calls
        /// consume them. They are the number of integration tables, the largest data table column
        /// count minus one for IDA_ID, and the largest data table row count taken from partition
        /// statistics. The MAX queries return NULL when no data tables exist.
        /// </summary>
        public void ValidateDatabaseQuotas(DatabaseQuotaDefinitions quotas)
        {
            SqlDatabaseOperation.OperationWrapper(ConnectionString, sessionManager, activationManager, false, (SqlDatabaseOperation operation) =>
            {
                using (var reader = operation.CreateCommand(string.Format(@"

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
                    QuotaExceeded.Test(reader, quotas.MaxNumIntegrationTables, QuotaExceeded.Type.IntegrationTables, "Quota for objects of type {0} exceeded. Database contains tables that are larger than allowed for your product activation. Please contact SELVANO.", true);
                    QuotaExceeded.Test(reader, quotas.MaxNumIntegrationTableColumns, QuotaExceeded.Type.MaxIntegrationTableColumns, "Quota for objects of type {0} exceeded. Database contains tables that are larger than allowed for your product activation. Please contact SELVANO.", false);
                    QuotaExceeded.Test(reader, quotas.MaxNumIntegrationTableRows, QuotaExceeded.Type.MaxIntegrationTableRows, "Quota for objects of type {0} exceeded. Database contains tables that are larger than allowed for your product activation. Please contact SELVANO.", false);
                }
            }, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// First maps every id to its project, and an id without a project raises
        /// UnauthorizedAccess before anything is deleted. It then checks Update permission once per
        /// distinct project. tableIds is enumerated again by DeleteIntegrationTables, so it must
        /// yield the same ids both times.
        /// </summary>
        public void DeleteDataTables(IEnumerable<long> tableIds, IDictionary<string, string> parameters = null)
        {
            SqlDatabaseOperation.OperationWrapper(ConnectionString, SessionManager, ActivationManager, true, (SqlDatabaseOperation operation) =>
            {
                var projectIds = new HashSet<long>();
                foreach (var tableId in tableIds)
                {
                    var projectId = operation.GetProjectIdForIntegrationTableId(tableId);
                    if (!projectId.HasValue)
                    {
                        throw UnauthorizedAccess.Make();
                    }
                    projectIds.Add(projectId.Value);
                }

                foreach (var projectId in projectIds)
                {
                    sessionManager.CheckUserPermission(new[] { PermissionType.Update }, ModelViewId.CreateForProject(projectId));
                }

                operation.DeleteIntegrationTables(tableIds);
                operation.Commit(false);
            }, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Return all values in the column
        /// </summary>
        /// <param name="columnPrettyName">the "pretty" name of the column, found from database</param>
        public IEnumerable<QueryPropertyTableColumn.RowValue> GetColumnValues(long tableId, string columnName, out string columnPrettyName)
        {
            // Lambdas cannot capture out parameters, so the pretty name passes through this local
            // and is copied out after the wrapper returns.
            var innerColumnPrettyName = "";
            var result = SqlDatabaseOperation.OperationWrapper(ConnectionString, SessionManager, ActivationManager, false, (SqlDatabaseOperation operation) =>
            {
                var valueList = new List<QueryPropertyTableColumn.RowValue>();
                // Requests only the named column, skips the ITA_NAME lookup and puts IDA_ID first.
                // Each row therefore reads as the row id followed by the value.
                var cmd = GetTableQueryCommand(operation, tableId, null, out string dataTableName, out bool tableExists, out string singleColumnPrettyName,
                    new Dictionary<string, string>() {
                            { "IncludeSingleColumnOnly", columnName },
                            { "IncludeTableName", false.ToString() },
                            { "IncludeRowId", true.ToString() },
                    }
                );
                innerColumnPrettyName = singleColumnPrettyName;
                if (cmd == null)
                {
                    // Returns null when the data table has no columns or the column is not found;
                    // in the second case, columnPrettyName is also null.
                    return null;
                }
                using (var reader = cmd.ExecuteStackReader())
                {
                    while (reader.Read())
                    {
                        valueList.Add(new QueryPropertyTableColumn.RowValue()
                        {
                            RowId = reader.GetInt64(),
                            Value = reader.GetValue()
                        });
                    }
                }
                return valueList;
            }, MethodInfo.GetCurrentMethod().Name);
            // Copied only after OperationWrapper has returned, when the lambda has run and set the
            // local.
            columnPrettyName = innerColumnPrettyName;
            return result;
        }
    }
}
