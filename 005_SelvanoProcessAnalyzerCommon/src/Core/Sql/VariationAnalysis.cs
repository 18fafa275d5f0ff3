/*
 * Builds variation analyses on the SQL server core, returning either a chart result or a row-based
 * result. GetAnalysis opens a query context, applies the view's object selection and appends the
 * variation query through GetVariations, then reads the results into a chart or row analysis and
 * copies the context's object counts onto it. Chart mode asks for core data only unless variations
 * are grouped by event count. Otherwise the query also returns visible activity counts and
 * per-event-type count columns.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
  /// <summary>
  /// Variation analysis creation routine for SQL server core
  /// </summary>
  public class VariationAnalysis
  {
    /// <summary>
    /// Bit flags; CoreDataOnly leaves the visible-count and per-event-type columns out of the
    /// generated query.
    /// </summary>
    [Flags]
    public enum GetVariationsFlags
    {
      CoreDataOnly = 1
    }

    private SqlCore _sqlCore;

    public VariationAnalysis(SqlCore sqlCore)
    {
      _sqlCore = sqlCore;
    }

    private static SqlQueryContext CreateAnalysisQueryContext(SqlDatabaseOperation operation, long viewId, IDictionary<string, string> parameters)
    {
      return new SqlQueryContext(viewId, parameters, operation, true);
    }

    private void PrepareAnalysisQueryContext(SqlQueryContext context, long viewId, bool chartMode, ref HashSet<long> hiddenEventTypes, IDictionary<string, string> parameters)
    {
      var analysisSettings = (VariationAnalysisSettings)context.Settings;
      var objectSelection = context.GetObjectSelection(viewId, parameters, hiddenEventTypes);
      context.ApplySelection(objectSelection, context.GetOrdersInVariations);
      // Core-only SQL is generated only in chart mode when grouping is not by event count;
      // event-count grouping and row mode get the full column set.
      bool groupingByEventCount = analysisSettings.GroupBy == VariationAnalysisSettings.GroupByType.EventCount;
      GetVariations(context, chartMode && !groupingByEventCount ? GetVariationsFlags.CoreDataOnly : 0);

      if (hiddenEventTypes != null)
      {
        var hiddenIds = new HashSet<long>();
        var visibleHiddenIds = new HashSet<long>();
        _sqlCore.GetHiddenIds(context.Connection, context.Transaction, viewId, hiddenEventTypes, hiddenIds, visibleHiddenIds);
      }
    }

    public GenericAnalysis GetAnalysis(SqlDatabaseOperation operation, long modelId, long viewId, Translator translator, ObjectCounts objectCounts, bool chartMode = true, IDictionary<string, string> parameters = null)
    {
      using (SqlQueryContext context = CreateAnalysisQueryContext(operation, viewId, parameters))
      {
        HashSet<long> hiddenActivities = new HashSet<long>();

        PrepareAnalysisQueryContext(context, viewId, chartMode, ref hiddenActivities, parameters);

        // CombinePaths defaults to true when the parameter is absent; the aggregate function is
        // passed only on the row-data path below.
        bool combinePaths = Functions.GetParameterValue(parameters, "CombinePaths", true);
        Func<IList<IFilterableRowDataObject>, IList<IFilterableRowDataObject>> aggregateFunction = null;
        if (combinePaths)
          aggregateFunction = VariationChartAnalysis.CombinePathsAggregateFunction;

        if (chartMode)
        {
          var analysis = new VariationChartAnalysis(_sqlCore, context.Command, translator, objectCounts, hiddenActivities, parameters);
          // Names for the whole model are loaded once and passed as a cache to every per-variation
          // conversion of an id path into activity names.
          var cachedActivityNames = SqlUtils.GetActivityNames(context.Connection, context.Transaction, modelId);
          // Convert activity paths to activity strings
          analysis.Variations
            .Each(item => item.ConvertPathStringToActivityString(activityIds =>
              SqlUtils.GetActivityNamesByIds(context.Connection, context.Transaction, modelId, activityIds.ToArray(), cachedActivityNames)));

          analysis.ObjectCounts.OverrideWithValuesFrom(context.ObjectCounts);

          if (analysis.Settings.ForceAnalysisResultType == AnalysisResultType.Tabular)
          {
            // Tabular result needs to be explicitly requested, create it by converting the chart analysis
            return analysis.ConvertToTabularResult();
          }

          return analysis;
        }
        else
        {
          // Each row is turned into a Variation by the reader callback, using the visible case
          // count (0 when unknown) and the hidden activity set. The last argument builds the
          // analysis-layer VariationAnalysis, which needs its full namespace because the enclosing
          // class has the same name.
          var analysis = _sqlCore.RowDataAnalysis.GetAnalysis((cont, reader) => Variation.CreateFromDatabase(reader, objectCounts.NVisibleCases ?? 0, hiddenActivities), context, viewId, AnalysisType.Variation, objectCounts.NVisibleVariations ?? 0, translator, parameters, aggregateFunction,
            () => new Selvano.ProcessAnalyzer.Common.Analysis.VariationAnalysis(_sqlCore, translator, objectCounts, parameters));
          analysis.ObjectCounts.OverrideWithValuesFrom(context.ObjectCounts);

          return analysis;
        }

      }
    }

    private static void GetVariations(SqlQueryContext context, GetVariationsFlags flags)
    {
      var coreDataOnly = (flags & GetVariationsFlags.CoreDataOnly) == GetVariationsFlags.CoreDataOnly;

      string selectColumns = "";
      string joinClause = "";
      string ctes = "";

      if (!coreDataOnly)
      {
        selectColumns += String.Format(@"
, COALESCE(VAR_VISIBLE_ACTIVITY_COUNT, 0)
, COALESCE(VAR_VISIBLE_UNIQUE_ACTIVITY_COUNT, 0)
", SqlTableNames.Case, SqlTableNames.Variation);
        // Picks one case per variation of the model from the ordered events, or NULL when the
        // variation has none there. The SQL refers to @modelId, so that parameter must be bound on
        // the command.
        string orderedCases = string.Format(@"
  SELECT 
    VAR_ID,
    (SELECT TOP 1 CAS_ID 
     FROM 
       {2} LEFT OUTER JOIN {0} ON
         EVT_CASE_ID = {0}.CAS_ID
     WHERE 
       CAS_VARIATION_ID = VAR_ID
    ) AS VAR_CASE_ID
  FROM
    {1}
  WHERE
    VAR_MODEL_ID = @modelId",
        SqlTableNames.Case, SqlTableNames.Variation, context.OrderedEventsTableName);

        // Visible counts are taken from the events of that single chosen case per variation, not
        // from all its cases. NULLIF turns an EVT_ID of 0 into NULL, so rows with id 0 or NULL are
        // not counted. The trailing comma lets these CTEs come before PA_VARIATION_CASE_COUNT
        // after WITH; when ctes stays empty, WITH begins directly with that CTE.
        ctes += string.Format(@"
PA_VARIATION_CASE AS (
  {1}
)
, PA_VARIATION_WITH_VISIBLE_COUNT AS
(
  SELECT 
    VAR_ID, 
    COUNT(*) AS VAR_VISIBLE_ACTIVITY_COUNT, 
    COUNT(DISTINCT EVT_ACTIVITY_ID) AS VAR_VISIBLE_UNIQUE_ACTIVITY_COUNT
  FROM 
    {0} 
      LEFT OUTER JOIN PA_VARIATION_CASE ON
        {0}.EVT_CASE_ID = PA_VARIATION_CASE.VAR_CASE_ID
  WHERE
    NULLIF(EVT_ID, 0) IS NOT NULL
  GROUP BY PA_VARIATION_CASE.VAR_ID
)
, ", context.OrderedEventsTableName, orderedCases);

        // A left join keeps variations whose chosen case has no counted events; the COALESCE calls
        // in selectColumns turn their missing counts into 0.
        joinClause += string.Format(@"
LEFT OUTER JOIN PA_VARIATION_WITH_VISIBLE_COUNT 
  ON PA_VARIATION_WITH_VISIBLE_COUNT.VAR_ID = {0}.VAR_ID
", SqlTableNames.Variation);
        // Adds pivoted event-type count columns built from per-variation, per-activity event
        // counts of the chosen case. The helper appends to selectColumns and joinClause through
        // ref. COALESCE(VAR_CASE_ID, 0) makes a variation with no chosen case join on case id 0.
        context.AddEventTypeColumns(null, ",[{0}] AS VAR_ACTIVITY_COUNT_{0}",
                                    String.Format(@"
SELECT VAR_ID AS ACT_OBJECT_ID, EVT_ACTIVITY_ID AS ACT_ID, COUNT(*) AS ACT_COUNT
FROM 
  (
    {1}
  ) AS PA_VARIATION_CASE
    LEFT OUTER JOIN {0} ON
      EVT_CASE_ID = COALESCE(VAR_CASE_ID, 0)
WHERE EVT_ACTIVITY_ID IS NOT NULL
GROUP BY VAR_ID, EVT_ACTIVITY_ID
", context.OrderedEventsTableName, orderedCases),
                                      String.Format(@"ACTIVITY_COUNT_PIVOT.ACT_OBJECT_ID = {0}.VAR_ID ", SqlTableNames.Variation),
                                    ref selectColumns, ref joinClause);
      }

      // Combine the components of the query together
      String sql = String.Format(@"
WITH {1}
PA_VARIATION_CASE_COUNT AS
(
  SELECT 
    CAS_VARIATION_ID AS VAR_ID, 
    COUNT(DISTINCT CAS_ID) AS VAR_CASE_COUNT
  FROM 
    {0}
      LEFT OUTER JOIN {2} ON
        EVT_CASE_ID = {2}.CAS_ID
  GROUP BY CAS_VARIATION_ID
)
SELECT 
  {3}.VAR_ID, 
  VAR_HASH_STRING, 
  COALESCE(VAR_CASE_COUNT, 0) AS VAR_CASE_COUNT
  {4}
FROM 
  PA_VARIATION_CASE_COUNT
    LEFT OUTER JOIN {3} ON 
      PA_VARIATION_CASE_COUNT.VAR_ID = {3}.VAR_ID
  {5}
ORDER BY {3}.VAR_ID;
", context.EventTableName, ctes,
                            SqlTableNames.Case, //2
                            SqlTableNames.Variation, //3
                            selectColumns, joinClause);
      // The statement yields one row per variation that has events in the event table: VAR_ID,
      // VAR_HASH_STRING and the distinct case count, then any optional columns, ordered by VAR_ID.
      context.AddSql(sql);
    }
  }
}
