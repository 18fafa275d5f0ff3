using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Analysis;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
  public class IntegrationTable
  {
    private readonly SqlCore _sqlCore;

    public IntegrationTable(SqlCore sqlCore)
    {
      _sqlCore = sqlCore;
    }
    /// <summary>
    /// Gets the integration table analysis.
    /// </summary>
    /// <param name="operation"> </param>
    /// <param name="translator">Translator object.</param>
    /// <param name="parameters"></param>
    /// <returns>
    /// Generic analysis object.
    /// </returns>
    public GenericAnalysis GetIntegrationTableAnalysis(
      SqlDatabaseOperation operation, Translator translator, IDictionary<string, string> parameters)
    {
      IntegrationTableAnalysisSettings iParameters = new IntegrationTableAnalysisSettings(parameters, _sqlCore, false);

      string tableName;
      SimpleDataTable ret = ReadDataFrame(operation, iParameters, out tableName);

      AnalysisRowData genericAnalysis = new AnalysisRowData(_sqlCore, translator,
                                                            AnalysisType.IntegrationTable,
                                                            null,
                                                            iParameters,
                                                            null)
      {
        Contents = ret
      };
      genericAnalysis.Contents.Name = tableName;
      return genericAnalysis;
    }

    public SimpleDataTable ReadDataFrame(long dataTableId)
    {
      return SqlDatabaseOperation.OperationWrapper<SimpleDataTable>(_sqlCore.ConnectionString, false, operation =>
        {
          IntegrationTableAnalysisSettings iParameters = new IntegrationTableAnalysisSettings(new Dictionary<string, string>
          {
            {"DataTableId", dataTableId.ToString()},
            {"ForceAnalysisResultType", ((int)AnalysisResultType.DataTable).ToString()},
            {"AnalysisType", ((int)AnalysisType.IntegrationTable).ToString()},
            {"MaximumCount", int.MaxValue.ToString()}
          }, _sqlCore, false);

          string tableName;
          return ReadDataFrame(operation, iParameters, out tableName);
        }, "ReadDataFrame");
    }

    /// <summary>
    /// Gets the integration table analysis.
    /// </summary>
    /// <param name="operation"> </param>
    /// <param name="settings">Parameters of data read process</param>
    /// <param name="tableName">name of the table</param>
    /// <param name="firstAttributeColumnIndex">Force read the data frame to be divided into primary and attribute data at certain loop. This needs to be provided to 
    /// prevent derived tables from splitting wrongly.</param>
    /// <param name="getColumns">Pass function to get columns from DataFrame by reading the 1st row. Class definition will be derived from this class</param>
    /// <param name="filterRow">Filtering function for input rows</param>
    /// <param name="manipulateRow">Modifying function for input rows</param>
    /// <param name="fromStartupModelLoading">Flag to tell that function is called during the startup model loading.</param>
    /// <returns>
    /// Generic analysis object.
    /// </returns>
    public SimpleDataTable ReadDataFrame(SqlDatabaseOperation operation,
      IntegrationTableAnalysisSettings settings,
      out string tableName,
      int? firstAttributeColumnIndex = null,
      Func<SimpleDataTable.ColumnCollection, int> getColumns = null,
      Func<object[], bool> filterRow = null,
      Func<object[], long /*rowNumber*/, object[]> manipulateRow = null, bool fromStartupModelLoading = false)
    {
      List<SqlParameter> sqlParameters;
      List<string> tableColumns;
      bool cacheUsed;
      bool getAllContens;
      // RowId numbers rows by IDA_ID, which lets ReadDataFrameFromDatabase split the read into row
      // ranges.
      var commandString = GetIntegrationTableAnalysisCommandString(operation, settings, out sqlParameters, out tableName, fromStartupModelLoading, out tableColumns, out getAllContens, "ROW_NUMBER() OVER (ORDER BY IDA_ID) AS RowId");

      if (!string.IsNullOrEmpty(commandString))
      {
        if (!settings.TableId.HasValue)
        {
          throw UnsupportedOperation.Make("Unable to find integration table with given parameters", "Unsupported operation.");
        }

        //Check if we can satisfy everything from cache.
        cacheUsed = true;
        // Any row callback means the result differs from the full table, so it is never stored in
        // the cache.
        bool optimized = getColumns != null || filterRow != null || manipulateRow != null;

        // dataTableCreate clears cacheUsed, so after a lookup cacheUsed tells whether the table
        // came from the cache or the database.
        Func<SimpleDataTable> dataTableCreate = () =>
        {
          cacheUsed = false;
          return ReadDataFrameFromDatabase(operation, settings, firstAttributeColumnIndex, getColumns, filterRow, manipulateRow,
                                             commandString, sqlParameters, tableColumns);
        };


        if (optimized)
        {
          // On a cache miss the filters are applied while reading from the database, so only a
          // cached full table needs the callbacks run over it again.
          var dataTableCached = _sqlCore.CacheGetIfAvailable<SimpleDataTable>(SqlCore.GetDataTableCacheKey(settings.TableId.Value)) ?? dataTableCreate();
          if (cacheUsed)
          {
            // Optimize cached analysis.
            ProgressHelper.AddMessage("Modifying cached data frame.");
            SimpleDataTable optimizedTable;
            // The cached full table is re-read through the callbacks into a new table, leaving the
            // cached copy unchanged.
            SimpleDataTable.ReadDataFromDataSource(dataTableCached.GetDataTableReader(), filterRow, firstAttributeColumnIndex,
              out optimizedTable, new Dictionary<string, string>(), getColumns, manipulateRow, "Cache reader", 0);
            return optimizedTable;
          }
          return dataTableCached;
        }

        //This is a complete data table and it needs to be cached.
        if (getAllContens)
        {
          ProgressHelper.AddMessage("Getting data frame with full caching support.");
          // Only a read of the whole table is stored in the cache, keyed by the table id.
          return _sqlCore.CacheGet<SimpleDataTable>(SqlCore.CacheTypes.DataTables, SqlCore.GetDataTableCacheKey(settings.TableId.Value), dataTableCreate, null);
        }

        //This is just some part of the data frame. It will not be cached
        ProgressHelper.AddMessage("Getting data frame with some changes that prevent caching.");
        return dataTableCreate();
      }

      // An empty command string gives an empty table carrying only the name.
      SimpleDataTable emptyData = new SimpleDataTable { Name = tableName };
      return emptyData;
    }

    private SimpleDataTable ReadDataFrameFromDatabase(SqlDatabaseOperation operation, IntegrationTableAnalysisSettings settings,
      int? firstAttributeColumnIndex, Func<SimpleDataTable.ColumnCollection, int> getColumns, Func<object[], bool> filterRow,
      Func<object[], long, object[]> manipulateRow, string commandString, IEnumerable<SqlParameter> sqlParameters, IEnumerable<string> tableColumns) 
    {

      long numRows = _sqlCore.Integration.GetNumRowsInTable((long)settings.TableId);
      // One reader per 100000 rows, plus one, capped at NumberOfParallelModelReaders; e.g. 250000
      // rows with a cap of 8 give 3 readers.
      int numReaders = (int)Math.Min((numRows / 100000) + 1, _sqlCore.NumberOfParallelModelReaders);
      // Integer division; the last reader takes the remainder. E.g. 250000 rows over 3 readers
      // give 83333 rows each, and the last reads rows 166667 to 250000.
      long readerNumRows = numRows / numReaders;

      SimpleDataTable[] results = new SimpleDataTable[numReaders];
      ProgressHelper.AddMessage(string.Format("Total number of rows to read from data source: {0}, number of readers: {1}, number of rows/reader: {2}", numRows, numReaders, (double)numRows / numReaders));

      Action<int> readerAction = threadId =>
      {
        // RowId from ROW_NUMBER starts at 1, so the ranges are 1-based and inclusive to match
        // BETWEEN.
        long minRow = threadId * readerNumRows + 1;
        long maxRow = threadId == numReaders - 1 ? numRows : (threadId + 1) * readerNumRows;

        // Every reader except the first gets its own copies of the parameters, since one
        // SqlParameter cannot be added to several commands at once.
        var threadParameters = threadId == 0 ? sqlParameters : sqlParameters.Select(sqlParam => new SqlParameter(sqlParam.ParameterName, sqlParam.SqlDbType, sqlParam.Size,
                                                sqlParam.Direction, sqlParam.IsNullable, sqlParam.Precision, sqlParam.Scale, sqlParam.SourceColumn, sqlParam.SourceVersion, sqlParam.Value));

        var txt = string.Format(@"
SELECT
{0}
FROM
(
{1}
) AS x
WHERE
RowId BETWEEN {2} AND {3}
", string.Join(",", tableColumns.Select(operation.SanitizeDbIdentifier)), commandString, minRow,
  maxRow);

        // Each reader writes only its own slot, so the array needs no locking.
        results[threadId] = _sqlCore.QueryManager.RunSqlStackReader<SimpleDataTable>(txt, threadParameters, reader =>
        {
          SimpleDataTable newDataTable;
          SimpleDataTable.ReadDataFromDataSource(reader, filterRow, firstAttributeColumnIndex,
            out newDataTable, new Dictionary<string, string>(), getColumns, manipulateRow,
            string.Format("Reader #{0}", threadId + 1), minRow);
          return newDataTable;
        }, "ReadDataFrame");
      };

      using (DebugTimer span = new DebugTimer())
      {
        try
        {
          Parallel.For(0, numReaders,
            threadId =>
            {
              readerAction(threadId);
            });
        }
        catch (AggregateException e)
        {
          // Parallel.For wraps any exception that are thrown within its body in AggregateException, which makes it hard to catch the actual exception.
          // As a solution, we can just unwrap the first exception and then manually rethrow it
          // https://social.msdn.microsoft.com/Forums/vstudio/en-US/288011d5-dc17-428d-8ac7-bd379c94ca0a/is-parallelfor-supposed-to-stop-executing-when-an-exception-is-thrown?forum=parallelextensions
          Log.WriteLogEntryForException(e, ErrorCode.SqlError);
          // Only the first inner exception is rethrown, keeping its original stack trace; the rest
          // are only logged.
          var inner = e.InnerExceptions.FirstOrDefault();
          if (inner == null)
          {
            throw;
          }
          ExceptionDispatchInfo.Capture(inner).Throw();
        }

        // Rows are appended in reader order, so the merged table keeps the RowId order and the
        // first reader's table becomes the result.
        SimpleDataTable result = results.First();
        results.Skip(1).Each(sdt => { result.AddRows(sdt.Rows); });
        // With zero elapsed time the division gives infinity or NaN, which only affects the
        // message.
        var readRatio = Math.Round(result.Rows.Count / span.GetElapsedTime());
        var cellRatio = Math.Round((((double)result.Rows.Count) * result.Columns.Count) / span.GetElapsedTime());
        ProgressHelper.AddMessage(string.Format("Reading {0} rows using {1} readers to read the data from the data source completed. {2} rows/s {3} cells/s {4}",
          result.Rows.Count, numReaders, readRatio, cellRatio, span.GetElapsedTimeString()));

        return result;
      }

    }

    /// <summary>
    /// Gets the integration table analysis.
    /// </summary>
    /// <param name="operation"> </param>
    /// <param name="parameters"></param>
    /// <param name="resultHandlingAction">Action to handle reading some output</param>
    /// <returns>
    /// Generic analysis object.
    /// </returns>
    public bool GetIntegrationTableAnalysisWithReaderAction(
      SqlDatabaseOperation operation, IDictionary<string, string> parameters, Action<SimpleDataTable> resultHandlingAction)
    {
      IntegrationTableAnalysisSettings iParameters = new IntegrationTableAnalysisSettings(parameters, _sqlCore, false);

      string tableName;
      var commandString = GetIntegrationTableAnalysisCommandString(operation, iParameters, out List<SqlParameter> sqlParameters, out tableName, false, out List<string> tableColumns, out bool getAllContens);

      if (string.IsNullOrEmpty(commandString))
      {
        return false;
      }

      return _sqlCore.QueryManager.RunSqlStackReader<bool>(commandString, sqlParameters, reader =>
      {
        SimpleDataTable newTable = new SimpleDataTable(reader, false);
        int chunkNo = 1;
        // Rows are passed in chunks of 200000 and cleared after each call, so the action must copy
        // any rows it keeps.
        while (newTable.ReadChunk(reader, 200000))
        {
          resultHandlingAction(newTable);
          // Checked between chunks, so an abort ends the read after the current chunk has been
          // handled.
          ProgressHelper.CheckOperationAborted();
          ProgressHelper.AddMessage($"Read datatable '{tableName}'. Chunk {chunkNo++} completed.");
          newTable.ClearRows();
        }

        return true;
      }, "GetIntegrationTableAnalysisWithReaderAction");
    }
    /// <summary>
    /// Perform analysis from integration table.
    /// </summary>
    /// <param name="operation"> </param>
    /// <param name="parameters">Analysis parameters.</param>
    /// <param name="dataTableName"> </param>
    /// <param name="sqlParameters">Query parameters</param> 
    /// <param name="fromStartupModelLoading">Is function called during the startup model loading</param>
    /// <param name="tableColumns">Table columns</param>
    /// <param name="getAllContents">Indicator whether we are reading full table or only some part of it.</param>
    /// <param name="extraColumnsSql">Possible other columns that needs to be read</param>
    /// <returns>
    /// String if command was successfull created, null if command construction failed.
    /// </returns> 
    /// <exception cref="UnsupportedOperation">Data table not found</exception>
    /// <exception cref="ArgumentException">Table ID not provided</exception>
    public string GetIntegrationTableAnalysisCommandString(SqlDatabaseOperation operation, IntegrationTableAnalysisSettings parameters, out List<SqlParameter> sqlParameters, out string dataTableName, bool fromStartupModelLoading, out List<string> tableColumns, out bool getAllContents,
      string extraColumnsSql = null)
    {
      // The settings are copied with the startup flag of this call, not of the caller's instance.
      var iParameters = new IntegrationTableAnalysisSettings(parameters, _sqlCore, fromStartupModelLoading);
      var integration = (Integration.SqlCore)_sqlCore.Integration;

      if (!iParameters.HasValidTableSettings)
      {
        throw UnsupportedOperation.Make("Data table" +
          (string.IsNullOrEmpty(iParameters.TableName) ? "" : (" '" + iParameters.TableName + "'")) +
          " not found" +
          (!iParameters.TableId.HasValue ? "" : (", table id: " + iParameters.TableId)), "Unsupported operation.");
      }


      // ShowAll removes the row limit by passing null instead of MaximumCount.
      var commandString = integration.GetTableQueryCommandString(operation, iParameters.TableId.GetValueOrDefault(),
        !iParameters.ShowAll ? (int?)iParameters.MaximumCount : null, iParameters, out sqlParameters, out dataTableName, out _, out tableColumns, out getAllContents, extraColumnsSql);

      return commandString;
    }
  }
}
