/*
 * Gives sandbox scripts a SQL Server view of one SqlDatabaseOperation, opened on the sandbox
 * connection string of the InMemoryCore's script manager. Commands, reads and bulk writes all use
 * that operation's connection and current transaction, so they run inside the transaction that
 * Commit commits. Dispose releases the operation. The read helpers turn result sets of key/value
 * rows into string dictionaries. The write helpers get a target table from parameters and drop or
 * create it using sanitized identifiers. They then bulk copy SimpleDataTable or AnalysisRowData
 * contents into it, using the script manager's timeout and batch size.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils.Calc.Dialect;

namespace Selvano.ProcessAnalyzer.Common.Sql
{
    internal class SqlDatabaseSandboxOperationAdapter : IDisposable
    {
        private readonly InMemoryCore core;
        private readonly SqlDatabaseOperation operation;

        /// <summary>
        /// Throws UnsupportedDatabase when the sandbox operation is not backed by SqlClient,
        /// because the info-message and bulk copy members here need the SqlClient types.
        /// </summary>
        public SqlConnection SqlConnection =>
            operation.Connection as SqlConnection ??
            throw UnsupportedDatabase.Make("Sandbox Connection is not of type SqlConnection");

        public SqlTransaction SqlTransaction =>
            operation.Transaction as SqlTransaction ??
            throw UnsupportedDatabase.Make("Sandbox Transaction is not of type SqlTransaction");

        public SqlDatabaseSandboxOperationAdapter(InMemoryCore core)
        {
            this.core = core;

            // The adapter creates and owns this single operation, and Dispose releases it.
            operation = new SqlDatabaseOperation(this.core.ScriptManager.SandboxConnectionString, 0L, false, true);
        }

        public void AddInfoMessageHandler(SqlInfoMessageEventHandler handler)
        {
            // Handlers stay attached for the connection's lifetime, because nothing here removes
            // them.
            SqlConnection.InfoMessage += handler;
        }

        public int SandboxBulkCopyTimeout => core.ScriptManager.SandboxBulkCopyTimeout;
        public int SandboxBulkCopyBatchSize => core.ScriptManager.SandboxBulkCopyBatchSize;

        /// <summary>
        ///     Generic function for aggregating parameters that where used in execution
        /// </summary>
        public IDictionary<string, string> GetStringDictionaryFromDatabase(
            SqlDataStackReader reader,
            IDictionary<string, string> to = null)
        {
            // Each row gives a key from GetNullableString and then a value from GetValue, which is
            // converted with the invariant culture. Rows with a null key are skipped. A repeated
            // key keeps its last value and also overwrites any entry already in a passed-in
            // dictionary. Example: rows ("a","1") and ("a","2") give a → "2".
            to = to ?? new Dictionary<string, string>();
            while (reader.Read())
            {
                var key = reader.GetNullableString();
                var convertedString = Convert.ToString(reader.GetValue(), CultureInfo.InvariantCulture);
                if (key != null)
                {
                    to[key] = convertedString;
                }
            }

            return to;
        }
        public IDictionary<string, string> GetStringDictionaryFromDatabase(
            SqlCommand command,
            IDictionary<string, string> to = null)
        {
            IDictionary<string, string> result = null;
            // The reader exists only inside the callback, so the result is captured into a local
            // variable and returned after the command finishes.
            command.ExecuteCancelableStackReader(reader => { result = GetStringDictionaryFromDatabase(reader, to); });
            return result;
        }

        /// <summary>
        ///     A generic entry to fetch data from the pa db
        /// </summary>
        public List<Dictionary<string, string>> GetStringDictionariesFromDatabase(SqlCommand command)
        {
            var result = new List<Dictionary<string, string>>();
            command.ExecuteCancelableStackReader(reader =>
            {
                // One dictionary is added for each result set, including empty ones, so each list
                // index matches the position of its result set.
                do
                {
                    var one = new Dictionary<string, string>();
                    while (reader.Read())
                    {
                        var key = reader.GetNullableString();
                        var convertedString = Convert.ToString(reader.GetValue(), CultureInfo.InvariantCulture);
                        if (key != null)
                        {
                            one[key] = convertedString;
                        }
                    }

                    result.Add(one);
                } while (reader.NextResult());
            });
            return result;
        }

        public SqlCommand CreateCommand(string commandStr = null, CommandType commandType = CommandType.Text,
            int timeout = 10000)
        {
            // Binding each command to the sandbox transaction lets it see the uncommitted writes
            // of earlier steps in the same transaction.
            return SqlConnection.CreateCommand(SqlTransaction, commandStr, commandType, timeout);
        }

        public void VerifyTargetAndWriteToDatabase(
            DisposableList<Stream>? chunks,
            bool allowNonTemporaryTables,
            string logContextName,
            IDictionary<string, string> parameters)
        {
            // The default target is the temp table #AnalysisResult, and the name is validated
            // before any SQL uses it.
            var targetTable =
                Functions.GetParameterValue(parameters, "TargetTable", "#AnalysisResult", true);
            ScriptHelper.ValidateTargetTable(targetTable, allowNonTemporaryTables,
                logContextName + ": Unsupported target table name: " + targetTable);

            // The Append parameter (default true) sets the append flag for the first chunk.
            // Example: with Append false and three chunks, the table is dropped, chunk 1 recreates
            // it in replace mode, and chunks 2 and 3 append because the flag is set to true after
            // the first chunk.
            var isFirstChunk = Functions.GetParameterValue(parameters, "Append", true, true);
            // Temp tables live in tempdb, so OBJECT_ID needs the tempdb.. prefix to find them.
            var objectIdPrefix = targetTable.StartsWith("#") ? "tempdb.." : "";

            if (!isFirstChunk)
            {
                CreateCommand($"""
                               IF OBJECT_ID('{objectIdPrefix}{DbConnectionExtensionMethods.SanitizeDbIdentifier(operation.Connection, targetTable)}', N'U') IS NOT NULL
                               	DROP TABLE {DbConnectionExtensionMethods.SanitizeDbIdentifier(operation.Connection, targetTable)};
                               """).ExecuteNonQuery();
            }

            // With no chunks the method stops here, so the table is either gone (when Append was
            // false) or left as it was.
            if (chunks == null)
            {
                return;
            }

            foreach (var i in chunks)
            {
                var dataTable = SimpleDataTable.Deserialize(i);
                WriteTableToDatabase(dataTable, targetTable, isFirstChunk);

                isFirstChunk = true;
            }
        }

        public void WriteToDatabase(AnalysisRowData rowData, bool allowNonTemporaryTables = false,
            bool useSqlVariants = true)
        {
            var targetTable = Functions.GetParameterValue(rowData.Parameters, "TargetTable", "#AnalysisResult", true);
            ScriptHelper.ValidateTargetTable(targetTable, allowNonTemporaryTables);
            var objectIdPrefix = targetTable.StartsWith("#") ? "tempdb.." : "";
            // Null Contents means there is nothing to write, so the target is dropped and not
            // recreated.
            if (rowData.Contents == null)
            {
                operation.CreateCommand($"""
                                         IF OBJECT_ID('{objectIdPrefix}{operation.SanitizeDbIdentifier(targetTable)}', N'U') IS NOT NULL
                                         	DROP TABLE {operation.SanitizeDbIdentifier(targetTable)};
                                         """).ExecuteNonQuery();
                return;
            }

            IList<Tuple<string, string>> columnDatabaseTypes = rowData.ColumnDatabaseTypes;
            // Repeated column names get a numeric suffix, written back into the list obtained from
            // ColumnDatabaseTypes. Example: A, A, A becomes A, A2, A3, because the counter for A
            // keeps rising across repeats.
            var columnNameCounts = new Dictionary<string, int>();
            for (var i = 0; i < columnDatabaseTypes.Count; i++)
            {
                if (columnNameCounts.ContainsKey(columnDatabaseTypes[i].Item1))
                {
                    columnNameCounts[columnDatabaseTypes[i].Item1]++;
                    columnDatabaseTypes[i] = new Tuple<string, string>(
                        columnDatabaseTypes[i].Item1 + columnNameCounts[columnDatabaseTypes[i].Item1].ToString(CultureInfo.InvariantCulture),
                        columnDatabaseTypes[i].Item2
                    );
                    // The new name is recorded as well, so a later column that already has that
                    // name also gets a suffix. Example: A, A, A2 becomes A, A2, A22.
                    columnNameCounts[columnDatabaseTypes[i].Item1] = 1;
                }
                else
                {
                    columnNameCounts[columnDatabaseTypes[i].Item1] = 1;
                }
            }
            // When useSqlVariants is false, SQL_VARIANT columns (compared case-insensitively
            // through ToUpper) are declared as NVARCHAR(MAX).
            var columnsDef = string.Join(",",
                columnDatabaseTypes.Select(item =>
                    $"{operation.SanitizeDbIdentifier(item.Item1)} {(!useSqlVariants && item.Item2.ToUpper() == "SQL_VARIANT" ? "NVARCHAR(MAX)" : item.Item2)}")
            );
            // Drop and create are sent as one batch, so the table is always rebuilt from scratch
            // with the current column set.
            operation.CreateCommand($"""
                                     IF OBJECT_ID('{objectIdPrefix}{operation.SanitizeDbIdentifier(targetTable)}', N'U') IS NOT NULL
                                     	DROP TABLE {operation.SanitizeDbIdentifier(targetTable)};

                                     CREATE TABLE {operation.SanitizeDbIdentifier(targetTable)} (
                                       {columnsDef}
                                     );
                                     """).ExecuteNonQuery();
            using var dataReader = rowData.Contents.GetDataTableReader();
            // KeepNulls keeps source nulls instead of filling in column defaults.
            using var bulkCopy = new SqlBulkCopy(SqlConnection,
                SqlBulkCopyOptions.KeepNulls, SqlTransaction)
            {
                BulkCopyTimeout = SandboxBulkCopyTimeout,
                BatchSize = SandboxBulkCopyBatchSize
            };
            // Columns are mapped by ordinal, which matches the CREATE TABLE order, so renamed
            // duplicates still line up.
            for (var i = 0; i < dataReader.FieldCount; i++)
            {
                bulkCopy.ColumnMappings.Add(i, i);
            }

            bulkCopy.DestinationTableName = targetTable;
            bulkCopy.BulkCopyToDatabase(dataReader);
        }

        public void ExecuteDeadlockingAction(Action action, string dbOperationName)
        {
            // Wraps the action as an int-returning delegate for the generic
            // ExecuteDeadlockingAction and discards the result.
            operation.ExecuteDeadlockingAction<int>(() =>
            {
                action();
                return 0;
            });
        }

        /// <summary>
        /// Instance overload that uses this adapter's operation and the script manager's bulk copy
        /// timeout and batch size.
        /// </summary>
        public void WriteTableToDatabase(SimpleDataTable dataTable, string targetTableName, bool append = true, bool allowSqlVariants = true)
            => WriteTableToDatabase(operation, dataTable, targetTableName, append, allowSqlVariants, SandboxBulkCopyTimeout, SandboxBulkCopyBatchSize);

        /// <summary>
        /// The same write into a sandbox operation the caller holds (the import sources get theirs passed in);
        /// the bulk copy settings default to those of PA_CONFIGURATION.
        /// </summary>
        internal static void WriteTableToDatabase(SqlDatabaseOperationBase operation, SimpleDataTable dataTable, string targetTableName, bool append, bool allowSqlVariants,
            int sandboxBulkCopyTimeout = 600, int sandboxBulkCopyBatchSize = 5000)
        {
            // The same resolver supplies types both for CREATE TABLE and for columns added in
            // append mode, so the two always agree.
            string GetColumnType(SimpleDataTable.Column col)
            {
                string targetColType;
                // A known PA type takes priority. The stored DatabaseType is used only when the type is
                // unknown and DatabaseType is not empty.
                if ((col.DataTypeConfiguration?.TypeInPa ?? ColumnDataType.Unknown) != ColumnDataType.Unknown || string.IsNullOrEmpty(col.DatabaseType))
                {
                    targetColType = SqlServerDialect.GetSqlServerDataTypeForColumnDataType(col.DataTypeConfiguration);
                }
                else
                {
                    targetColType = col.DatabaseType;
                }

                // sql_variant not supported in Azure by bulkCopy https://github.com/dotnet/SqlClient/issues/1826
                if (!allowSqlVariants &&
                    targetColType.Equals("SQL_VARIANT", StringComparison.InvariantCultureIgnoreCase))
                {
                    return "NVARCHAR(MAX)";
                }

                return targetColType;
            }

            // Column captions become the SQL column names, sanitized as identifiers.
            var columnsDef = string.Join(",", dataTable.Columns.Select(col =>
                operation.SanitizeDbIdentifier(col.Caption) + " " + GetColumnType(col)));
            var objectIdPrefix = targetTableName.StartsWith("#") ? "tempdb.." : "";

            // Append mode creates the table only if it is missing. It then adds any caption not
            // yet found in sys.columns, so a later chunk with extra columns widens the table while
            // existing columns keep their types.
            if (append)
            {
                var createColsStr = string.Join("", dataTable.Columns.Select(col =>
                {
                    // The caption is placed in a string literal with its single quotes doubled.
                    // For temp tables the lookup uses tempdb.sys.columns.
                    return $@"
IF NOT EXISTS (SELECT * FROM {(objectIdPrefix.Length > 0 ? "tempdb." : "")}sys.columns 
               WHERE Name = N'{col.Caption.Replace("'", "''")}' and Object_ID = Object_ID(N'{objectIdPrefix}{targetTableName}', N'U'))
BEGIN
  ALTER TABLE { operation.SanitizeDbIdentifier(targetTableName)} ADD {operation.SanitizeDbIdentifier(col.Caption) } {GetColumnType(col)};
END;
";
                }));

                operation.CreateCommand($@"
IF OBJECT_ID('{objectIdPrefix}{operation.SanitizeDbIdentifier(targetTableName)}', N'U') IS NULL
BEGIN
	CREATE TABLE {operation.SanitizeDbIdentifier(targetTableName)} (
	{columnsDef}
	);
END;
{createColsStr}
").ExecuteNonQuery();
            }
            else
            {
                // Replace mode drops and then creates the table in two separate commands, both
                // inside the operation's transaction.
                operation.CreateCommand($"""
                                         IF OBJECT_ID('{objectIdPrefix}{operation.SanitizeDbIdentifier(targetTableName)}', N'U') IS NOT NULL
                                         	DROP TABLE {operation.SanitizeDbIdentifier(targetTableName)};
                                         """).ExecuteNonQuery();
                operation.CreateCommand($"""
                                         CREATE TABLE {operation.SanitizeDbIdentifier(targetTableName)} (
                                           {columnsDef}
                                         );
                                         """).ExecuteNonQuery();
            }

            using var dataReader = dataTable.GetDataTableReader();

            // The casts assume a SqlClient connection and transaction; any other provider throws
            // InvalidCastException here.
            using var bulkCopy = new SqlBulkCopy((SqlConnection)operation.Connection,
                SqlBulkCopyOptions.KeepNulls, (SqlTransaction)operation.Transaction)
            {
                BulkCopyTimeout = sandboxBulkCopyTimeout,
                BatchSize = sandboxBulkCopyBatchSize
            };
            // Columns are mapped by caption rather than ordinal, because in append mode the table
            // may have more columns, or a different order, than this chunk.
            for (var i = 0; i < dataReader.FieldCount; i++)
            {
                var dataTableColumn = dataTable.Columns[i];
                bulkCopy.ColumnMappings.Add(dataTableColumn.Caption, dataTableColumn.Caption);
            }

            bulkCopy.DestinationTableName = targetTableName;
            bulkCopy.BulkCopyToDatabase(dataReader);
        }

        public void Commit(bool beginNewTransactionAfterCommit)
        {
            operation.Commit(beginNewTransactionAfterCommit);
        }

        /// <summary>
        /// SqlTransaction.Connection becomes null once the transaction has been committed or rolled
        /// back, so this returns true only while the transaction is still usable.
        /// </summary>
        public bool HasValidTransaction() => operation.Transaction.Connection != null;

        public void Dispose()
        {
            operation.Dispose();
        }
    }
}
