/*
 * Turns a view and a parameter set into T-SQL over cases and their events. The instance methods
 * fill a SqlQueryContext: they apply the selection, append a case-listing query, and resolve
 * hidden ids for the row-data analysis that maps rows to CaseObjects. The static helpers build SQL
 * fragments in strings passed by ref, such as CTEs, joins, columns, initialization and
 * finalization scripts, which callers concatenate in order. The public static GetCaseIdsHaving*
 * methods each run a standalone batch that returns distinct case ids, and they share the hidden
 * case, variation and event type filters built by InitializeFiltersForCaseIdQuery.
 */
using System;
using System.Collections.Generic;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Linq;
using SqlType = System.Data.SqlDbType;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
    /// <summary>
    /// Handles analyzing cases.
    /// </summary>
    public class CaseAnalysis
    {
        /// <summary>
        /// Set once in the constructor. It supplies GetHiddenIds and RowDataAnalysis, and it is
        /// handed on to each analysis result object this class creates.
        /// </summary>
        private readonly SqlCore _sqlCore;

        /// <summary>
        /// Returns a new case analysis for given core.
        /// </summary>
        /// <param name="sqlCore"></param>
        public CaseAnalysis(SqlCore sqlCore)
        {
            _sqlCore = sqlCore;
        }

        /// <summary>
        /// Creates a new query context for case analysis.
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="viewId"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        internal static SqlQueryContext CreateAnalysisQueryContext(SqlDatabaseOperation operation, long viewId, IDictionary<string, string> parameters = null)
        {
            // Wraps the view id, the raw parameters and the operation in a new context.
            // GetAnalysis disposes it through a using block, while GetAnalysisWithReaderAction
            // passes this call as a factory delegate.
            return new SqlQueryContext(viewId, parameters, operation, true);
        }

        /// <summary>
        /// Prepares analysis query context.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="viewId"></param>
        /// <param name="hiddenEventTypes"></param>
        /// <param name="flags"></param>
        /// <param name="parameters"></param>
        /// <param name="acceptedCases"></param>
        /// <param name="forExport"></param>
        internal void PrepareAnalysisQueryContext(SqlQueryContext context, long viewId, ref HashSet<long> hiddenEventTypes, GetCasesFlags flags = 0, IDictionary<string, string> parameters = null, IEnumerable<long> acceptedCases = null, bool forExport = false)
        {
            // A null context makes the whole method a no-op: no SQL is appended and
            // hiddenEventTypes is left exactly as passed in.
            if (context == null)
            {
                return;
            }

            ObjectSelection destinationSelection = context.GetObjectSelection(viewId, parameters);
            // Materializes the accepted ids once. A caller-supplied long[] is reused as is and any
            // other sequence is copied. For null input the result is an empty array, which the
            // next block never reads because it checks acceptedCases itself.
            long[] acceptedCasesArray = acceptedCases as long[] ?? ((acceptedCases ?? Enumerable.Empty<long>()).ToArray());

            if (acceptedCases != null)
            {
                // Accepted cases widen the selection rather than replace it. With no case
                // selection yet they become the selection, otherwise they are appended with
                // Concat, which does not remove duplicates. Example: existing {5, 7} plus accepted
                // {7, 9} gives 5, 7, 7, 9.
                destinationSelection.Cases = destinationSelection.Cases == null ? acceptedCasesArray : destinationSelection.Cases.Concat(acceptedCasesArray);
            }

            // The selection is registered on the context before any case SQL is generated below,
            // so the query text is built after the context has seen the final case list.
            context.ApplySelection(destinationSelection, context.GetOrdersInVariations, true);

            // The cast assumes the context was created for case analysis. Any other settings type
            // throws InvalidCastException here, before any SQL is added.
            CaseAnalysisSettings settings = (CaseAnalysisSettings)context.Settings;

            // For an ids-only request the limit becomes 0, and a zero limit later produces no TOP
            // clause, so every matching id is returned. Otherwise the configured maximum applies,
            // e.g. 500 becomes TOP 500.
            long maximumCount = (flags & GetCasesFlags.IdsOnly) == GetCasesFlags.IdsOnly ? 0 : settings.MaximumCount;

            // The three selection strings hold comma-separated attribute or activity ids, or "*"
            // for all. An empty value, which is the default, means that group of columns is not
            // added at all.
            string selectedActivityCounts = Functions.GetParameterValue(parameters, "SelectedActivityCounts", "");
            string selectedEventAttributes = Functions.GetParameterValue(parameters, "SelectedEventAttributes", "");
            string selectedCaseAttributes = Functions.GetParameterValue(parameters, "SelectedCaseAttributes", "");
            bool showVariationPaths = Functions.GetParameterValue(parameters, "ShowVariationPaths", false);
            bool showAllCases = Functions.GetParameterValue(parameters, "ShowAllCases", false);

            // The export path only honours the case attribute selection and reads its rows from
            // the forced case id table. Activity counts, event attributes, variation paths and
            // ShowAllCases affect only the normal listing.
            if (forExport)
            {
                GetCasesForExport(context, flags, selectedCaseAttributes, maximumCount);
            }
            else
            {
                GetCases(context, flags, selectedActivityCounts, selectedEventAttributes, selectedCaseAttributes, showVariationPaths, showAllCases, maximumCount);
            }

            // Hidden ids are resolved only when the caller supplied a set. A null set ends the
            // method after the query has been queued.
            if (hiddenEventTypes == null)
            {
                return;
            }

            // These two sets are created fresh on every call and are local to it. Only
            // hiddenEventTypes remains visible to the caller after GetHiddenIds returns.
            HashSet<long> hiddenShownEventTypes = new HashSet<long>();
            HashSet<long> hiddenSelectedEventTypes = new HashSet<long>();

            // Runs on the context's own connection and transaction, so the hidden-id lookup sees
            // the same data as the query being prepared.
            _sqlCore.GetHiddenIds(context.Connection, context.Transaction, viewId, hiddenEventTypes, hiddenShownEventTypes, hiddenSelectedEventTypes);
        }

        /// <summary>
        /// Returns analysis for cases.
        /// </summary>
        /// <returns></returns>
        public GenericAnalysis GetAnalysis(SqlDatabaseOperation operation, long modelId, long viewId, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters = null)
        {
            // The context is disposed when this block ends, so the analysis, including the
            // row-reading lambda, has to finish inside it.
            using (SqlQueryContext context = CreateAnalysisQueryContext(operation, viewId, parameters))
            {
                // This same set instance is passed through PrepareAnalysisQueryContext to
                // GetHiddenIds and is captured by the row lambda below, so every CaseObject is
                // built against the hidden ids gathered during preparation.
                HashSet<long> hiddenActivities = new HashSet<long>();
                PrepareAnalysisQueryContext(context, viewId, ref hiddenActivities, 0, parameters);
                if (context == null)
                {
                    return new AnalysisRowData(_sqlCore, translator, AnalysisType.Cases, objectCounts, parameters);
                }

                // The MaximumCount parameter defaults to 1000. The effective row limit is the
                // smaller of that value and the visible case count, and a missing count is treated
                // as 0. Example: 1000 requested with 250 visible cases gives 250; with
                // NVisibleCases null it gives 0.
                long maximumCount = Functions.GetParameterValue(parameters, "MaximumCount", 1000);
                long maximumCaseCountCalc = Math.Min(maximumCount, objectCounts.NVisibleCases ?? 0L);

                // RowDataAnalysis runs the prepared context. The first lambda turns each reader
                // row into a CaseObject, and the last lambda creates the result object only when
                // RowDataAnalysis needs it.
                GenericAnalysis ret = _sqlCore.RowDataAnalysis.GetAnalysis(
                    (cont, reader) => CaseObject.CreateFromDatabase(reader, hiddenActivities), 
                    context, viewId, AnalysisType.Cases, maximumCaseCountCalc, translator, 
                    parameters, null, 
                    () => new Analysis.CaseAnalysis(_sqlCore, translator, objectCounts, parameters));

                // Counts gathered while the query ran replace the values passed in, so the
                // returned object reflects this query rather than the caller's snapshot.
                ret.ObjectCounts.OverrideWithValuesFrom(context.ObjectCounts);

                return ret;
            }
        }

        /// <summary>
        /// A streaming variant that builds no analysis result itself. It passes the context
        /// factory, the preparation step and the row mapping to RowDataAnalysis as delegates, and
        /// the result table goes to resultHandlingAction. The analysis object here is created with
        /// null object counts.
        /// </summary>
        internal void GetAnalysisWithReaderAction(SqlDatabaseOperation operation, long viewId, Translator translator, Action<SimpleDataTable> resultHandlingAction, IDictionary<string, string> parameters)
        {
            // A local is needed because a lambda cannot capture a ref parameter. The preparation
            // lambda passes it by ref to PrepareAnalysisQueryContext, and the mapping lambda reads
            // the same instance.
            HashSet<long> hiddenActivities = new HashSet<long>();

            _sqlCore.RowDataAnalysis.GetAnalysisWithReaderAction(new Analysis.CaseAnalysis(_sqlCore, translator, null, parameters), viewId, AnalysisType.Cases, 
                () => CreateAnalysisQueryContext(operation, viewId, parameters),
                context => PrepareAnalysisQueryContext(context, viewId, ref hiddenActivities, 0, parameters), 
                (context, reader) => CaseObject.CreateFromDatabase(reader, hiddenActivities),
                resultHandlingAction);
        }

        /// <summary>
        /// Builds a per-model attribute table name from the object type, the model id and a fixed
        /// trailing 1. Example: ("CASE", 42) gives PA_ATTRIBUTE_CASE_42_1.
        /// </summary>
        private static string GetAttributeTableName(string objectType, long modelId)
        {
            return String.Format("PA_ATTRIBUTE_{0}_{1}_{2}", objectType, modelId, 1);
        }

        /// <summary>
        /// Adds a filter that keeps only cases whose case attribute value is among the selected
        /// categories, or is null when nulls are selected. When useWiths is set, the subquery
        /// becomes a CTE named PA_CASE_IN_CATEGORY; otherwise it is inlined as a derived table. In
        /// both cases an INNER JOIN on joinTargetCaseFieldName is appended to sqlExtraCaseFilters.
        /// </summary>
        private static void ApplySingleCaseAttributeValueCategoryFilter(SqlConnection connection, 
            SqlTransaction transaction, Action<SqlParameter> addSqlParameterAction, string attributeValueCategories, long modelId, 
            ref string sqlExtraWiths,
            ref string sqlExtraCaseFilters, ref string sqlExtraInitialization, ref string sqlExtraFinalization,
            out long categoryAttributeTypeId, string joinTargetCaseFieldName, string caseIdTableName, bool useWiths)
        {
            long categoryAttributeModelId;
            bool includeNullValues;
            bool hasNonNullValueCategories;
            string temporaryTableName;
            // When parsing fails, nothing is appended. That happens for an attribute type with no
            // model, where the type id is reset to 0, or for a null category list, where the
            // parsed type id is kept.
            if (!ParseAttributeCategories(connection, transaction, addSqlParameterAction, attributeValueCategories,
                ref sqlExtraInitialization, ref sqlExtraFinalization, out categoryAttributeTypeId, out categoryAttributeModelId, out includeNullValues, out hasNonNullValueCategories, out temporaryTableName))
            {
                return;
            }
            // The LEFT OUTER JOIN keeps cases that have no attribute row, so they can still
            // satisfy the IS NULL branch. The attribute table comes from the attribute type's own
            // model id. Example: type 12, values {"A"}, nulls included gives WHERE
            // (CAST(CA_VALUE_12 ...) IN (SELECT VALUE_1 FROM tmp) OR CA_VALUE_12 IS NULL). With
            // only nulls selected, just the IS NULL test remains.
            string caseValueJoin = String.Format(@"
-- PASQLCore ApplySingleCaseAttributeValueCategoryFilter
(
SELECT 
  CAS_ID
FROM
  {4}
  LEFT OUTER JOIN 
  {0} ON 
      CA_CASE_ID = CAS_ID

  WHERE ( {1}
  {2} {3})
)
",
    GetAttributeTableName("CASE", categoryAttributeModelId), 
    hasNonNullValueCategories ? GetFilterAttributeValue(AttributeCategoryFilter.Case, categoryAttributeTypeId, temporaryTableName, ref sqlExtraInitialization) : "",
    hasNonNullValueCategories && includeNullValues ? " OR " : "", 
    includeNullValues ? String.Format(" CA_VALUE_{0} IS NULL", categoryAttributeTypeId) : "",
    caseIdTableName);
            // The CTE fragment carries no WITH keyword of its own. A comma separator is chosen
            // based on whether sqlExtraWiths already holds a CTE, so several filters chain as "X
            // AS (...), Y AS (...)".
            if (useWiths)
            {
                sqlExtraWiths += String.Format(@"
{0}PA_CASE_IN_CATEGORY AS {1}
", sqlExtraWiths.IfNotEmptyReturn(",", ""), caseValueJoin);
                sqlExtraCaseFilters += String.Format(@"
INNER JOIN PA_CASE_IN_CATEGORY ON {0} = PA_CASE_IN_CATEGORY.CAS_ID 
", joinTargetCaseFieldName);
            }
            else 
            {
                // Inlining under the same alias keeps the join condition text identical to the CTE
                // branch, so later SQL can refer to PA_CASE_IN_CATEGORY.CAS_ID either way.
                sqlExtraCaseFilters += String.Format(@"
INNER JOIN {0} AS PA_CASE_IN_CATEGORY ON {1} = PA_CASE_IN_CATEGORY.CAS_ID 
", caseValueJoin, joinTargetCaseFieldName);
            }
        }

        /// <summary>
        /// First appends the script that widens the value table to the initialization SQL, then
        /// returns an IN predicate. It tests CA_VALUE_&lt;type&gt; for case filters and
        /// EA_VALUE_&lt;type&gt; for both event kinds. Both sides are cast to NVARCHAR(4000), so
        /// the match is a text comparison.
        /// </summary>
        private static string GetFilterAttributeValue(AttributeCategoryFilter attributeType, long categoryAttributeTypeId, string temporaryTableName, ref string sqlExtraInitialization)
        {
            InitializeAttributeValueTable(attributeType, temporaryTableName, ref sqlExtraInitialization);

            return String.Format(@"
      CAST ({1}{2} as  NVARCHAR(4000)) IN (SELECT VALUE_1 FROM {0}) 
", temporaryTableName, attributeType == AttributeCategoryFilter.Case ? "CA_VALUE_" : "EA_VALUE_", categoryAttributeTypeId);
        }

        /// <summary>
        /// Lets text selections match values stored in other formats. It copies each value as text
        /// into a scratch table, adds its ISO 8601 (style 126) datetime form and its float form,
        /// copies the non-null rows back into the original table, and drops the scratch table.
        /// TRY_CONVERT gives NULL for values that don't parse, and the IS NOT NULL filter drops
        /// those. The original values are also copied back, so each appears twice.
        /// </summary>
        private static void InitializeAttributeValueTable(AttributeCategoryFilter attributeType, string temporaryTableName, ref string sqlExtraInitialization)
        {
            // Each filter kind gets its own scratch table name, so case, event and end-event
            // scripts can sit in one initialization batch. #tmp3 remains only for values outside
            // the three listed kinds. The DROP at the end of each script frees the name for any
            // later script of the same kind.
            string tempTableName = "#tmp3";
            switch (attributeType)
            {
                case AttributeCategoryFilter.Case:
                    tempTableName = "#tmp3Case";
                    break;
                case AttributeCategoryFilter.Event:
                    tempTableName = "#tmp3Event";
                    break;
                case AttributeCategoryFilter.EndEvent:
                    tempTableName = "#tmp3EndEvent";
                    break;
            }

            // All three inserts read the original table before anything is copied back, so the
            // converted forms are never converted a second time.
            sqlExtraInitialization += String.Format(@"
CREATE TABLE {1} (
  VALUE_1 SQL_VARIANT
)

INSERT INTO {1}(VALUE_1) 
SELECT CAST(VALUE_1 as NVARCHAR(4000)) FROM {0}

INSERT INTO {1}(VALUE_1) 
SELECT CAST(TRY_CONVERT(datetime, VALUE_1, 126) as NVARCHAR(40)) FROM {0} 

INSERT INTO {1}(VALUE_1) 
SELECT CAST(TRY_CONVERT(float, VALUE_1) as NVARCHAR(40)) FROM {0} 

INSERT INTO {0}(VALUE_1) 
SELECT VALUE_1 FROM {1} WHERE VALUE_1 IS NOT NULL
DROP TABLE  {1};

",
temporaryTableName, tempTableName);
        }

        /// <summary>
        /// Splits the selection string into a value list, the attribute type id and the two null
        /// flags. It then resolves the attribute's model id and copies the values into a temporary
        /// table, appending its creation and cleanup SQL and handing its parameters to
        /// addSqlParameterAction. It returns false without creating a table when the model id is 0
        /// or the list is null. The out parameters are assigned before the call so every path
        /// leaves them set.
        /// </summary>
        private static bool ParseAttributeCategories(SqlConnection connection, 
            SqlTransaction transaction, Action<SqlParameter> addSqlParameterAction, string attributeValueCategories,
            ref string sqlExtraInitialization, ref string sqlExtraFinalization, out long categoryAttributeTypeId, out long categoryAttributeModelId,
            out bool includeNullValues, out bool hasNonNullValueCategories, out string temporaryTableName)
        {
            includeNullValues = false;
            hasNonNullValueCategories = false;
            temporaryTableName = null;
            List<string> categories = Utils.GetAttributeValuesFromAttributeValueSelection(attributeValueCategories, out categoryAttributeTypeId,
                out includeNullValues, out hasNonNullValueCategories);

            // This extra database query runs on the caller's connection and transaction. A result
            // of 0 is treated as an unknown attribute type.
            categoryAttributeModelId = SqlUtils.GetModelIdForAttributeType(connection, transaction, categoryAttributeTypeId);
            if (categoryAttributeModelId == 0)
            {
                categoryAttributeTypeId = 0;
                return false;
            }

            if (categories == null)
            {
                return false;
            }

            
            // Only the returned table name is valid in later predicates. Its creation and drop
            // scripts go into the caller's initialization and finalization strings.
            temporaryTableName = SqlUtils.CopyStringListToTemporaryTable("PA_TABLETYPE_SQLVariant", categories, "SQL_VARIANT",
                ref sqlExtraInitialization, ref sqlExtraFinalization, out SqlParameter[] sqlParameters);
            // Each generated parameter goes through the caller's action, for example List.Add, so
            // it ends up on whatever command the caller builds later.
            sqlParameters.Each(addSqlParameterAction);

            return true;
        }

        /// <summary>
        /// Event counterpart of the case filter. A case passes when any of its events listed in
        /// eventIdTableName has a matching attribute value, and DISTINCT collapses multiple
        /// matching events into one case id. filterType chooses the scratch table and the CTE or
        /// alias name, so event and end-event filters can both be present in the same query.
        /// </summary>
        private static void ApplySingleEventAttributeValueCategoryFilter(SqlConnection connection,
            SqlTransaction transaction, Action<SqlParameter> addSqlParameterAction, AttributeCategoryFilter filterType, string attributeValueCategories,
            ref string sqlExtraWiths,
            ref string sqlExtraEventFilters, ref string sqlExtraInitialization, ref string sqlExtraFinalization,
            out long categoryAttributeTypeId, string joinTargetCaseFieldName, string eventIdTableName, bool useWiths)
        {
            long categoryAttributeModelId;
            bool includeNullValues;
            bool hasNonNullValueCategories;
            string temporaryTableName;
            if (!ParseAttributeCategories(connection, transaction, addSqlParameterAction, attributeValueCategories,
                ref sqlExtraInitialization, ref sqlExtraFinalization, out categoryAttributeTypeId, out categoryAttributeModelId, out includeNullValues, out hasNonNullValueCategories, out temporaryTableName))
            {
                return;
            }
            // Events with no attribute row survive the LEFT OUTER JOIN and can match only the IS
            // NULL branch. Example: type 7, values {"X"}, no nulls gives WHERE (CAST(EA_VALUE_7
            // ...) IN (SELECT VALUE_1 FROM tmp)).
            string eventValueJoin = String.Format(@"
-- PASQLCore ApplySingleEventAttributeValueCategoryFilter
(
SELECT 
  DISTINCT(EVENT_IDS.EVT_CASE_ID) AS CAS_ID
FROM
  {1} AS EVENT_IDS
    LEFT OUTER JOIN {0}
      ON EA_EVENT_ID = EVENT_IDS.EVT_ID
 WHERE ( {2}
 {3} {4})
)
",
    GetAttributeTableName("EVENT", categoryAttributeModelId), eventIdTableName, hasNonNullValueCategories ? GetFilterAttributeValue(filterType, categoryAttributeTypeId, temporaryTableName, ref sqlExtraInitialization) : "",
    hasNonNullValueCategories && includeNullValues ? " OR " : "", includeNullValues ? String.Format(" EA_VALUE_{0} IS NULL", categoryAttributeTypeId) : "");
            // The name must differ per kind because both fragments can be added to the same WITH
            // list and the same join chain.
            string eventAttributeCategoryTableName = filterType == AttributeCategoryFilter.Event ? "PA_EVENT_IN_CATEGORY" : "PA_END_EVENT_IN_CATEGORY";
            if (useWiths)
            {
                sqlExtraWiths += String.Format(@"
{0}{1} AS {2}
", sqlExtraWiths.IfNotEmptyReturn(",", ""), eventAttributeCategoryTableName, eventValueJoin);
                // NULLIF(x, 0) IS NOT NULL drops rows whose target case id is 0 or NULL before the
                // equality test is applied.
                sqlExtraEventFilters += String.Format(@"
INNER JOIN {1} ON (NULLIF({0}, 0) IS NOT NULL) AND ({0} = {1}.CAS_ID) 
", joinTargetCaseFieldName, eventAttributeCategoryTableName);
            }
            else
            {
                sqlExtraEventFilters += String.Format(@"
INNER JOIN {0} AS {2} ON (NULLIF({1}, 0) IS NOT NULL) AND ({1} = {2}.CAS_ID) 
", eventValueJoin, joinTargetCaseFieldName, eventAttributeCategoryTableName);
            }
        }


        /// <summary>
        /// A convenience overload that never uses CTEs. It passes an empty private accumulator and
        /// useWiths false, so every subquery is inlined into sqlExtraCaseFilters and nothing needs
        /// a WITH clause.
        /// </summary>
        internal static void ApplyAttributeValueCategoryFilter(SqlConnection connection, 
            SqlTransaction transaction, Action<SqlParameter> addSqlParameterAction, IDictionary<string, string> attributeValueCategories, long modelId, 
            ref string sqlExtraCaseFilters,
            out string sqlExtraInitialization, ref string sqlExtraFinalization, out long categoryCaseAttributeTypeId,
            out long categoryStartEventAttributeTypeId, out long categoryEndEventAttributeTypeId, string joinTargetCaseFieldName, string caseIdTableName, string eventIdTableName)
        {
            string sqlExtraWiths = "";
            ApplyAttributeValueCategoryFilter(connection, 
            transaction, addSqlParameterAction, attributeValueCategories, modelId, 
ref sqlExtraWiths, 
ref sqlExtraCaseFilters, 
out sqlExtraInitialization, 
ref sqlExtraFinalization, 
out categoryCaseAttributeTypeId,
out categoryStartEventAttributeTypeId, 
out categoryEndEventAttributeTypeId, 
joinTargetCaseFieldName,
caseIdTableName,
eventIdTableName, 
false);
        }

        /// <summary>
        /// Resets every output, then applies up to three filters read from the keys
        /// SelectedCaseAttributeValues, SelectedEventAttributeValues and
        /// SelectedEndEventAttributeValues, skipping any key that is missing or empty. The event
        /// joins also go into sqlExtraCaseFilters. Type ids for skipped filters stay 0.
        /// Initialization starts empty here, while finalization is appended to.
        /// </summary>
        internal static void ApplyAttributeValueCategoryFilter(SqlConnection connection, 
            SqlTransaction transaction, Action<SqlParameter> addSqlParameterAction, IDictionary<string, string> attributeValueCategories, long modelId, 
            ref string sqlExtraWiths,
            ref string sqlExtraCaseFilters,
            out string sqlExtraInitialization, ref string sqlExtraFinalization, out long categoryCaseAttributeTypeId,
            out long categoryStartEventAttributeTypeId, out long categoryEndEventAttributeTypeId, string joinTargetCaseFieldName, string caseIdTableName, string eventIdTableName, bool useWiths = true)
        {
            categoryCaseAttributeTypeId = 0;
            categoryStartEventAttributeTypeId = 0;
            categoryEndEventAttributeTypeId = 0;
            sqlExtraInitialization = "";

            // For a null dictionary every out value stays zero or empty and the ref strings are
            // returned unchanged.
            if (attributeValueCategories == null)
            {
                return;
            }
            string attributeValueCategory;
            // Each filter may append to the initialization and finalization strings in turn, so
            // the order below is the order in which their scripts run.
            if (attributeValueCategories.TryGetValue("SelectedCaseAttributeValues", out attributeValueCategory) && !String.IsNullOrEmpty(attributeValueCategory))
            {
                ApplySingleCaseAttributeValueCategoryFilter(connection, 
                transaction, addSqlParameterAction, attributeValueCategory, modelId,
ref sqlExtraWiths,
ref sqlExtraCaseFilters, ref sqlExtraInitialization, ref sqlExtraFinalization, out categoryCaseAttributeTypeId,
joinTargetCaseFieldName, caseIdTableName, useWiths);
            }
            if (attributeValueCategories.TryGetValue("SelectedEventAttributeValues", out attributeValueCategory) && !String.IsNullOrEmpty(attributeValueCategory))
            {
                ApplySingleEventAttributeValueCategoryFilter(connection, 
                transaction, addSqlParameterAction, AttributeCategoryFilter.Event, attributeValueCategory,
ref sqlExtraWiths,
ref sqlExtraCaseFilters, ref sqlExtraInitialization, ref sqlExtraFinalization, out categoryStartEventAttributeTypeId, 
joinTargetCaseFieldName, eventIdTableName, useWiths);
            }
            if (attributeValueCategories.TryGetValue("SelectedEndEventAttributeValues", out attributeValueCategory) && !String.IsNullOrEmpty(attributeValueCategory))
            {
                ApplySingleEventAttributeValueCategoryFilter(connection, 
                transaction, addSqlParameterAction, AttributeCategoryFilter.EndEvent, attributeValueCategory,
ref sqlExtraWiths,
ref sqlExtraCaseFilters, ref sqlExtraInitialization, ref sqlExtraFinalization, out categoryEndEventAttributeTypeId,
joinTargetCaseFieldName, eventIdTableName, useWiths);
            }
        }
        

        /// <summary>
        /// Adds one column per attribute type, aliased CAS_EXTRA_&lt;id&gt; or
        /// EVT_EXTRA_&lt;id&gt;, plus a single LEFT OUTER JOIN of the model's attribute table on
        /// matchTarget. For case attributes in an event log, CAS_NAME is added first, and the view
        /// id is dropped so attribute types are looked up by model only.
        /// </summary>
        internal static void ApplyExtraAttributeColumns(SqlConnection connection, SqlTransaction transaction, 
            long? viewId, long modelId, ref string sqlExtraDataColumns, ref string sqlExtraDataJoins, ExtraAttributeType attributeType, string matchTarget, string tableAliasSuffix = "",
            IEnumerable<long> shownIds = null, bool forEventLog = false)
        {
            if (attributeType == ExtraAttributeType.Case && forEventLog)
            {
                sqlExtraDataColumns += ",CAS_NAME";
            }

            string extraAttributeFieldPrefix = attributeType == ExtraAttributeType.Case ? "CAS_EXTRA_" : "EVT_EXTRA_";
            string caseOrEventIdField = attributeType == ExtraAttributeType.Case ? "CA_CASE_ID" : "EA_EVENT_ID";
            string attributeColumnName = attributeType == ExtraAttributeType.Case ? "CA_VALUE_" : "EA_VALUE_";
            string attributeTableName = GetAttributeTableName(attributeType == ExtraAttributeType.Case ? "CASE" : "EVENT", modelId);
            List<long> selectedAtyIds;
            // Passing a null view id for event logs makes the lookup depend on the model alone.
            List<long> atyIds = GetAttributeColumnIds(connection, transaction, forEventLog ? (long?) null : viewId, modelId, attributeType, shownIds, out selectedAtyIds);

            // Without any matching attribute type, neither the join nor any column is added, so
            // callers can append the fragments unconditionally.
            if (atyIds.Any())
            {
                sqlExtraDataJoins += string.Format(@"
-- PASQLCore ApplyExtraAttributeColumns
LEFT OUTER JOIN {0} ON 
  {0}.{2} = {1}
", attributeTableName, matchTarget, caseOrEventIdField);

                // With no shownIds every returned type is used. Otherwise both lists hold the same
                // filtered ids in reader order (see ReadSelectedAttributeTypeIds). Example: case
                // types 3 and 8 give ", [CA_VALUE_3] AS CAS_EXTRA_3, [CA_VALUE_8] AS CAS_EXTRA_8".
                sqlExtraDataColumns += shownIds == null ? 
                    String.Join("", atyIds.Select(item => String.Format(", [{0}{1}] AS {2}", attributeColumnName, item, extraAttributeFieldPrefix + item))) :
                    String.Join("", selectedAtyIds.Select(item => String.Format(", [{0}{1}] AS {2}", attributeColumnName, item, extraAttributeFieldPrefix + item)));
            }
        }

        /// <summary>
        /// Reads ATY_ID values restricted by ATY_TYPE equal to the enum's integer value. The last
        /// argument is true only when no shown ids were given. The reader is disposed once the ids
        /// have been read.
        /// </summary>
        private static List<long> GetAttributeColumnIds(SqlConnection connection, SqlTransaction transaction, long? viewId, long modelId, ExtraAttributeType attributeType,
            IEnumerable<long> shownIds, out List<long> selectedAtyIds)
        {
            using (SqlDataReader reader = SqlUtils.GetAttributeTypesQueryCommand(connection, transaction, viewId, modelId,
                    "ATY_ID", $"ATY_TYPE = {(int)attributeType}", shownIds == null).ExecuteReader())
            {
                return ReadSelectedAttributeTypeIds(reader, shownIds, out selectedAtyIds);
            }
        }

        /// <summary>
        /// Keeps ids in reader order. With showIds null every id is kept and selectedAtyIds stays
        /// empty. Otherwise only ids found in showIds go into both lists, and repeated entries in
        /// showIds do not repeat the output. Contains is evaluated once per row.
        /// </summary>
        private static List<long> ReadSelectedAttributeTypeIds(SqlDataReader reader, IEnumerable<long> showIds, out List<long> selectedAtyIds)
        {
            selectedAtyIds = new List<long>();
            List<long> atyIds = new List<long>();
            while (reader.Read())
            {
                long atyId = reader.GetInt64(0);
                if (showIds == null || showIds.Contains(atyId))
                {
                    if (showIds != null)
                    {
                        selectedAtyIds.Add(atyId);
                    }
                    atyIds.Add(atyId);
                }
            }

            return atyIds;
        }

        /// <summary>
        /// Event values are many per case, so an initialization script builds #tmp2 with one row
        /// per case (SEA_CASE_ID). It holds one semicolon-joined column per attribute type, and the
        /// data joins attach #tmp2 to PA_CASE. The returned initialization still contains a {0}
        /// placeholder for the event table, which GetCases fills in.
        /// </summary>
        private static void ApplyExtraEventAttributeColumns(SqlConnection connection, SqlTransaction transaction, 
            long? viewId, long modelId, out string sqlExtraInitialization, ref string sqlExtraDataColumns, ref string sqlExtraDataJoins,
            IEnumerable<long> shownIds = null)
        {
            sqlExtraInitialization = "";
            string attributeColumnName = "EA_VALUE_";
            List<long> selectedAtyIds;
            List<long> atyIds = GetAttributeColumnIds(connection, transaction, viewId, modelId, ExtraAttributeType.Event, shownIds, out selectedAtyIds);
            string attributeTableName = GetAttributeTableName("EVENT", modelId);

            // The [EA_VALUE_<id>] names resolve to #tmp2's identically named columns, because the
            // event attribute table itself is never joined into the outer query.
            sqlExtraDataColumns += String.Join("", atyIds.Select(item => String.Format(", [{0}{1}] AS {2}", attributeColumnName, item, "EVT_EXTRA_" + item)));

            if (atyIds.Any())
            {                                        
                // Get event attributes into a single column so they are included in groupings:
                // First find concanoted values
                sqlExtraInitialization += String.Format(@"
-- PASQLCore ApplyExtraEventAttributeColumns
SELECT 
  e2.EVT_CASE_ID AS SEA_CASE_ID,
{0}
INTO
  #tmp2
FROM
    {{0}} AS e2
GROUP BY e2.EVT_CASE_ID;

", String.Join(",", atyIds.Select(item => string.Format(@"
STUFF(
   (SELECT ';' + rtrim(convert(NVARCHAR(MAX), [{1}{2}]))
  FROM
    {{0}} AS e3
      LEFT OUTER JOIN {0} AS a ON
        EVT_ID = EA_EVENT_ID
  WHERE e3.EVT_CASE_ID = e2.EVT_CASE_ID
  GROUP BY [{1}{2}]
  FOR XML PATH('')),1,1,'') AS [{1}{2}]

", attributeTableName, attributeColumnName, item))));

                // Then join the cached results
                sqlExtraDataJoins += String.Format(@"
LEFT OUTER JOIN #tmp2 
AS Selected_Event_Attributes 
  ON Selected_Event_Attributes.SEA_CASE_ID = {0}.CAS_ID
", "PA_CASE");
            }

        }

        /// <summary>
        /// Adds the case's VAR_HASH_STRING. The LEFT join keeps cases without a matching variation,
        /// whose column is then NULL, and the model id is embedded as a literal.
        /// </summary>
        private static void ApplyExtraVariationPathColumn(long modelId, ref string sqlExtraDataColumns, ref string sqlExtraDataJoins)
        {
            sqlExtraDataColumns += String.Format(", {0}.VAR_HASH_STRING", "PA_VARIATION");

            sqlExtraDataJoins += String.Format(@"
LEFT OUTER JOIN {0}
  ON {0}.VAR_MODEL_ID = {1} AND {2}.CAS_VARIATION_ID = {0}.VAR_ID", "PA_VARIATION", modelId, "PA_CASE");
        }

        /// <summary>
        /// Returns the distinct case ids of the context's event table, so cases with no rows in
        /// that table don't appear. TOP is added only for a positive limit.
        /// </summary>
        private static void GetCaseIdsOnly(SqlQueryContext context, long maximumCount)
        {
            context.AddSql(string.Format(@"
SELECT
  {1}
  DISTINCT EVT_CASE_ID AS CAS_ID
FROM
  {0}
", context.EventTableName, maximumCount > 0 ? $"TOP {maximumCount}" : ""));
        }

        internal static void GetCases(SqlQueryContext context, GetCasesFlags flags, string shownActivityCounts, string shownEventAttributes, string shownCaseAttributes, bool showVariationPaths, bool showAllCases, long maximumCount)
        {
            SqlConnection connection = context.Connection;
            SqlTransaction transaction = context.Transaction;
            long? modelId = context.ModelId;

            // Ids-only requests return before any extra column work or model id access.
            if ((flags & GetCasesFlags.IdsOnly) == GetCasesFlags.IdsOnly)
            {
                GetCaseIdsOnly(context, maximumCount);
                return;
            }

            string sqlExtraDataColumns = "";
            string sqlExtraDataJoins = "";

            if (!String.IsNullOrEmpty(shownActivityCounts))
            {
                // "*" becomes null, meaning all activities. Otherwise each comma-separated part is
                // trimmed and parsed, lazily, when AddEventTypeColumns enumerates it. Example: "3,
                // 5" gives 3 and 5; a non-numeric part throws FormatException.
                IEnumerable<long> showActivityCounts = shownActivityCounts.Equals("*")
                     ? null
                     : shownActivityCounts.Split(',').Select(item => long.Parse(item.Trim()));
                
                // The pivot source counts events per case and activity. With ShowAllCases a RIGHT
                // join keeps PA_CASE rows that have no events in the event table. The {{0}}
                // placeholder is left for AddEventTypeColumns to insert a condition, and the
                // column template yields one CAS_ACTIVITY_COUNT_<id> column per activity.
                context.AddEventTypeColumns(showActivityCounts, ",ACTIVITY_COUNT_PIVOT.[{0}] AS CAS_ACTIVITY_COUNT_{0}", String.Format(@"
SELECT 
  CAS_ID AS ACT_OBJECT_ID, 
  EVT_ACTIVITY_ID AS ACT_ID, 
  COUNT(*) AS ACT_COUNT
FROM 
  {0}
    {2} OUTER JOIN {1} ON
      EVT_CASE_ID = {1}.CAS_ID
WHERE
  1 = 1
  {{0}}
GROUP BY CAS_ID, EVT_ACTIVITY_ID
", context.EventTableName, "PA_CASE", showAllCases ? "RIGHT" : "LEFT"), String.Format("ACTIVITY_COUNT_PIVOT.ACT_OBJECT_ID = {0}.CAS_ID ", "PA_CASE"), ref sqlExtraDataColumns,
ref sqlExtraDataJoins);
            }

            if (!String.IsNullOrEmpty(shownCaseAttributes))
            {
                // Materialized with ToList so the id check in ReadSelectedAttributeTypeIds does
                // not re-parse the string for every reader row.
                List<long> showCaseAttributes = shownCaseAttributes.Equals("*")
                     ? null
                     : shownCaseAttributes.Split(',').Select(item => long.Parse(item.Trim())).ToList();

                ApplyExtraAttributeColumns(connection, transaction, context.ViewId, modelId.Value, 
                    ref sqlExtraDataColumns, ref sqlExtraDataJoins, ExtraAttributeType.Case, 
                    "PA_CASE.CAS_ID", shownIds: showCaseAttributes);
            }

            if (!String.IsNullOrEmpty(shownEventAttributes))
            {                                         
                string sqlExtraInitialization;
                IEnumerable<long> showEventAttributes = shownEventAttributes.Equals("*")
                     ? null
                     : shownEventAttributes.Split(',').Select(item => long.Parse(item.Trim()));

                ApplyExtraEventAttributeColumns(connection, transaction, context.ViewId, modelId.Value, out sqlExtraInitialization,
ref sqlExtraDataColumns, ref sqlExtraDataJoins, shownIds: showEventAttributes);

                // Fills the event table into the #tmp2 script and queues it as initialization, so
                // #tmp2 exists before the main query joins it.
                context.AddInitializationSql(string.Format(sqlExtraInitialization, context.EventTableName));
            }

            if (showVariationPaths)
            {
                ApplyExtraVariationPathColumn(modelId.Value, ref sqlExtraDataColumns, ref sqlExtraDataJoins);
            }

            string preferredTimeGroupColumDefinitionSql, preferredTimeGroupColumDefinitionSelect;
            // The returned definition is a template with a {0} placeholder, filled with the event
            // table name below.
            context.ApplyTransitionDurations(out preferredTimeGroupColumDefinitionSql, out preferredTimeGroupColumDefinitionSelect);

            // A zero or negative limit means no TOP clause.
            string maxCountString = maximumCount > 0 ? $"TOP {maximumCount}" : "";

            // Every extra column fragment begins with a comma, so {2} can follow CAS_ORDER
            // directly. CAS_ORDER numbers rows by start time, the same order the query sorts by.
            string caseDataExpression = string.Format(@"
{0}.CAS_ID, 
CAS_NAME, 
{1}, 
COALESCE(CAS_VISIBLE_ACTIVITY_COUNT, 0) AS CAS_VISIBLE_ACTIVITY_COUNT, 
COALESCE(CAS_VISIBLE_UNIQUE_ACTIVITY_COUNT, 0) AS CAS_VISIBLE_UNIQUE_ACTIVITY_COUNT, 
{0}.CAS_VARIATION_ID, 
PA_CASE_WITH_TOTAL_COST.CAS_EVENT_COST,
ROW_NUMBER() OVER(ORDER BY #PA_CASE_WITH_START_AND_END_TIME.CAS_START_TIME ASC) AS CAS_ORDER
{2}
", "PA_CASE", string.Format(preferredTimeGroupColumDefinitionSql, context.EventTableName), sqlExtraDataColumns);

            // Both CTEs read the ordered events table and skip rows whose EVT_ID is 0 or NULL,
            // while COALESCE turns missing counts into 0. With ShowAllCases the RIGHT join keeps
            // PA_CASE rows of @modelId that have no start/end row. TOP is applied after ORDER BY,
            // so a limit of 100 returns the 100 earliest-starting cases. The data joins are
            // formatted here with the event table name, so literal braces in them would break
            // Format.
            string query = string.Format(@"
WITH PA_CASE_WITH_TOTAL_COST AS
(
  SELECT 
    EVT_CASE_ID AS CAS_ID, 
    SUM(EVT_COST) AS CAS_EVENT_COST
  FROM 
    {5} AS EO
  WHERE
    NULLIF(EVT_ID, 0) IS NOT NULL
  GROUP BY EVT_CASE_ID
)
, PA_CASE_WITH_VISIBLE_ACTIVITY_COUNT AS
(
  SELECT 
    EVT_CASE_ID AS CAS_ID, 
    COUNT(*) AS CAS_VISIBLE_ACTIVITY_COUNT, 
    COUNT(DISTINCT EVT_ACTIVITY_ID) AS CAS_VISIBLE_UNIQUE_ACTIVITY_COUNT
  FROM 
    {5} AS EO
  WHERE
    NULLIF(EVT_ID, 0) IS NOT NULL
  GROUP BY 
    EVT_CASE_ID
)
SELECT 
  {4}
  {1}
FROM 
  #PA_CASE_WITH_START_AND_END_TIME 
    {6} OUTER JOIN {0} ON
      CAS_MODEL_ID = @modelId AND #PA_CASE_WITH_START_AND_END_TIME.CAS_ID = {0}.CAS_ID
    LEFT OUTER JOIN PA_CASE_WITH_TOTAL_COST 
      ON PA_CASE_WITH_TOTAL_COST.CAS_ID = {0}.CAS_ID
    LEFT OUTER JOIN PA_CASE_WITH_VISIBLE_ACTIVITY_COUNT 
      ON PA_CASE_WITH_VISIBLE_ACTIVITY_COUNT.CAS_ID = {0}.CAS_ID
  {2}
WHERE 
   CAS_MODEL_ID = @modelId
{3}
",
    "PA_CASE", caseDataExpression, string.Format(sqlExtraDataJoins, context.EventTableName),
    "ORDER BY #PA_CASE_WITH_START_AND_END_TIME.CAS_START_TIME ASC", maxCountString,
    context.OrderedEventsTableName, showAllCases ? "RIGHT" : "LEFT");
            context.AddSql(query);
        }

        private static void GetCasesForExport(SqlQueryContext context, GetCasesFlags flags, string shownCaseAttributes, long maximumCount)
        {
            SqlConnection connection = context.Connection;
            SqlTransaction transaction = context.Transaction;
            long? modelId = context.ModelId;

            string sqlExtraDataColumns = "";
            string sqlExtraDataJoins = "";

            if (!String.IsNullOrEmpty(shownCaseAttributes))
            {
                ApplyExtraAttributeColumns(connection, transaction, context.ViewId, modelId.Value, 
                    ref sqlExtraDataColumns, ref sqlExtraDataJoins, ExtraAttributeType.Case, "PA_CASE.CAS_ID");
            }

            string preferredTimeGroupColumDefinitionSql, preferredTimeGroupColumDefinitionSelect;
            context.ApplyTransitionDurations(out preferredTimeGroupColumDefinitionSql, out preferredTimeGroupColumDefinitionSelect);

            string maxCountString = maximumCount > 0 ? $"TOP {maximumCount}" : "";

            string caseDataExpression = string.Format(@"
{0}.CAS_ID, 
CAS_NAME, 
{1}, 
COALESCE(CAS_VISIBLE_ACTIVITY_COUNT, 0) AS CAS_VISIBLE_ACTIVITY_COUNT, 
COALESCE(CAS_VISIBLE_UNIQUE_ACTIVITY_COUNT, 0) AS CAS_VISIBLE_UNIQUE_ACTIVITY_COUNT, 
{0}.CAS_VARIATION_ID, 
PA_CASE_WITH_TOTAL_COST.CAS_EVENT_COST,
ROW_NUMBER() OVER(ORDER BY #PA_CASE_WITH_START_AND_END_TIME.CAS_START_TIME ASC) AS CAS_ORDER
{2}
", "PA_CASE", string.Format(preferredTimeGroupColumDefinitionSql, context.EventTableName), sqlExtraDataColumns);

            // Recorded on the context and embedded in the query below, so both refer to the same
            // table variable name.
            context.AcceptedCaseIdsTableName = "@PA_FORCED_CASE_IDS";

            // Forced ids not found in PA_CASE for @modelId leave CAS_MODEL_ID NULL after the LEFT
            // join and are removed by the WHERE clause.
            string query = string.Format(@"
WITH PA_CASE_WITH_TOTAL_COST AS
(
  SELECT 
    EVT_CASE_ID AS CAS_ID, 
    SUM(EVT_COST) AS CAS_EVENT_COST
  FROM 
    {5} AS EO
  GROUP BY EVT_CASE_ID
)
, PA_CASE_WITH_VISIBLE_ACTIVITY_COUNT AS
(
  SELECT 
    EVT_CASE_ID AS CAS_ID, 
    COUNT(*) AS CAS_VISIBLE_ACTIVITY_COUNT, 
    COUNT(DISTINCT EVT_ACTIVITY_ID) AS CAS_VISIBLE_UNIQUE_ACTIVITY_COUNT
  FROM 
    {5} AS EO
  GROUP BY 
    EVT_CASE_ID
)

SELECT 
  {4}
  {1}
FROM
  {6} AS PA_FORCED_CASE_IDS
    LEFT OUTER JOIN {0}
      ON CAS_MODEL_ID = @modelId AND {0}.CAS_ID = PA_FORCED_CASE_IDS.VALUE_1
    LEFT OUTER JOIN #PA_CASE_WITH_START_AND_END_TIME
      ON #PA_CASE_WITH_START_AND_END_TIME.CAS_ID = {0}.CAS_ID
    LEFT OUTER JOIN PA_CASE_WITH_TOTAL_COST 
      ON PA_CASE_WITH_TOTAL_COST.CAS_ID = {0}.CAS_ID
    LEFT OUTER JOIN PA_CASE_WITH_VISIBLE_ACTIVITY_COUNT 
      ON PA_CASE_WITH_VISIBLE_ACTIVITY_COUNT.CAS_ID = {0}.CAS_ID
  {2}
WHERE 
  CAS_MODEL_ID = @modelId
{3}
;
",
    "PA_CASE", caseDataExpression, string.Format(sqlExtraDataJoins, context.EventTableName),
    "ORDER BY CAS_START_TIME ASC", maxCountString, context.EventTableName, context.AcceptedCaseIdsTableName);
            context.AddSql(query);
        }

        /// <summary>
        /// Copies each non-empty hidden id collection into a temporary table: creation SQL
        /// accumulates in hiddenCasesSql, cleanup in the finalization string, and the table's
        /// parameters go into sqlParameters. Then GetCaseFilterSql builds the filter joins and
        /// count initialization from the two table names, either of which stays null when its
        /// collection is empty. The returned script, which is table creation followed by the filter
        /// SQL, must run before the query that uses the joins.
        /// </summary>
        private static string CaseDependentFilterJoins(SqlDatabaseOperation operation, ICollection<long> hiddenCases, ICollection<long> hiddenVariations, List<SqlParameter> sqlParameters, out string tempCasesTableName, out string tempVariationsTableName, out string caseHiddenCountInitializations, out string sqlFilterWhere, out string caseDependentFilterJoins, out string finalizeHiddenTablesSql)
        {
            tempCasesTableName = null;
            tempVariationsTableName = null;
            SqlParameter[] variationParameters;

            string hiddenCasesSql = "";
            string sqlFinalizationCopy = "";
            if (hiddenCases.Any())
            {

                SqlUtils.CopyIdsToTemporaryTable(hiddenCases, ref tempCasesTableName, out variationParameters, ref hiddenCasesSql, ref sqlFinalizationCopy);

                sqlParameters.AddRange(variationParameters);
            }

            if (hiddenVariations.Any())
            {
                // Shares the same script and finalization strings as the case copy, so both tables
                // are created and dropped in one batch.
                SqlUtils.CopyIdsToTemporaryTable(hiddenVariations, ref tempVariationsTableName, out variationParameters, ref hiddenCasesSql, ref sqlFinalizationCopy);

                sqlParameters.AddRange(variationParameters);
            }

            sqlFilterWhere = "";
            finalizeHiddenTablesSql = sqlFinalizationCopy;

            // sqlFilterWhere starts empty and is passed by ref, so GetCaseFilterSql can extend it.
            return hiddenCasesSql + operation.GetCaseFilterSql(null,
                tempCasesTableName, tempVariationsTableName, 
                ref sqlFilterWhere, out caseDependentFilterJoins, out caseHiddenCountInitializations);
        }

        /// <summary>
        /// Returns case id's that are grouped by attribute selection.
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="filterId"></param>
        /// <param name="selection"></param>
        /// <param name="hiddenEventTypes"></param>
        /// <param name="hiddenCases"></param>
        /// <param name="hiddenVariations"></param>
        /// <returns></returns>
        public static IEnumerable<long> GetCaseIdsHavingAttributeValues(SqlDatabaseOperation operation, long filterId, ObjectSelection selection,
            ICollection<long> hiddenEventTypes, ICollection<long> hiddenCases, ICollection<long> hiddenVariations)
        {
            // Builds and runs one batch: value-table setup, @modelId from the view, the model's
            // case id range, hidden case and variation setup, a DISTINCT case id select, then
            // cleanup. Case, event and end-event filters are combined as INNER JOINs, so a case
            // must match every filter supplied.
            string temporaryTableName;
            string tempCasesTableName, tempVariationsTableName;
            List<SqlParameter> sqlFilterParameters = new List<SqlParameter>();
            string caseHiddenCountInitializations, sqlFilterWhere, caseDependentFilterJoins, sqlExtraJoins = "", eventJoinSql = "";
            bool isEvent = false;
            string sqlExtraFinalization = "";
            string attributeCategoryInitialization = "";
            long categoryAttributeTypeId;
            bool includeNullValues;
            bool hasNonNullValueCategories;
            // The case attribute table is LEFT joined, then the value table is INNER joined on
            // text equality or the null test. When no non-null categories are selected, the
            // equality becomes (0=1), so only cases with a null value can match.
            if (selection.CaseAttributeValues != null) {
                if (ParseAttributeCategories(operation.Connection, operation.Transaction, sqlFilterParameters.Add, selection.CaseAttributeValues, 
                ref attributeCategoryInitialization, ref sqlExtraFinalization, out categoryAttributeTypeId, 
                out long attributeModelId, out includeNullValues, out hasNonNullValueCategories, out temporaryTableName))
                {
                    // Called directly here rather than through GetFilterAttributeValue, so the
                    // datetime and float forms also take part in these equality joins.
                    InitializeAttributeValueTable(AttributeCategoryFilter.Case, temporaryTableName, ref attributeCategoryInitialization);
                    string caseValueString = hasNonNullValueCategories ? $"CAST (CA_VALUE_{categoryAttributeTypeId} as NVARCHAR(4000)) = CAST (CaseValuesTable.VALUE_1 as NVARCHAR(4000))" : "(0=1)";
                    sqlExtraJoins += $@"
LEFT OUTER JOIN {GetAttributeTableName("CASE", attributeModelId)} ON 
  CA_CASE_ID = CAS_ID
INNER JOIN {temporaryTableName} AS CaseValuesTable ON
  {caseValueString}{(includeNullValues ? $" OR (CA_VALUE_{categoryAttributeTypeId} IS NULL)" : "")}
";
                }
            }
            // The event attribute table is INNER joined, so events without an attribute row drop
            // out; the null branch matches only stored NULL values. Separate aliases let this join
            // coexist with the end-event join.
            if (selection.EventAttributeValues != null)
            {
                if (ParseAttributeCategories(operation.Connection, operation.Transaction, sqlFilterParameters.Add, selection.EventAttributeValues, 
                ref attributeCategoryInitialization, ref sqlExtraFinalization, out categoryAttributeTypeId, 
                out long attributeModelId, out includeNullValues, out hasNonNullValueCategories, out temporaryTableName))
                {
                    InitializeAttributeValueTable(AttributeCategoryFilter.Event, temporaryTableName, ref attributeCategoryInitialization);
                    string eventValueString = hasNonNullValueCategories ? $"CAST (EventAttributes.EA_VALUE_{categoryAttributeTypeId} as NVARCHAR(4000)) = CAST (EventValuesTable.VALUE_1 as NVARCHAR(4000))" : "(0=1)";
                    sqlExtraJoins += $@"
INNER JOIN {GetAttributeTableName("EVENT", attributeModelId)} AS EventAttributes ON 
  EventAttributes.EA_EVENT_ID = EVT_ID
INNER JOIN {temporaryTableName} AS EventValuesTable ON
  {eventValueString}{(includeNullValues ? $" OR (EventAttributes.EA_VALUE_{categoryAttributeTypeId} IS NULL)" : "")}
";
                    isEvent = true;
                }
            }
            if (selection.EndEventAttributeValues != null)
            {
                if (ParseAttributeCategories(operation.Connection, operation.Transaction, sqlFilterParameters.Add, selection.EndEventAttributeValues, 
                ref attributeCategoryInitialization, ref sqlExtraFinalization, out categoryAttributeTypeId, 
                out long attributeModelId, out includeNullValues, out hasNonNullValueCategories, out temporaryTableName))
                {
                    InitializeAttributeValueTable(AttributeCategoryFilter.EndEvent, temporaryTableName, ref attributeCategoryInitialization);
                    string endEventValueString = hasNonNullValueCategories ? $"CAST (EndEventAttributes.EA_VALUE_{categoryAttributeTypeId} as NVARCHAR(4000)) = CAST (EndEventValuesTable.VALUE_1 as NVARCHAR(4000))" : "(0=1)";
                    sqlExtraJoins += $@"
INNER JOIN {GetAttributeTableName("EVENT", attributeModelId)} AS EndEventAttributes ON 
  EndEventAttributes.EA_EVENT_ID = EVT_ID
INNER JOIN {temporaryTableName} AS EndEventValuesTable ON
  {endEventValueString}{(includeNullValues ? $" OR (EndEventAttributes.EA_VALUE_{categoryAttributeTypeId} IS NULL)" : "")}
";
                    isEvent = true;
                }
            }

            string eventOperationFilterSql = "";
            // PA_EVENT is prepended because the event attribute joins reference EVT_ID and must
            // follow it. The hidden event type filter is applied only in this case.
            if (isEvent)
            {
                sqlExtraJoins = @"
INNER JOIN PA_EVENT ON
  EVT_CASE_ID = CAS_ID
" + sqlExtraJoins;
                if (hiddenEventTypes.Any())
                {
                    string eventIdTableName = null;
                    SqlParameter[] hiddenEventTypeParameters;
                    // The hidden event types go into a table variable whose parameters are added.
                    // GetEventFilterSql returns the predicate and appends the join SQL it needs.
                    SqlUtils.CopyIdsToTableVariable(hiddenEventTypes, ref eventIdTableName, out hiddenEventTypeParameters);
                    sqlFilterParameters.AddRange(hiddenEventTypeParameters);
                    string unused;
                    eventOperationFilterSql = operation.GetEventFilterSql(eventIdTableName, out eventJoinSql, out unused);
                    sqlExtraJoins += eventJoinSql;
                }
            }
            string finalizeHiddenTablesSql;
            string caseSamplingSql = CaseDependentFilterJoins(operation, hiddenCases, hiddenVariations, sqlFilterParameters, out tempCasesTableName, out tempVariationsTableName, out caseHiddenCountInitializations, out sqlFilterWhere, out caseDependentFilterJoins, out finalizeHiddenTablesSql);
            
            // The predicate is prefixed with AND only when non-empty, so it can follow the fixed
            // WHERE conditions.
            eventOperationFilterSql = eventOperationFilterSql.IfNotEmptyReturn("AND " + eventOperationFilterSql, "");
            // Value-table initialization comes first so the tables exist before the joins read
            // them, and the finalization scripts run last. OPTION (RECOMPILE) recompiles the
            // min/max statement on each execution. The case id range bounds the main select to the
            // view's model.
            string sqlQueryStr = $@"
{attributeCategoryInitialization}
DECLARE @modelId BIGINT;
SET @modelId=(SELECT VIE_MODEL_ID FROM PA_VIEW WHERE VIE_ID = @viewId);

DECLARE @minCaseId BIGINT, @maxCaseId BIGINT;
SELECT @minCaseId = MIN(CAS_ID), @maxCaseId = MAX(CAS_ID)
FROM PA_CASE
WHERE 
  CAS_MODEL_ID = @modelId 
OPTION (RECOMPILE);

{caseSamplingSql}

SELECT 
  DISTINCT CAS_ID
FROM
  {caseDependentFilterJoins}
  {sqlExtraJoins}
WHERE ( 
  CAS_ID >= @minCaseId AND CAS_ID <= @maxCaseId AND CAS_MODEL_ID = @modelId
  {eventOperationFilterSql}
);
{sqlExtraFinalization}
{finalizeHiddenTablesSql}
";

            // Binds the collected filter parameters, with @viewId set to filterId so the batch can
            // derive @modelId itself.
            SqlCommand sqlCommand = operation.CreateCommand(sqlQueryStr, CommandType.Text, 10000);
            sqlCommand.Parameters.AddRange(sqlFilterParameters.ToArray());
            sqlCommand.Parameters.AddWithValue("@viewId", filterId);

            using (SqlDataStackReader stackReader = sqlCommand.ExecuteStackReader())
            {
                // ToList materializes the ids while the reader is still open, before the using
                // block disposes it.
                return stackReader.GetInt64ListDef(0).ToList();
            }
        }

        /// <summary>
        /// Returns case id's that have the wanted amount of event duration
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="filterId"></param>
        /// <param name="selection"></param>
        /// <param name="hiddenEventTypes"></param>
        /// <param name="hiddenCases"></param>
        /// <param name="hiddenVariations"></param>
        /// <returns></returns>
        public static IEnumerable<long> GetCaseIdsHavingDurations(SqlDatabaseOperation operation, long filterId, ObjectSelection selection,
            ICollection<long> hiddenEventTypes, ICollection<long> hiddenCases, ICollection<long> hiddenVariations)
        {
            // Works in two modes. With a focus transition, it pairs each @fromEventTypeId event
            // with the immediately following event in its case when that event is @toEventTypeId,
            // and keeps a case if any pair satisfies the time slot condition. Otherwise it
            // measures each case's span from first to last event start and matches it against the
            // selected durations.
            string caseDependentFilterJoins, caseSamplingSql, eventTypeJoinsSql, eventFilterSql, finalizeHiddenTablesSql;
            List<SqlParameter> sqlFilterParameters = InitializeFiltersForCaseIdQuery(operation, hiddenEventTypes, hiddenCases, hiddenVariations, out caseDependentFilterJoins, out caseSamplingSql, out eventTypeJoinsSql, out eventFilterSql, out finalizeHiddenTablesSql);
            string sqlQuery;
            if (selection.HasFocusTransition) 
            {
                var transition = selection.FocusTransition;
                string timeSlotExpression = SqlQueryContext.GetTimeSlotConditionForFocusTransition(selection.Durations, transition);
                // When the transition's third item has a value, repeated occurrences of the same
                // transition within a case are numbered EVT_TRANSITION_ORDER for the slot
                // condition. The trailing comma lets it sit before the duration column; otherwise
                // it is empty.
                string orderByForTransitionWithSequentialRepetitions = transition.Item3.HasValue ? @"ROW_NUMBER() OVER ( PARTITION BY EO1.EVT_ACTIVITY_ID, EO2.EVT_ACTIVITY_ID, EO1.EVT_CASE_ID ORDER BY EO1.EVT_ORDER ASC) AS EVT_TRANSITION_ORDER," : "";
                sqlFilterParameters.Add(new SqlParameter("@fromEventTypeId", SqlType.BigInt) { Value = transition.Item1 });
                sqlFilterParameters.Add(new SqlParameter("@toEventTypeId", SqlType.BigInt) { Value = transition.Item2 });

                // Events are numbered per case by start time, with EVT_ID breaking ties.
                // Subtracting DATETIMEs and casting to FLOAT gives days. Example: A at t0, B at
                // t1, A at t2, B at t5 gives orders 1 to 4 and A-to-B pairs (1, 2) and (3, 4),
                // with durations t1-t0 and t5-t2.
                sqlQuery = string.Format(@"
{1}

CREATE TABLE #PA_EVENT_WITH_ORDER (          
  EVT_ID BIGINT,        
  EVT_CASE_ID BIGINT,        
  EVT_ACTIVITY_ID BIGINT,        
  EVT_START_TIME DATETIME,          
  EVT_ORDER BIGINT
);     

INSERT INTO #PA_EVENT_WITH_ORDER (       
  EVT_CASE_ID,        
  EVT_ACTIVITY_ID,        
  EVT_START_TIME,          
  EVT_ORDER
)
SELECT 
  EVT_CASE_ID, 
  EVT_ACTIVITY_ID, 
  EVT_START_TIME,
  ROW_NUMBER() OVER(PARTITION BY EVT_CASE_ID ORDER BY EVT_START_TIME ASC, EVT_ID ASC) AS EVT_ORDER
FROM 
  {0}
    INNER JOIN {2} ON
	  EVT_ID >= @minEventId AND EVT_ID <= @maxEventId AND EVT_CASE_ID = CAS_ID
    {5}
WHERE 
  CAS_ID >= @minCaseId AND CAS_ID <= @maxCaseId AND CAS_MODEL_ID = @modelId
  {6}
;
{7}
WITH Cases AS (
SELECT      
  EO1.EVT_CASE_ID, 
  EO1.EVT_ACTIVITY_ID, 
  EO2.EVT_ACTIVITY_ID AS EVT_NEXT_ACTIVITY_ID,
  {4}
  CAST(CONVERT(DATETIME, EO2.EVT_START_TIME) - CONVERT(DATETIME, EO1.EVT_START_TIME) AS FLOAT) AS EVT_TRANSITION_UNIQUE_DURATION  
FROM 
  #PA_EVENT_WITH_ORDER AS EO1 
    INNER JOIN #PA_EVENT_WITH_ORDER AS EO2 ON 
      EO1.EVT_ORDER = EO2.EVT_ORDER - 1 AND EO1.EVT_CASE_ID = EO2.EVT_CASE_ID AND EO2.EVT_ACTIVITY_ID=@toEventTypeId
WHERE
  EO1.EVT_ACTIVITY_ID=@fromEventTypeId
)
SELECT
  EVT_CASE_ID
FROM
  Cases
WHERE
  {3}
GROUP BY
  EVT_CASE_ID
",
                    caseDependentFilterJoins,
                    caseSamplingSql,
                    "PA_EVENT", 
                    timeSlotExpression,
                    orderByForTransitionWithSequentialRepetitions,
                    eventTypeJoinsSql,
                    eventFilterSql.IfNotEmptyReturn("AND " + eventFilterSql, ""), 
                    finalizeHiddenTablesSql
                );
            } else 
            {
                // Copies the selected duration slot ids into a table variable that the slot
                // condition reads.
                string durationIdTableName = null;
                SqlParameter[] sqlDurationParameters;
                SqlUtils.CopyIdsToTableVariable(selection.Durations, ref durationIdTableName, out sqlDurationParameters);
                sqlFilterParameters.AddRange(sqlDurationParameters);

                // The span is measured in days, and @epsilon, 0.0001 / 1000 = 1e-7 days, about
                // 8.64 ms, is subtracted before comparing it with the slots.
                string timeSlotExpression = SqlQueryContext.GetTimeSlotConditionForCases(durationIdTableName, @"
(CAST(CONVERT(DATETIME, MAX(EVT_START_TIME)) - CONVERT(DATETIME, MIN(EVT_START_TIME)) AS FLOAT) - @epsilon)
");

                // The LEFT join keeps cases with no events in the id range. Their MIN and MAX are
                // NULL, so the HAVING test decides them on NULL input.
                sqlQuery = string.Format(@"
{1}

SELECT
  CAS_ID
FROM 
  {0}
    LEFT OUTER JOIN {3} ON
	  EVT_ID >= @minEventId AND EVT_ID <= @maxEventId AND EVT_CASE_ID = CAS_ID
    {4}
WHERE
  CAS_ID >= @minCaseId AND CAS_ID <= @maxCaseId AND CAS_MODEL_ID = @modelId
  {5}
GROUP BY
  CAS_ID
HAVING
  {2};
{6}
",
                    caseDependentFilterJoins,
                    caseSamplingSql,
                    timeSlotExpression,
                    "PA_EVENT",
                    eventTypeJoinsSql,
                    eventFilterSql.IfNotEmptyReturn("AND " + eventFilterSql, ""), 
                    finalizeHiddenTablesSql
                );
            }

            // The query also uses @minCaseId, @maxCaseId, @minEventId, @maxEventId and @modelId,
            // none of which this method adds itself.
            SqlCommand sqlCommand = operation.CreateCommandWithIdRangeFiltering(filterId, sqlQuery, sqlFilterParameters);
            // These are bound for both modes, since either time slot expression may refer to them.
            sqlCommand.Parameters.AddWithValue("@granularity", selection.DurationGranularity);
            sqlCommand.Parameters.AddWithValue("@maximumDuration", selection.DurationMaximum);
            sqlCommand.Parameters.AddWithValue("@epsilon", 0.0001 / 1000.0);

            using (SqlDataStackReader reader = sqlCommand.ExecuteStackReader())
            {
                return reader.GetInt64ListDef(0).ToList();
            }
        }

        /// <summary>
        /// Returns case id's that have the wanted amount to hit event type / activity chart.
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="filterId"></param>
        /// <param name="selection"></param>
        /// <param name="hiddenEventTypes"></param>
        /// <param name="hiddenCases"></param>
        /// <param name="hiddenVariations"></param>
        /// <returns></returns>
        public static IEnumerable<long> GetCaseIdsHavingEventTypeTrends(SqlDatabaseOperation operation, long filterId, ObjectSelection selection,
            ICollection<long> hiddenEventTypes, ICollection<long> hiddenCases, ICollection<long> hiddenVariations)
        {
            // GetEventTypeTrendsSql supplies the trend setup SQL, a trend table to RIGHT join and
            // its join condition. The WHERE on CAS_ID then drops trend rows without a case, and
            // DISTINCT returns each matching case once.
            string caseDependentFilterJoins, caseSamplingSql, eventTypeJoinsSql, eventFilterSql, finalizeHiddenTablesSql;
            List<SqlParameter> sqlFilterParameters = InitializeFiltersForCaseIdQuery(operation, hiddenEventTypes, hiddenCases, hiddenVariations, out caseDependentFilterJoins, out caseSamplingSql, out eventTypeJoinsSql, out eventFilterSql, out finalizeHiddenTablesSql);
            string sqlExtraDataColumns = "";
            string sqlEventJoin, sqlEventSelect, timeSlotExpression;
            SqlParameter[] eventTypeParameters;
            SqlQueryContext.GetEventTypeTrendsSql(selection, out eventTypeParameters, out sqlEventJoin, out sqlEventSelect,
out timeSlotExpression, ref sqlExtraDataColumns);
            sqlFilterParameters.AddRange(eventTypeParameters);

            string sqlQuery = string.Format(@"
{1}
{2}

SELECT
  DISTINCT EVT_CASE_ID
FROM 
  {0}
    LEFT OUTER JOIN {3} AS EO ON
	  EVT_ID >= @minEventId AND EVT_ID <= @maxEventId AND EVT_CASE_ID = CAS_ID
    {4}
    RIGHT OUTER JOIN {6} ON
      {7}
WHERE
  CAS_ID >= @minCaseId AND CAS_ID <= @maxCaseId AND CAS_MODEL_ID = @modelId
  {5};
{8}
",
                caseDependentFilterJoins,
                caseSamplingSql,
                timeSlotExpression,
                "PA_EVENT",
                eventTypeJoinsSql,
                eventFilterSql.IfNotEmptyReturn("AND " + eventFilterSql, ""), sqlEventJoin, sqlEventSelect, 
                finalizeHiddenTablesSql
            );

            SqlCommand sqlCommand = operation.CreateCommandWithIdRangeFiltering(filterId, sqlQuery, sqlFilterParameters, sqlExtraDataColumns);
            
            using (SqlDataStackReader reader = sqlCommand.ExecuteStackReader())
            {
                return reader.GetInt64ListDef(0).ToList();
            }
        }

        /// <summary>
        /// Returns case id's that have the wanted amount to case attribute trend chart.
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="filterId"></param>
        /// <param name="selection"></param>
        /// <param name="hiddenEventTypes"></param>
        /// <param name="hiddenCases"></param>
        /// <param name="hiddenVariations"></param>
        /// <returns></returns>
        public static IEnumerable<long> GetCaseIdsHavingCaseAttributeTrends(SqlDatabaseOperation operation, long filterId, ObjectSelection selection,
            ICollection<long> hiddenEventTypes, ICollection<long> hiddenCases, ICollection<long> hiddenVariations)
        {
            // The per-case time stamp is chosen by GetCaseAttributeTrendsTimeStampSql.
            // #PA_EVENT_WITH_ORDER holds the visible events with that ordering, the Cases CTE
            // pairs each case's attribute value with its time stamp, and the final join against
            // the trend table keeps cases that fall into a selected group.
            string caseDependentFilterJoins, caseSamplingSql, eventTypeJoinsSql, eventFilterSql, finalizeHiddenTablesSql;
            List<SqlParameter> sqlFilterParameters = InitializeFiltersForCaseIdQuery(operation, hiddenEventTypes, hiddenCases, hiddenVariations, out caseDependentFilterJoins, out caseSamplingSql, out eventTypeJoinsSql, out eventFilterSql, out finalizeHiddenTablesSql);
            string sqlExtraDataColumns = "";

            string datediffFunction = SqlQueryContext.GetDatediffFunctionTemplate(selection.CaseAttributeTrendPeriodLevel, "@selectedCaseAttributeTrendStartDate");

            string sqlEventJoin, sqlCaseAttributeColumns, sqlExtraJoins, sqlTrendInitialization;
            SqlParameter[] trendGroupParameters;
            SqlQueryContext.GetProfilingTrendsSql(selection.CaseAttributeTrends, selection.CaseAttributeTrendAttributeType, ExtraAttributeType.Case, "TIME_STAMP", datediffFunction, out trendGroupParameters, out sqlEventJoin, out sqlCaseAttributeColumns, out sqlExtraJoins, out sqlTrendInitialization, ref sqlExtraDataColumns);
            sqlFilterParameters.AddRange(trendGroupParameters);
            sqlFilterParameters.Add(new SqlParameter("@selectedCaseAttributeTrendStartDate", SqlType.DateTime) { Value = selection.CaseAttributeTrendStartDate });

            // This model id names the case attribute table read by the Cases CTE.
            long modelId = SqlUtils.GetModelIdForAttributeType(operation.Connection, operation.Transaction, selection.CaseAttributeTrendAttributeType);

            string eventOrderSql;
            string extraWhere;
            string timeStampColumn;
            // Must run before eventFilterSql is placed in the query, because the Activity mode
            // extends that filter.
            GetCaseAttributeTrendsTimeStampSql(selection, modelId, out eventOrderSql, out extraWhere, out timeStampColumn, ref eventFilterSql);

            // The extra WHERE keeps only EVT_ORDER = 1, the first or last event. In CaseAttribute
            // mode every event has order 1 and there is no extra WHERE, and DISTINCT folds the
            // repeated rows because the time stamp comes from the attribute.
            string sqlQuery = string.Format(@"
{0}
{1}

CREATE TABLE #PA_EVENT_WITH_ORDER (
  EVT_ID BIGINT,
  EVT_CASE_ID BIGINT,
  EVT_START_TIME DATETIME,
  EVT_ORDER BIGINT
);

INSERT INTO #PA_EVENT_WITH_ORDER (
  EVT_CASE_ID,
  EVT_START_TIME,
  EVT_ORDER
)
SELECT 
  EVT_CASE_ID,
  EVT_START_TIME,
  {11}
FROM 
  {2}
    INNER JOIN {3} ON
	  EVT_ID >= @minEventId AND EVT_ID <= @maxEventId AND EVT_CASE_ID = CAS_ID
    {4}
WHERE 
  CAS_ID >= @minCaseId AND CAS_ID <= @maxCaseId AND CAS_MODEL_ID = @modelId
  {5}
;
{14}

WITH Cases AS (
SELECT DISTINCT
  EO.EVT_CASE_ID, CA_VALUE_{6}, {13} AS TIME_STAMP
FROM 
  #PA_EVENT_WITH_ORDER AS EO
    LEFT OUTER JOIN {7} ON 
      EO.EVT_CASE_ID = {7}.CA_CASE_ID
{12}
)
SELECT
  DISTINCT EVT_CASE_ID
FROM
  {8}
    INNER JOIN Cases ON
      {9} and {10}
",
                    caseSamplingSql,
                    sqlTrendInitialization,
                    caseDependentFilterJoins,
                    "PA_EVENT",
                    eventTypeJoinsSql,
                    eventFilterSql.IfNotEmptyReturn("AND " + eventFilterSql, ""), 
                    selection.CaseAttributeTrendAttributeType, 
                    GetAttributeTableName("CASE", modelId), 
                    sqlEventJoin, 
                    sqlCaseAttributeColumns,
                    sqlExtraJoins, 
                    eventOrderSql, 
                    extraWhere, 
                    timeStampColumn, 
                    finalizeHiddenTablesSql
                );

            SqlCommand sqlCommand = operation.CreateCommandWithIdRangeFiltering(filterId, sqlQuery, sqlFilterParameters, sqlExtraDataColumns);
            
            using (SqlDataStackReader reader = sqlCommand.ExecuteStackReader())
            {
                return reader.GetInt64ListDef(0).ToList();
            }
        }

        /// <summary>
        /// Returns case id's that have the wanted amount to event attribute trend chart.
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="filterId"></param>
        /// <param name="selection"></param>
        /// <param name="hiddenEventTypes"></param>
        /// <param name="hiddenCases"></param>
        /// <param name="hiddenVariations"></param>
        /// <returns></returns>
        public static IEnumerable<long> GetCaseIdsHavingEventAttributeTrends(SqlDatabaseOperation operation, long filterId, ObjectSelection selection,
            ICollection<long> hiddenEventTypes, ICollection<long> hiddenCases, ICollection<long> hiddenVariations)
        {
            // Joins the visible events to the event attribute table and then to the trend table,
            // using each event's own EVT_START_TIME as the trend time.
            string caseDependentFilterJoins, caseSamplingSql, eventTypeJoinsSql, eventFilterSql, finalizeHiddenTablesSql;
            List<SqlParameter> sqlFilterParameters = InitializeFiltersForCaseIdQuery(operation, hiddenEventTypes, hiddenCases, hiddenVariations, out caseDependentFilterJoins, out caseSamplingSql, out eventTypeJoinsSql, out eventFilterSql, out finalizeHiddenTablesSql);
            string sqlExtraDataColumns = "";

            string datediffFunction = SqlQueryContext.GetDatediffFunctionTemplate(selection.EventAttributeTrendPeriodLevel, "@selectedEventAttributeTrendStartDate");

            string sqlEventJoin, sqlCaseAttributeColumns, sqlExtraJoins, sqlTrendInitialization;
            SqlParameter[] trendGroupParameters;
            SqlQueryContext.GetProfilingTrendsSql(selection.EventAttributeTrends, selection.EventAttributeTrendAttributeType, ExtraAttributeType.Event, "EO.EVT_START_TIME", datediffFunction, out trendGroupParameters, out sqlEventJoin, out sqlCaseAttributeColumns, out sqlExtraJoins, out sqlTrendInitialization, ref sqlExtraDataColumns);
            sqlFilterParameters.AddRange(trendGroupParameters);
            sqlFilterParameters.Add(new SqlParameter("@selectedEventAttributeTrendStartDate", SqlType.DateTime) { Value = selection.EventAttributeTrendStartDate });

            long modelId = SqlUtils.GetModelIdForAttributeType(operation.Connection, operation.Transaction, selection.EventAttributeTrendAttributeType);

            string sqlQuery = string.Format(@"
{0}
{1}

SELECT
  DISTINCT EVT_CASE_ID
FROM 
  {2}
    LEFT OUTER JOIN {3} AS EO ON
	  EVT_ID >= @minEventId AND EVT_ID <= @maxEventId AND EVT_CASE_ID = CAS_ID
    {4}
	LEFT OUTER JOIN {5}
      ON EA_EVENT_ID = EO.EVT_ID
    INNER JOIN {6} ON
      {7} AND {8}
WHERE
  CAS_ID >= @minCaseId AND CAS_ID <= @maxCaseId AND CAS_MODEL_ID = @modelId
  {9};
{10}
",
                    caseSamplingSql,
                    sqlTrendInitialization,
                    caseDependentFilterJoins,
                    "PA_EVENT",
                    eventTypeJoinsSql,
                    GetAttributeTableName("EVENT", modelId), 
                    sqlEventJoin, 
                    sqlCaseAttributeColumns,
                    sqlExtraJoins, 
                    eventFilterSql.IfNotEmptyReturn("AND " + eventFilterSql, ""), 
                    finalizeHiddenTablesSql
                );

            SqlCommand sqlCommand = operation.CreateCommandWithIdRangeFiltering(filterId, sqlQuery, sqlFilterParameters, sqlExtraDataColumns);

            using (SqlDataStackReader reader = sqlCommand.ExecuteStackReader())
            {
                return reader.GetInt64ListDef(0).ToList();
            }
        }

        /// <summary>
        /// Shared setup for the duration and trend queries: the hidden case and variation script
        /// plus its joins and cleanup, and a hidden event type filter only when that collection is
        /// non-empty. All parameters are collected into the returned list.
        /// </summary>
        private static List<SqlParameter> InitializeFiltersForCaseIdQuery(SqlDatabaseOperation operation, ICollection<long> hiddenEventTypes, ICollection<long> hiddenCases, ICollection<long> hiddenVariations, out string caseDependentFilterJoins, out string caseSamplingSql, out string eventTypeJoinsSql, out string eventFilterSql, out string finalizeHiddenTablesSql)
        {
            List<SqlParameter> sqlFilterParameters = new List<SqlParameter>();

            string tempCaseIdsTableName;
            string tempCaseVariationsTableName;
            string sqlTempHiddenCountInitializations;
            string sqlFilterWhere;
            caseSamplingSql = CaseDependentFilterJoins(operation, hiddenCases, hiddenVariations, sqlFilterParameters, out tempCaseIdsTableName, out tempCaseVariationsTableName, out sqlTempHiddenCountInitializations, out sqlFilterWhere, out caseDependentFilterJoins, out finalizeHiddenTablesSql);
            eventTypeJoinsSql = "";
            eventFilterSql = "";
            if (hiddenEventTypes.Any())
            {
                string eventIdTableName = null;
                SqlParameter[] hiddenEventTypeParameters;
                SqlUtils.CopyIdsToTableVariable(hiddenEventTypes, ref eventIdTableName, out hiddenEventTypeParameters);
                sqlFilterParameters.AddRange(hiddenEventTypeParameters);

                string unused;
                eventFilterSql = operation.GetEventFilterSql(eventIdTableName, out eventTypeJoinsSql, out unused);
            }
            return sqlFilterParameters;
        }

        /// <summary>
        /// Chooses the case's time stamp. Start takes the earliest event and End the latest, with
        /// EVT_ID ascending breaking ties in both. CaseAttribute parses the attribute with style 21
        /// (yyyy-mm-dd hh:mi:ss.mmm) and yields NULL if it doesn't parse. Activity takes the first
        /// event of one activity. Any other type throws.
        /// </summary>
        private static void GetCaseAttributeTrendsTimeStampSql(ObjectSelection selection, long modelId, out string eventOrderSql, out string extraWhere, out string timeStampColumn, ref string eventFilterSql)
        {
            eventOrderSql = "";
            extraWhere = "";
            timeStampColumn = "EVT_START_TIME";
            switch (selection.CaseAttributeTrendCaseTimeStampType)
            {
                case TimeGroup.TrendTimeStampType.Start:
                    eventOrderSql = "ROW_NUMBER() OVER(PARTITION BY EVT_CASE_ID ORDER BY EVT_START_TIME ASC, EVT_ID ASC) AS EVT_ORDER";
                    extraWhere = @"
WHERE
  EO.EVT_ORDER = 1";
                    break;
                case TimeGroup.TrendTimeStampType.End:
                    eventOrderSql = "ROW_NUMBER() OVER(PARTITION BY EVT_CASE_ID ORDER BY EVT_START_TIME DESC, EVT_ID ASC) AS EVT_ORDER";
                    extraWhere = @"
WHERE
  EO.EVT_ORDER = 1";
                    break;
                case TimeGroup.TrendTimeStampType.CaseAttribute:
                    eventOrderSql = "1 AS EVT_ORDER";
                    timeStampColumn = string.Format("TRY_CONVERT(DATETIME, CA_VALUE_{0}, 21)", selection.CaseAttributeTrendTimeStampAttribute);
                    break;
                case TimeGroup.TrendTimeStampType.Activity:
                    // Appends the activity condition with AND when a filter already exists,
                    // embedding the id as a literal. Example: "X" with activity 4 gives "X AND
                    // EVT_ACTIVITY_ID = 4".
                    eventFilterSql = $"{eventFilterSql.IfNotEmptyReturn($"{eventFilterSql} AND ", "")}EVT_ACTIVITY_ID = {selection.CaseAttributeTrendTimeStampEventType}";
                    eventOrderSql = "ROW_NUMBER() OVER(PARTITION BY EVT_CASE_ID ORDER BY EVT_START_TIME ASC, EVT_ID ASC) AS EVT_ORDER";
                    extraWhere = @"
WHERE
  EO.EVT_ORDER = 1";
                    break;
                default:
                    throw UnsupportedOperation.Make($"Unsupported selected trend case time stamp type: {selection.CaseAttributeTrendCaseTimeStampType}", "Unsupported operation.");
            }
        }

        /// <summary>
        /// Contains enumeration for the type of the filter in use.
        /// </summary>
        private enum AttributeCategoryFilter
        {
            /// <summary>
            /// Case filters test CA_VALUE_ columns; Event and EndEvent both test EA_VALUE_ columns
            /// but get separate scratch tables and CTE names, so they can be combined.
            /// </summary>
            Case,
            Event,
            EndEvent,
        }

        /// <summary>
        /// Contains all flags used when getting cases
        /// 
        /// </summary>
        [Flags]
        public enum GetCasesFlags
        {
            /// <summary>
            /// A flag indicating whether only ids should be returned. 
            /// </summary>
            IdsOnly = 0x01,
        }
    }
}
