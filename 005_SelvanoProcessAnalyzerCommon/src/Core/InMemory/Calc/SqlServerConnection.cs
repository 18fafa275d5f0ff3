/*
 * Connects the distributed SQL calculation engine to SQL Server, using the core's SQL Server
 * connection string whenever the configured data source cannot supply one. Every database call
 * opens a fresh `SqlConnection` through `BeginDbOperation`. In-memory frames are loaded with
 * `SqlBulkCopy`, often into `#`-prefixed temporary tables created here. The remaining members emit
 * T-SQL for creating, truncating, altering and inspecting tables, most of them guarded so they do
 * nothing when the table is absent. Every table this code creates gets an `IDA_ID` identity key,
 * which `GetColumnTypes` then hides. Query failures naming a missing cache table are routed to the
 * base class's missing-cache-table handling.
 */
namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;

#region Namespace imports - do not add using directives after this!

using Selvano.Utils;
using Selvano.Utils.Calc;

using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Sql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Sql;
using Microsoft.Data.SqlClient;

#endregion

public class SqlServerConnection : DistributedSqlConnection
{
    protected override bool SupportsMergingImport => true;

    protected override int MaxNumberOfUserDefinedColumnsInDataTable => 300;
    public override bool SupportsLongStringKeys => false;
    protected readonly InMemoryCore Core;

    protected override SqlDialect GetSupportedSqlDialect()
    {
        return SqlServerDialect.Instance;
    }

    /// <summary>
    /// A null `sourceConfiguration` becomes an unspecified `DataTableConfiguration`, so the base
    /// class always receives a configuration.
    /// </summary>
    public SqlServerConnection(InMemoryCore core, DataSourceConfiguration sourceConfiguration, IUserContext context, IDataTableConnectionProvider dataTableConnectionProvider, long? projectId, Func<long, string, string> getSecureValueFunc)
        : base(getSecureValueFunc, core.SqlServerConnectionString, sourceConfiguration ?? new DataTableConfiguration(DataSourceTypeType.Unspecified), context, dataTableConnectionProvider, projectId)
    {
        Core = core;
    }

    /// <summary>
    /// Backs `MakeCopy`; the copy shares the same `Core` instance rather than cloning it.
    /// </summary>
    protected SqlServerConnection(SqlServerConnection other) : base(other)
    {
        Core = other.Core;
    }

    /// <summary>
    /// Each call opens its own connection, which the returned `DbOperation` owns, so callers wrap
    /// it in `using`.
    /// </summary>
    public override DbOperation BeginDbOperation(bool beginTransaction)
    {
        var connection = new SqlConnection(GetDataSourceConnectionString(true).EvaluateEncryptForConnectionString());
        connection.Open();
        return new DbOperation(connection);
    }

    /// <summary>
    /// When the base class throws `FaultException&lt;UnsupportedOperation&gt;`, the core's SQL
    /// Server connection string is returned instead.
    /// </summary>
    public override string GetDataSourceConnectionString(bool forConnection = false)
    {
        try
        {
            return base.GetDataSourceConnectionString(forConnection);
        }
        catch (FaultException<UnsupportedOperation>)
        {
            return Core.SqlServerConnectionString;
        }
    }

    protected override void ImportDataFrameToDatabase(DbOperation operation, string targetTableName, Dictionary<string, ColumnDataTypeConfiguration> columnTypesDict, string[] importColumns, SimpleDataTable dataFrame)
    {
        // This literal 300 is the same value as `MaxNumberOfUserDefinedColumnsInDataTable`; wider
        // imports fail before any connection work is done.
        if (importColumns.Length > 300)
        {
            throw UserInputErrorOperation.Make(
                $"Maximum number of columns in a data table is 300." + Environment.NewLine +
                $"Can not import {importColumns.Length} columns.", "Maximum number of columns exceeded");
        }

        var dataReader = dataFrame.GetDataTableReader();
        using (var bulkCopy = new SqlBulkCopy((SqlConnection)operation.Connection, SqlBulkCopyOptions.KeepNulls, (SqlTransaction)operation.Transaction))
        {
            bulkCopy.BulkCopyTimeout = Core.BulkCopyTimeout;
            bulkCopy.BatchSize = Core.BulkCopyBatchSize;

            // With explicit mappings, only the listed columns are copied, each mapped by the same
            // bracketed name on both sides.
            foreach (var column in importColumns)
            {
                var encodedCol = $"[{column}]";
                bulkCopy.ColumnMappings.Add(encodedCol, encodedCol);
            }

            // Local temporary tables live in `tempdb`, so a name like `#PA_IMPORT_DATA_…` is
            // qualified as `tempdb..#PA_IMPORT_DATA_…` for the bulk copy.
            bulkCopy.DestinationTableName = targetTableName.StartsWith("#") ? $"tempdb..{targetTableName}" : targetTableName;
            bulkCopy.BulkCopyToDatabase(dataReader);
        }
    }

