/*
 * Builds and runs SQL Server queries for event-type (activity) analyses over the filtered events
 * of a view. GetEventTypeAnalysis creates a query context, PrepareAnalysisQueryContext applies the
 * view's selection and appends SQL through GetActivities or GetEventTypeTrends based on the
 * AnalysisType parameter, and the analysis type decides how the rows are read back into a
 * GenericAnalysis. GetActivities builds one batch from optional fragments chosen by
 * GetActivitiesFlags bits: relative-start distributions, unique cost, durations and attribute
 * value statistics. All of them hang off a visible-counts CTE. GetEventTypeTrends instead pivots
 * event counts into time-period columns through dynamic SQL. Every generated statement and its
 * parameters go onto the shared SqlQueryContext, so names used in the SQL must be added to that
 * same context.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
    public class EventTypeAnalysis
    {
        /// <summary>
        /// Set once in the constructor; it supplies row-data analysis, activity creation from
        /// readers and the result objects.
        /// </summary>
        SqlCore _sqlCore;
        public EventTypeAnalysis(SqlCore sqlCore)
        {
            _sqlCore = sqlCore;
        }
        /// <summary>
        /// Bits are combined with | and passed on as an int; each bit is tested with (flags &amp;
        /// bit) == bit.
        /// </summary>
        [Flags]
        public enum GetActivitiesFlags
        {
            None = 0,
            CalculateStartTimeDistribution = 0x01,
            IncludeTotalDurations = 0x02,
            IncludeUniqueCost = 0x04,
            /// <summary>
            /// Works the other way round from the other bits: when it is set, the cost sums, event
            /// count and distinct case count columns are left out of the activity SQL.
            /// </summary>
            NotIncludeCostCountAndUniqueCount = 0x08,
            IncludeGroupByTime = 0x10,
        }

        private static SqlQueryContext CreateAnalysisQueryContext(SqlDatabaseOperation operation, long viewId, IDictionary<string, string> parameters)
        {
            var nSELVANOReaderContext = new SqlQueryContext(viewId, parameters, operation, true);
            return nSELVANOReaderContext;
        }

        private void PrepareAnalysisQueryContext(SqlQueryContext context, long viewId, IDictionary<string, string> parameters)
        {
            // The analysis type is read from the parameters, not from the GetEventTypeAnalysis
            // argument, so the SQL built here follows the parameter. EventTypesChart and any other
            // value add no SQL in this method.
            AnalysisType analysisType = (AnalysisType)Functions.GetParameterValue<int>(parameters, "AnalysisType");

            ObjectSelection processVariation = context.GetObjectSelection(viewId, parameters);

            context.ApplySelection(processVariation, context.GetOrdersInVariations);

            GetActivitiesFlags additionalOptions = GetActivitiesFlags.None;

            if (analysisType == AnalysisType.EventTypes)
            {
                additionalOptions |= GetActivitiesFlags.IncludeUniqueCost;

                // Settings is cast to EventTypeAnalysisSettings, so a context holding another
                // settings type throws InvalidCastException here.
                if (((EventTypeAnalysisSettings)context.Settings).ShowRelativeStart)
                {
                    additionalOptions |= GetActivitiesFlags.CalculateStartTimeDistribution;
                }

                // Empty accepted activities, empty attribute lists and a zero value cap mean no
                // event-type filter and no statistic statements, only the leading SELECT of the
                // attribute count.
                GetActivities(context, (int)additionalOptions, "", context.Settings.MaximumCount, "", "", 0);
            }
            else if (analysisType == AnalysisType.OrderedActivities)
            {
                // OrderedActivities always includes distributions and durations, whatever
                // ShowRelativeStart says.
                additionalOptions |= GetActivitiesFlags.IncludeUniqueCost;

                additionalOptions |= GetActivitiesFlags.CalculateStartTimeDistribution;

                additionalOptions |= GetActivitiesFlags.IncludeTotalDurations;

                GetActivities(context, (int)additionalOptions, "", context.Settings.MaximumCount, "", "", 0);
            }
            else if (analysisType == AnalysisType.EventTypeTrends)
            {
                additionalOptions |= GetActivitiesFlags.NotIncludeCostCountAndUniqueCount;
                additionalOptions |= GetActivitiesFlags.IncludeGroupByTime;
                GetEventTypeTrends(context, (int)additionalOptions, "", context.Settings.MaximumCount, "", "", 0);
            }
        }

        public GenericAnalysis GetEventTypeAnalysis(SqlDatabaseOperation operation, long modelId, long viewId, Translator translator, ObjectCounts objectCounts, AnalysisType analysisType, IDictionary<string, string> parameters = null)
        {
            using (var context = CreateAnalysisQueryContext(operation, viewId, parameters))
            {                
                PrepareAnalysisQueryContext(context, viewId, parameters);

                // With ShowAll the row cap is the visible activity count. Otherwise it is the
                // smaller of MaximumCount and that count, with null treated as 0. Example:
                // MaximumCount 50 and 120 visible give 50; a null count gives 0.
                long? maximumRowsToUse = objectCounts.NVisibleActivities;
                if (!context.Settings.ShowAll)
                    maximumRowsToUse = Math.Min(context.Settings.MaximumCount, maximumRowsToUse ?? 0);

                GenericAnalysis result = null;


                switch (analysisType)
                {
                    case AnalysisType.EventTypes:
                        // Each reader row becomes an Activity, and the factory lambda supplies the
                        // EventTypeAnalysis result object that RowDataAnalysis fills.
                        result = _sqlCore.RowDataAnalysis.GetAnalysis(
                            (cont, reader) => Activity.CreateFromDatabase(_sqlCore, reader, analysisType, false),
                            context, viewId, analysisType, maximumRowsToUse ?? 0, translator, parameters, null, () => new Selvano.ProcessAnalyzer.Common.Analysis.EventTypeAnalysis(_sqlCore, translator, objectCounts, parameters));
                        break;
                    case AnalysisType.EventTypesChart:
                        // The chart is built straight from the prepared command instead of going
                        // through RowDataAnalysis. A ForceAnalysisResultType of 0 turns it into a
                        // tabular result.
                        result = new EventTypeChartAnalysis(_sqlCore, context.Command, translator, objectCounts, parameters);
                        if (((EventTypeChartAnalysis)result).Settings.ForceAnalysisResultType == 0) result = result.ConvertToTabularResult();
                        break;
                    case AnalysisType.EventTypeTrends:
                        result = _sqlCore.RowDataAnalysis.GetAnalysis(
                           (cont, reader) => Activity.CreateFromDatabase(_sqlCore, reader, analysisType, false),
                            context, viewId, analysisType, maximumRowsToUse ?? 0, translator, parameters, objects => objects, () => new EventTypeTrendsAnalysis(_sqlCore, translator, objectCounts, parameters));

                        // A warning is added only above 900 trend groups. The actual and total
                        // group counts are read from the context after GetAnalysis returns.
                        if (context.TotalNumberOfTrendGroups > 900)
                        {
                            ProgressHelper.AddMessage(string.Format("The number of resulting columns exceeds the maximum of {0}. Only the first {1} columns of {2} were returned.", ((EventTypeTrendsAnalysisSettings)context.Settings).TrendMaximumCount, context.ActualNumberOfTrendGroups, context.TotalNumberOfTrendGroups));
                        }
                        // Falls back to the current local date when the context has no start time.
                        // Invariant culture keeps the year-month-day text independent of the
                        // thread culture.
                        result.Parameters["TrendStartTime"] = ((context.TrendStartTime != null) ? context.TrendStartTime.Value : DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        break;
                }
                // Analysis types not handled above leave result null, and null is returned.
                // Otherwise the object counts gathered by the context override those the analysis
                // was created with.
                if (result != null)
                    result.ObjectCounts.OverrideWithValuesFrom(context.ObjectCounts);
                return result;
            }
        }

        /// <summary>
        /// Hands rows to resultHandlingAction instead of returning a GenericAnalysis. Creating and
        /// preparing the context are deferred lambdas, so RowDataAnalysis decides when they run.
        /// The result object is always an EventTypeAnalysis with null object counts.
        /// </summary>
        internal void GetAnalysisWithReaderAction(SqlDatabaseOperation operation, long viewId, Translator translator, Action<SimpleDataTable> resultHandlingAction, IDictionary<string, string> parameters)
        {
            AnalysisType analysisType = (AnalysisType)Functions.GetParameterValue<int>(parameters, "AnalysisType");
            _sqlCore.RowDataAnalysis.GetAnalysisWithReaderAction(
                new Selvano.ProcessAnalyzer.Common.Analysis.EventTypeAnalysis(_sqlCore, translator, null, parameters, null), viewId, analysisType, () => CreateAnalysisQueryContext(operation, viewId, parameters), context => PrepareAnalysisQueryContext(context, viewId, parameters), (context, reader) => Activity.CreateFromDatabase(_sqlCore, reader, analysisType, false), resultHandlingAction);
        }

        /// <summary>
        /// Emits a WITH header over the case-with-durations and durations CTEs. GetActivities
        /// formats the result once more with the event table name, so any braces in the helper
        /// output are treated as format placeholders.
        /// </summary>
        private static string GetIncludeDurationsSql()
        {
            return string.Format(@"
WITH 
  {0}
{1}
", SqlUtils.GetCaseWithDurationsSql(""), SqlUtils.GetDurationsSql(""));
        }

        /// <summary>
        /// Returns one SELECT per attribute type whose model can be found. Each SELECT is a result
        /// set of the most frequent values per event type, and attributeCount is the number of
        /// SELECTs appended. Returns empty with a count of 0 when the cap is not positive or both
        /// id lists are blank.
        /// </summary>
        private static string GetAttributeValueStatistics(SqlQueryContext context, string eventAttributes, string caseAttributes, int maxAttributeValueCount, out int attributeCount)
        {
            attributeCount = 0;
            if (maxAttributeValueCount <= 0 || (string.IsNullOrWhiteSpace(eventAttributes) && string.IsNullOrWhiteSpace(caseAttributes)))
                return "";

            string query = "";
            // The cap parameter is shared by every statistic statement and is added once, only
            // after the early return has been passed.
            context.AddParameter(new SqlParameter("@maxAttributeValueCount", SqlDbType.BigInt) { Value = maxAttributeValueCount });
            if (!string.IsNullOrWhiteSpace(eventAttributes))
            {
                // Ids are comma-separated longs. The lazy Select parses each id as the loop
                // reaches it, and a non-numeric entry throws FormatException partway through the
                // loop.
                var ids = eventAttributes.Split(',').Select(item => long.Parse(item.Trim()));
                foreach (var id in ids)
                {
                    long modelId = SqlUtils.GetModelIdForAttributeType(context.Connection, context.Transaction, id);
                    // Ids whose model lookup returns 0 are skipped without advancing
                    // attributeCount, so the parameter suffixes stay consecutive.
                    if (modelId != 0)
                    {
                        // ROW_NUMBER ranks the values of each event type by frequency and keeps
                        // ranks up to the cap, so with a cap of 3 the three most common values per
                        // event type remain. Ties at the boundary are cut in no fixed order. Rows
                        // are tagged 2 as event attributes.
                        query += string.Format(@"
-- PASQLCore GetAttributeValueStatistics event
SELECT
  AVS_EVENT_TYPE_ID,
  2 AS AVS_ATTRIBUTE_TYPE,
  @attributeTypeId{1} AS AVS_ATTRIBUTE_TYPE_ID,
  AVS_ATTRIBUTE_VALUE,
  AVS_COUNT
FROM
  (SELECT
    EVT_ACTIVITY_ID AS AVS_EVENT_TYPE_ID,
    {3} AS AVS_ATTRIBUTE_VALUE,
    COUNT(1) AS AVS_COUNT,
    ROW_NUMBER() OVER(PARTITION BY EVT_ACTIVITY_ID ORDER BY COUNT(1) DESC) AS AVS_ORDER
  FROM
    {0}
      LEFT OUTER JOIN {2} ON
        EA_EVENT_ID = EVT_ID
  WHERE
    EVT_ACTIVITY_ID IS NOT NULL
  GROUP BY
    EVT_ACTIVITY_ID, {3}
  ) AS x
WHERE
  AVS_ORDER <= @maxAttributeValueCount
ORDER BY
  AVS_EVENT_TYPE_ID, AVS_COUNT DESC;
",
   context.EventTableName,
   ++attributeCount,
   string.Format("PA_ATTRIBUTE_{0}_{1}_{2}", "EVENT", modelId, 1),
   string.Format("EA_VALUE_{0}", id));

                        // attributeCount was already incremented in the format arguments above, so
                        // this name matches the @attributeTypeId placeholder in the statement just
                        // appended.
                        context.AddParameter(new SqlParameter("@attributeTypeId" + attributeCount, SqlDbType.BigInt) { Value = id });

                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(caseAttributes))
            {
                var ids = caseAttributes.Split(',').Select(item => long.Parse(item.Trim()));
                foreach (var id in ids)
                {
                    long modelId = SqlUtils.GetModelIdForAttributeType(context.Connection, context.Transaction, id);
                    if (modelId != 0)
                    {
                        // Same shape as the event query, but it joins case attribute values on the
                        // event's case id and tags rows with 3.
                        query += string.Format(@"
-- PASQLCore GetAttributeValueStatistics case
SELECT
  AVS_EVENT_TYPE_ID,
  3 AS AVS_ATTRIBUTE_TYPE,
  @attributeTypeId{1} AS AVS_ATTRIBUTE_TYPE_ID,
  AVS_ATTRIBUTE_VALUE,
  AVS_COUNT
FROM
  (SELECT
    EVT_ACTIVITY_ID AS AVS_EVENT_TYPE_ID,
    {3} AS AVS_ATTRIBUTE_VALUE,
    COUNT(1) AS AVS_COUNT,
    ROW_NUMBER() OVER(PARTITION BY EVT_ACTIVITY_ID ORDER BY COUNT(1) DESC) AS AVS_ORDER
  FROM
    {0}
      LEFT OUTER JOIN {2} ON
        CA_CASE_ID = EVT_CASE_ID
  WHERE
    EVT_ACTIVITY_ID IS NOT NULL
  GROUP BY
    EVT_ACTIVITY_ID, {3}
  ) AS x
WHERE
  AVS_ORDER <= @maxAttributeValueCount
ORDER BY
  AVS_EVENT_TYPE_ID, AVS_COUNT DESC;
",
   context.EventTableName,
   ++attributeCount,
   string.Format("PA_ATTRIBUTE_{0}_{1}_{2}", "CASE", modelId, 1),
   string.Format("CA_VALUE_{0}", id));
                        context.AddParameter(new SqlParameter("@attributeTypeId" + attributeCount, SqlDbType.BigInt) { Value = id });
                    }
                }
            }

            return query;
        }
        /// <summary>
        /// Builds a standalone command with no attribute statistics.
        /// </summary>
        internal static SqlCommand GetActivities(SqlDatabaseOperation operation, long viewId, int flags, string acceptedActivities, long maximumCount)
        {
            return GetActivities(operation, viewId, flags, acceptedActivities, maximumCount, "", "", 0);
        }

        private static SqlCommand GetActivities(SqlDatabaseOperation operation, long viewId, int flags, string acceptedActivities, long maximumCount, string eventAttributes, string caseAttributes, int maxAttributeValueCount)
        {
            // This context gets EventTypes settings and false, unlike the true used by
            // CreateAnalysisQueryContext, and no selection is applied before the SQL is generated.
            var context = new SqlQueryContext(viewId, AnalysisType.EventTypes, operation, false); 
            GetActivities(context, flags, acceptedActivities, maximumCount, eventAttributes, caseAttributes, maxAttributeValueCount);
            return context.Command;
        }

        /// <summary>
        /// Appends one batch whose result sets come in this order: the activity rows, then the
        /// durations SQL when requested, then the attribute count and one set per attribute
        /// statistic. With includeNotSelected, rows from NegatedEventTableName are added with
        /// IS_SELECTED 0 beside the selected rows tagged 1.
        /// </summary>
        internal static void GetActivities(SqlQueryContext context, int flags, string acceptedActivities, long maximumCount, string eventAttributes, string caseAttributes, int maxAttributeValueCount, bool includeNotSelected = false)
        {
            // Start of the case to start and end time and the distribugions.
            string startAndEndTimesSql = "";
            string joinActivityDistributions = "";
            string activitySelectDistributions = "";
            // In each case, an activity's relative start is its mean event start minus the case
            // start, divided by the case span. These values are then averaged and STDEV'd across
            // cases. Example: a case spanning hours 0 to 10 with the activity at hours 2 and 4
            // gives 0.3. A zero-length case gives NULL, which AVG and STDEV ignore. The doubled
            // braces come out as {0} for the event table name.
            if ((flags & (int)GetActivitiesFlags.CalculateStartTimeDistribution) == (int)GetActivitiesFlags.CalculateStartTimeDistribution)
            {
                startAndEndTimesSql = string.Format(@"
, PA_CASE_WITH_START_AND_END_TIME AS (
SELECT
  EVT_CASE_ID AS CAS_ID,
  MIN(EVT_START_TIME) AS CAS_START_TIME,
  MAX(EVT_START_TIME) AS CAS_END_TIME
FROM
  {{0}} AS EO
GROUP BY
  EVT_CASE_ID
)
, PA_ACTIVITY_RELATIVE_STARTS AS (
  SELECT
    ACT_ID,
    (CASE WHEN (MAX(CAST(CAS_END_TIME AS FLOAT)) - CAST(MIN(CAS_START_TIME) AS FLOAT) = 0)
    THEN
      NULL
    ELSE
     (AVG(CAST(EVT_START_TIME AS FLOAT)) - CAST(MIN(CAS_START_TIME) AS FLOAT)) / 
       (MAX(CAST(CAS_END_TIME AS FLOAT)) - CAST(MIN(CAS_START_TIME) AS FLOAT))
    END) AS ACT_AVG_RELATIVE_START
  FROM
    ({{0}} AS EO
	  INNER JOIN PA_ACTIVITY ON EVT_ACTIVITY_ID = ACT_ID)
    INNER JOIN PA_CASE_WITH_START_AND_END_TIME ON CAS_ID = EVT_CASE_ID
  GROUP BY
    ACT_ID, CAS_ID
)
, PA_ACTIVITY_DISTRIBUTIONS AS (
  SELECT
    ACT_ID,
    AVG(ACT_AVG_RELATIVE_START) AS ACT_AVG_RELATIVE_START,
    STDEV(ACT_AVG_RELATIVE_START) AS ACT_STDEV_RELATIVE_START
  FROM PA_ACTIVITY_RELATIVE_STARTS
  GROUP BY ACT_ID
)
");
                // {0} becomes PA_ACTIVITY in the final format.
                joinActivityDistributions =
                    "LEFT OUTER JOIN PA_ACTIVITY_DISTRIBUTIONS ON PA_ACTIVITY_DISTRIBUTIONS.ACT_ID = {0}.ACT_ID";
                activitySelectDistributions = @", 
ACT_AVG_RELATIVE_START, 
ACT_STDEV_RELATIVE_START
";
            }
            // End of the case to start and end time and the distribugions.
            string topStatement = maximumCount > 0 ? string.Format("TOP {0}", maximumCount) : "";
            // The returned text is placed as a separate statement after the main SELECT, formatted
            // with the event table name.
            string includeDurations = (flags & (int)GetActivitiesFlags.IncludeTotalDurations) ==
                                      (int)GetActivitiesFlags.IncludeTotalDurations
                ? GetIncludeDurationsSql()
                : "";

            // Begin generateing the sql for retrieveing the unique cost, not considering the case or event selection
            // The negated case is also evaluated to find the detected, not visible OOM

            string uniqueCostSelect;

            // Counts each event type once per case. The inner query takes the minimum event cost
            // and the case cost for each activity and case pair, and the outer query sums them.
            // Example: three events costing 5, 7 and 9 in one case with a case cost of 100 add 5
            // and 100.
            if ((flags & (int)GetActivitiesFlags.IncludeUniqueCost) == (int)GetActivitiesFlags.IncludeUniqueCost)
            {
                // {0} is filled now with the case cost table. {{0}} and {{1}} become the event
                // table and the optional IS_SELECTED column in the next Format.
                string activityWithUniqueCost = string.Format(@"
  SELECT
    ACT_ID,
    SUM(ACT_EVENT_COST) AS ACT_UNIQUE_EVENT_COST,
    SUM(ACT_CASE_COST) AS ACT_UNIQUE_CASE_COST
    {{1}}
  FROM
    (
      SELECT 
        EVT_ACTIVITY_ID AS ACT_ID, 
        MIN(EVT_COST) AS ACT_EVENT_COST,
        COALESCE(CAS_COST, 0) AS ACT_CASE_COST
      FROM 
        {{0}} AS EO
          LEFT OUTER JOIN {0} AS caseCosts ON
            EVT_CASE_ID = caseCosts.CAS_ID
      GROUP BY 
        EVT_ACTIVITY_ID, 
        EVT_CASE_ID,
        CAS_COST
    ) AS tmp
  GROUP BY
    ACT_ID
", context.CaseCostTableName);

                // Each CTE fragment starts with a comma so it chains onto the WITH that opens the
                // visible counts CTE.
                startAndEndTimesSql += string.Format(@"
, PA_ACTIVITY_WITH_UNIQUE_COST AS (
  {0}
  {1}
)
", string.Format(activityWithUniqueCost, context.EventTableName, includeNotSelected ? ",1 AS IS_SELECTED" : ""),
 includeNotSelected ? string.Format(@"
UNION ALL
{0}", string.Format(activityWithUniqueCost, context.NegatedEventTableName, ",0 AS IS_SELECTED")) : "");

                // With includeNotSelected, the join also matches IS_SELECTED, so selected and
                // negated rows of the same activity each get their own costs.
                joinActivityDistributions += string.Format(@"
LEFT OUTER JOIN PA_ACTIVITY_WITH_UNIQUE_COST ON
  PA_ACTIVITY_WITH_VISIBLE_COUNTS.ACT_ID = PA_ACTIVITY_WITH_UNIQUE_COST.ACT_ID {0}
", includeNotSelected ? "AND PA_ACTIVITY_WITH_VISIBLE_COUNTS.IS_SELECTED = PA_ACTIVITY_WITH_UNIQUE_COST.IS_SELECTED" : "");

                // The unique cost columns reach the output only through activitySelectCounts, that
                // is, only when counts are included.
                uniqueCostSelect = @"
, COALESCE(PA_ACTIVITY_WITH_UNIQUE_COST.ACT_UNIQUE_EVENT_COST, 0) AS ACT_UNIQUE_EVENT_COST, 
COALESCE(PA_ACTIVITY_WITH_UNIQUE_COST.ACT_UNIQUE_CASE_COST, 0) AS ACT_UNIQUE_CASE_COST
";
            }
            else
            {
                // Without the flag the columns are still emitted as zero floats, so the result
                // shape stays the same.
                uniqueCostSelect = @"
, COALESCE(CAST(0 AS FLOAT), 0) AS ACT_UNIQUE_EVENT_COST, 
COALESCE(CAST(0 AS FLOAT), 0) AS ACT_UNIQUE_CASE_COST
";
            }

            // End generateing the sql for retrieveing the unique cost, not considering the case or event selection

            context.ApplyAdditionalFilterSettings();

            string acceptedEventTypes = acceptedActivities;
            // A non-empty list replaces AcceptedEventTypes, while an empty one leaves the
            // context's value as it was. Parsing is lazy and happens when the sequence is
            // enumerated.
            if (!string.IsNullOrEmpty(acceptedEventTypes))
                context.AcceptedEventTypes = acceptedEventTypes.Split(',').Select(long.Parse);

            int attributeCount;
            string attributeValueStatistics = GetAttributeValueStatistics(context, eventAttributes, caseAttributes, maxAttributeValueCount, out attributeCount);
            // The count is always selected first, even when it is zero, so a reader knows how many
            // statistic result sets follow.
            attributeValueStatistics = "SELECT @statisticAttributeCount;" + Environment.NewLine + attributeValueStatistics;
            context.AddParameter(new SqlParameter("@statisticAttributeCount", SqlDbType.Int) { Value = attributeCount});

            string activityCounts = "";
            string joinActivityCosts = "";
            string activitySelectCounts = "", activitySelectPartCounts = "";
            // Counts and costs are taken over the visible events, unlike the unique cost, which
            // takes each event type once per case.
            if ((flags & (int)GetActivitiesFlags.NotIncludeCostCountAndUniqueCount) != (int)GetActivitiesFlags.NotIncludeCostCountAndUniqueCount)
            {
                activityCounts = @"
    ,SUM(EVT_COST) AS ACT_EVENT_COST
    ,SUM(COALESCE(CAS_COST,0)) AS ACT_CASE_COST
    ,COUNT(DISTINCT EVT_CASE_ID) AS ACT_UNIQUE_COUNT
    ,COUNT(*) AS ACT_COUNT 
";

                // COALESCE maps events with no case to case id 0 for the cost join.
                joinActivityCosts = string.Format(@"
      LEFT OUTER JOIN {0} AS caseCosts ON
        COALESCE(EVT_CASE_ID, 0) = caseCosts.CAS_ID
", context.CaseCostTableName);

                activitySelectCounts = string.Format(@"
, 
COALESCE(PA_ACTIVITY_WITH_VISIBLE_COUNTS.ACT_EVENT_COST, 0) AS ACT_EVENT_COST, 
COALESCE(PA_ACTIVITY_WITH_VISIBLE_COUNTS.ACT_CASE_COST, 0) AS ACT_CASE_COST
{0}", uniqueCostSelect);

                activitySelectPartCounts = @"
, COALESCE(PA_ACTIVITY_WITH_VISIBLE_COUNTS.ACT_COUNT, 0) AS ACT_COUNT
, COALESCE(PA_ACTIVITY_WITH_VISIBLE_COUNTS.ACT_UNIQUE_COUNT, 0) AS ACT_UNIQUE_COUNT";
            }

            // Most frequent activities come first, which combined with TOP keeps the maximumCount
            // most frequent.
            string orderByClause = string.Format(@"COALESCE(ACT_COUNT, 0) DESC;
");

            // {0} and {1} are filled now with the count columns and the cost join. {{0}} and {{1}}
            // take the event table and the IS_SELECTED column per branch.
            string selectActivities = string.Format(@"
  SELECT 
    EVT_ACTIVITY_ID AS ACT_ID 
    {0}
    {{1}}
  FROM 
    {{0}} AS EO
     {1} 
  WHERE
    EVT_ACTIVITY_ID IS NOT NULL
  GROUP BY EVT_ACTIVITY_ID
", activityCounts, joinActivityCosts);

            // Placeholders: {0} is the activity table, {1} the optional CTEs, {2} the extra joins,
            // {3}, {6}, {8} and {12} the optional columns, {4} the TOP, {5} the durations, {7} the
            // statistics, {9} the ordering, and {10}/{11} the selected and negated branches.
            // @modelId is expected among the context's parameters, since it is not added here.
            string sql =
                string.Format(@"
WITH PA_ACTIVITY_WITH_VISIBLE_COUNTS AS
(
  {10}
  {11}
)
{1}
SELECT 
{4}
{0}.ACT_MODEL_ID,
{0}.ACT_ID, 
ACT_NAME
{6}
{8}
{3}
{12}
FROM
  PA_ACTIVITY_WITH_VISIBLE_COUNTS
    LEFT OUTER JOIN {0} ON 
      {0}.ACT_MODEL_ID = @modelId AND 
      PA_ACTIVITY_WITH_VISIBLE_COUNTS.ACT_ID = {0}.ACT_ID
  {2}
ORDER BY
  {9};

{5}
{7}
",
              "PA_ACTIVITY",
              string.Format(startAndEndTimesSql, context.EventTableName),
              string.Format(joinActivityDistributions, "PA_ACTIVITY"),
              activitySelectDistributions,
              topStatement,
              string.Format(includeDurations, context.EventTableName),
              activitySelectCounts,
              attributeValueStatistics,
              activitySelectPartCounts,
              orderByClause,
              string.Format(selectActivities, context.EventTableName, includeNotSelected ? ",1 AS IS_SELECTED" : ""),
              includeNotSelected ? string.Format(@"
UNION ALL
{0}", string.Format(selectActivities, context.NegatedEventTableName, ",0 AS IS_SELECTED")) : "",
              includeNotSelected ? ", PA_ACTIVITY_WITH_VISIBLE_COUNTS.IS_SELECTED" : "");
            // The SQL is only queued on the context here; the caller decides when the command
            // runs.
            context.AddSql(sql);
        }

        /// <summary>
        /// Counts events per activity per trend period, with the periods as columns. The period
        /// list is only known at run time, so the pivot runs through sp_executesql with the trend
        /// group and sum expressions spliced in as text.
        /// </summary>
        internal static void GetEventTypeTrends(SqlQueryContext context, int flags, string acceptedActivities, long maximumCount, string eventAttributes, string caseAttributes, int maxAttributeValueCount)
        {
            string topStatement = maximumCount > 0 ? string.Format("TOP {0}", maximumCount) : "";

            context.ApplyAdditionalFilterSettings();

            string acceptedEventTypes = acceptedActivities;
            if (!string.IsNullOrEmpty(acceptedEventTypes))
                context.AcceptedEventTypes = acceptedEventTypes.Split(',').Select(long.Parse);

            string startEndTimesSql;
            // The returned batch runs first and must leave @trendStartTime, @trendGroups and
            // @trendSum set, because the dynamic SQL uses them. startEndTimesSql receives a
            // template whose {0} takes the time column used to map an event to its period.
            var startEndTimesAndTrendGroupsSql = context.GetFilteredStartEndTimesAndTrendGroupsSql(((EventTypeTrendsAnalysisSettings)context.Settings).TrendPeriodLevel, ((EventTypeTrendsAnalysisSettings)context.Settings).TrendMaximumCount,
                                string.Format(@"
SELECT 
  @trendStartTime = CONVERT(DATETIME, MIN(EVT_START_TIME)),
  @trendEndTime = CONVERT(DATETIME, MAX(EVT_START_TIME)) 
FROM 
  {0}
  WHERE
    EVT_ACTIVITY_ID IS NOT NULL;
", context.EventTableName), out startEndTimesSql);

            // {1} is the row-sum expression, named VISIBLE_COUNT, and {0} is the period column
            // list. PIVOT counts events per activity per period column.
            string countTemplate = @"
SELECT {0} 
  {{1}} AS VISIBLE_COUNT, 
  ACT_MODEL_ID,
  ACT_ID,
  ACT_NAME,
  {{0}}
FROM
(
  SELECT 
  	{1}.ACT_MODEL_ID,
    EVT_ACTIVITY_ID AS ACT_ID,
	{1}.ACT_NAME,
    ({3}) AS PIVOT_ITEM
  FROM 
    {2} AS EO
	LEFT OUTER JOIN {1} ON 
      EO.EVT_ACTIVITY_ID = {1}.ACT_ID
  WHERE
    EVT_ACTIVITY_ID IS NOT NULL 
) AS SourceTable

	PIVOT(
	COUNT(SourceTable.PIVOT_ITEM)
	FOR PIVOT_ITEM IN ({{0}})
	) AS PivotTable
	
	ORDER BY VISIBLE_COUNT DESC; 
";
            // Single quotes are doubled because the whole statement is embedded in a T-SQL string
            // literal below.
            string activityTrendsSql = string.Format(countTemplate, topStatement, "PA_ACTIVITY", context.EventTableName, string.Format(startEndTimesSql, "EVT_START_TIME")).Replace("'", "''");

            // The placeholders close and reopen that literal around @trendGroups and @trendSum,
            // for example '... IN (' + @trendGroups + ') ...', so their run-time text becomes part
            // of the statement. @trendStartTime is passed as a real parameter.
            string sql = string.Format(@"
{1}

DECLARE @dynamicSql AS NVARCHAR(MAX);
SET @dynamicSql = '{0}';
EXEC sp_executesql @dynamicSql, N'@trendStartTime datetime', @trendStartTime
",
    string.Format(activityTrendsSql, "' + @trendGroups + '", "' + @trendSum + '"),
    startEndTimesAndTrendGroupsSql);

            // Like GetActivities, this only queues the batch on the shared context.
            context.AddSql(sql);
        }
    }
}
