/*
 * Reads operation status rows, joined with user, view and model names, and turns them into a
 * translated operation log table or a plain list. Each read starts by building a query context
 * from the caller's parameter dictionary. PrepareAnalysisQueryContext then adds the filtered SQL
 * and its bound parameters to that context. The same dictionary is parsed again into
 * OperationLogAnalysisSettings when the table is set up, so the filter and the column set agree.
 * The SqlCore given to the constructor supplies the query manager, session manager, connection
 * string and server start time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Threading;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
  public class OperationLogAnalysis
  {
    private readonly SqlCore _sqlCore;

    public OperationLogAnalysis(SqlCore sqlCore)
    {
      _sqlCore = sqlCore;
    }

    private SqlQueryContext CreateAnalysisQueryContext(IDictionary<string, string> parameters)
    {
      return new SqlQueryContext(parameters, _sqlCore.QueryManager);
    }

    private void PrepareAnalysisQueryContext(SqlQueryContext context, IDictionary<string, string> parameters)
    {

      OperationLogAnalysisSettings analysisSettings = new OperationLogAnalysisSettings(parameters);

      // When MaxTextLength is above zero, message and additional data are cut to MaxTextLength + 1
      // characters, so 200 yields LEFT(OPE_MESSAGE,201). Both branches end with a comma so the
      // text sits before OPE_LAST_POLLING_TIME in the select list.
      string textColumns = (analysisSettings.MaxTextLength > 0 ? string.Format(@"LEFT(OPE_MESSAGE,{0}), LEFT(OPE_ADDITIONAL_DATA,{1}),", analysisSettings.MaxTextLength + 1, analysisSettings.MaxTextLength + 1) : "OPE_MESSAGE, OPE_ADDITIONAL_DATA,");

      string maxTimeString = analysisSettings.MaxStartTime;
      string minTimeString = analysisSettings.MinStartTime;
      // Starting from "WHERE 1=1" lets every filter below be appended as " AND ..." without
      // tracking which is first. With no filters set, all rows qualify up to the TOP limit.
      string timeCondition = "WHERE 1=1";
      if (analysisSettings.ShowOpenOnly)
      {
        // Open-only keeps rows with no end time that started at or after the SqlCore start time,
        // so unfinished rows older than that are left out.
        timeCondition += " AND OPE_END_TIME IS NULL AND OPE_START_TIME >= @serverStartTime";
        SqlParameter serverStartParameter = new SqlParameter("@serverStartTime", _sqlCore.StarTime);
        context.AddParameter(serverStartParameter);
      }

      if (!string.IsNullOrEmpty(minTimeString))
      {
        // The bounds are bound as string parameters and converted to DATETIME by the server, so
        // their format must be one CONVERT accepts. Both bounds are inclusive.
        timeCondition += " AND OPE_START_TIME >= CONVERT(DATETIME, @minStartTime)";
        SqlParameter minStartTimeParameter = new SqlParameter("@minStartTime", minTimeString);
        context.AddParameter(minStartTimeParameter);
      }

      if (!string.IsNullOrEmpty(maxTimeString))
      {
        timeCondition += " AND OPE_START_TIME <= CONVERT(DATETIME, @maxStartTime)";
        SqlParameter maxStartTimeParameter = new SqlParameter("@maxStartTime", maxTimeString);
        context.AddParameter(maxStartTimeParameter);
      }
      
      // Only the row limit, text columns, table names and the WHERE clause are formatted into the
      // text, while time values stay parameters. The model join falls back to the view's model
      // when the operation has no model id. NOLOCK reads can include uncommitted rows. Rows come
      // newest first.
      string sql = string.Format(@"
SELECT TOP {0} OPE_ID, OPE_SESSION_ID, OPE_USER_ID, USR_LOGON_NAME, OPE_VIEW_ID, OPE_MODEL_ID, MOD_NAME, OPE_START_TIME, OPE_END_TIME, OPE_FLAGS, OPE_VALUE, OPE_MAX_VALUE, OPE_NAME, {1} OPE_LAST_POLLING_TIME
FROM {2} WITH(NOLOCK) 
  LEFT OUTER JOIN {3} ON
    USR_ID = OPE_USER_ID
  LEFT OUTER JOIN {4} ON
    VIE_ID = OPE_VIEW_ID
  LEFT OUTER JOIN {5} ON
    MOD_ID = COALESCE(OPE_MODEL_ID, VIE_MODEL_ID)
{6}
ORDER BY
  OPE_START_TIME DESC;
",
      analysisSettings.RealMaximumCount,
      textColumns,
      "PA_OPERATION_STATUS",
      "PA_USER",
      "PA_VIEW",
      "PA_MODEL",
      timeCondition
    );


      context.AddSql(sql);


    }


    /// <summary>
    /// Requires Monitor permission, prepares the context, then has the row-data analysis service
    /// read it. Each row becomes an OperationStatus, the empty analysis supplies the table, and the
    /// objects pass through unchanged. The context is disposed once the call returns.
    /// </summary>
    public GenericAnalysis GetOperationLog(SqlDatabaseOperation operation, ModelViewId ids, Translator translator, IDictionary<string, string> parameters = null)
    {
      _sqlCore.SessionManager.CheckUserPermissionForModel(new []{PermissionType.Monitor});
      using (var queryContext = CreateAnalysisQueryContext(parameters))
      {
        PrepareAnalysisQueryContext(queryContext, parameters);
        return _sqlCore.RowDataAnalysis.GetNonModelBoundAnalysis(
          (cont, reader) =>OperationStatus.CreateFromDatabase(reader), queryContext, ids, AnalysisType.OperationLog, -1, translator,
          parameters,
          () => CreateNewAnalysisWithContents(translator, parameters),
          (objects => objects)
        );
      }
    }



    /// <summary>
    /// Runs the same query inside the deadlock-handling wrapper on its own connection and returns
    /// the raw statuses instead of a table.
    /// </summary>
    internal IEnumerable<OperationStatus> GetOperationStatuses(IDictionary<string, string> parameters)
    {

      _sqlCore.SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Monitor });
      using (new DebugTimer("", true))
      { 
      return
        SqlDatabaseOperation.OperationWrapperWithDeadlockHandling(_sqlCore.ConnectionString, false,
          operation =>
          {

            using (var context = CreateAnalysisQueryContext(parameters))
            {
              PrepareAnalysisQueryContext(context, parameters);

              return context.RunSqlStackReader(
                  reader =>
                  {
                    List<OperationStatus> contents = new List<OperationStatus>();

                    // CreateFromDatabase returns null once no row is left, so this loop collects
                    // every returned row.
                    while (true)
                    {
                      OperationStatus created = OperationStatus.CreateFromDatabase(reader);
                      if (created == null)
                        break;
                      contents.Add(created);
                    }

                    return contents;

                  });
            }

          },
          "GetOperationStatuses");
      }

    }

    /// <summary>
    /// Gives the analysis service a ready table plus callbacks to create and prepare the context
    /// and to map rows. The service decides when to run them and hands results to
    /// resultHandlingAction.
    /// </summary>
    internal void GetAnalysisWithReaderAction(SqlDatabaseOperation operation,
      ModelViewId ids, Translator translator, Action<SimpleDataTable> resultHandlingAction, IDictionary<string, string> parameters)
    {
      _sqlCore.RowDataAnalysis.GetNonModelBoundAnalysisWithReaderAction(CreateNewAnalysisWithContents(translator, parameters), ids, AnalysisType.OperationLog, () => CreateAnalysisQueryContext(parameters),
        (SqlQueryContext context) => { PrepareAnalysisQueryContext(context, parameters); },
        ((SqlQueryContext context1, SqlDataStackReader reader) => OperationStatus.CreateFromDatabase(reader)),
        resultHandlingAction);


    }
    
    /// <summary>
    /// The fully qualified name is needed because this class has the same name as the analysis type
    /// in Common.Analysis. Data types are initialized after Contents is set because they are given
    /// that table.
    /// </summary>
    private Selvano.ProcessAnalyzer.Common.Analysis.OperationLogAnalysis CreateNewAnalysisWithContents(Translator translator, IDictionary<string, string> parameters)
    {
      Selvano.ProcessAnalyzer.Common.Analysis.OperationLogAnalysis analysis = new Selvano.ProcessAnalyzer.Common.Analysis.OperationLogAnalysis(_sqlCore, translator, parameters);
      analysis.Contents = InitializeDataTable(analysis);
      analysis.InitializeDataTypes(analysis.Contents);
      return analysis;
    }

    /// <summary>
    /// Also stores the parsed settings on the analysis. The End Time column is left out in
    /// open-only mode, since the query then returns only rows without an end time.
    /// </summary>
    private static SimpleDataTable InitializeDataTable(AnalysisRowData analysis)
    {
      OperationLogAnalysisSettings settings = new OperationLogAnalysisSettings(analysis.Parameters);
      analysis.Settings = settings;
      
      SimpleDataTable dataTable = new SimpleDataTable(analysis.Translate("Operation Log"));

      dataTable.AddColumn(analysis.Translate("Id"), ColumnSortMode.String);
      dataTable.AddColumn(analysis.Translate("Name"), ColumnSortMode.String);

      dataTable.AddColumn(analysis.Translate("Session Id"), ColumnSortMode.String);

      dataTable.AddColumn(analysis.Translate("User Id"), ColumnSortMode.String);
      dataTable.AddColumn(analysis.Translate("User Name"), ColumnSortMode.String);

      dataTable.AddColumn(analysis.Translate("View Id"), ColumnSortMode.String);
      dataTable.AddColumn(analysis.Translate("Model Id"), ColumnSortMode.String);

      dataTable.AddColumn(analysis.Translate("Model Name"), ColumnSortMode.String);

      dataTable.AddColumn(analysis.Translate("Start Time"), ColumnSortMode.String, false, false, true);
      if (!settings.ShowOpenOnly)
        dataTable.AddColumn(analysis.Translate("End Time"), ColumnSortMode.String, false, false, true);
      dataTable.AddColumn(analysis.Translate("Duration"), ColumnSortMode.String);
      dataTable.AddColumn(analysis.Translate("Last Polling Time"), ColumnSortMode.String);
      dataTable.AddColumn(analysis.Translate("Cancelled"), ColumnSortMode.String);
      dataTable.AddColumn(analysis.Translate("Value"), ColumnSortMode.String);
      dataTable.AddColumn(analysis.Translate("Maximum Value"), ColumnSortMode.String);

      dataTable.AddColumn(analysis.Translate("Message"), ColumnSortMode.String);
      dataTable.AddColumn(analysis.Translate("Additional Data"), ColumnSortMode.String);


      return dataTable;
    }


  }
}
