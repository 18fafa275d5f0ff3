/*
 * Moves data between in-memory tables, SQL data frames and tables in an external database reached
 * over ODBC. The connection string is resolved on each connection from the parameters, from a
 * per-project secure lookup or from a default. Every public operation opens its own DbOperation
 * with BeginDbOperation, or takes one from the caller, and issues SQL built through the subclass's
 * SqlDialect. An import first validates the Append and MatchByColumns parameters, then creates,
 * recreates or extends the target table with CreateOrModifyTableMetadataIfNeeded. It then either
 * inserts literal rows in size-limited chunks, stages them in a temporary table and runs a MERGE,
 * or runs insert-select and merge statements over a data frame's SQL script. Subclasses supply the
 * dialect and may override any of the protected SQL generators.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using Selvano.Utils.Calc.Context.CalcObjects;
using Selvano.Utils.Calc.Dialect;
using Newtonsoft.Json;
using SqlColumnType = System.Collections.Generic.KeyValuePair<string, Selvano.Utils.Calc.Context.ColumnDataType?>;
using SqlColumnTypeCollection = System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, Selvano.Utils.Calc.Context.ColumnDataType?>>;
using SqlColumnTypeList = System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, Selvano.Utils.Calc.Context.ColumnDataType?>>;

namespace Selvano.Utils.Calc.Context {
  /// <summary>
  /// Serialized through CalcObjectJsonConverter; concrete subclasses decide the dialect, merge
  /// support and column limit through the abstract and virtual members below.
  /// </summary>
  [JsonConverter(typeof(CalcObjectJsonConverter))]
  public abstract class DistributedSqlConnection : ICalcObject, IComparable { // sql connection => external sql connection
    /// <summary>
    /// Value in seconds: 24*60*60 = 86400, one day. BeginDbOperation assigns it to the ODBC
    /// connection timeout.
    /// </summary>
    private const int EXTERNAL_SQL_CONNECTION_TIMEOUT = 24*60*60;
    /// <summary>
    /// Character budget for one generated insert statement in ImportDataFrameToDatabase. A chunk is
    /// closed as soon as the running length of its row literals exceeds 1,000,000.
    /// </summary>
    protected const int MAXIMUM_IMPORT_CHUNK_SIZE = 1000 * 1000;
    
    public enum ExternalDbmsType {
      Redshift,
      Spark,
      Snowflake
    }
    
    /// <summary>
    /// Never null after construction. GetOdbcConnectionString reads the OdbcConnectionStringKey,
    /// ProjectId and OdbcConnectionString entries from it.
    /// </summary>
    private readonly IDictionary<string /*!*/, string> _parameters;
    /// <summary>
    /// Called with a project id and the OdbcConnectionStringKey value, and must return the
    /// connection string to use.
    /// </summary>
    private readonly Func<long, string, string> _getSecureValueFunc;
    /// <summary>
    /// Fallback used only when neither OdbcConnectionStringKey nor OdbcConnectionString is present
    /// in the parameters.
    /// </summary>
    private readonly string _defaultConnectionString;
    public DataTableConfiguration SourceConfiguration;
    public long ProjectId;
    /// <summary>
    /// Embedded in every permanent and temporary table name, so connections with different ids
    /// address disjoint tables.
    /// </summary>
    private readonly string _databaseId;

    protected abstract SqlDialect GetSupportedSqlDialect();

    /// <summary>
    /// Evaluated through the abstract method on every access; nothing is cached.
    /// </summary>
    public SqlDialect SupportedSqlDialect => GetSupportedSqlDialect();

    /// <summary>
    /// When false, both Import overloads reject any non-empty MatchByColumns parameter before
    /// opening a connection.
    /// </summary>
    protected virtual bool SupportsMergingImport { get { return false; } }
    /// <summary>
    /// Checked in the in-memory Import against the union of existing and imported column names.
    /// </summary>
    protected virtual int MaxNumberOfUserDefinedColumnsInDataTable { get { return int.MaxValue; } }

    /// <summary>
    /// Includes the per-instance GUID, so two instances with identical settings still get different
    /// CalcIds.
    /// </summary>
    public string CalcId => $"SQLConnection:{SupportedSqlDialect.Name}:{_id}";

    /// <summary>
    /// Yields 0 only when AreConnectionsEqual holds with the project check. Any other object,
    /// including null, yields -1.
    /// </summary>
    public int CompareTo(object obj) {
      var other = obj as DistributedSqlConnection;
      if (other == null || !AreConnectionsEqual(other)) {
        return -1;
      }
      return 0;
    }

    /// <summary>
    /// Assigned once when the instance is created and used only in CalcId.
    /// </summary>
    readonly Guid _id = Guid.NewGuid();

    protected DistributedSqlConnection(IDictionary<string, string> parameters, Func<long, string, string> getSecureValueFunc,
      string defaultConnectionString, DataTableConfiguration sourceConfiguration, string databaseId, long projectId) {
      // A null dictionary is replaced so parameter lookups never see null.
      _parameters = parameters ?? new Dictionary<string, string>();
      _getSecureValueFunc = getSecureValueFunc;
      _defaultConnectionString = defaultConnectionString;
      SourceConfiguration = sourceConfiguration;
      ProjectId = projectId;
      _databaseId = databaseId;
    }

    /// <summary>
    /// Compares resolved connection strings, so it can call the secure lookup and can throw when
    /// either side has no connection string configured. For dialects that use a local database both
    /// strings are null and compare equal.
    /// </summary>
    public bool AreConnectionsEqual(DistributedSqlConnection other, bool verifySameProjects = true) {
      return ((!verifySameProjects || ProjectId == other.ProjectId) && SupportedSqlDialect==other.SupportedSqlDialect &&
        other.GetOdbcConnectionString() == GetOdbcConnectionString());
    }

    /// <summary>
    /// Executes the data frame's query on a fresh connection and materialises the whole result into
    /// a SimpleDataTable. The table is read in chunks of 200000 rows with the column types reported
    /// by GetQueryAndColumns. An abort request is checked between chunks.
    /// </summary>
    public virtual object Process(SqlDataFrame dataFrame, IDictionary<string, string> parameters) {
      Log.WriteLogEntry("Running script in " + SupportedSqlDialect.Name, ErrorCode.ProgressReport);

      using (var operation = BeginDbOperation()) {
        dataFrame.GetQueryAndColumns(operation, parameters, out var query, out var columns);
        // Virtual hook; the base implementation returns the query unchanged.
        query = PrepareOperationForDataFrameQuery(operation, query);
        
        var df = operation.ExecuteReader(
          query, reader => {
            var readParameters = new Dictionary<string, string>();
            var table = new SimpleDataTable(reader, false);
            // Applies the expected column types before any rows are read, so the chunks are parsed
            // with them.
            table.UpdateColumns(columns);
            // The loop runs for as long as ReadChunk returns true. The column names and types
            // passed in come from the same column list that was applied above.
            while (table.ReadChunk(reader, 200000, readParameters, 
                     importExistingColumnsOnly: false, columnCoercionFuncs:null, columnCoercionFuncsNumber:0, null, 
                     0, columns.Select(col=>col.Key).ToList(), columns.ToDictionary(col=>col.Key, col=>col.Value))) {
              
              // Allows a long read to be cancelled between chunks rather than only at the end.
              ProgressHelper.CheckOperationAborted();
            }
            return table;
          });

        return df;

      }
    }

    protected virtual string PrepareOperationForDataFrameQuery(DbOperation operation, string sqlQueryString) {
      return sqlQueryString;
    }

    /// <summary>
    /// Resolution order: a non-empty OdbcConnectionStringKey takes precedence and requires a
    /// ProjectId parameter; otherwise the OdbcConnectionString parameter is used, and failing that
    /// the default. Local-database dialects return null before any parameter is read.
    /// </summary>
    private string GetOdbcConnectionString() {
      if (SupportedSqlDialect.UsesLocalDatabase)
        return null;
      
      var shortLivedCredentialsKey = Selvano.Utils.Functions.GetParameterValue(_parameters, "OdbcConnectionStringKey");
      string conn;
      if (!string.IsNullOrEmpty(shortLivedCredentialsKey)) {
        // Reads ProjectId from the parameters dictionary, not from the ProjectId field.
        var projectId = Selvano.Utils.Functions.GetNullableParameterValue<long>(_parameters, "ProjectId");
        if (!projectId.HasValue) {
          throw UnsupportedOperation.Make(
            "Value for parameter ProjectId is required when using OdbcConnectionStringKey", "Unsupported operation.",
            ExceptionCodes.InvalidParameterValue);
        }

        conn = _getSecureValueFunc(projectId.Value, shortLivedCredentialsKey);
      }
      else {
        conn = Selvano.Utils.Functions.GetParameterValue(_parameters, "OdbcConnectionString") ?? _defaultConnectionString;
      }

      // Also rejects an empty value returned by the secure lookup, not only missing configuration.
      if (string.IsNullOrEmpty(conn)) {
        throw UnsupportedOperation.Make(
          "Unable to process external SQL query as ODBC connection string was not given for the used " + SupportedSqlDialect.Name +
          " connection object", "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
      }

      return conn;
    }

    /// <summary>
    /// Imports an in-memory table. Append defaults to true, and a non-empty MatchByColumns turns
    /// the import into a merge. The table metadata is created or extended before rows are converted
    /// and written, either by chunked inserts or by a merge through a temporary table.
    /// </summary>
    public void Import(long tableId, SimpleDataTable dataFrame, SqlColumnTypeList columns, bool importExistingColumnsOnly, IDictionary<string, string> parameters=null) {
      var tableName = GetDatabaseTableName(tableId);
      Log.WriteLogEntry(
        $"Importing {dataFrame.Rows.Count} rows and {dataFrame.Columns.Count} columns into table named {tableId} (name in database: {tableName}) in {SupportedSqlDialect.Name}",
        ErrorCode.ProgressReport);
      var tableNameEnc = SupportedSqlDialect.EncodeTableName(tableName);

      var append = Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "Append", true);
      var matchByColumns = Selvano.Utils.Functions.GetParameterValue(parameters, "MatchByColumns", "");
      // Merge is chosen by the mere presence of MatchByColumns; its JSON content is parsed later,
      // in MergeConfiguration.
      var isMerge = !string.IsNullOrEmpty(matchByColumns);

      if (isMerge && !SupportsMergingImport) {
        throw UnsupportedOperation.Make("Merging import is not supported when using " + SupportedSqlDialect.Name, "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
      }

      if (isMerge && !append) {
        throw UnsupportedOperation.Make("Merging import requires append to be true", "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
      }

      // An empty frame opens no connection. With Append false the existing table is dropped, and
      // with Append true nothing happens.
      if (dataFrame.Rows.Count <= 0) {
        if (!append)
          DeleteExternalData(tableId);
        return;
      }

      using (var operation = BeginDbOperation()) {
        // Captured before CreateOrModifyTableMetadataIfNeeded, which can add entries to the column
        // list, so this holds the target's columns as they were before the import.
        var originalColumns = columns.Select(col => col.Key).ToList();
        // Can switch append to false when the table is missing and no columns are known, in which
        // case the table is built from the frame's columns. Also returns a case-insensitive
        // name-to-type dictionary.
        columns = CreateOrModifyTableMetadataIfNeeded(operation, tableId, tableName, dataFrame,
          columns, out var columnTypesDict, importExistingColumnsOnly, ref append);
        // Keeps the target column names that the frame also has, using the target's spelling.
        // Example: target columns [A, B, C] after C was added, frame captions [b, C], gives [B,
        // C].
        var importedColumns = columns.Select(col => col.Key).Intersect(dataFrame.Columns.Select(item=>item.Caption),StringComparer.InvariantCultureIgnoreCase).ToList();
        // Continuing the example with originalColumns [A, B]: allColumns is [A, B, C] and
        // newColumns is [C].
        var allColumns = originalColumns.Union(importedColumns, StringComparer.InvariantCultureIgnoreCase).ToList();
        var newColumns = allColumns.Except(originalColumns, StringComparer.InvariantCultureIgnoreCase).ToList();

        // Example: a limit of 100 with 98 existing columns and 3 new ones gives 101 and fails
        // before any data is written.
        if (allColumns.Count > MaxNumberOfUserDefinedColumnsInDataTable) {
          var errorMessage = $"Maximum number of columns in a data table is {MaxNumberOfUserDefinedColumnsInDataTable}." + Environment.NewLine;
          if (originalColumns.Count > 0) {
            errorMessage += $"The current data table contains {originalColumns.Count} columns. Can not import {newColumns.Count} new columns.";
          }
          else {
            errorMessage += $"Can not import {dataFrame.Columns.Count} columns.";
          }

          throw UserInputErrorOperation.Make(errorMessage, "Maximum number of columns exceeded");
        }

        // update existing column captions from DB as the DB might coerce the column capitalization
        dataFrame.Columns.Each(c => {
          var existingCol = originalColumns.Find(item=>string.Equals(item, c.Caption, StringComparison.InvariantCultureIgnoreCase));
          if (existingCol != null) {
            c.Caption = existingCol;
          }
        });
        
        // Conversion is on by default for this overload. CSVTimeFormat is passed through to the
        // coercion of time values.
        if (Selvano.Utils.Functions.GetParameterValue(parameters, "ImportConvertDataToColumnDataTypes", true, true)) {
          var newData = new object[dataFrame.Rows.Count][];
          var importTimeFormat = Selvano.Utils.Functions.GetParameterValue(parameters, "CSVTimeFormat", "", true);
          // Rows are processed in parallel. Each row is cloned so the original array stays
          // unchanged until the swap below, and the result is written at its own index, which
          // keeps row order.
          dataFrame.Rows.ParallelForEach((originalRow, index) => {
            var newRow = (object[]) originalRow.Clone();
            var i = 0;
            try {
              // We might have dataFrame with some columns outside the dataframe?
              int count = dataFrame.Columns.Count < newRow.Length ? dataFrame.Columns.Count : newRow.Length;
              for (; i < count; i++) {
                newRow[i] = Functions.CoerceValueToColumnDataType(newRow[i], dataFrame.Columns[i].DataType, importTimeFormat, false);
              }
            }
            catch (Exception e) {
              // The message gives the 1-based row number and the offending value, wrapped as an
              // invalid parameter value.
              throw UnsupportedOperation.Make(
                $"Conversion to {dataFrame.Columns[i].DataType} fails '{e.Message}' in ({index + 1}/{dataFrame.Rows.Count}) row value '{(i >= newRow.Length ? $"IndexOutOfRangeException:index={i}" : newRow[i])}'",
                "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
            }
            newData[index] = newRow;
          });
          // Replaced only after every row converted, so a failure leaves the frame's rows
          // untouched.
          dataFrame.Rows = newData;
        }

        // True when the table was recreated or new columns may be added; then every frame column
        // is written. Otherwise only the columns shared with the target are written.
        var updateColumns = !append || !importExistingColumnsOnly;
        
        using (var timer = new DebugTimer()) {

          if (string.IsNullOrEmpty(matchByColumns)) {
            ImportDataTableRows(operation, tableId, dataFrame, columnTypesDict,
              tableNameEnc, columns, importedColumns, allColumns, originalColumns, newColumns, updateColumns, parameters);
          }
          else {
            // Merge columns are the frame columns when updateColumns is true, or else the shared
            // columns typed from the target table.
            var mergeConfiguration = new MergeConfiguration(dataFrame, columns, columnTypesDict, importedColumns, updateColumns, parameters);
            MergeDataTableRows(operation, dataFrame, mergeConfiguration, tableNameEnc);
          }

          Log.WriteLogEntry(
            $"Completed importing {dataFrame.Rows.Count} rows and {dataFrame.Columns.Count} columns into table named {tableId} (name in database: {tableName}) in {SupportedSqlDialect.Name} {timer.GetElapsedTimeString()}",
            ErrorCode.ProgressReport);
        }
      }
    }

    /// <summary>
    /// Holds the merge clause settings parsed from the parameters, together with the source columns
    /// the MERGE statement lists.
    /// </summary>
    private class MergeConfiguration {
      /// <summary>
      /// Parses a JSON array of column names. A missing or empty value gives null unless it is
      /// mandatory, in which case it throws. Each listed name must match a merge column caption
      /// exactly, including case, and that column must have a data type.
      /// </summary>
      private static List<string> GetColumnNamesFromParameters(IDictionary<string, string> parameters, string parameterName, SimpleDataTable.ColumnCollection mergeColumns, bool verifyNotEmpty=false) {
        var value = Selvano.Utils.Functions.GetParameterValue(parameters, parameterName);
        if (string.IsNullOrEmpty(value)) {
          if (verifyNotEmpty) {
            throw UnsupportedOperation.Make(
              $"Mandatory column configurations missing in '{parameterName}'.", "Unsupported operation.",
              ExceptionCodes.InvalidParameterValue);
          }
          return null;
        }

        var columns = JsonConvert.DeserializeObject<List<string>>(value);
        if (verifyNotEmpty && columns == null) {
          throw UnsupportedOperation.Make($"Mandatory column configurations missing in '{parameterName}' value: '{value}'.", "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
        }
        foreach (var column in columns) {
          if (mergeColumns.FirstOrDefault(item => item.Caption == column)?.DataType == null) {
            throw UnsupportedOperation.Make($"'{parameterName}' '{column}' column not exist. Current columns: '{string.Join("', '", mergeColumns.Select(item => item.Caption))}'", "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
          }
        }
        return columns;
      }

      /// <summary>
      /// Used by the in-memory import; NewColumnTypes supplies the value formatting used when the
      /// temporary table is filled.
      /// </summary>
      public MergeConfiguration(SimpleDataTable dataFrame, SqlColumnTypeList originalDataTableColumns, Dictionary<string, ColumnDataType?> newColumnTypes, IList<string> importedColumns, bool updateColumns, IDictionary<string, string> parameters) {
        NewColumnTypes = newColumnTypes;
        MergeColumns = GetMergeColumns(dataFrame, originalDataTableColumns, importedColumns, updateColumns);
        Initialize(parameters);
      }

      private void Initialize(IDictionary<string, string> parameters) {
        // Only MatchByColumns is mandatory. A null copy list later means that all source columns
        // are copied.
        MatchByColumns = GetColumnNamesFromParameters(parameters, "MatchByColumns", MergeColumns, true);
        CopyOnMatchColumns = GetColumnNamesFromParameters(parameters, "MergeCopyOnMatch", MergeColumns);
        CopyIfNotMatchedColumns = GetColumnNamesFromParameters(parameters, "MergeCopyIfNotMatchedInTarget", MergeColumns);
        // Both removal flags default to false, and keeping unmatched target rows defaults to true.
        RemoveIfMatched = Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "MergeRemoveOnMatch", false);
        RemoveIfNotMatched = Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "MergeRemoveIfNotMatchedInTarget", false);
        KeepTargetIfNotMatchedBySource = Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "MergeKeepIfNotMatchedBySource", true);
        
        // Updating and deleting matched rows exclude each other, as do inserting and skipping
        // unmatched source rows.
        if (CopyOnMatchColumns != null && RemoveIfMatched) {
          throw UnsupportedOperation.Make("Unsupported combination of parameters: Values specified for both MergeCopyOnMatch and MergeRemoveOnMatch", "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
        }

        if (CopyIfNotMatchedColumns != null && RemoveIfNotMatched) {
          throw UnsupportedOperation.Make("Unsupported combination of parameters: Values specified for both MergeCopyIfNotMatchedInTarget and MergeRemoveIfNotMatchedInTarget", "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
        }
      }

      /// <summary>
      /// Used by the SqlDataFrame import, where the merge columns are built from the target table;
      /// NewColumnTypes stays null because no rows are formatted.
      /// </summary>
      public MergeConfiguration(SimpleDataTable.ColumnCollection mergeColumns, IDictionary<string, string> parameters) {
        MergeColumns = mergeColumns;
        Initialize(parameters);
      }

      /// <summary>
      /// With updateColumns the frame's own columns are used. Otherwise a collection is built for
      /// importedColumns with types taken from the target. The dictionary lookup finds each name
      /// because importedColumns keep the target's spelling.
      /// </summary>
      private SimpleDataTable.ColumnCollection GetMergeColumns(SimpleDataTable dataFrame, SqlColumnTypeList dataTableColumns, IList<string> importedColumns, bool updateColumns) {
        SimpleDataTable.ColumnCollection mergeColumns;
        if (updateColumns) {
          mergeColumns = dataFrame.Columns;
        }
        else {
          var dataTableColumnTypes = dataTableColumns.ToDictionary(item=>item.Key, item=>item.Value);
          mergeColumns = new SimpleDataTable.ColumnCollection();
          foreach (var column in importedColumns) {
            // Use database columns for table columns and dataframe for column data types.
            mergeColumns.Add(column, ColumnSortMode.InheritFromAttribute, false, false, false, null, false, "SQL_VARIANT", dataTableColumnTypes[column]);
          }
        }

        return mergeColumns;
      }

      public SimpleDataTable.ColumnCollection MergeColumns;
      public Dictionary<string, ColumnDataType?> NewColumnTypes;
      public List<string> MatchByColumns;
      public List<string> CopyOnMatchColumns;
      public List<string> CopyIfNotMatchedColumns;
      public bool RemoveIfMatched;
      public bool RemoveIfNotMatched;
      public bool KeepTargetIfNotMatchedBySource;
    }

    protected virtual void ImportDataTableRows(DbOperation operation, long tableId, 
      SimpleDataTable dataFrame, Dictionary<string, ColumnDataType?> columnTypesDict, 
      string tableNameEnc, SqlColumnTypeList columns, 
      IList<string> importedColumns, IList<string> allColumns,
      IList<string> originalColumns, IList<string> newColumns,
      bool updateColumns, IDictionary<string, string> parameters = null) {
      // Frame captions were already renamed to the database spelling, so either list names
      // existing table columns.
      var importColumns = (!updateColumns ? importedColumns : dataFrame.Columns.Select(col => col.Caption) ).ToArray();
      ImportDataFrameToDatabase(operation, tableNameEnc, columnTypesDict, importColumns, dataFrame);
    }

    /// <summary>
    /// Creates a uniquely named temporary table with the given columns' captions and types,
    /// dropping any table of that name first. Returns the raw, unencoded name.
    /// </summary>
    protected virtual string CreateTemporaryTable(DbOperation operation, SimpleDataTable.ColumnCollection columns) {
      var tempTableName_raw = GetNewTemporaryTableName();
      foreach (var sql in GetTableCreationSql(tempTableName_raw, columns.Select(col => new SqlColumnType(col.Caption, col.DataType)).ToList(), true)) {
        operation.ExecuteNonQuery(sql);
      }

      return tempTableName_raw;
    }

    /// <summary>
    /// Renders every row as a parenthesised list of SQL literals, formatting each value by its
    /// column's type from columnTypesDict. The rows are split into chunks by character length, and
    /// one multi-row insert is run per chunk on the same operation.
    /// </summary>
    protected virtual void ImportDataFrameToDatabase(DbOperation operation, string targetTableName,
      Dictionary<string, ColumnDataType?> columnTypesDict, string[] importColumns, SimpleDataTable dataFrame) {
      
      Func<object, string, string> valueToString = (origVal, columnName) => {
        // Throws if an import column is missing from columnTypesDict. For the main import that
        // dictionary is case-insensitive.
        var colType = columnTypesDict[columnName];
        return Selvano.Utils.Functions.ConvertValueToStringForDatabase(origVal, true, colType);
      };

      Action<DbOperation, IList<string>, IList<string>> runQuery = (conn, values, cols) => {
        var valuesStr = string.Join(",", values);
        conn.ExecuteNonQuery(@"
insert into "+targetTableName+" ("+ string.Join(",", cols.Select(col => SupportedSqlDialect.EncodeColumnLabel(col)??"")) +@") values
"+valuesStr+@"
");
      };

      // Maps each import column to its position in the frame, ignoring case. A column the frame
      // lacks maps to -1.
      var columnToIndex = importColumns.ToDictionary(col=>col, col=>dataFrame.ColumnLabels.ToList().FindIndex(c=>c.Equals(col, StringComparison.InvariantCultureIgnoreCase)));
      
      var rowsStr = dataFrame.Rows.Select(row => "("+string.Join(",", importColumns.Select(col =>
                      {
                        object val = row[columnToIndex[col]];
                        return valueToString(val, col);
                      })) +")").ToArray();

      // Break the import into chunks by measuring approx chunk character size.
      var tempChunkSize = 0;
      var separatorsIndices = new List<IList<string>>();
      var separatorsStartIndex = -1;
      for (var i = 0; i < rowsStr.Length; i++) {
        var rowStr = rowsStr[i];
        // Each row adds its length plus one for the separating comma. Example: three rows of
        // 400000 characters reach 400001, 800002 and 1200003, so the third row closes a chunk of
        // all three rows.
        tempChunkSize += rowStr.Length + 1;
        if (tempChunkSize > MAXIMUM_IMPORT_CHUNK_SIZE) {
          // The segment starts just after the previous boundary and includes the row that crossed
          // the limit, so a chunk can exceed the budget by one row.
          separatorsIndices.Add(new ArraySegment<string>(rowsStr, separatorsStartIndex + 1, i - separatorsStartIndex));
          separatorsStartIndex = i;
          tempChunkSize = 0;
        }
      }

      // Add the last chunk
      if (rowsStr.Length > separatorsStartIndex + 1)
        separatorsIndices.Add(new ArraySegment<string>(rowsStr, separatorsStartIndex + 1, rowsStr.Length - separatorsStartIndex - 1));

      // Chunks run in row order on one operation, so the rows of a chunk that fails are not
      // inserted, while earlier chunks have already been executed.
      for (var i = 0; i < separatorsIndices.Count; i++) {
        var item = separatorsIndices[i];
        Log.WriteLogEntry(
          $"Importing chunk {i + 1}/{separatorsIndices.Count} containing {item.Count}/{rowsStr.Length} rows into table {targetTableName} in {SupportedSqlDialect.Name}.",
          ErrorCode.ProgressReport);
        runQuery(operation, item, importColumns);
      }
    }

    /// <summary>
    /// Builds the MERGE for the configured target, source query and clause options, and runs it as
    /// a single statement.
    /// </summary>
    private void MergeDatabaseTable(DbOperation operation, string targetTableName, string dataSource, MergeConfiguration mergeConfiguration) {
      var queryString = GetMergeSqlCommandString(
        SupportedSqlDialect,
        targetTableName,
        dataSource,
        mergeConfiguration.MergeColumns,
        mergeConfiguration.MatchByColumns,
        mergeConfiguration.CopyOnMatchColumns,
        mergeConfiguration.RemoveIfMatched,
        mergeConfiguration.CopyIfNotMatchedColumns,
        mergeConfiguration.RemoveIfNotMatched,
        mergeConfiguration.KeepTargetIfNotMatchedBySource);
      operation.ExecuteNonQuery(queryString);
    }

    /// <summary>
    /// Builds a MERGE statement that aliases the target as TargetTable and the source query as
    /// SourceTable. Null copy lists fall back to all merge columns. An empty update list drops the
    /// matched clause, and the removal flags replace update or insert.
    /// </summary>
    public string GetMergeSqlCommandString(
      SqlDialect dialect,
      string targetTableName,
      string dataSource,
      SimpleDataTable.ColumnCollection mergeColumns,
      IList<string> matchByColumns,
      IList<string> copyOnMatchColumns = null,
      bool removeOnMatch = false,
      IList<string> copyIfNotMatchedInTarget = null,
      bool removeIfNotMatchedInTarget = false,
      bool keepTargetIfNotMatchedBySource = true) {
      // Example: match columns [id, region] give TargetTable.id = SourceTable.id and
      // TargetTable.region = SourceTable.region, with names encoded by the dialect.
      var matchConditionsStr = string.Join(" and ", matchByColumns.Select(item => {
        var col = dialect.EncodeColumnLabel(item);
        return "TargetTable." + col + " = SourceTable." + col;
      }));

      var sourceTableColumnLabels = mergeColumns.Select(c => c.Caption).ToList().Select(dialect.EncodeColumnLabel).ToList();
      // A null list means every source column; an explicitly empty list leaves no update clause
      // (see below).
      var copyOnMatchColumnLabels = copyOnMatchColumns?.Select(dialect.EncodeColumnLabel).ToList() ?? sourceTableColumnLabels;
      var copyIfNotMachedInTargetLabels = copyIfNotMatchedInTarget?.Select(dialect.EncodeColumnLabel).ToList() ?? sourceTableColumnLabels;

      // removeOnMatch takes precedence. Otherwise an empty copy list gives null, which later
      // leaves the matched clause out.
      var whenMatchedStr = removeOnMatch
                             ? "delete"
                             : copyOnMatchColumnLabels.Count == 0 ? null :
                             "update set " +
                             string.Join(", ", copyOnMatchColumnLabels.Select(item => "TargetTable." + item + " = SourceTable." + item));

      // When unmatched source rows are to be skipped, the insert clause is an empty string and is
      // omitted.
      var whenNotMatchedByTargetStr = removeIfNotMatchedInTarget
                                        ? ""
                                        : @"insert (
    " + string.Join(", ", copyIfNotMachedInTargetLabels) + @" 
  ) values (" + string.Join(", ", copyIfNotMachedInTargetLabels.Select(item => "SourceTable." + item)) + ")";


      string whenNotMatchedBySourceStr;
      // When target rows are kept, only the when-matched and when-not-matched keywords are
      // prefixed and the by-source clause stays empty. Otherwise the overridable method builds the
      // clauses and may also rewrite the data source.
      if (keepTargetIfNotMatchedBySource) {
        whenMatchedStr = whenMatchedStr?.IfNotEmptyReturn("when matched then " + whenMatchedStr);
        whenNotMatchedByTargetStr = whenNotMatchedByTargetStr.IfNotEmptyReturn("when not matched then " + whenNotMatchedByTargetStr);
        whenNotMatchedBySourceStr = "";
      }
      else {
        var matchByColumnsList = matchByColumns.Select(col => SupportedSqlDialect.EncodeColumnLabel(col)).ToList();
        ApplyMergeDoNotKeepTargetIfNotMatchedBySource(targetTableName, sourceTableColumnLabels, matchByColumnsList, ref dataSource, ref whenMatchedStr,
          ref whenNotMatchedByTargetStr, out whenNotMatchedBySourceStr);
      }

      // Clause order in the statement: not matched by target, not matched by source, then matched.
      // Empty clauses leave blank lines.
      var queryStr = @"
merge into " + targetTableName + @" AS TargetTable
  using
  (
    " + dataSource + @"
  ) as SourceTable
on " + matchConditionsStr + @"
" + whenNotMatchedByTargetStr + @"
" + whenNotMatchedBySourceStr + @"
" + whenMatchedStr + @"
;
";
      return queryStr;
    }

    /// <summary>
    /// Base behaviour adds a clause that deletes target rows absent from the source. Subclasses may
    /// override it and rewrite the data source or the other clauses through the ref parameters.
    /// </summary>
    protected virtual void ApplyMergeDoNotKeepTargetIfNotMatchedBySource(string targetTableName, IList<string> sourceColumnLabels, 
      IList<string> matchByColumns, ref string dataSource, ref string whenMatchedStr, ref string whenNotMatchedByTargetStr, 
      out string whenNotMatchedBySourceStr) {
      whenMatchedStr = whenMatchedStr?.IfNotEmptyReturn("when matched then " + whenMatchedStr);
      whenNotMatchedByTargetStr = whenNotMatchedByTargetStr.IfNotEmptyReturn("when not matched then " + whenNotMatchedByTargetStr);
      whenNotMatchedBySourceStr = "when not matched by source then delete";
    }

    /// Merge rows of a data frame into a table in an external SQL database.
    private void MergeDataTableRows(DbOperation operation, SimpleDataTable dataFrame, MergeConfiguration mergeConfiguration, string tableNameEnc) {
      // Stages the frame's rows in a temporary table with the merge columns, then merges a select
      // of every staged row into the target.
      var tempTableName = CreateTemporaryTable(operation, mergeConfiguration.MergeColumns);

      // Values are formatted with NewColumnTypes, which at this point includes any columns that
      // were added to the target.
      ImportDataFrameToDatabase(operation, tempTableName, mergeConfiguration.NewColumnTypes, mergeConfiguration.MergeColumns.Select(col => col.Caption).ToArray(), dataFrame);

      var dataSource = @"
select
  *
from
  " + tempTableName + @"
";

      MergeDatabaseTable(operation, tableNameEnc, dataSource, mergeConfiguration);
    }

    /// <summary>
    /// Makes the target table match the import mode. It creates the table when appending to a
    /// missing one, drops and recreates it from the frame when not appending, or adds the frame's
    /// extra columns when allowed. It returns the final column list and fills a case-insensitive
    /// type dictionary.
    /// </summary>
    protected SqlColumnTypeList CreateOrModifyTableMetadataIfNeeded(DbOperation connection, long tableId, string tableName, IDataFrame dataFrame, SqlColumnTypeList columns, 
      out Dictionary<string, ColumnDataType?> columnTypesDictOut, bool importExistingColumnsOnly, ref bool append) {
      var columnTypesDict = columns.ToDictionary(col => col.Key, col => col.Value,StringComparer.InvariantCultureIgnoreCase );

      // Existence is checked only when appending; the non-append branch below always drops and
      // recreates the table.
      if (append && !CheckIfTableExistsInExternalSystem(tableId,connection)) { // table does not exist even if append is true.
        if (columnTypesDict.Count > 0) {
          CreateTable(connection, tableName, columns);
        }
        else {
          // Setting append to false here sends control into the recreate branch below, which
          // builds the table from the frame's columns.
          append = false; 
          // we cannot create a table with no columns
          // this happens when the imported dataframe is empty
          // so we set append to false and not create a table for now
          // table will be created when data is imported into it at a later time
        }
      }

      // Rebuilds the column list in the frame's order. A known target type wins unless it is
      // AutoDetect. Example: target Amount Integer with frame Amount String keeps Integer; target
      // missing Note takes the frame's type.
      if (!append) {
        columns = dataFrame.ColumnTypes.Select(col => {
          if (!columnTypesDict.TryGetValue(col.Key, out var type) || type.GetValueOrDefault() == ColumnDataType.AutoDetect) {
            columnTypesDict[col.Key] = col.Value;
          }
          return new SqlColumnType(col.Key, columnTypesDict[col.Key]);
        }).ToList();

        CreateTable(connection, tableName, columns);
      }
      else if (!importExistingColumnsOnly) { // columns are added to existing tables only if importExistingColumnsOnly=false
        dataFrame.ColumnTypes
          .Where(col => !columnTypesDict.ContainsKey(col.Key))
          .Each(col => {
            // A null frame type becomes the enum's default value for the added column.
            AddColumn(connection, tableId, col.Key, col.Value.GetValueOrDefault());
            columns.Add(new SqlColumnType(col.Key, col.Value));
            columnTypesDict[col.Key] = col.Value;
          });
      }

      columnTypesDictOut = columnTypesDict;
      return columns;
    }

    private void CreateTable(DbOperation connection, string tableName, SqlColumnTypeCollection columns) {
      foreach (var sql in GetTableCreationSql(tableName, columns)) {
        connection.ExecuteNonQuery(sql);
      }
    }

    /// <summary>
    /// Lazily yields a drop-if-exists statement and then a create statement. Callers execute them
    /// in that order as they enumerate, so an existing table of that name is replaced.
    /// </summary>
    protected virtual IEnumerable<string> GetTableCreationSql(string tableName, SqlColumnTypeCollection columns, bool temporary = false) {
      //drop if exists code should be placed outside of transactions to work around sqlserver issue, as it can sometimes cause deadlocks.
      var tableNameEnc = SupportedSqlDialect.EncodeTableName(tableName);
      var columnsStr = string.Join(",", columns.Select(col => SupportedSqlDialect.EncodeColumnLabel(col.Key) + " " + SupportedSqlDialect.GetColumnTypeAsString(col.Value)));
      yield return GetTableDropQuery(tableName);
      
      yield return @"
create " + (temporary ? "temporary " : "") + @"table " + tableNameEnc + @"(
  " + columnsStr + @"
)";
    }

    /// <summary>
    /// Defaults to false here, whereas the in-memory Import defaults the same parameter to true.
    /// </summary>
    private bool ImportRequiresInMemoryProcessing(IDictionary<string, string> parameters) {
      return Selvano.Utils.Functions.GetParameterValue(parameters, "ImportConvertDataToColumnDataTypes", false, true);
    }

    /// <summary>
    /// Imports a SQL data frame without moving rows through memory by running insert-select or
    /// merge statements over the frame's script. The only exception is conversion to column types,
    /// which first collects the frame and uses the in-memory overload.
    /// </summary>
    public virtual void Import(long tableId, SqlDataFrame dataFrame, SqlColumnTypeList columns, bool importExistingColumnsOnly,
      IDictionary<string, string> parameters=null) {
      if (ImportRequiresInMemoryProcessing(parameters)) {
        Import(tableId, dataFrame.Collect(), columns, importExistingColumnsOnly, parameters);
        return;
      }
      var tableName = GetDatabaseTableName(tableId);
      Log.WriteLogEntry($"Importing rows from a SqlDataFrame into table having id {tableId} (name in database: {tableName}) in {SupportedSqlDialect.Name}", ErrorCode.ProgressReport);
      var tableNameEnc = SupportedSqlDialect.EncodeTableName(tableName);

      var append = Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "Append", true);
      var matchByColumns = Selvano.Utils.Functions.GetParameterValue(parameters, "MatchByColumns", "");
      var isMerge = !string.IsNullOrEmpty(matchByColumns);
      
      if (isMerge && !SupportsMergingImport) {
        throw UnsupportedOperation.Make("Merging import is not supported when using " + SupportedSqlDialect.Name, "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
      }

      if (isMerge && !append) {
        throw UnsupportedOperation.Make("Merging import requires append to be true", "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
      }
      
      using (var operation = BeginDbOperation()) {
        // Unlike the in-memory path, an empty frame is not short-circuited; the table metadata is
        // updated first.
        columns = CreateOrModifyTableMetadataIfNeeded(operation, tableId, tableName, dataFrame, columns, out var columnTypesDict, importExistingColumnsOnly, ref append);
        var fullScript = dataFrame.GetFullScript();
        // Asks the database for the columns the script actually returns, so only those are
        // referenced below.
        var dataFrameColumns = SupportedSqlDialect.GetColumnsForQuery(operation, fullScript);
        var availableColumns = new HashSet<string>(dataFrameColumns.Select(col=>col.Key), StringComparer.InvariantCultureIgnoreCase);

        if (isMerge) {
          SimpleDataTable.ColumnCollection mergeColumns = new SimpleDataTable.ColumnCollection();
          // Merge columns are the target columns the script produces, typed from the target table.
          foreach (var item in columns.Where(col => availableColumns.Contains(col.Key))) {
            mergeColumns.Add(item.Key, ColumnSortMode.InheritFromAttribute, false, false, false, null, false, "SQL_VARIANT", item.Value);
          }

          var mergeConfiguration = new MergeConfiguration(mergeColumns, parameters);
          MergeDatabaseTable(operation, tableNameEnc, fullScript, mergeConfiguration);
        }
        else if (append) {
          // Order target table and source table columns.
          var columnLabels = columns.Select(col => col.Key).ToArray();
          var intersectingColumns = columnLabels.Where(col => 
            availableColumns.Contains(col)).Select(col => SupportedSqlDialect.EncodeColumnLabel(col)).ToArray();
          // Inserting with no shared column would write only nulls, so the import stops with a
          // type mismatch.
          if (intersectingColumns.Length == 0) {
            throw new CalculationException("Data frame being imported and the target data table do not have any columns in common", ExceptionCodes.DataTypeMismatch);
          }
          var missingColumns = columnLabels.Where(col => 
            !availableColumns.Contains(col)).Select(col => SupportedSqlDialect.EncodeColumnLabel(col)).ToArray();
          var columnsArray = intersectingColumns.Concat(missingColumns).ToArray();
          var intoColumnsStr = string.Join(",", columnsArray);
          var selectColumnsStr = string.Join(",", intersectingColumns.Concat(Enumerable.Repeat("null", missingColumns.Length)));
          var dataSource = @"
select " + selectColumnsStr + @" from (" + fullScript + @") as sourceSelect
	";
          operation.ExecuteNonQuery(@"
insert into " + tableNameEnc + @" (" + intoColumnsStr + @")
" + dataSource + @"
");
        }
        else {
          // After a non-append import the table was recreated from the frame's own columns, so the
          // insert relies on column position without a column list.
          var dataSource = dataFrame.GetFullScript();
          operation.ExecuteNonQuery(@"
insert into " + tableNameEnc + @"
" + dataSource + @"
");
        }

        // A table left with zero rows is dropped after any of the three paths, including when an
        // append added nothing.
        if (Convert.ToInt64(operation.ExecuteScalar("select count(1) from " + tableNameEnc)) == 0) {
          // delete tables with no rows to make GetColumnCaptions work on SqlDataFrame
          DeleteExternalData(tableId);
        }
      }
    }

    /// <summary>
    /// Opens and disposes its own connection for a single existence check.
    /// </summary>
    public bool CheckIfTableExistsInExternalSystem(long tableId) {
      using (var tmpConnection = BeginDbOperation()) {
        return CheckIfTableExistsInExternalSystem(tableId, tmpConnection);
      }
    }
    
    /// <summary>
    /// Looks up the unencoded table name in INFORMATION_SCHEMA.TABLES. The query yields 1 or no
    /// row; no row gives a null scalar, which converts to false.
    /// </summary>
    public bool CheckIfTableExistsInExternalSystem(long tableId, DbOperation operation) {
      var script = @"
select 1 where exists (select *
from INFORMATION_SCHEMA.TABLES
where TABLE_NAME = '"+Functions.EscapeString(GetDatabaseTableName(tableId))+"');\r\n";
      return Convert.ToBoolean(operation.ExecuteScalar(script));      
    }

    /// <summary>
    /// The name is a fixed prefix followed by the database id and the table id, separated by
    /// underscores. Every permanent-table operation in this class derives its target from it.
    /// </summary>
    public virtual string GetDatabaseTableName(long tableId) {
      return $"qprpa_dt_{_databaseId}_{tableId}";
    }

    public virtual string GetNewTemporaryTableName() {
      // The N format gives 32 hex digits without hyphens, so each call returns a fresh name.
      return $"qprpa_dtt_{_databaseId}_{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Opens its own connection. Because the drop uses if exists, deleting a missing table does
    /// nothing.
    /// </summary>
    public void DeleteExternalData(long tableId) {
      var tableName = GetDatabaseTableName(tableId);

      using (var operation = BeginDbOperation()) { //no transaction as drop table / truncate does not always work in transaction for some db's
        operation.ExecuteNonQuery(GetTableDropQuery(tableName));
      }
    }

    protected virtual string GetTableDropQuery(string tableName) {
      var tableNameEnc = SupportedSqlDialect.EncodeTableName(tableName);
      return "drop table if exists " + tableNameEnc;
    }

    /// <summary>
    /// Adds one column to an existing table. An empty name throws. A missing table, or a column
    /// already present ignoring case, leaves the database unchanged.
    /// </summary>
    public void AddColumn(DbOperation operation, long tableId, string columnName, ColumnDataType dataType) {
      if (string.IsNullOrEmpty(columnName)) {
        throw UnsupportedOperation.Make("Unable to add a column to a data table with empty name", "Unsupported operation.", ExceptionCodes.InvalidParameterValue);
      }

      var tableName = GetDatabaseTableName(tableId);
      
      if (!CheckIfTableExistsInExternalSystem(tableId,operation)) {
        return; // if there is no table in external system, all tables will be created at a later time
        // with the column information from the column types dictionary
      }
      
      // Reads the table's current columns through a data frame over the same table, on the
      // caller's operation.
      var newDataFrame = new SqlDataFrame(this, tableId);
      newDataFrame.GetQueryAndColumns(operation, null, out var query, out var columns);
      if (columns.Any(ct => ct.Key.Equals(columnName, StringComparison.InvariantCultureIgnoreCase))) {
        return;
      }
      operation.ExecuteNonQuery(GetAddColumnQuery(tableName, columnName, dataType));
    }

    protected virtual string GetAddColumnQuery(string tableName, string columnName, ColumnDataType dataType) {
      var tableNameEnc = SupportedSqlDialect.EncodeTableName(tableName);
      return "alter table " + tableNameEnc + " add column " + SupportedSqlDialect.EncodeColumnLabel(columnName) + " " + SupportedSqlDialect.GetColumnTypeAsString(dataType);
    }

    public void RenameColumns(long tableId, Dictionary<string, string> namesMapping) {
      using (var operation = BeginDbOperation()) {
        RenameColumns(operation, tableId, namesMapping);
      }
    }

    /// <summary>
    /// Issues one rename statement per mapping entry, in dictionary order, and does nothing when
    /// the table does not exist yet.
    /// </summary>
    public void RenameColumns(DbOperation operation, long tableId, Dictionary<string, string> namesMapping) {
      var tableName = GetDatabaseTableName(tableId);

      if (!CheckIfTableExistsInExternalSystem(tableId,operation)) {
        return; // if there is no table in external system, all tables will be created at a later time
        // with the column information from the column types dictionary
      }

      GetRenameColumnsQuery(tableName, namesMapping).Each(operation.ExecuteNonQuery);
    }

    protected virtual IEnumerable<string> GetRenameColumnsQuery(string tableName, Dictionary<string, string> namesMapping) {
      var tableNameEnc = SupportedSqlDialect.EncodeTableName(tableName);
      foreach (var row in namesMapping) {
        yield return "alter table " + tableNameEnc + " rename column " + SupportedSqlDialect.EncodeColumnLabel(row.Key) + " to " + SupportedSqlDialect.EncodeColumnLabel(row.Value) + ";";
      }
    }

    public void DeleteColumns(long tableId, IEnumerable<string> columnNames) {
      using (var operation = BeginDbOperation()) {
        DeleteColumns(operation, tableId, columnNames);
      }
    }

    /// <summary>
    /// Unlike rename and add, this checks no existence and issues one drop statement per name, in
    /// the order given.
    /// </summary>
    public void DeleteColumns(DbOperation operation, long tableId, IEnumerable<string> columnNames) {
      var tableName = GetDatabaseTableName(tableId);

      GetDeleteColumnsQuery(tableName, columnNames).Each(operation.ExecuteNonQuery);
    }

    protected virtual IEnumerable<string> GetDeleteColumnsQuery(string tableName, IEnumerable<string> columnNames) {
      var tableNameEnc = SupportedSqlDialect.EncodeTableName(tableName);
      foreach (var columnName in columnNames) {
        yield return "alter table " + tableNameEnc + " drop column " + SupportedSqlDialect.EncodeColumnLabel(columnName) + ";";
      }
    }

    /// <summary>
    /// Opens a connection only to obtain the data frame's column names and types.
    /// </summary>
    public virtual SqlColumnTypeCollection GetColumnTypes(SqlDataFrame sdf) {
      using (var connection = BeginDbOperation()) {
        sdf.GetQueryAndColumns(connection, null, out var query, out var columns);
        return columns;
      }
    }

    /// <summary>
    /// Opens an ODBC connection with the resolved connection string and the one-day timeout and
    /// wraps it in a DbOperation. Every caller in this class disposes the result with a using
    /// block.
    /// </summary>
    public virtual DbOperation BeginDbOperation() {
      var conn = new OdbcConnection(GetOdbcConnectionString());
      conn.ConnectionTimeout = EXTERNAL_SQL_CONNECTION_TIMEOUT;
      conn.Open();
      return new DbOperation(conn);
    }

    /// <summary>
    /// Returns 0 when the table does not exist and the row count otherwise. A database error is
    /// logged and reported as null instead of being thrown.
    /// </summary>
    public long? GetNumberOfRows(long tableId) {
      try {
        using (var operation = BeginDbOperation()) {
          if (!CheckIfTableExistsInExternalSystem(tableId, operation))
            return 0;

          var tableName = GetDatabaseTableName(tableId);
          return Convert.ToInt64(operation.ExecuteScalar(GetNumberOfRowsSql(tableName)));
        }
      }
      catch (DbException ex) {
        Log.WriteLogEntryForException($"Unable to retrieve row count for table having id {tableId}", ex, ErrorCode.OperationFailed);
        return null;
      }
    }

    protected virtual string GetNumberOfRowsSql(string tableName) {
      var tableNameEnc = SupportedSqlDialect.EncodeTableName(tableName);
      return "select count(1) from " + tableNameEnc;
    }

    public long GetNumberOfRows(SqlDataFrame sdf) {
      using (var connection = BeginDbOperation()) {
        var fullScript = sdf.GetFullScript();
        // Wraps the frame's script in a subquery aliased x, so any select statement can be
        // counted.
        var script = "select count(1) from (" + fullScript + @") as x";
        return Convert.ToInt64(connection.ExecuteScalar(script));
      }
    }
  }
}