    public override string GetNewTemporaryTableName()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call yields a distinct local
        // temp-table name.
        var uid = Guid.NewGuid().ToString("N");
        return $"#PA_IMPORT_DATA_{uid}";
    }

    protected override string CreateTemporaryTable(DbOperation operation, SimpleDataTable.ColumnCollection columns)
    {
        var tableName = GetNewTemporaryTableName();

        // Builds one "name type" pair per column from the sanitized caption and the SQL Server
        // type string, for example "[Case] nvarchar(max)", joined with commas.
        var cols = string.Join(", ", columns.Select(item => $"{operation.Connection.SanitizeDbIdentifier(item.Caption)} {DataTableManager.SqlServerGetColumnTypeAsString(item.DataTypeConfiguration, item.DatabaseType)}"));

        operation.ExecuteNonQuery(
            $@"
create table {tableName} (
{cols}
)
");
        return tableName;
    }

    public override ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnTypes(SqlDataFrame sdf)
    {
        // `IDA_ID` is the identity key that `GetTableCreationSql` adds to every table, so it is
        // removed from the user-visible columns, in any letter case.
        return base.GetColumnTypes(sdf)
            .Where(col=> !col.Key.Equals("IDA_ID", StringComparison.InvariantCultureIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// The statements are yielded lazily. With `replaceIfExists` a drop statement comes first and
    /// the create runs unguarded. Otherwise only the guarded create is produced, so an existing
    /// table is left alone.
    /// </summary>
    protected override IEnumerable<string> GetTableCreationSql(DataSourceTableReference tableRef, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columns, bool temporary = false, bool replaceIfExists = true)
    {
        var columnsStr = string.Join(",", columns.Select(col => SupportedSqlDialect.EncodeColumnLabel(col.Key) + " " + SupportedSqlDialect.GetColumnTypeAsString(col.Value)));

        if (replaceIfExists)
        {
            yield return SupportedSqlDialect.GetTableDropQuery(tableRef);
        }


        var checkForExistence = replaceIfExists ? "" : SqlServerDialect.Instance.CreateIfExistsExpression(tableRef, true);

        yield return $@"
{checkForExistence}
begin
create table {tableRef.FullName}(
  IDA_ID bigint identity not null primary key,
  {columnsStr}
)
end
";
    }

    protected override string GetTruncateTableQuery(DataSourceTableReference tableRef)
    {
        // Truncation runs only under the dialect's existence guard, so a missing table is not an
        // error.
        var checkForExistence = SqlServerDialect.Instance.CreateIfExistsExpression(tableRef);

        return $@"
{checkForExistence}
begin
  truncate table {tableRef.FullName}
end";
    }

    protected override string GetAddColumnQuery(DataSourceTableReference tableRef, string columnName, ColumnDataTypeConfiguration dataType)
    {
        return $@"alter table {tableRef.FullName} add {SupportedSqlDialect.EncodeColumnLabel(columnName)} {SupportedSqlDialect.GetColumnTypeAsString(dataType)}";
    }

    /// <summary>
    /// Yields one guarded `sp_rename` per mapping entry; an empty mapping yields nothing, and a
    /// table missing by `OBJECT_ID` makes each statement a no-op.
    /// </summary>
    protected override IEnumerable<string> GetRenameColumnsQuery(DataSourceTableReference tableRef, Dictionary<string, string> namesMapping)
    {
        foreach (var pair in namesMapping)
        {
            yield return $@"
IF (OBJECT_ID('{tableRef.FullName}') IS NOT NULL )
BEGIN
  EXEC sp_rename '{tableRef.FullName}.{SupportedSqlDialect.EncodeColumnLabel(pair.Key)}', {SupportedSqlDialect.EncodeColumnLabel(pair.Value)};
END;
";
        }
    }

    protected override IEnumerable<string> GetDeleteColumnsQuery(DataSourceTableReference tableRef, IEnumerable<string> columnNames)
    {
        // One guarded `DROP COLUMN` is emitted per name, each executed separately by the caller.
        foreach (var columnName in columnNames)
        {
            yield return $@"
IF (OBJECT_ID('{tableRef.FullName}') IS NOT NULL )
BEGIN
  ALTER TABLE {tableRef.FullName} DROP COLUMN {SupportedSqlDialect.EncodeColumnLabel(columnName)}
END;
";
        }
    }

    /// <summary>
    /// Reads the table's real columns and keeps each one's data-source type. The PA type comes from
    /// `columnTypes` when configured, and from the dialect default otherwise. With `columnTypes`
    /// {A: Int} and a table holding A and B, A stays Int and B gets the default. Configured columns
    /// missing from the table are dropped, and duplicate keys make the dictionary constructor
    /// throw.
    /// </summary>
    public ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> ValidateColumnTypes(ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columnTypes, DataSourceTableReference tableRef)
    {
        var df = new SqlDataFrame(this, tableRef);

        var columnTypesDict = new Dictionary<string, ColumnDataTypeConfiguration>(columnTypes);

        return GetColumnTypes(df)
            .Select(item => new KeyValuePair<string, ColumnDataTypeConfiguration>(
                item.Key,
                new ColumnDataTypeConfiguration(
                    (columnTypesDict.TryGetValue(item.Key, out var configuredType) ? configuredType?.TypeInPa : null) ?? SupportedSqlDialect.DefaultColumnDataType,
                    item.Value?.TypeInDataSource))).ToList();
    }

    protected override string GetNumberOfRowsSql(DataSourceTableReference tableRef, DataSourceObjectTypeType dataSourceObjectType)
    {
        // Views and other object types use the base count query; only tables read partition
        // statistics.
        if (dataSourceObjectType != DataSourceObjectTypeType.DataTable)
        {
            return base.GetNumberOfRowsSql(tableRef, dataSourceObjectType);
        }

        var tableName = tableRef.TableName.EscapeString();
        // The database prefix and schema filter are added only when those parts of the reference
        // are non-blank.
        var dbName = string.IsNullOrWhiteSpace(tableRef.DatabaseName) ? string.Empty : $"{SupportedSqlDialect.EncodeTableName(tableRef.DatabaseName)}.";
        var schemaExp = string.IsNullOrWhiteSpace(tableRef.SchemaName) ? string.Empty : "and schema_id = SCHEMA_ID('" + tableRef.SchemaName.EscapeString() + "')";

        // `INDEX_ID` 0 (heap) or 1 (clustered index) holds each row exactly once, so nonclustered
        // indexes are not counted twice.
        return $@"
 SELECT COALESCE(SUM(ROW_COUNT), 0) AS ROW_COUNT, T2.TABLE_NAME
 FROM {dbName}SYS.DM_DB_PARTITION_STATS T1
 INNER JOIN
 (
	SELECT OBJECT_ID OBJ_ID, NAME TABLE_NAME
	FROM {dbName}sys.all_objects WITH (READUNCOMMITTED) WHERE TYPE = 'U' and NAME = '{tableName}' {schemaExp}
  ) AS T2
  ON T1.OBJECT_ID=T2.OBJ_ID
  WHERE INDEX_ID=0 OR INDEX_ID=1 
  GROUP BY T2.TABLE_NAME";
    }

    public override DataSourceObjectTypeType GetDataSourceObjectType(DataSourceTableReference tableRef)
    {
        var tableName = tableRef.TableName.EscapeString();
        var dbName = string.IsNullOrWhiteSpace(tableRef.DatabaseName)
            ? string.Empty
            : $"{SupportedSqlDialect.EncodeTableName(tableRef.DatabaseName)}.";

        // Without a schema, the lookup matches the name alone across all schemas of the database.
        var typeQuery = string.IsNullOrWhiteSpace(tableRef.SchemaName)
            ? $"select type from {dbName}sys.objects where name = '{tableName}'"
            : $@"select type from {dbName}sys.objects o 
                        inner join {dbName}sys.schemas s on o.schema_id=s.schema_id 
                     where o.name = '{tableName}' 
                       and s.name = '{tableRef.SchemaName.EscapeString()}'";

        using var dbOperation = BeginDbOperation(false);
        // The `type` value may carry trailing padding, hence the trim. A null result, meaning no
        // such object, falls through to `DataTable`.
        var type = dbOperation.ExecuteScalar(typeQuery) as string;

        return "V".Equals(type?.Trim())
            ? DataSourceObjectTypeType.View
            : DataSourceObjectTypeType.DataTable;
    }

    public override string ResolveDefaultDatabase()
    {
        // Opens a short-lived connection just to ask the server which database it is using.
        using var dbOperation = BeginDbOperation(false);
        return (string)dbOperation.ExecuteScalar("select db_name()");
    }

    public override string ResolveDefaultSchema()
    {
        // Opens a short-lived connection just to ask the server for the session's default schema.
        using var dbOperation = BeginDbOperation(false);
        return (string)dbOperation.ExecuteScalar("select schema_name()");
    }

    protected override bool HandleQueryException(ref QueryExceptionContext queryExceptionContext, DbOperation dbOperation)
    {
        // The base handler gets first chance; this override only adds SQL Server cache-table
        // detection.
        var handled = base.HandleQueryException(ref queryExceptionContext, dbOperation);

        if (handled) return true;

        if (queryExceptionContext.ThrownException is SqlException { HResult: -2146232060, Number: 208 } sqlException)
        {
            // Only messages that contain the cache-table prefix from the context are treated as a
            // missing cache table.
            var i = sqlException.Message.IndexOf(Context.GetCacheTableNamePrefix(), StringComparison.CurrentCultureIgnoreCase);

            if (i >= 0)
            {
                // Cannot find the object "#PACACHE_80_q006d0f6110f_fe87635" because it does not exist or you do not have permissions.
                // Could not find Table '#PACACHE_80_q006d0f6110f_fe87635'.
                // Invalid object name '#PACACHE_80_q006d0f6110f_fe87635'

                var tableName = sqlException.Message.Substring(i, sqlException.Message.IndexOf("'", i, StringComparison.InvariantCultureIgnoreCase) - i);

                return HandleMissingCacheTableException(tableName, ref queryExceptionContext);
            }
        }

        return false;
    }

    public override DistributedSqlConnection MakeCopy()
    {
        // Uses the protected copy constructor, so the copy reuses the same core and its settings.
        return new SqlServerConnection(this);
    }
}
