/*
 * Builds the SQL for a flow (transition) analysis of a view and runs it through the shared
 * row-data analysis. Both entry points create a query context and apply the view's object
 * selection. They then append one large transition batch through GetTransitions, load the view's
 * activities, and let RowDataAnalysis turn each result row into a Transition. GetTransitions asks
 * three helpers for median, cost and event-type-count fragments, which they append to shared ref
 * strings, so the helper call order fixes the order of the extra columns. Temporary tables created
 * in the batch are dropped through finalization SQL registered on the same context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;


namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
    /// <summary>
    /// Turns a view into transition rows (from activity, to activity, counts, durations, costs) for
    /// the flow analysis, using the database access of the SqlCore it wraps.
    /// </summary>
    public class FlowAnalysis
    {
        /// <summary>
        /// Supplies the activity list and the RowDataAnalysis that executes the prepared context.
        /// </summary>
        private SqlCore _sqlCore;

        public FlowAnalysis(SqlCore sqlCore)
        {
            this._sqlCore = sqlCore;
        }

        /// <summary>
        /// Both entry points create their context here, so they share the same constructor
        /// arguments, including the constant true.
        /// </summary>
        private static SqlQueryContext CreateAnalysisQueryContext(SqlDatabaseOperation operation, long viewId, IDictionary<string, string> parameters)
        {
            return new SqlQueryContext(viewId, parameters, operation, true);
        }

        /// <summary>
        /// Must run before any row is read: it fills the context with the transition SQL and sets
        /// the activities map that the Transition row factory looks activity ids up in.
        /// </summary>
        private void PrepareAnalysisQueryContext(SqlQueryContext context, long viewId, out IDictionary<long, Activity> activities, IDictionary<string, string> parameters)
        {
            var selection = context.GetObjectSelection(viewId, parameters, null, false);
            // Passes the context's own GetOrdersInVariations as a delegate, so the selection is
            // applied through the context's notion of orders in variations.
            context.ApplySelection(selection, context.GetOrdersInVariations, false);

            // Assumes the context's settings are FlowAnalysisSettings; any other settings type
            // makes this cast throw InvalidCastException.
            var settings = (FlowAnalysisSettings) context.Settings;

            // Flow analysis always asks for medians, cost-weighted durations, costs, detailed
            // event costs and per-activity totals; only the transition type below changes the
            // flags.
            GetTransitionsFlags flags = GetTransitionsFlags.IncludeMedians | GetTransitionsFlags.IncludeDurationWeightedByCost | GetTransitionsFlags.IncludeCost | GetTransitionsFlags.IncludeEventTypeTotalCounts | GetTransitionsFlags.IncludeDetailedEventCost;
            if (settings.TransitionType == GraphAnalysisSettings.TransitionTypeType.AllTransitionsConsolidated)
            {
                // Consolidated mode adds the transition order to grouping, so the first, second
                // and later occurrences of the same activity pair within a case become separate
                // rows.
                flags |= GetTransitionsFlags.IncludeAllOccurrences;
            }
            // A missing or empty value yields an empty string, which turns inline benchmarking off
            // in ApplyInlineAttributes.
            string inlineBenchmarkAttributes = Functions.GetParameterValue(parameters, "InlineBenchmarkAttributes", "", true);
            GetTransitions(context, flags, settings.MinTransitionPercentage, inlineBenchmarkAttributes);

            // The three selected-attribute-value keys are removed from the dictionary returned by
            // GetSafeParameters before the activity list is requested.
            Dictionary<string, string> activityParameters = Functions.GetSafeParameters(parameters);
            activityParameters.Remove("SelectedCaseAttributeValues");
            activityParameters.Remove("SelectedEventAttributeValues");
            activityParameters.Remove("SelectedEndEventAttributeValues");
            
            // ToDictionary throws if two activities share an Id; the map is keyed by Id so rows
            // can resolve TRA_FROM and TRA_TO.
            activities = _sqlCore.GetActivities(viewId, activityParameters).ToDictionary(item => item.Id, item => item);
        }


        public GenericAnalysis GetFlowAnalysis(SqlDatabaseOperation operation, long modelId, long viewId, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters = null)
        {
            // The context is disposed only after GetAnalysis has consumed it and its object counts
            // have been copied out.
            using (var context = CreateAnalysisQueryContext(operation, viewId, parameters))
            {
                IDictionary<long, Activity> activities;

                PrepareAnalysisQueryContext(context, viewId, out activities, parameters);


                // The last lambda creates the analysis object; the global:: qualifier is needed
                // because this class has the same simple name as the Analysis FlowAnalysis type. A
                // null visible-event count is passed as 0.
                var result = _sqlCore.RowDataAnalysis.GetAnalysis(
                    (cont, reader) => Transition.CreateFromDatabase(reader, cont, activities, null, false),
                    context,
                    viewId,
                    AnalysisType.Flows,
                    objectCounts.NVisibleEvents ?? 0,
                    translator,
                    parameters,
                    null,
                    () => new global::Selvano.ProcessAnalyzer.Common.Analysis.FlowAnalysis(_sqlCore, translator, objectCounts, parameters, null));

                // Counts gathered by the context while running the query replace the ones in the
                // result wherever the context has values.
                result.ObjectCounts.OverrideWithValuesFrom(context.ObjectCounts);

                return result;

            }
        }

        /// <summary>
        /// Streaming variant: rather than returning a GenericAnalysis, it hands result tables to
        /// resultHandlingAction, and RowDataAnalysis controls when the context is created and
        /// prepared.
        /// </summary>
        internal void GetAnalysisWithReaderAction(SqlDatabaseOperation operation, long viewId, Translator translator, Action<SimpleDataTable> resultHandlingAction, IDictionary<string, string> parameters)
        {
            // Captured by both lambdas below; it stays null until the preparation callback runs,
            // so the row factory depends on RowDataAnalysis preparing the context before reading
            // rows.
            IDictionary<long, Activity> activities = null;
            _sqlCore.RowDataAnalysis.GetAnalysisWithReaderAction(
                new global::Selvano.ProcessAnalyzer.Common.Analysis.FlowAnalysis(_sqlCore, translator, null, parameters, null),
                viewId,
                AnalysisType.Flows,
                () => CreateAnalysisQueryContext(operation, viewId, parameters),
                context =>
                {
                    PrepareAnalysisQueryContext(context, viewId, out activities, parameters);
                },
                (context, reader) => Transition.CreateFromDatabase(reader, context, activities, null, false),
                resultHandlingAction);
        }

        /// <summary>
        /// Reads the inline benchmark string as a key/value dictionary. Each of the keys avc, ave
        /// and avee stores an attribute id on the context and adds a constant type-id column plus
        /// the matching attribute value column. It returns true for any non-empty input, even if no
        /// known key is present.
        /// </summary>
        private static bool ApplyInlineAttributes(SqlQueryContext context, string inlineBenchmarkAttributes, ref string extraColumns)
        {
            if (!string.IsNullOrEmpty(inlineBenchmarkAttributes))
            {
                var variations = inlineBenchmarkAttributes.ToStringDictionary();
                string strValue;

                if (variations.TryGetValue("avc", out strValue) && !string.IsNullOrEmpty(strValue))
                {
                    // long.Parse throws FormatException or OverflowException on a value that is
                    // not a valid 64-bit integer.
                    long attributeid = long.Parse(strValue);
                    context.BenchmarkingCaseAttributeId = attributeid;
                    // string.Format without arguments returns its text unchanged; the type id
                    // comes from the SQL parameter named in the fragment.
                    extraColumns += string.Format(
                        ", @inlineBenchmarkCaseAttributeTypeId AS TRA_ATTRIBUTE_CASE_TYPE_ID, EVT_CASE_ATTRIBUTE_VALUE AS TRA_ATTRIBUTE_CASE_VALUE");
                }
                if (variations.TryGetValue("ave", out strValue) && !string.IsNullOrEmpty(strValue))
                {
                    long attributeid = long.Parse(strValue);
                    context.BenchmarkingStartEventAttributeId = attributeid;
                    extraColumns += string.Format(
                        ", @inlineBenchmarkStartEventAttributeTypeId AS TRA_ATTRIBUTE_START_EVENT_TYPE_ID, EVT_START_EVENT_ATTRIBUTE_VALUE AS TRA_ATTRIBUTE_START_EVENT_VALUE");
                }
                if (variations.TryGetValue("avee", out strValue) && !string.IsNullOrEmpty(strValue))
                {
                    long attributeid = long.Parse(strValue);
                    context.BenchmarkingEndEventAttributeId = attributeid;
                    extraColumns += string.Format(
                        ", @inlineBenchmarkEndEventAttributeTypeId AS TRA_ATTRIBUTE_END_EVENT_TYPE_ID, EVT_END_EVENT_ATTRIBUTE_VALUE AS TRA_ATTRIBUTE_END_EVENT_VALUE");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Values are distinct powers of two, so several options combine with | and are tested with
        /// &amp;.
        /// </summary>
        [Flags]
        public enum GetTransitionsFlags
        {
            IncludeMedians = 1,
            IncludeDurationWeightedByCost = 2,
            IncludeCost = 4,
            IncludeAllOccurrences = 8,
            IncludeEventTypeTotalCounts = 16,
            IncludeDetailedEventCost = 32
        }

        /// <summary>
        /// Appends the whole transition batch to the context plus the DROP statements for its temp
        /// tables. Rows are kept only when their usage ratio reaches minTransitionUsagePercentage.
        /// With includeNotSelected, rows from the negated event table are added and marked by
        /// IS_SELECTED = 0.
        /// </summary>
        internal static void GetTransitions(SqlQueryContext context, GetTransitionsFlags flags, double minTransitionUsagePercentage, string inlineBenchmarkAttributes, bool includeNotSelected = false)
        {
            string extraColumns = "";
            // Placeholders {0} to {3} are filled at once below; the doubled {{0}} and {{1}}
            // survive that pass and get the event table and the IS_SELECTED column later. The
            // inner query keeps one row per case and activity pair, with the minimum unique
            // duration, so TRA_COUNT here counts cases, not occurrences.
            const string sqlTemplate = @"
SELECT      
    EVT_ACTIVITY_ID AS TRA_FROM_ACTIVITY,
    EVT_NEXT_ACTIVITY_ID AS TRA_TO_ACTIVITY,
    {0}
    COUNT(1) AS TRA_COUNT,      
    SUM(TRA_UNIQUE_DURATION) AS TRA_DURATION
    {1}
    {{1}}
  FROM 
    (SELECT
       EVT_CASE_ID,
       EVT_ACTIVITY_ID,
       EVT_NEXT_ACTIVITY_ID,
       MIN(EVT_TRANSITION_UNIQUE_DURATION) AS TRA_UNIQUE_DURATION
       {2}
       {3}
     FROM
       {{0}} AS EO
     GROUP BY
       EVT_CASE_ID, EVT_ACTIVITY_ID, EVT_NEXT_ACTIVITY_ID
         {2}{3}
    ) AS EO
  GROUP BY      
    EVT_ACTIVITY_ID, EVT_NEXT_ACTIVITY_ID
     {2}{3}";

            string sqlInit = "";
            string extraTables = "";
            bool includeAllOccurrences = (flags & GetTransitionsFlags.IncludeAllOccurrences) == GetTransitionsFlags.IncludeAllOccurrences;
            string transitionOrderSelect = "";
            string transitionOrders = "";
            string transitionOrderJoin = "";
            string transitionOrderGroup;
            string transitionOrderGroupSort = "";
            // Without all occurrences, TRA_ORDER is the constant 1 and the order is not part of
            // grouping or joining, so every occurrence of a pair collapses into one row.
            if (includeAllOccurrences)
            {
                transitionOrders = ", EO.EVT_TRANSITION_ORDER";
                transitionOrderSelect = "EVT_TRANSITION_ORDER AS TRA_ORDER,";
                transitionOrderJoin = "DU.TRA_ORDER = EO.EVT_TRANSITION_ORDER AND ";
                transitionOrderGroup = "EO.EVT_TRANSITION_ORDER";
                // The leading comma lets this be pasted directly after another column name in the
                // temp-table column lists.
                transitionOrderGroupSort = ",TRA_ORDER";
            }
            else
            {
                transitionOrderGroup = "CAST(1 AS BIGINT)";
            }

            // Fragment helpers run in this order: medians, costs, event-type counts. Each appends
            // to extraColumns, so the extra select columns appear in that order. The cost helper
            // assigns its setup SQL to sqlCaseCost rather than appending to it.
            GetTransitionsWithMedianDurations(context, flags, ref extraColumns, ref sqlInit, ref extraTables, inlineBenchmarkAttributes, includeAllOccurrences, includeNotSelected);
            string sqlCaseCost = "";
            GetTransitionsWithCosts(context, flags, ref extraColumns, ref sqlCaseCost, ref extraTables, includeNotSelected);
            string caseCountSql = "";
            GetTransitionEventTypeCounts(context, flags, ref extraColumns, ref caseCountSql, ref extraTables);
            // Runs after ApplyInlineAttributes may have set the benchmark attribute ids, and
            // before the context's table names are read for formatting below.
            context.ApplyAdditionalFilterSettings();

            // Counts distinct cases in the selected event table; this is the denominator of the
            // usage ratio in the HAVING clause.
            string transitionCountsSql = $@"
DECLARE @caseCount BIGINT; SELECT @caseCount = COUNT(DISTINCT EVT_CASE_ID) FROM {context.EventTableName};
";
            string transitionSelectSql = string.Format(sqlTemplate,
                transitionOrderSelect,
                context.ApplyValueGroupPatternForEach(",EO.EVT_{0} AS TRA_{0}", "", ""),
                transitionOrders,
                context.ApplyValueGroupPatternForEach(",EO.EVT_{0}", "", ""));

            // Usage ratio per group: event rows divided by cases, or -1 when there are no cases,
            // so such rows pass only if the threshold is at most -1. Example: 30 rows over 120
            // cases gives 0.25. Because COUNT(*) counts event rows, a pair repeated within cases
            // can exceed 1. Negated rows divide by @numberOfNegatedCases instead.
            string transitionUsageSql = includeNotSelected ? @"
CASE WHEN EO.IS_SELECTED = 1 THEN
   CASE WHEN @caseCount = 0 THEN
     -1
   ELSE
     COALESCE((CAST(COUNT(*) AS FLOAT) / @caseCount), 0)
   END
  ELSE
   CASE WHEN @numberOfNegatedCases = 0 THEN
     -1
   ELSE
     COALESCE((CAST(COUNT(*) AS FLOAT) / @numberOfNegatedCases), 0)
   END
  END
" : @"
CASE WHEN @caseCount = 0 THEN
    -1
  ELSE
    COALESCE((CAST(COUNT(*) AS FLOAT) / @caseCount), 0)
  END";

            string selectionColumn = "";
            if (includeNotSelected)
            {
                // The union tags selected events with 1 and negated events with 0, so a single
                // grouped query can report both sets side by side.
                caseCountSql += string.Format(@"
SELECT *
INTO #AllTransitions
FROM
  ((SELECT *, 1 AS IS_SELECTED FROM {0})
   UNION ALL
   (SELECT *, 0 AS IS_SELECTED FROM {1})) AS EO
", context.EventTableName, context.NegatedEventTableName);
                // IS_SELECTED is also added to grouping, output and the duration join; otherwise
                // selected and negated rows of the same pair would merge.
                transitionOrders += ", EO.IS_SELECTED";
                extraColumns += ",EO.IS_SELECTED";
                transitionOrderJoin += "DU.IS_SELECTED = EO.IS_SELECTED AND ";
                selectionColumn = ",IS_SELECTED";
            }

            // Batch order matters because each step reads tables built earlier: the case count,
            // then cost setup, the per-case duration table, event-type counts and #AllTransitions,
            // then median setup, and finally the grouped SELECT that joins them. Numbered comments
            // below map each placeholder.
            string transitionsSql = @"
{9}
{4}
CREATE TABLE #PA_TRANSITION_WITH_DURATION (
  TRA_FROM_ACTIVITY BIGINT, 
  TRA_TO_ACTIVITY BIGINT
  {11},
  TRA_COUNT FLOAT,
  TRA_DURATION FLOAT
  {13}
  {18}
); 


INSERT INTO #PA_TRANSITION_WITH_DURATION (
  TRA_FROM_ACTIVITY, 
  TRA_TO_ACTIVITY
  {12},
  TRA_COUNT,
  TRA_DURATION
  {14}
  {19}
)
(   
  {16}
  {17}
);

{15}
{1}
SELECT 
  EO.EVT_ACTIVITY_ID AS TRA_FROM,    
  EO.EVT_NEXT_ACTIVITY_ID AS TRA_TO,
  {7} AS TRA_ORDER,
  COUNT(*) AS TRA_COUNT,    
  COUNT(DISTINCT EO.EVT_CASE_ID) AS TRA_UNIQUE_COUNT,    
  SUM(EVT_TRANSITION_UNIQUE_DURATION) AS TRA_DURATION,
  MIN(DU.TRA_DURATION) AS TRA_UNIQUE_DURATION
{2}
FROM 
  {0} AS EO
    LEFT OUTER JOIN #PA_TRANSITION_WITH_DURATION AS DU ON
      DU.TRA_FROM_ACTIVITY = EO.EVT_ACTIVITY_ID AND 
      {6}   
      DU.TRA_TO_ACTIVITY = EO.EVT_NEXT_ACTIVITY_ID
      {10}
{3}

WHERE
  (EO.EVT_ACTIVITY_ID IS NOT NULL OR EO.EVT_NEXT_ACTIVITY_ID IS NOT NULL)
  
GROUP BY 
  EO.EVT_ACTIVITY_ID,    
  EO.EVT_NEXT_ACTIVITY_ID
  {5}
  {8}
HAVING
  ({20}) >= @minTransitionUsagePercentage
";

            // Setup fragments are formatted with the event table as {0} and, when negated rows are
            // included, the negated table as {1}.
            transitionsSql = string.Format(transitionsSql,
                /* 0 */ includeNotSelected ? "#AllTransitions" : context.EventTableName,
                /* 1 */ includeNotSelected ? string.Format(sqlInit, context.EventTableName, context.NegatedEventTableName) : string.Format(sqlInit, context.EventTableName),
                /* 2 */ extraColumns,
                /* 3 */ extraTables,
                /* 4 */ includeNotSelected ? string.Format(sqlCaseCost, context.EventTableName, context.NegatedEventTableName) : string.Format(sqlCaseCost, context.EventTableName),
                /* 5 */ transitionOrders,
                /* 6 */ transitionOrderJoin,
                /* 7 */ transitionOrderGroup,
                /* 8 */ context.ApplyValueGroupPatternForEach(",EO.EVT_{0}", "", ""),
                /* 9 */ transitionCountsSql,
                /* 10 */ context.ApplyValueGroupPatternForEach(" AND (((DU.TRA_{0} IS NULL) AND (EO.EVT_{0} IS NULL)) OR (DU.TRA_{0} = EO.EVT_{0}))", "", ""),
                /* 11 */ string.IsNullOrEmpty(transitionOrderGroupSort) ? "" : transitionOrderGroupSort + " SQL_VARIANT",
                /* 12 */ transitionOrderGroupSort,
                /* 13 */ context.ApplyValueGroupPatternForEach(",TRA_{0} SQL_VARIANT", "", ""),
                /* 14 */ context.ApplyValueGroupPatternForEach(",TRA_{0}", "", ""),
                /* 15 */ includeNotSelected ? string.Format(caseCountSql, context.EventTableName, context.NegatedEventTableName) : string.Format(caseCountSql, context.EventTableName),
                /* 16 */ string.Format(transitionSelectSql, context.EventTableName, includeNotSelected ? ", 1 AS IS_SELECTED" : ""),
                /* 17 */ includeNotSelected ? string.Format("\r\nUNION ALL\r\n{0}", string.Format(transitionSelectSql, context.NegatedEventTableName, ", 0 AS IS_SELECTED")) : "",
                /* 18 */ string.IsNullOrEmpty(selectionColumn) ? "" : selectionColumn + " BIGINT",
                /* 19 */ selectionColumn,
                /* 20 */ transitionUsageSql
                );

            // Cleanup for the three fixed-name temp tables is registered with the context, which
            // runs it after the main SQL.
            context.AddSql(transitionsSql);
            context.AddFinalizationSql("DROP TABLE #PA_TRANSITION_WITH_DURATION;");
            context.AddFinalizationSql("DROP TABLE #PA_TRANSITION_WITH_MEDIAN_DURATION;");
            context.AddFinalizationSql("DROP TABLE #PA_TRANSITION_WITH_UNIQUE_MEDIAN_DURATION;");

            // The threshold is sent as a FLOAT parameter instead of being inlined, and is compared
            // with the same ratio computed in the HAVING clause.
            context.AddParameter(new SqlParameter("@minTransitionUsagePercentage", SqlDbType.Float) { Value = minTransitionUsagePercentage});
        }

        /// <summary>
        /// When medians are requested, it adds median and standard-deviation columns plus setup SQL
        /// and joins for two median temp tables. Otherwise it adds the same three column names as
        /// NULLs, so the result shape does not depend on the flag.
        /// </summary>
        private static void GetTransitionsWithMedianDurations(SqlQueryContext context, GetTransitionsFlags flags, ref string extraColumns, ref string sqlExtraWiths, ref string extraTables, string inlineBenchmarkAttributes, bool includeAllOccurrences, bool includeNotSelected)
        {
            const string emptyExtraColumns = @"
  , NULL AS TRA_DURATION_MEDIAN
  , NULL AS TRA_UNIQUE_DURATION_MEDIAN
  , NULL AS TRA_DURATION_STANDARD_DEVIATION
";
            if ((flags & GetTransitionsFlags.IncludeMedians) == GetTransitionsFlags.IncludeMedians)
            {

                // Must run first: any inline benchmark columns it adds come before the median
                // columns, and its return value decides whether the median tables are split by
                // value-group columns.
                bool include = ApplyInlineAttributes(context, inlineBenchmarkAttributes, ref extraColumns);

                // Each joined median table holds one value per group, so MAX just lifts it into
                // the aggregate. STDEV returns NULL for a single row, which COALESCE turns into 0.
                extraColumns += @"
  , MAX(TRA_DURATION_MEDIAN) AS TRA_DURATION_MEDIAN
  , MAX(TRA_UNIQUE_DURATION_MEDIAN) AS TRA_UNIQUE_DURATION_MEDIAN
  , COALESCE(STDEV(EVT_TRANSITION_UNIQUE_DURATION), 0) AS TRA_DURATION_STANDARD_DEVIATION
";
                if (!include)
                {
                    // The second table is limited to EVT_TRANSITION_ORDER = 1, so its median
                    // covers only the first occurrence of a pair in each case.
                    sqlExtraWiths += SqlUtils.GetTransitionWithMedianDurationSql("PA_TRANSITION_WITH_MEDIAN_DURATION", "TRA_DURATION_MEDIAN", "", includeAllOccurrences, "","","","","","",includeNotSelected) +
                                    SqlUtils.GetTransitionWithMedianDurationSql("PA_TRANSITION_WITH_UNIQUE_MEDIAN_DURATION", "TRA_UNIQUE_DURATION_MEDIAN", "WHERE EVT_TRANSITION_ORDER = 1", includeAllOccurrences, "", "", "", "", "", "", includeNotSelected);
                }
                else
                {
                    sqlExtraWiths += SqlUtils.GetTransitionWithMedianDurationSql("PA_TRANSITION_WITH_MEDIAN_DURATION", "TRA_DURATION_MEDIAN", "", includeAllOccurrences, "", context.ApplyValueGroupPatternForEach(",TRA_{0}", "", ""), context.ApplyValueGroupPatternForEach(",EVT_{0} AS TRA_{0}", "", ""), context.ApplyValueGroupPatternForEach(",TRA_{0}", "", ""), context.ApplyValueGroupPatternForEach(",EVT_{0}", "", ""), context.ApplyValueGroupPatternForEach(",TRA_{0} SQL_VARIANT", "", ""), includeNotSelected) +
                                SqlUtils.GetTransitionWithMedianDurationSql("PA_TRANSITION_WITH_UNIQUE_MEDIAN_DURATION", "TRA_UNIQUE_DURATION_MEDIAN", "WHERE EVT_TRANSITION_ORDER = 1", includeAllOccurrences, "", context.ApplyValueGroupPatternForEach(",TRA_{0}", "", ""), context.ApplyValueGroupPatternForEach(",EVT_{0} AS TRA_{0}", "", ""), context.ApplyValueGroupPatternForEach(",TRA_{0}", "", ""), context.ApplyValueGroupPatternForEach(",EVT_{0}", "", ""), context.ApplyValueGroupPatternForEach(",TRA_{0} SQL_VARIANT", "", ""), includeNotSelected);
                }

                // COALESCE(..., 0) on both sides lets a transition with no next activity (NULL)
                // match its median row. Value-group columns use an explicit NULL-or-equal test for
                // the same reason.
                extraTables += string.Format(@"
    LEFT OUTER JOIN #PA_TRANSITION_WITH_MEDIAN_DURATION AS MDU ON
      MDU.TRA_FROM = EO.EVT_ACTIVITY_ID AND
      COALESCE(MDU.TRA_TO, 0) = COALESCE(EO.EVT_NEXT_ACTIVITY_ID, 0)
      {0}
      {2}
      {4}

    LEFT OUTER JOIN #PA_TRANSITION_WITH_UNIQUE_MEDIAN_DURATION AS UMDU ON
      UMDU.TRA_FROM = EO.EVT_ACTIVITY_ID AND
      COALESCE(UMDU.TRA_TO, 0) = COALESCE(EO.EVT_NEXT_ACTIVITY_ID, 0)
      {1}
      {3}
      {5}
", includeAllOccurrences ? " AND COALESCE(MDU.TRA_ORDER, 0) = COALESCE(EO.EVT_TRANSITION_ORDER, 0)" : "", includeAllOccurrences ? " AND COALESCE(UMDU.TRA_ORDER, 0) = COALESCE(EO.EVT_TRANSITION_ORDER, 0)" : "", context.ApplyValueGroupPatternForEach(" AND (((MDU.TRA_{0} IS NULL) AND (EO.EVT_{0} IS NULL)) OR (MDU.TRA_{0} = EO.EVT_{0}))", "", ""), context.ApplyValueGroupPatternForEach(" AND (((UMDU.TRA_{0} IS NULL) AND (EO.EVT_{0} IS NULL)) OR (UMDU.TRA_{0} = EO.EVT_{0}))", "", ""), includeNotSelected ? " AND MDU.IS_SELECTED = EO.IS_SELECTED" : "", includeNotSelected ? " AND UMDU.IS_SELECTED = EO.IS_SELECTED" : "");
            }
            else
            {
                extraColumns += emptyExtraColumns;
            }
        }

        /// <summary>
        /// Adds weighted-duration and cost columns with their joins, or NULL columns with the same
        /// names when the flags are off. Detailed event cost implies cost.
        /// </summary>
        private static void GetTransitionsWithCosts(SqlQueryContext context, GetTransitionsFlags flags, ref string extraColumns, ref string sqlInit, ref string extraTables, bool includeNotSelected)
        {
            bool detailedCost = (flags & GetTransitionsFlags.IncludeDetailedEventCost) == GetTransitionsFlags.IncludeDetailedEventCost;

            bool includeCost = detailedCost || ((flags & GetTransitionsFlags.IncludeCost) == GetTransitionsFlags.IncludeCost);
            bool includeWeighting = (flags & GetTransitionsFlags.IncludeDurationWeightedByCost) == GetTransitionsFlags.IncludeDurationWeightedByCost;

            const string emptyWeightedDurationColumns = @"
  , NULL AS TRA_DURATION_WEIGHTED
  , NULL AS TRA_UNIQUE_DURATION_WEIGHTED
";
            const string emptyEventCostColumns = @"
  , NULL AS TRA_EVENT_COST
  , NULL AS TRA_FROM_EVENT_COST
  , NULL AS TRA_TO_EVENT_COST
";

            const string emptyCostColumns = @"
  , NULL AS TRA_COST
  , NULL AS TRA_UNIQUE_COST
  , NULL AS TRA_CASE_COST
";
            if (includeWeighting || includeCost)
            {
                // Overwrites the caller's setup string rather than appending; it creates the
                // transition cost tables joined below.
                sqlInit = context.GetTransitionCostSql(detailedCost, true, includeNotSelected);
                // Cost tables are matched per event pair, and unique costs per activity pair, with
                // NULL ids mapped to 0 so end transitions still match.
                extraTables += string.Format(@"
LEFT OUTER JOIN {0} AS caseCosts ON
  caseCosts.CAS_ID = EO.EVT_CASE_ID
LEFT OUTER JOIN #PA_TRANSITION_WITH_COST ON
  COALESCE(#PA_TRANSITION_WITH_COST.TRA_FROM_EVENT, 0) = COALESCE(EO.EVT_ID, 0) AND
  COALESCE(#PA_TRANSITION_WITH_COST.TRA_TO_EVENT, 0) = COALESCE(EO.EVT_NEXT_EVENT_ID, 0)
  {1}
LEFT OUTER JOIN #PA_TRANSITION_WITH_UNIQUE_COST ON
  COALESCE(#PA_TRANSITION_WITH_UNIQUE_COST.TRA_FROM_ACTIVITY, 0) = COALESCE(EO.EVT_ACTIVITY_ID, 0) AND
  COALESCE(#PA_TRANSITION_WITH_UNIQUE_COST.TRA_TO_ACTIVITY, 0) = COALESCE(EO.EVT_NEXT_ACTIVITY_ID, 0)
  {2}
", context.CaseCostTableName, includeNotSelected ? "AND #PA_TRANSITION_WITH_COST.IS_SELECTED = EO.IS_SELECTED" : "", includeNotSelected ? "AND #PA_TRANSITION_WITH_UNIQUE_COST.IS_SELECTED = EO.IS_SELECTED" : "");

                if (includeWeighting)
                {
                    // Cost-weighted average duration: sum of duration times weight over sum of
                    // weights, where the weight is case cost plus event cost. Example: durations
                    // 10 and 20 with weights 1 and 3 give (10 + 60) / 4 = 17.5. A zero total
                    // weight yields NULL instead of dividing by zero.
                    extraColumns += @"
, 
(CASE WHEN (SUM(COALESCE(CAS_COST, 0) + COALESCE(TRA_EVENT_COST, 0)) = 0)
THEN
  NULL
ELSE
  (SUM(TRA_DURATION * (COALESCE(CAS_COST, 0) + COALESCE(TRA_EVENT_COST, 0))) / SUM(COALESCE(CAS_COST, 0) + COALESCE(TRA_EVENT_COST, 0)))
END) AS TRA_WEIGHTED_DURATION 
, 
(CASE WHEN (SUM(COALESCE(CAS_COST, 0) + COALESCE(TRA_UNIQUE_EVENT_COST, 0)) = 0)
THEN
  NULL
ELSE
  (SUM(EVT_TRANSITION_UNIQUE_DURATION * (COALESCE(CAS_COST, 0) + COALESCE(TRA_UNIQUE_EVENT_COST, 0))) / SUM(COALESCE(CAS_COST, 0) + COALESCE(TRA_UNIQUE_EVENT_COST, 0)))
END) AS TRA_UNIQUE_WEIGHTED_DURATION 
";
                }
                else
                {
                    extraColumns += emptyWeightedDurationColumns;
                }
                if (includeCost)
                {
                    extraColumns += @"
, SUM(COALESCE(CAS_COST, 0) + COALESCE(TRA_EVENT_COST, 0)) AS TRA_COST
, MIN(COALESCE(TRA_UNIQUE_COST, 0)) AS TRA_UNIQUE_COST
, SUM(COALESCE(CAS_COST, 0)) AS TRA_CASE_COST
";
                    if (detailedCost)
                    {
                        const string costColumns = @"
, SUM(TRA_EVENT_COST) AS TRA_EVENT_COST
, SUM(TRA_FROM_EVENT_COST) AS TRA_FROM_EVENT_COST
, SUM(TRA_TO_EVENT_COST) AS TRA_TO_EVENT_COST
";
                        extraColumns += costColumns;
                    }
                    else
                    {
                        extraColumns += emptyEventCostColumns;
                    }
                }
                else
                {
                    // Cost columns are still emitted as NULLs when only weighting was requested,
                    // keeping the column set fixed.
                    extraColumns += emptyCostColumns + emptyEventCostColumns;
                }
            }
            else
            {
                extraColumns += emptyWeightedDurationColumns + emptyCostColumns + emptyEventCostColumns;
            }
        }

        /// <summary>
        /// Counts events per activity (and per value-group columns) into a temp table. It joins
        /// that table twice, once by the from activity as predecessor and once by the to activity
        /// as successor. A NULL activity is stored and matched as 0.
        /// </summary>
        private static void GetTransitionEventTypeCounts(SqlQueryContext context, GetTransitionsFlags flags, ref string extraColumns, ref string sqlInitExtraTemporaryTables, ref string extraTables)
        {
            const string nullColumns = @"
  , NULL AS TRA_SUCCESSOR_TOTAL_COUNT
  , NULL AS TRA_PREDECESSOR_TOTAL_COUNT
";
            if ((flags & GetTransitionsFlags.IncludeEventTypeTotalCounts) == GetTransitionsFlags.IncludeEventTypeTotalCounts)
            {
                // After interpolation, {{0}} becomes {0}, which GetTransitions later fills with
                // the event table through placeholder 15.
                sqlInitExtraTemporaryTables += $@"
CREATE TABLE #PA_EVENT_TYPE_COUNTS (
  ACT_ID BIGINT,
  ACT_COUNT INT
  {context.ApplyValueGroupPatternForEach(",ACT_{0} SQL_VARIANT", "", "")}
);

INSERT INTO #PA_EVENT_TYPE_COUNTS (ACT_ID, ACT_COUNT{context.ApplyValueGroupPatternForEach(",ACT_{0}", "", "")})
SELECT
  COALESCE(EVT_ACTIVITY_ID, 0) AS ACT_ID,
  COUNT(1) AS ACT_COUNT
  {context.ApplyValueGroupPatternForEach(",EO.EVT_{0} AS ACT_{0}", "", "")}
FROM
  {{0}} AS EO
GROUP BY
  EVT_ACTIVITY_ID{context.ApplyValueGroupPatternForEach(",EO.EVT_{0}", "", "")}
";
                const string extraTablesSql = @"
LEFT OUTER JOIN #PA_EVENT_TYPE_COUNTS AS TRA_PREDECESSOR_COUNT ON
  TRA_PREDECESSOR_COUNT.ACT_ID =  COALESCE(EO.EVT_ACTIVITY_ID, 0)
  {0}
LEFT OUTER JOIN #PA_EVENT_TYPE_COUNTS AS TRA_SUCCESSOR_COUNT ON
  TRA_SUCCESSOR_COUNT.ACT_ID = COALESCE(EO.EVT_NEXT_ACTIVITY_ID, 0)
  {1}
";
                // Value-group columns are matched with plain equality, so a row whose value-group
                // value is NULL gets no total count.
                string extraTablesJoin = context.ApplyValueGroupPatternForEach(" AND TRA_PREDECESSOR_COUNT.ACT_{0} = EO.EVT_{0}", "", "");
                string extraTablesJoin2 = context.ApplyValueGroupPatternForEach(" AND TRA_SUCCESSOR_COUNT.ACT_{0} = EO.EVT_{0}", "", "");

                extraTables += string.Format(extraTablesSql, extraTablesJoin, extraTablesJoin2);
                // Each group joins to a single count row per side, so MIN just turns that constant
                // into an aggregate column.
                extraColumns += @"
  , MIN(TRA_SUCCESSOR_COUNT.ACT_COUNT) AS TRA_SUCCESSOR_TOTAL_COUNT
  , MIN(TRA_PREDECESSOR_COUNT.ACT_COUNT) AS TRA_PREDECESSOR_TOTAL_COUNT
";
            }
            else
            {
                extraColumns += nullColumns;
            }
        }
    }
}
