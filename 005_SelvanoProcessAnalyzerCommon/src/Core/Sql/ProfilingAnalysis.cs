/*
 * Builds profiling and profiling-trend analyses for a view by generating SQL Server queries
 * through a SqlQueryContext and wrapping the results in analysis objects. GetProfilingAnalysis
 * resolves which attribute to profile and stores its id in the parameters. It then creates a
 * context, and PrepareAnalysisQueryContext applies the object selection and adds either the
 * category query or, through GetProfilingTrends, the trend pivot query. For trends, one helper per
 * timestamp source returns SQL that sets the trend time range. The sources are event start, a
 * case's first or last event, a case timestamp attribute, or the first occurrence of an event
 * type. Each helper also returns a subquery that yields one attribute value and one trend group
 * per row. GetProfilingTrends wraps that subquery in a dynamic PIVOT whose column list is known
 * only at run time.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Linq;
using System;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using System.Globalization;
using System.Security.Cryptography;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Core.InMemory;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
    /// <summary>
    /// Holds only the SqlCore, which is used to read attribute types, build result analyses and run
    /// row-data analyses; no other state is kept between calls.
    /// </summary>
    public class ProfilingAnalysis
    {
        private readonly SqlCore _sqlCore;

        public ProfilingAnalysis(SqlCore sqlCore)
        {
            _sqlCore = sqlCore;
        }

        /// <summary>
        /// GetProfilingAnalysis calls this only after storing the selected attribute id in
        /// parameters, so the context is built from the updated dictionary.
        /// </summary>
        private static SqlQueryContext CreateAnalysisQueryContext(SqlDatabaseOperation operation, long viewId, IDictionary<string, string> parameters)
        {
            return new SqlQueryContext(viewId, parameters, operation,  true);
        }

        /// <summary>
        /// Applies the view's object selection to the context before any analysis query is added,
        /// then adds the query for the analysis type. Analysis types other than Profiling and
        /// ProfilingTrends add nothing here.
        /// </summary>
        private void PrepareAnalysisQueryContext(SqlQueryContext context, long viewId, ExtraAttributeType selectedAttributeType, long selectedAttributeTypeId, IDictionary<string, string> parameters)
        {
            ObjectSelection objectSelection = context.GetObjectSelection(viewId, parameters);
            context.ApplySelection(objectSelection, context.GetOrdersInVariations);

            ProfilingAnalysisSettings settings = (ProfilingAnalysisSettings)context.Settings;

            switch (settings.AnalysisType)
            {
                case AnalysisType.Profiling:
                    context.GetAttributeCategories(selectedAttributeTypeId, settings.ShowOthersGroup ? 0 : settings.MaximumCount);
                    break;
                case AnalysisType.ProfilingTrends:
                    // The settings' MaximumCount becomes the pivot's row limit; GetProfilingTrends
                    // turns 0 or less into no TOP clause.
                    GetProfilingTrends(context, context.Settings.MaximumCount, selectedAttributeType, viewId, parameters);
                    break;
            }

        }

        /// <summary>
        /// Returns the analysis for the view's selected attribute. When no attribute can be
        /// resolved, it returns an analysis of the requested type built without any query.
        /// Otherwise it runs the prepared query and, for trends, adds TrendStartTime to the
        /// result's parameters. The caller's parameters dictionary is changed:
        /// SelectedAttributeType is set to the resolved id. Analysis types other than Profiling and
        /// ProfilingTrends throw.
        /// </summary>
        public GenericAnalysis GetProfilingAnalysis(SqlDatabaseOperation operation, long modelId, long viewId, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters)
        {
            using (new DebugTimer("GetProfilingAnalysis", true))
            {
                ProfilingAnalysisSettings settings = new ProfilingAnalysisSettings(parameters);

                // Resolves the attribute to profile from the settings and the view's attribute
                // types; null means none could be chosen.
                long? selectedAttributeTypeId = Common.Analysis.ProfilingAnalysis.GetSelectedAttributeTypeId(settings, viewId, _sqlCore.GetAttributeTypes(viewId, settings).ToList());

                if (selectedAttributeTypeId == null)
                {
                    // With no attribute, the result is built with a null reader and a null
                    // attribute name instead of query data.
                    switch (settings.AnalysisType)
                    {
                        case AnalysisType.Profiling:
                            return new Common.Analysis.ProfilingAnalysis(_sqlCore, null, null, translator, objectCounts, parameters);
                        case AnalysisType.ProfilingTrends:
                            return new ProfilingTrendsAnalysis(_sqlCore, null, translator, objectCounts, parameters);
                        default:
                            throw UnsupportedOperation.Make("Unsupported analysis type: " + settings.AnalysisType, "Unsupported operation.");
                    }
                }

                // Written in the invariant culture so the id text does not depend on the thread's
                // culture; the context created next is built from this dictionary.
                parameters["SelectedAttributeType"] = selectedAttributeTypeId.Value.ToString(CultureInfo.InvariantCulture);

                using (var context = CreateAnalysisQueryContext(operation, viewId, parameters))
                {
                    // Settings are re-read from the context, which was created after the selected
                    // attribute id was stored in parameters.
                    settings = (ProfilingAnalysisSettings)context.Settings;

                    PrepareAnalysisQueryContext(context, viewId, settings.AttributeType, selectedAttributeTypeId.Value, parameters);

                    // Looks up the resolved attribute's name inside the context's transaction; it
                    // becomes the result's attribute name.
                    string attributeName = context.Connection.GetAttributeTypeNameById(context.Transaction, context.ModelId.Value, selectedAttributeTypeId.Value);

                    GenericAnalysis genericAnalysis;
                    switch (settings.AnalysisType)
                    {
                        case AnalysisType.Profiling:
                            //Get all the data and print it into a pivot table
                            using (SqlDataStackReader reader = context.Command.ExecuteStackReader())
                            {
                                ProgressHelper.AdvanceProgress(1);
                                genericAnalysis = new Common.Analysis.ProfilingAnalysis(_sqlCore, reader, attributeName, translator, objectCounts, parameters);
                            }
                            // The cast holds because this branch always creates a
                            // Common.Analysis.ProfilingAnalysis. When its settings force a
                            // filterable row list, the result is converted to tabular form.
                            if (((Common.Analysis.ProfilingAnalysis) genericAnalysis).Settings.ForceAnalysisResultType == AnalysisResultType.FilterableRowDataObjectList)
                            {
                                genericAnalysis = genericAnalysis.ConvertToTabularResult();
                            }

                            break;
                        case AnalysisType.ProfilingTrends:
                            {
                                // Runs the trend pivot query through the row-data analysis. Each
                                // row becomes a Category created from the reader with these
                                // settings, the object list is passed through unchanged, and the
                                // last callback supplies the ProfilingTrendsAnalysis used as the
                                // result.
                                genericAnalysis = _sqlCore.RowDataAnalysis.GetAnalysis(
                                    (cont, reader) => { return Common.Analysis.ProfilingAnalysis.Category.CreateFromDatabase(_sqlCore, reader, settings); },
                                    context,
                                    viewId,
                                    settings.AnalysisType,
                                    0,
                                    translator,
                                    parameters,
                                    objects => { return objects; },
                                    () => { return new ProfilingTrendsAnalysis(_sqlCore, attributeName, translator, objectCounts, parameters); });

                                // When more than 900 trend groups exist, a ResultExceedsMaximum
                                // message reports how many groups were returned out of the total;
                                // the analysis is still returned.
                                if (context.TotalNumberOfTrendGroups > 900)
                                {
                                    ProgressHelper.AddMessage(String.Format("The number of resulting columns exceeds the maximum of {0}. Only the first {1} columns of {2} were returned.", ((ProfilingTrendsAnalysisSettings)context.Settings).TrendMaximumCount, context.ActualNumberOfTrendGroups, context.TotalNumberOfTrendGroups), ErrorCode.ResultExceedsMaximum);
                                }

                                // Falls back to the current local time when the context has no
                                // trend start, and writes it as year-month-day text in the
                                // invariant culture.
                                genericAnalysis.Parameters["TrendStartTime"] = (context.TrendStartTime != null ? context.TrendStartTime.Value : DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            }
                            break;
                        default:
                            throw UnsupportedOperation.Make("Unsupported analysis type: " + settings.AnalysisType, "Unsupported operation.");
                    }

                    // Object counts gathered by the context replace the analysis's own counts
                    // before returning.
                    genericAnalysis.ObjectCounts.OverrideWithValuesFrom(context.ObjectCounts);

                    return genericAnalysis;
                }
            }
        }

        /// <summary>
        /// Adds the trend pivot SQL to the context. The helper chosen by attribute type returns SQL
        /// that runs first and sets the trend time range, plus a subquery of ATT_VALUE and
        /// PIVOT_ITEM rows. This method wraps that subquery in a PIVOT that counts rows per value
        /// and trend group, orders values by visible count descending, and runs it with
        /// sp_executesql. Only event attributes and case attributes linked by case id are accepted;
        /// any other type throws.
        /// </summary>
        internal void GetProfilingTrends(SqlQueryContext context, long maximumCount, ExtraAttributeType selectedAttributeType, long viewId, IDictionary<string, string> parameters)
        {
            // Example: a maximumCount of 10 gives "TOP 10"; 0 or a negative value gives no TOP, so
            // every attribute value is returned.
            string selectPart = maximumCount > 0 ? String.Format("TOP {0}", maximumCount) : "";

            context.ApplyAdditionalFilterSettings();

            ProfilingTrendsAnalysisSettings settings = (ProfilingTrendsAnalysisSettings)context.Settings;

            string timedValuesQuery;
            string startEndAndTimedValuesSql;

            switch (selectedAttributeType)
            {
                case ExtraAttributeType.EventAttribute:
                    {
                        startEndAndTimedValuesSql = GetEventStartEndAndTimedValuesSql(context, settings, out timedValuesQuery);
                        break;
                    }
                case ExtraAttributeType.CaseAttributeWithCaseIdLink:
                    {
                        startEndAndTimedValuesSql = GetCaseStartEndAndTimedValuesSql(context, settings, viewId, parameters, out timedValuesQuery);
                        break;
                    }
                default:
                    throw UnsupportedOperation.Make("Unsupported attribute type: " + selectedAttributeType, "Unsupported operation.");
            }

            // The doubled braces survive this first Format as {0} and {1}, which the second Format
            // fills later; here {0} takes the TOP clause and {1} the timed-values subquery. Single
            // quotes are then doubled because the whole query goes inside a quoted T-SQL string
            // literal. This happens before the second Format, so the quotes that Format inserts
            // stay unescaped.
            string pivotQuery = string.Format(@"
SELECT {0} 
  ATT_VALUE,
  {{1}} AS VISIBLE_COUNT, 
  {{0}}
FROM
(
  {1}
) AS SourceTable
PIVOT
(
  COUNT(SourceTable.PIVOT_ITEM)
  FOR PIVOT_ITEM IN ({{0}})
) AS PivotTable
ORDER BY VISIBLE_COUNT DESC; 
", selectPart, timedValuesQuery).Replace("'", "''");

            // The second Format turns the pivot column list into ' + @trendGroups + ' and the
            // visible count into ' + @trendSum + '. At run time the literal therefore concatenates
            // those T-SQL variables into the dynamic query. The start/end SQL is placed first so
            // its statements run before the EXEC, and @trendStartTime is passed into the dynamic
            // query as a datetime parameter.
            string sql = string.Format(@"
{1}

DECLARE @dynamicSql AS NVARCHAR(MAX);
SET @dynamicSql = '{0}';
EXEC sp_executesql @dynamicSql, N'@trendStartTime datetime', @trendStartTime
", string.Format(pivotQuery, "' + @trendGroups + '", "' + @trendSum + '"), startEndAndTimedValuesSql);

            context.AddSql(sql);
        }

        /// <summary>
        /// Picks the case-attribute helper by trend timestamp type: first event, last event, a case
        /// timestamp attribute, or the first occurrence of an event type; any other type throws.
        /// </summary>
        private string GetCaseStartEndAndTimedValuesSql(SqlQueryContext context, ProfilingTrendsAnalysisSettings settings, long viewId, IDictionary<string,string> parameters, out string timedValuesQuery)
        {
            string sql;
            switch (settings.TrendCaseTimeStampType)
            {
                case TrendTimeStampType.Start:
                    {
                        sql = GetCaseStartTimeBasedTimedValuesSql(context, settings, out timedValuesQuery);
                        break;
                    }
                case TrendTimeStampType.End:
                    {
                        sql = GetCaseEndTimeBasedTimedValuesSql(context, settings, out timedValuesQuery);
                        break;
                    }
                case TrendTimeStampType.AttributeValue:
                    {
                        sql = GetCaseCustomAttributeValueBasedTimedValuesSql(context, settings, viewId, parameters, out timedValuesQuery);
                        break;
                    }
                case TrendTimeStampType.FirstEvent:
                    {
                        sql = GetEventTypeFirstOccurrenceBasedTimedValuesSql(context, settings, out timedValuesQuery);
                        break;
                    }
                default:
                    {
                        throw UnsupportedOperation.Make("Unsupported trend case time stamp type: " + settings.TrendCaseTimeStampType, "Unsupported operation.");
                    }
            }

            return sql;
        }

        /// <summary>
        /// For event attributes, the trend range spans the start times of all events that have an
        /// activity. Every such event yields one row with its attribute value and the trend group
        /// of its start time. Because of the left join, events without a value still appear, with a
        /// null ATT_VALUE.
        /// </summary>
        private static string GetEventStartEndAndTimedValuesSql(SqlQueryContext context, ProfilingTrendsAnalysisSettings settings, out string timedValuesQuery)
        {
            string attributeTable1Alias = String.Format("PA_ATTRIBUTE_{0}_{1}_{2}", ModelObjectTypes.EVENT, context.ModelId, 1);
            // The value column is named after the selected attribute id; for example, id 42 gives
            // EA_VALUE_42.
            var caValue = String.Format("EA_VALUE_{0}", settings.SelectedAttributeTypeId.ToString(CultureInfo.InvariantCulture));

            string startEndTimesSql = string.Format(@"
SELECT 
  @trendStartTime = MIN(EVT_START_TIME),
  @trendEndTime = MAX(EVT_START_TIME) 
FROM 
  {0}
WHERE
  EVT_ACTIVITY_ID IS NOT NULL;
", context.EventTableName);

            string trendGroupsSql;
            // trendGroupsSql comes back as a format string whose {0} is filled with the timestamp
            // expression used below.
            string sql = context.GetFilteredStartEndTimesAndTrendGroupsSql(settings.TrendPeriodLevel, settings.TrendMaximumCount, startEndTimesSql, out trendGroupsSql);

            timedValuesQuery =
                string.Format(@"
  SELECT 
    {3} AS ATT_VALUE,
    ({2}) AS PIVOT_ITEM
  FROM 
    {1} AS EO
      LEFT OUTER JOIN {0} ON 
        EO.EVT_ID = {0}.EA_EVENT_ID
  WHERE
    EVT_ACTIVITY_ID IS NOT NULL 
", attributeTable1Alias, context.EventTableName, String.Format(trendGroupsSql, "EVT_START_TIME"), caValue);

            return sql;
        }

        /// <summary>
        /// For case start, each case is represented by its first event. ROW_NUMBER orders by start
        /// time with the event id as tie-breaker, so exactly one row per case has ORDR = 1. The
        /// time is the event's start time, or EVT_NEXT_START_TIME when the start time is null, and
        /// the case attribute is joined by case id.
        /// </summary>
        private static string GetCaseStartTimeBasedTimedValuesSql(SqlQueryContext context, ProfilingTrendsAnalysisSettings settings, out string timedValuesQuery)
        {
            string attributeTable1Alias = String.Format("PA_ATTRIBUTE_{0}_{1}_{2}", ModelObjectTypes.CASE, context.ModelId, 1);
            var caValue = String.Format("CA_VALUE_{0}", settings.SelectedAttributeTypeId.ToString(CultureInfo.InvariantCulture));

            string startEndTimesSql = string.Format(@"
SELECT 
  @trendStartTime = MIN(COALESCE(EVT_START_TIME, EVT_NEXT_START_TIME)),
  @trendEndTime = MAX(COALESCE(EVT_START_TIME, EVT_NEXT_START_TIME)) 
FROM 
 (
  SELECT *, ROW_NUMBER() OVER(PARTITION BY EVT_CASE_ID ORDER BY EVT_START_TIME ASC, EVT_ID ASC) AS ORDR
  FROM {0}
 ) AS T
WHERE
  T.ORDR = 1
", context.EventTableName);

            string trendGroupsSql;
            string sql = context.GetFilteredStartEndTimesAndTrendGroupsSql(settings.TrendPeriodLevel, settings.TrendMaximumCount, startEndTimesSql, out trendGroupsSql);

            timedValuesQuery =
                string.Format(@"
  SELECT 
    {3} AS ATT_VALUE,
    ({2}) AS PIVOT_ITEM
  FROM 
  (
    SELECT *, ROW_NUMBER() OVER(PARTITION BY EVT_CASE_ID ORDER BY EVT_START_TIME ASC, EVT_ID ASC) AS ORDR
    FROM {1}
  ) AS EO
      LEFT OUTER JOIN {0} ON 
        EO.EVT_CASE_ID = {0}.CA_CASE_ID
  WHERE
    EO.ORDR = 1
", attributeTable1Alias, context.EventTableName, String.Format(trendGroupsSql, "COALESCE(EVT_START_TIME, EVT_NEXT_START_TIME)"), caValue);

            return sql;
        }

        /// <summary>
        /// Same as the case-start helper but ordered descending, so ORDR = 1 is each case's last
        /// event (latest start time, highest event id on ties).
        /// </summary>
        private static string GetCaseEndTimeBasedTimedValuesSql(SqlQueryContext context, ProfilingTrendsAnalysisSettings settings, out string timedValuesQuery)
        {
            string attributeTable1Alias = String.Format("PA_ATTRIBUTE_{0}_{1}_{2}", ModelObjectTypes.CASE, context.ModelId, 1);
            var caValue = String.Format("CA_VALUE_{0}", settings.SelectedAttributeTypeId.ToString(CultureInfo.InvariantCulture));

            string startEndTimesSql = string.Format(@"
SELECT 
  @trendStartTime = MIN(COALESCE(EVT_START_TIME, EVT_NEXT_START_TIME)),
  @trendEndTime = MAX(COALESCE(EVT_START_TIME, EVT_NEXT_START_TIME)) 
FROM
 (
  SELECT *, ROW_NUMBER() OVER(PARTITION BY EVT_CASE_ID ORDER BY EVT_START_TIME DESC, EVT_ID DESC) AS ORDR
  FROM {0}
 ) AS T
WHERE
  T.ORDR = 1;
", context.EventTableName);

            string trendGroupsSql;
            string sql = context.GetFilteredStartEndTimesAndTrendGroupsSql(settings.TrendPeriodLevel, settings.TrendMaximumCount, startEndTimesSql, out trendGroupsSql);

            timedValuesQuery =
                string.Format(@"
  SELECT 
    {3} AS ATT_VALUE,
    ({2}) AS PIVOT_ITEM
  FROM 
  (
    SELECT *, ROW_NUMBER() OVER(PARTITION BY EVT_CASE_ID ORDER BY EVT_START_TIME DESC, EVT_ID DESC) AS ORDR
    FROM {1}
  ) AS EO
      LEFT OUTER JOIN {0} ON 
        EO.EVT_CASE_ID = {0}.CA_CASE_ID
  WHERE
    EO.ORDR = 1
", attributeTable1Alias, context.EventTableName, String.Format(trendGroupsSql, "COALESCE(EVT_START_TIME, EVT_NEXT_START_TIME)"), caValue);

            return sql;
        }

        /// <summary>
        /// Reads the trend time from the case attribute TrendSelectedTimeStampAttributeId. That
        /// attribute must be set and must exist on the view as a case attribute linked by case id,
        /// otherwise UnsupportedOperation is thrown. More than one match is only logged, and
        /// processing continues.
        /// </summary>
        private string GetCaseCustomAttributeValueBasedTimedValuesSql(SqlQueryContext context, ProfilingTrendsAnalysisSettings settings, long viewId, IDictionary<string, string> parameters, out string timedValuesQuery)
        {
            if (settings.TrendSelectedTimeStampAttributeId == null)
            {
                throw UnsupportedOperation.Make(String.Format("Time stamp case attribute ({0}) is not defined", "TrendSelectedTimeStampAttribute"), "Unsupported operation.");
            }

            List<AttributeType> attributeTypes = _sqlCore.GetAttributeTypes(viewId, parameters).ToList().Where(item => item.Id == settings.TrendSelectedTimeStampAttributeId.Value && item.Type == ExtraAttributeType.CaseAttributeWithCaseIdLink).ToList();

            if (!attributeTypes.Any())
            {
                throw UnsupportedOperation.Make(String.Format("Time stamp case attribute ('{0}' = {1}) does not exist", "TrendSelectedTimeStampAttribute", settings.TrendSelectedTimeStampAttributeId.Value), "Unsupported operation.");
            }

            if (attributeTypes.Count > 1)
            {
                Log.WriteLogEntry(String.Format("Multible attribute types found ('{0}' = {1})", "TrendSelectedTimeStampAttribute", settings.TrendSelectedTimeStampAttributeId.Value), ErrorCode.DuplicateAttributeName, null, 1);
            }

            string attributeTable1Alias = String.Format("PA_ATTRIBUTE_{0}_{1}_{2}", ModelObjectTypes.CASE, context.ModelId, 1);
            var caValue = String.Format("CA_VALUE_{0}", settings.SelectedAttributeTypeId.ToString(CultureInfo.InvariantCulture));
            // Column of the timestamp attribute, for example CA_VALUE_7 for id 7. TRY_CONVERT with
            // style 21 parses yyyy-mm-dd hh:mi:ss.mmm text and yields NULL, instead of an error,
            // for values it cannot convert.
            var caValueForDate = String.Format("CA_VALUE_{0}", settings.TrendSelectedTimeStampAttributeId.Value.ToString(CultureInfo.InvariantCulture));

            string startEndTimesSql = string.Format(@"
SELECT 
  @trendStartTime = MIN(TRY_CONVERT(DATETIME, {2}, 21)),
  @trendEndTime = MAX(TRY_CONVERT(DATETIME, {2}, 21)) 
FROM 
  {0}
    LEFT OUTER JOIN {1} ON
	  CA_CASE_ID = EVT_CASE_ID;
", context.EventTableName, attributeTable1Alias, caValueForDate);

            string trendGroupsSql;
            // The timed-values query below groups by case, attribute value and timestamp column,
            // so all events of a case collapse into one row and each case is counted once in the
            // pivot.
            string sql = context.GetFilteredStartEndTimesAndTrendGroupsSql(settings.TrendPeriodLevel, settings.TrendMaximumCount, startEndTimesSql, out trendGroupsSql);

            //It might not be valid to use CA_VALUE values in the CASE statements as the CA_VALUE format depends on the attribute type and
            //one giving a case its custom timestamp may not be aware of the exact format used (YYYY-MM-DD HH:MM:SS, YYYY-MM-DD or YYYY/MMMM/DD).
            timedValuesQuery =
                string.Format(@"
  SELECT 
    {3} AS ATT_VALUE,
    ({2}) AS PIVOT_ITEM
  FROM 
    {1} AS EO
      LEFT OUTER JOIN {0} ON 
        EO.EVT_CASE_ID = {0}.CA_CASE_ID
  GROUP BY EVT_CASE_ID, {3}, {4}
", attributeTable1Alias, context.EventTableName, String.Format(trendGroupsSql, String.Format("TRY_CONVERT(DATETIME, {0}, 21)", caValueForDate)), caValue, caValueForDate);

            return sql;
        }

        /// <summary>
        /// A case takes part only if it has an event whose activity id equals
        /// TrendSelectedTimeStampEventTypeId, which must be set or this throws. Its time is the
        /// earliest such event's start time: the range uses MIN per case, and the timed values take
        /// the same event via ROW_NUMBER ordered by start time, with its case attribute value.
        /// </summary>
        private static string GetEventTypeFirstOccurrenceBasedTimedValuesSql(SqlQueryContext context, ProfilingTrendsAnalysisSettings settings, out string timedValuesQuery)
        {
            if(settings.TrendSelectedTimeStampEventTypeId == null)
            {
                throw UnsupportedOperation.Make(String.Format("Time stamp event type ({0}) is not defined", "TrendSelectedTimeStampEventType"), "Unsupported operation.");
            }

            string attributeTable1Alias = String.Format("PA_ATTRIBUTE_{0}_{1}_{2}", ModelObjectTypes.CASE, context.ModelId, 1);
            var caValue = String.Format("CA_VALUE_{0}", settings.SelectedAttributeTypeId.ToString(CultureInfo.InvariantCulture));
            // The event type id is written into both queries directly as a number.
            var eventTypeId = settings.TrendSelectedTimeStampEventTypeId.Value;

            string startEndTimesSql = string.Format(@"
SELECT
  @trendStartTime = MIN(EVT_START_TIME),
  @trendEndTime = MAX(EVT_START_TIME) 
FROM
  (
    SELECT 
      MIN(EVT_START_TIME) AS EVT_START_TIME
    FROM 
      {0}
    WHERE
      EVT_ACTIVITY_ID = {1}
    GROUP BY
      EVT_CASE_ID
  ) AS x;
", context.EventTableName, eventTypeId);

            string trendGroupsSql;
            string sql = context.GetFilteredStartEndTimesAndTrendGroupsSql(settings.TrendPeriodLevel, settings.TrendMaximumCount, startEndTimesSql, out trendGroupsSql);
            
            timedValuesQuery =
                string.Format(@"
  SELECT 
    {3} AS ATT_VALUE,
    ({2}) AS PIVOT_ITEM
  FROM
    (
      SELECT 
        EVT_START_TIME,
	    {3},
	    ROW_NUMBER() OVER (PARTITION BY EVT_CASE_ID ORDER BY EVT_START_TIME) AS ROW_ORDER
      FROM 
        {1} AS EO
          LEFT OUTER JOIN {0} ON 
            EO.EVT_CASE_ID = {0}.CA_CASE_ID
	  WHERE
	    EO.EVT_ACTIVITY_ID = {4}
    ) AS x
  WHERE
    ROW_ORDER = 1
", attributeTable1Alias, context.EventTableName, String.Format(trendGroupsSql, "EVT_START_TIME"), caValue, eventTypeId);

            return sql;
        }
    }
}
