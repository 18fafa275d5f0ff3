/*
 * Connects to Snowflake on top of the shared distributed SQL connection, adding the Snowflake
 * dialect, merge support, a metadata-based row count and stored procedure calls. Imports go
 * through the base class for small frames or in Insert mode. Otherwise each frame is written to a
 * gzip-compressed, semicolon-separated temporary file, uploaded into a temporary stage and
 * inserted into the target table from there, and the local file is deleted in a finally block.
 * `DefaultImportMode` is a public static field, so changing it switches the import path for every
 * instance at once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Selvano.Utils;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Snowflake database connection.
    /// </summary>
    public class SnowflakeConnection : DistributedSqlConnection
    {
        #region Public properties

        /// <inheritdoc />
        protected override bool SupportsMergingImport { get { return true; } }
        #endregion

        #region Internal properties

        /// <summary>
        /// Default value for the <see cref="ImportModeType"/>.
        /// </summary>
        public static ImportModeType DefaultImportMode = ImportModeType.Auto;
        #endregion

        #region Public methods

        /// <inheritdoc />
        protected override global::Selvano.Utils.Calc.Dialect.SqlDialect GetSupportedSqlDialect()
        {
            return global::Selvano.Utils.Calc.Dialect.SnowflakeSqlDialect.Instance;
        }

        #region Import

        /// <inheritdoc />
        protected override void ApplyMergeDoNotKeepTargetIfNotMatchedBySource(string targetTableName, IList<string> sourceColumnLabels, IList<string> matchByColumns,
            ref string dataSource, ref string whenMatchedStr,
            ref string whenNotMatchedByTargetStr, out string whenNotMatchedBySourceStr)
        {
            // Rewrites the merge source as a full join of source and target. Each column takes the
            // source value and falls back to the target value when the source is null.
            // `SOURCE_MATCH` is 0 when all match-by columns of the source side are null, and
            // `TARGET_MATCH` is 0 when all of the target side are null. For example, with source
            // key 1 and target keys 1 and 2, the row for key 2 has s.key null and gets
            // `SOURCE_MATCH` 0.
            dataSource = $@"
select
  {string.Join(",", sourceColumnLabels.Select(col => $"(coalesce(s.{col}, t.{col})) as {col}"))},
  iff({string.Join(" and ", matchByColumns.Select(col => $"(s.{col} is null)"))}, 0, 1) SOURCE_MATCH,
  iff({string.Join(" and ", matchByColumns.Select(col => $"(t.{col} is null)"))}, 0, 1) TARGET_MATCH
from
  ({dataSource}) as s
    full join {targetTableName} t
on {string.Join(" and ", matchByColumns.Select(col => $"(s.{col} = t.{col})"))}
";

            // Each non-empty action is prefixed with its `when` clause. An empty action becomes an
            // empty string, so the merge statement has no such branch.
            whenMatchedStr = whenMatchedStr.IfNotEmptyReturn($"when matched then {whenMatchedStr}", "");
            whenNotMatchedByTargetStr = whenNotMatchedByTargetStr.IfNotEmptyReturn($"when not matched then {whenNotMatchedByTargetStr}", "");
            // Target rows with no source counterpart show SOURCE_MATCH 0 and are deleted; with the
            // full join, every target row counts as "matched".
            whenNotMatchedBySourceStr = "when matched and SourceTable.SOURCE_MATCH = 0 then delete";
        }

        /// <inheritdoc />
        protected override string GetNumberOfRowsSql(DataSourceTableReference tableRef, DataSourceObjectTypeType dataSourceObjectType)
        {
            // The table name is escaped before it goes into the single-quoted literal below. The
            // count comes from `information_schema` metadata rather than from scanning the table.
            var tableNameInSqlString = Functions.EscapeString(tableRef.TableName);
            return $@"
select row_count
from information_schema.tables where table_name = '{tableNameInSqlString}'
";
        }

        /// <inheritdoc />
        protected override void ImportDataFrameToDatabase(
            DbOperation operation,
            string targetTableName,
            Dictionary<string, ColumnDataTypeConfiguration> columnTypesDict,
            string[] importColumns,
            SimpleDataTable dataFrame)
        {
            // Estimates 32 characters per cell plus one per row for the line break. For example,
            // 1000 rows × 10 columns gives 1000 × 321 = 321000.
            var estimatedSize = dataFrame.Rows.Count * (32 * dataFrame.Columns.Count + 1);
            // Insert mode always uses the base import, and Auto uses it only below
            // `MAXIMUM_IMPORT_CHUNK_SIZE`. Put mode, or Auto at or above the limit, falls through
            // to the staged file path.
            if (DefaultImportMode == ImportModeType.Insert ||
                (DefaultImportMode == ImportModeType.Auto && estimatedSize < MAXIMUM_IMPORT_CHUNK_SIZE))
            {
                // The base class performs the whole import in this case, so the method returns
                // right after it.
                base.ImportDataFrameToDatabase(operation, targetTableName, columnTypesDict, importColumns, dataFrame);
                return;
            }
            // Maps each import column to its position in the frame by case-insensitive label
            // match. `ToDictionary` throws on duplicate import column names.
            var columnToIndex = importColumns.ToDictionary(col => col, col => dataFrame.ColumnLabels.ToList().FindIndex(c => c.Equals(col, StringComparison.InvariantCultureIgnoreCase)));

            // Declared outside the try so the finally block can see the file name.
            string tempFile = null;
            using (var timer = new DebugTimer())
            {
                try
                {
                    // First, write a temporary file that is needed for Snowflake to be able to import data
                    long tempFileSize;
                    // `FileShare.None` keeps other processes from opening the file while it is
                    // written.
                    using (var fs = new FileStream(TemporaryFileStream.ImprovedTempFileName("SnowflakeImport", "gz"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        // `leaveOpen` keeps the file stream usable after the gzip stream is
                        // disposed (which writes the gzip footer), so its position and name can
                        // still be read.
                        using (var oStream = new GZipStream(fs, CompressionMode.Compress, leaveOpen: true))
                        {
                            // Writes UTF-8 without a byte order mark and throws on characters that
                            // cannot be encoded.
                            using (var sw = new StreamWriter(oStream, new UTF8Encoding(false, true), bufferSize: 1024, leaveOpen: true))
                            {
                                // Write data...
                                dataFrame.Rows.Each(row =>
                                {
                                    // One line per row, with cells joined by ';' in
                                    // `importColumns` order. This order must match the positional
                                    // `$1..$n` columns in the insert below.
                                    sw.WriteLine(string.Join(";", importColumns.Select(col =>
                                    {
                                        // Date and time values are written with millisecond
                                        // precision in this format.
                                        return SimpleDataTable.GetCsvCellValue(row[columnToIndex[col]], "yyyy-MM-ddTHH\\:mm\\:ss.fff");
                                    })));
                                });
                                sw.Flush();
                            }
                            oStream.Flush();
                        }
                        fs.Flush();

                        // Only sequential writes happened, so the position equals the compressed
                        // size in bytes.
                        tempFileSize = fs.Position;
                        tempFile = fs.Name;
                    }

                    // The KB value uses long integer division before formatting, so 12800 bytes
                    // prints as 12.00.
                    Log.WriteLogEntry($"Data to be imported to table {targetTableName} (#rows={dataFrame.Rows.Count}, #columns={importColumns.Length}) compressed to {tempFileSize / 1024:F2} KB {timer.GetElapsedTimeString()}", Selvano.Utils.ErrorCode.DbDataImported);

                    // A fresh variable name keeps concurrent imports from sharing a stage, and a
                    // temporary stage lasts only for the session.
                    var stagingTableName = Functions.GetVariableName("stage");
                    operation.ExecuteNonQuery($"create temporary stage {stagingTableName}");
                    // `source_compression=gzip` tells Snowflake the uploaded file is already
                    // gzip-compressed.
                    operation.ExecuteNonQuery($"put file://{tempFile} @{stagingTableName} source_compression=gzip");

                    var importColumnNames = importColumns.Select(col => this.SupportedSqlDialect.EncodeColumnLabel(col)).ToList();
                    // Recreates a fixed-name CSV format on every import: ';' delimiter, no header,
                    // optional double quotes, matching how the file was written.
                    operation.ExecuteNonQuery($@"
create or replace file format qprpa_file_format_csv
  type=csv
  field_delimiter='{';'}'
  skip_header=0
  field_optionally_enclosed_by='{'\"'}'");
                    // Reads staged fields by position, e.g. columns A,B give "a.$1 as A,a.$2 as
                    // B".
                    var selectColumns = string.Join(",", importColumnNames.Select((col, index) => $"a.${index + 1} as {col}"));
                    var copyIntoColumns = string.Join(",", importColumnNames);
                    operation.ExecuteNonQuery($@"
insert into {targetTableName} ({copyIntoColumns})
select {selectColumns} from @{stagingTableName} (file_format=>'qprpa_file_format_csv') as a
");
                    Log.WriteLogEntry($"Import completed {timer.GetElapsedTimeString()}", Selvano.Utils.ErrorCode.DbDataImported);
                }
                finally
                {
                    // Deletes the local temporary file whether the upload and insert succeeded or
                    // failed.
                    if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                        File.Delete(tempFile);
                }
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Calls the stored procedure with the arguments by name (call name(arg => ?, ...)), the
        /// values passed as parameters. A procedure with a tabular result gives a data frame, any
        /// other its single value.
        /// </summary>
        public object CallStoredProcedure(BaseContext context, string procedureName, bool hasTabularResult,
            IDictionary<string, object> arguments, DbOperation operation)
        {
            var dialect = SupportedSqlDialect;
            // The argument text and the parameters both enumerate the same dictionary, so each ?
            // lines up with its named argument.
            var argumentList = string.Join(", ", arguments.Keys.Select(name => dialect.EncodeIdentifier(name) + " => ?"));
            using var command = operation.CreateCommand($"call {dialect.EncodeIdentifier(procedureName)}({argumentList})");
            foreach (var argument in arguments)
            {
                var parameter = command.CreateParameter();
                // Null values are sent as `DBNull`.
                parameter.Value = argument.Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            if (!hasTabularResult)
            {
                var value = command.ExecuteScalar();
                // A `DBNull` scalar result is returned as null.
                return value is DBNull ? null : value;
            }
            // The reader and command are disposed when the method returns, after the whole result
            // has been read into the data frame.
            using var reader = command.ExecuteReader();
            return new SimpleDataTable(reader);
        }

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public SnowflakeConnection(IDictionary<string, string> parameters,
            Func<long, string, string> getSecureValueFunc, string defaultConnectionString,
            DataSourceConfiguration sourceConfiguration,
            IUserContext context, IDataTableConnectionProvider dataTableConnectionProvider, long? projectId) :
            base(getSecureValueFunc, defaultConnectionString,
                sourceConfiguration ?? new DataSourceConfiguration(DataSourceTypeType.Snowflake, parameters),
                context, dataTableConnectionProvider, projectId)
        {
            
        }

        /// <summary>
        /// Copies the dialect and configuration of the other connection.
        /// </summary>
        protected SnowflakeConnection(SnowflakeConnection other) : base(other)
        {
        }

        /// <inheritdoc />
        public override DistributedSqlConnection MakeCopy()
        {
            // The copy shares this connection's dialect and configuration through the protected
            // copy constructor.
            return new SnowflakeConnection(this);
        }
        #endregion

        #region Enums

        /// <summary>
        /// Data import modes.
        /// </summary>
        public enum ImportModeType
        {
            /// <summary>
            /// Automatic mode.
            /// </summary>
            Auto = 0,
            /// <summary>
            /// INSERT mode.
            /// </summary>
            Insert = 1,
            /// <summary>
            /// PUT mode.
            /// </summary>
            Put = 2,
        }

        /// <summary>
        /// Reads the OAuth token that Snowflake gives a service running in a Snowpark container.
        /// </summary>
        public static class OauthTokenReader
        {
            /// <summary>
            /// Fixed path where the Snowpark container session token is read from.
            /// </summary>
            public const string TokenFilePath = "/snowflake/session/token";

            /// <summary>
            /// Trimmed so any surrounding whitespace or trailing newline in the file is not sent as
            /// part of the token.
            /// </summary>
            public static string Read() => File.ReadAllText(TokenFilePath).Trim();
        }
        #endregion
    }

}
