/*
 * Runs SQL Server influencer analyses for a view in three modes. The default mode compares how the
 * values of case attributes spread between selected and unselected cases. The structural mode does
 * the same for activities, flows and variations. The duration mode measures how attribute values
 * relate to case or transition durations. GetInfluencerAnalysis opens a query context, reads
 * settings, resolves the cost attribute when weighting is on, and dispatches to one of the mode
 * builders. Each builder appends one T-SQL batch and its parameters to the context, then lets
 * RowDataAnalysis.GetAnalysis read rows into a prepared Analysis.InfluencerAnalysis. Output
 * parameters read after that call drive the zero-cost check and the appended "Total" row.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Sql;
using static Selvano.ProcessAnalyzer.Common.Sql.ExtensionMethods;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
    /// <summary>
    /// Turns influencer requests into generated SQL batches and result objects; holds no state
    /// besides the shared SqlCore, so one instance can serve repeated calls.
    /// </summary>
    public class InfluencerAnalysis
    {
        /// <summary>
        /// Supplies RowDataAnalysis, which reads the generated batches, and is passed into every
        /// result object created here.
        /// </summary>
        private readonly SqlCore _sqlCore;

        public InfluencerAnalysis(SqlCore sqlCore)
        {
            _sqlCore = sqlCore;
        }

        #region Implementation

        /// <summary>
        /// Every analysis in this class starts from a context built here; the caller owns it and
        /// disposes it through a using block.
        /// </summary>
        private static SqlQueryContext CreateAnalysisQueryContext(SqlDatabaseOperation operation, long viewId,
            IDictionary<string, string> parameters)
        {
            return new SqlQueryContext(viewId, parameters, operation, true);
        }

        private void PrepareAnalysisQueryContext(SqlQueryContext context, IDictionary<string, string> parameters)
        {
        }

        /// <summary>
        /// Entry point for all three analysis types. StructuralInfluencers and DurationInfluence
        /// return from their own builders; any other type falls through to the attribute influencer
        /// path in this method. When weighting by cost is requested, the cost attribute is resolved
        /// once here and passed on, so every path sees the same costAttributeId.
        /// </summary>
        public GenericAnalysis GetInfluencerAnalysis(AnalysisType analysisType, SqlDatabaseOperation operation,
            long modelId, long viewId, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters = null)
        {
            // Both the timer and the context are disposed on every exit, including the early
            // returns from the two dispatches and any exception thrown below.
            using (var t = new DebugTimer()) //start timing for debug
            using (var context = CreateAnalysisQueryContext(operation, viewId, parameters))
            {
                PrepareAnalysisQueryContext(context, parameters);

                // Settings are parsed from the same dictionary that also feeds case selection, so
                // a null parameters dictionary reaches both.
                var settings = new InfluencerAnalysisSettings(parameters);

                // Stays null when weighting is off; the builders test HasValue or > 0 on it to
                // decide whether cost columns appear in the SQL.
                long? costAttributeId = null;
                if (settings.WeightedByCost)
                {
                    // A return value of 0 means the model has no case attribute to use as cost,
                    // and the analysis is refused before any SQL is built.
                    costAttributeId = SqlUtils.GetCostAttributeColumnId(context.Connection, context.Transaction,
                            ExtraAttributeType.CaseAttribute, modelId);
                    if (costAttributeId == 0)
                        throw UnsupportedOperation.Make("Weighted by Cost analysis requires a case attribute named 'Cost'. Please " +
                                                        "create the attribute and run the analysis again.",
                                                        "Case costs are missing");
                }

                // The specialised builders receive the already-open context and must add their SQL
                // to it before this using block ends.
                if (analysisType == AnalysisType.StructuralInfluencers)
                {
                    return GetStructuralInfluencers(context, modelId, viewId, costAttributeId, translator, objectCounts, settings);
                }
                else if(analysisType == AnalysisType.DurationInfluence)
                {
                    return GetDurationInfluence(context, operation, modelId, viewId, costAttributeId, translator, objectCounts, settings);
                }

                // Get setting into the short variables.
                var attributeTypeId = settings.SelectedAttributeTypeId;
                // Used as NTILE bucket count and in the 10 × subsets threshold that decides
                // whether an attribute is bucketed or treated as discrete.
                var numberOfSubsets = settings.NumberOfSubsets;

                // Get all selected attribute type ids.
                var attributeIds = SqlUtils.GetAttributeTypeIds(context.Connection, context.Transaction, viewId, modelId,
                    $"ATY_TYPE = {(int)ExtraAttributeType.CaseAttribute}");

                // Created before the zero check so that even "no attribute selected" returns a
                // typed, empty analysis rather than null.
                var resultAnalysis = new Analysis.InfluencerAnalysis(_sqlCore, AnalysisType.Influencers, translator, objectCounts, settings);

                //Note. Comparison might be zero.
                if (attributeTypeId == 0)
                {
                    // An attribute type id of 0 means nothing to analyse; no SQL is added and no
                    // progress is reported.
                    return resultAnalysis;
                }

                // Three steps are reserved; each path below advances exactly three times in total
                // (after selection, after all cases, and once at the end).
                ProgressHelper.IncreaseProgressMaximum(3);

                // Get the case ids in the selection.
                var caseIdsInSelection = context.Operation.GetSelectedCases(viewId, parameters).ToArray();
                ProgressHelper.AdvanceProgress(1);

                // Get all case ids.
                var allCaseIds = context.Operation.GetAllCaseIdsInView(viewId).ToArray();
                ProgressHelper.AdvanceProgress(1);

                // Get all case ids not included in the selection.
                var notSelectedCaseIds = allCaseIds.Except(caseIdsInSelection).ToArray();

                // With an empty selection there is nothing to compare, so the SQL is never built
                // and the empty result is returned after the last progress step.
                if (caseIdsInSelection.Any())
                {
                    // Each case is encoded as "id;flag" and the pairs are comma-joined. Selected
                    // cases get flag 0 and the rest get flag 1. For example, selected {5, 7} and
                    // unselected {9} give "5;0,7;0,9;1".
                    const string itemSepStr = ",";
                    const string colSepStr = ";";

                    var result = string.Join(itemSepStr, caseIdsInSelection
                                .Select(item => $"{item}{colSepStr}0"));

                    var resultNot = string.Join(itemSepStr, notSelectedCaseIds
                                .Select(item => $"{item}{colSepStr}1"));

                    // When every case is selected, resultNot is empty, and skipping the join
                    // avoids a trailing comma that would add an empty item.
                    if (!string.IsNullOrEmpty(resultNot))
                        result += "," + resultNot;

                    // Copy the case id data as a temporary table with case id's in VALUE_1 and the selected flag in VALUE_2.
                    SqlParameter[] sqlParameters;
                    string initSql, finalizeSql;
                    // The returned table name, the init/finalize SQL and the parameters are all
                    // passed to GetInfluencers, which embeds them in one batch so the table exists
                    // only for that batch.
                    var caseTable = SqlUtils.CopyCommaSeparatedIdsToTemporaryTable(
                        "PA_TABLETYPE_BigInt_BigInt", result, "BIGINT, BIGINT", out initSql,
                                    out finalizeSql, out sqlParameters);
                    
                    // Get influencer data.
                    SqlParameter totalSelectedCost, totalUnSelectedCost;
                    // Only appends SQL and parameters to the context; the two cost output
                    // parameters hold values only after the batch runs in GetAnalysis below.
                    GetInfluencers(context, sqlParameters, modelId, initSql, caseTable, finalizeSql,
                        attributeTypeId, numberOfSubsets, attributeIds, costAttributeId,
                        out totalSelectedCost, out totalUnSelectedCost);

                    // The last lambda returns the already-built resultAnalysis, so the rows land
                    // in the object this method returns. The output parameters are read only after
                    // this call.
                    _sqlCore.RowDataAnalysis.GetAnalysis(
                        (cont, reader) => InfluencerRowObject.CreateFromDatabase(reader, settings.WeightedByCost),
                        context, viewId, AnalysisType.Influencers, 0, translator, parameters,
                        objects => objects,
                        () => resultAnalysis);

                    // The batch skips its main query when the selected total cost is zero, so this
                    // near-zero test (1e-9) turns that silent case into a user-facing error.
                    if (settings.WeightedByCost && Math.Abs(Convert.ToDouble(totalSelectedCost.Value)) < 1e-9)
                    {
                        throw UnsupportedOperation.Make(
                            "Weighted by Cost analysis requires non-zero values for at least some " +
                            "case attribute(s) named 'Cost' of the selected cases. Please update " +
                            "Cost values and run the analysis again.",
                            "Selected case costs have zero values");
                    }

                    //Add a summary row, if we are interested in them
                    if (resultAnalysis.Contents != null)
                    {
                        // Rows are trimmed before the summary is appended, so the "Total" row
                        // itself is never removed by the limit.
                        resultAnalysis.LimitResultRows(settings);

                        var numberOfCases = resultAnalysis.VisibleNumberOfCases;
                        // For example, 100 visible cases with 30 selected give 70 unselected.
                        var nonSelected = numberOfCases - caseIdsInSelection.Length;
                        // The leading entries are placeholders so the numeric totals line up with
                        // the columns of the attribute rows; the case count comes next, then
                        // either cost or count totals.
                        var resultList = new List<object>
                        {
                            "Total",
                            null,
                            "",
                            "",
                            null,
                            numberOfCases
                        };

                        if (settings.WeightedByCost)
                        {
                            var selectedCost = Convert.ToDouble(totalSelectedCost.Value);
                            var notSelectedCost = Convert.ToDouble(totalUnSelectedCost.Value);
                            // Order is total, selected, unselected, selected share; e.g. selected
                            // cost 300 and unselected 700 give 1000, 300, 700 and 0.3.
                            resultList.Add(selectedCost + notSelectedCost);
                            resultList.Add(selectedCost);
                            resultList.Add(notSelectedCost);
                            resultList.Add(selectedCost / (selectedCost + notSelectedCost));
                        }
                        else
                        {
                            resultList.Add(caseIdsInSelection.Length);
                            resultList.Add(nonSelected);
                            // The conversion to double avoids integer division; 30 selected of 100
                            // visible gives 0.3.
                            resultList.Add(Convert.ToDouble(caseIdsInSelection.Length) / numberOfCases);
                        }

                        resultAnalysis.Contents.AddRow(resultList.ToArray());
                    }

                    ProgressHelper.AdvanceProgress(1);
                    return resultAnalysis;
                }

                ProgressHelper.AdvanceProgress(1);
                return resultAnalysis;
            }
        }

        /// <summary>
        /// Builds one T-SQL batch that, for each chosen attribute, splits case values into subsets
        /// and compares selected (flag 0) against unselected (flag 1) counts or costs per subset.
        /// The batch is only queued on the context; its cost totals come back through the two
        /// output parameters once the context executes it.
        /// </summary>
        private static void GetInfluencers(SqlQueryContext context, IEnumerable<SqlParameter> sqlParameters,
            long modelId,
            string initSql, string temporaryTableName, string finalizeSql,
            long attributeTypeId, long numberOfSubsets, IEnumerable<long> attributeIds, long? costAttributeId,
            out SqlParameter totalSelectedCostParam, out SqlParameter totalUnSelectedCostParam)
        {
            var attributeType = ExtraAttributeType.CaseAttribute;
            // -1 means "all case attributes"; any other id is looked up to see whether it belongs
            // to cases, events or traces.
            if (attributeTypeId != -1)
            {
                attributeType = context.Connection.GetExtraAttributeType(attributeTypeId);
            }

            //If the trace level attribute id is selected, query handles as the new case attribute value == old trace attribute param
            if (attributeType == ExtraAttributeType.TraceAttribute) 
            {
                // A trace attribute is not queried directly; the code switches to case attributes
                // and -1, so all case attributes are analysed instead.
                attributeTypeId = -1;
                attributeType = ExtraAttributeType.CaseAttribute;
            }

            // The "N" format gives 32 hex digits without hyphens, so the suffix is valid inside
            // temporary table and index names and keeps them distinct per call.
            var tempGuid = Guid.NewGuid().ToString("N");
            var attributeList = new List<AttributeType>();
            if (attributeTypeId != -1)
            {
                // The column name follows the attribute id, e.g. case attribute 42 becomes
                // CA_VALUE_42 and an event attribute would become EA_VALUE_42.
                attributeList.Add(new AttributeType(attributeTypeId, 1, $"{(attributeType == ExtraAttributeType.CaseAttribute ? "CA_VALUE" : "EA_VALUE")}_{attributeTypeId}", modelId));
            }
            else
            {
                // Use all attribute type ids
                attributeList.AddRange(attributeIds.Select(attribute => new AttributeType(attribute, 1, $"CA_VALUE_{attribute}", modelId)));
            }
            // Counts distinct values per attribute in its attribute table, one UNION ALL branch
            // per attribute. With an empty list no INSERT is emitted and the count table stays
            // empty.
            var countValuesSql = attributeList.Any() ? $@"INSERT INTO #COUNT_VALUES_TABLE_{tempGuid}(ATTRIBUTE_TYPE_ID, DISTINCT_COUNT_VALUES)
	SELECT ATTRIBUTE_TYPE_ID, DISTINCT_COUNT_VALUES
FROM
(
  {string.Join(@"
UNION ALL
", attributeList.Select(item => $@"
(SELECT
CAST({item.Id} AS BIGINT) AS ATTRIBUTE_TYPE_ID, 
COUNT(DISTINCT {item.ColumnName}) AS DISTINCT_COUNT_VALUES
FROM 
 {$"PA_ATTRIBUTE_{(attributeType == ExtraAttributeType.CaseAttribute ? "CASE" : "EVENT")}_{item.ModelId}_{item.TableNameIndex}"}
)
"))}
) AS AllAttributeCounts
" : "";
            // The count table is created even when no rows will be inserted, because the index and
            // the join in the value query refer to it unconditionally.
            var countCaseAttributeValuesSql = $@"
-- PASQLCore countCaseAtttributeValue all
CREATE TABLE #COUNT_VALUES_TABLE_{tempGuid} (
  ATTRIBUTE_TYPE_ID BIGINT, DISTINCT_COUNT_VALUES BIGINT
)

{countValuesSql}";
            var attributeValuesSql = "";
            if (attributeList.Any())
            {
                // Assigns each case a SUBSET per attribute. NULL values get -1. When the attribute
                // has fewer than 10 × @numberOfSubsets distinct values, DENSE_RANK gives each
                // value its own subset and ISCONTINUOUS is 0. Otherwise the text value '0' keeps
                // subset 0, the rest fall into NTILE(@numberOfSubsets) buckets, and ISCONTINUOUS
                // is 1. With 5 subsets, 12 distinct values give 12 subsets while 200 give 5 tiles.
                // Rows are then grouped by CASE_SET_ID and subset, with window MIN/MAX giving each
                // subset's value range.
                attributeValuesSql = $@"
-- PASQLCore  countCaseAtttributeValue attributeValues
SELECT
*
INTO #ATTRIBUTE_VALUE_TABLE_{tempGuid}
FROM 
(
  {string.Join(@"
UNION ALL
",
attributeList.Select(item => $@"
(SELECT
    CAST({item.Id} AS BIGINT) AS ATTRIBUTE_TYPE_ID,
    COUNT(1) AS CAS_COUNT,
    {(costAttributeId > 0 ? $"SUM(CASE_COST) AS CASES_COST," : "") }
    CASE_SET_ID, 
    SUBSET, 
    MIN_VALUE, 
    MAX_VALUE, 
    ISCONTINUOUS
FROM 
  (SELECT
    CASE_SET_ID,
    {(costAttributeId > 0 ? "CASE_COST," : "") }
    SUBSET,
    MIN({item.ColumnName}) OVER(PARTITION BY SUBSET) MIN_VALUE,
    MAX({item.ColumnName}) OVER(PARTITION BY SUBSET) MAX_VALUE, 
    CA_COUNT_VALUES,
    ISCONTINUOUS
  FROM
	(SELECT
	  VALUE_2 AS CASE_SET_ID,
	  {item.ColumnName},
      {(costAttributeId > 0 ? $"TRY_CAST(CA_VALUE_{costAttributeId} AS FLOAT) AS CASE_COST," : "") }
	  CASE WHEN {item.ColumnName} IS NULL THEN 
        -1
      ELSE 
        CASE SIGN(COUNTS.DISTINCT_COUNT_VALUES-10*@numberOfSubsets) WHEN -1 THEN 
          DENSE_RANK () OVER(ORDER BY {item.ColumnName})  
        ELSE
          CASE CAST({item.ColumnName} AS NVARCHAR(MAX)) WHEN '0' THEN 0
          ELSE NTILE (@numberOfSubsets) OVER(ORDER BY {item.ColumnName})  
          END
        END
      END 
      SUBSET,
      COUNTS.DISTINCT_COUNT_VALUES AS CA_COUNT_VALUES,
      CASE SIGN(COUNTS.DISTINCT_COUNT_VALUES-10*@numberOfSubsets) WHEN -1
      THEN 0  
      ELSE 1
      END AS ISCONTINUOUS
    FROM
      {temporaryTableName}
        LEFT OUTER JOIN {$"PA_ATTRIBUTE_{(attributeType == ExtraAttributeType.CaseAttribute ? "CASE" : "EVENT")}_{item.ModelId}_{1}"} ON
          VALUE_1 = {(attributeType == ExtraAttributeType.CaseAttribute ? "CA_CASE_ID" : "EA_EVENT_ID")}
        LEFT OUTER JOIN #COUNT_VALUES_TABLE_{tempGuid} AS COUNTS ON
          COUNTS.ATTRIBUTE_TYPE_ID = {item.Id}
	) AS TAB
  ) AS Z
  GROUP BY CASE_SET_ID, SUBSET, MIN_VALUE, MAX_VALUE, ISCONTINUOUS
)
"))}
) 
AS AllAttributeValues
";
            }
            else
            {
                // Without attributes the value table is created empty with the same columns, so
                // the index and final SELECT still compile and simply return nothing.
                attributeValuesSql = $@"
CREATE TABLE #ATTRIBUTE_VALUE_TABLE_{tempGuid} (
  ATTRIBUTE_TYPE_ID BIGINT,
  CAS_COUNT INT,
  {(costAttributeId > 0 ? "CASES_COST FLOAT," : "")}  
  CASE_SET_ID INT, 
  SUBSET INT, 
  MIN_VALUE FLOAT, 
  MAX_VALUE FLOAT, 
  ISCONTINUOUS INT
)
";
            }

            // Sums the cost of selected and unselected cases into the output parameters, treating
            // non-numeric or missing costs as 0. When the selected total is 0, only the finalize
            // SQL runs. The trailing ELSE attaches to the BEGIN…END block of genericSql, so the
            // whole analysis is skipped.
            var costSql = costAttributeId > 0
                ? $@"
SELECT 
  @totalSelectedCost = SUM(
    CASE VALUE_2 
    WHEN 0 THEN COALESCE(TRY_CAST(CA_VALUE_{costAttributeId} AS FLOAT), 0)
    ELSE 0 END
  ),
  @totalUnselectedCost = SUM(
    CASE VALUE_2 
    WHEN 1 THEN COALESCE(TRY_CAST(CA_VALUE_{costAttributeId} AS FLOAT), 0)
    ELSE 0 END
  )
  FROM
  {temporaryTableName}
    LEFT OUTER JOIN {$"PA_ATTRIBUTE_{(attributeType == ExtraAttributeType.CaseAttribute ? "CASE" : "EVENT")}_{modelId}_{1}"} ON
        VALUE_1 = CA_CASE_ID;
IF (@totalSelectedCost = 0)
  BEGIN
    {finalizeSql}
  END;
ELSE
"
                : "";

            // Full outer joins selected and unselected subsets on attribute and subset.
            // A_PERCENTAGE is the selected share of a row, and CHANGE subtracts the overall
            // selected share. CONTRIBUTION multiplies that by the row total, and
            // CONTRIBUTION_PERCENT divides by the attribute's selected total. E.g. 40 selected and
            // 60 unselected against overall 300/1000 give 0.4, 0.1, 10 and 10/300. Cost weighting
            // swaps CAS_COUNT for CASES_COST and drops zero-cost rows.
            var genericSql = $@"
{initSql}
-- PASQLCore GetInfluencers

{costSql}

BEGIN
{countCaseAttributeValuesSql}
CREATE INDEX COUNT_VALUES_TABLE_{tempGuid}_ATY_ID ON #COUNT_VALUES_TABLE_{tempGuid}(ATTRIBUTE_TYPE_ID);

{attributeValuesSql}

CREATE INDEX ATTRIBUTE_VALUE_TABLE_{tempGuid}_ATTRIBUTE_TYPE_ID ON #ATTRIBUTE_VALUE_TABLE_{tempGuid}(ATTRIBUTE_TYPE_ID);

SELECT 
	COALESCE(ATY.ATY_NAME, '(blank)') ATTRIBUTE_TYPE_NAME, 
	ATY.ATY_ID ATTRIBUTE_TYPE_ID,
    COALESCE(SELECTED.SUBSET, UNSELECTED.SUBSET) SUBSET,
    COALESCE(SELECTED.ISCONTINUOUS, UNSELECTED.ISCONTINUOUS) ISCONTINUOUS,
    COALESCE(SELECTED.MIN_VALUE, UNSELECTED.MIN_VALUE) MIN_VALUE,
    COALESCE(SELECTED.MAX_VALUE, UNSELECTED.MAX_VALUE) MAX_VALUE,
	COALESCE(SELECTED.CAS_COUNT, 0) SELECTED_CASES,
    COALESCE(UNSELECTED.CAS_COUNT, 0) UNSELECTED_CASES,
    {(costAttributeId > 0 ? @"
    COALESCE(SELECTED.CASES_COST, 0) SELECTED_COST,
	COALESCE(UNSELECTED.CASES_COST, 0) UNSELECTED_COST,
" : "")}
	CAST(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) AS FLOAT) / (COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) + COALESCE(UNSELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) A_PERCENTAGE,
	CAST(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) AS FLOAT) / (COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) + COALESCE(UNSELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) - CAST(SUM(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) OVER () AS FLOAT) / SUM(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) + COALESCE(UNSELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) OVER () CHANGE,
	(CAST(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) AS FLOAT) / (COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) + COALESCE(UNSELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) - CAST(SUM(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) OVER () AS FLOAT) / SUM(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) + COALESCE(UNSELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) OVER ()) * (COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) + COALESCE(UNSELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) CONTRIBUTION,
	(CAST(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) AS FLOAT) / (COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) + COALESCE(UNSELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) - CAST(SUM(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) OVER () AS FLOAT) / SUM(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) + COALESCE(UNSELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) OVER ()) * (COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0) + COALESCE(UNSELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0))/SUM(COALESCE(SELECTED.{(costAttributeId > 0 ? "CASES_COST" : "CAS_COUNT")},0)) OVER(PARTITION BY COALESCE(SELECTED.ATTRIBUTE_TYPE_ID, UNSELECTED.ATTRIBUTE_TYPE_ID)) CONTRIBUTION_PERCENT
FROM
(SELECT 
      CAS_COUNT,
      {(costAttributeId > 0 ? "CASES_COST," : "")}
      SUBSET, 
      MIN_VALUE,
      MAX_VALUE,
      ISCONTINUOUS,
      ATTRIBUTE_TYPE_ID
    FROM 
      #ATTRIBUTE_VALUE_TABLE_{tempGuid}
    WHERE 
      CASE_SET_ID = 0
) SELECTED
	FULL OUTER JOIN
(SELECT 
      CAS_COUNT,
      {(costAttributeId > 0 ? "CASES_COST," : "")}
      SUBSET, 
      MIN_VALUE,
      MAX_VALUE,
      ISCONTINUOUS,
      ATTRIBUTE_TYPE_ID
    FROM 
     #ATTRIBUTE_VALUE_TABLE_{tempGuid}
    WHERE 
      CASE_SET_ID = 1
) UNSELECTED
ON (SELECTED.ATTRIBUTE_TYPE_ID = UNSELECTED.ATTRIBUTE_TYPE_ID AND SELECTED.SUBSET = UNSELECTED.SUBSET)
LEFT OUTER JOIN PA_ATTRIBUTE_TYPE AS ATY ON
      ATY.ATY_ID = COALESCE(SELECTED.ATTRIBUTE_TYPE_ID, UNSELECTED.ATTRIBUTE_TYPE_ID)
{(costAttributeId > 0 ? "WHERE COALESCE(SELECTED.CASES_COST,0) + COALESCE(UNSELECTED.CASES_COST,0) <> 0" : "")}
ORDER BY CONTRIBUTION DESC;

{finalizeSql}
DROP TABLE #COUNT_VALUES_TABLE_{tempGuid};
DROP TABLE #ATTRIBUTE_VALUE_TABLE_{tempGuid};
END;
";
            // The batch text goes in first; parameters referenced by it are bound afterwards on
            // the same context.
            context.AddSql(genericSql);
            context.AddParameter(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            context.AddParameter(new SqlParameter("@attributeTypeId", SqlDbType.BigInt) { Value = attributeTypeId });
            // Bound as a SQL parameter rather than inlined, and used in both the DENSE_RANK
            // threshold and NTILE inside every attribute branch.
            context.AddParameter(new SqlParameter("@numberOfSubsets", SqlDbType.BigInt) { Value = numberOfSubsets });
            context.AddParameters(sqlParameters);
            // Only the cost branch assigns these outputs; without cost weighting they remain unset
            // by the batch, and the caller reads them only when weighting by cost.
            totalSelectedCostParam = context.AddParameter(new SqlParameter("@totalSelectedCost", SqlDbType.Float){Direction = ParameterDirection.Output});
            totalUnSelectedCostParam = context.AddParameter(new SqlParameter("@totalUnselectedCost", SqlDbType.Float) { Direction = ParameterDirection.Output });
        }

        private GenericAnalysis GetStructuralInfluencers(SqlQueryContext context, long modelId, long viewId, 
            long? costAttributeId, Translator translator, ObjectCounts objectCounts, InfluencerAnalysisSettings settings)
        {
            var selection = context.GetObjectSelection(viewId, settings);
            // Apply selections with final filtering which will be executed at the last minute in the case-level.
            context.ApplySelection(selection, context.GetOrdersInVariations, final: false);

            // These flags make the negated event table available alongside the selected one, and
            // the script reads @numberOfCases without declaring it in this method.
            context.IncludeNegatedSelection = true;
            context.ForceCaseLevelFiltering = true;
            context.QueryNumberOfCases = true;

            // Get the mapping table and provide the name the mapping table as initialization sql.
            var variationMaps = context.Operation.GetCombinedVariationPaths(viewId);
            string initSql;
            string variationMappingSql;
            string name, hash, hashAs, group, groupHash, joinSql;
            if (variationMaps != null)
            {
                SqlParameter[] parameters;

                // In the copied table VALUE_1 holds the variation id and VALUE_2 the path string,
                // which the join and grouping below rely on.
                var mappingTable = SqlUtils.CopyRowsToTemporaryTable(
                    variationMaps.SelectMany(item => item.Value.Select(id => new Tuple<long,string>(id, item.Key))).ToArray(),
                    out initSql, out string finalizeSql, out parameters
                );

                // The table's setup and teardown go to the context's init and finalization slots,
                // so they wrap the whole batch rather than being inlined.
                if (!string.IsNullOrEmpty(initSql))
                {
                    context.AddInitializationSql(initSql);
                }

                if (!string.IsNullOrEmpty(finalizeSql))
                {
                    context.AddFinalizationSql(finalizeSql);
                }

                context.AddParameters(parameters);

                // Attached to every variation query so CAS_VARIATION_ID can be replaced by its
                // path.
                variationMappingSql = $@"
LEFT OUTER JOIN {mappingTable} AS VARIATION_MAP ON
  CAS_VARIATION_ID = VARIATION_MAP.VALUE_1
";

                // Use variation paths instead of variation ids.
                name = "VARIATION_MAP.VALUE_2";
                // With paths, variations are matched by their path string; a NULL on either side
                // still joins so objects present on only one side survive the full outer join.
                hash = $"COALESCE(SELECTED.VAR_HASH_STRING, NOT_SELECTED.VAR_HASH_STRING)";
                hashAs = $"VARIATION_MAP.VALUE_2 AS VAR_HASH_STRING,";
                group = $"MIN(VARIATION_MAP.VALUE_1)";
                groupHash = ",VAR_HASH_STRING";
                joinSql = $@"
        FULL OUTER JOIN #Variations AS NOT_SELECTED ON
		  ((SELECTED.VAR_HASH_STRING IS NULL) OR (NOT_SELECTED.VAR_HASH_STRING IS NULL) OR 
           (SELECTED.VAR_HASH_STRING = NOT_SELECTED.VAR_HASH_STRING)) AND
          (SELECTED.IS_SELECTED <> 0) AND (NOT_SELECTED.IS_SELECTED = 0)
";
            }
            else
            {
                // Without a mapping, variations are compared by raw id; COALESCE to 0 lets rows
                // missing on one side still pair up.
                variationMappingSql = "";

                // Just use the variation id.
                name = "PA_CASE.CAS_VARIATION_ID";
                hash = $"VAR_HASH_STRING";
                hashAs = "";
                group = name;
                groupHash = "";
                joinSql = $@"
        FULL OUTER JOIN #Variations AS NOT_SELECTED ON
		  (COALESCE(SELECTED.VAR_ID, 0) = COALESCE(NOT_SELECTED.VAR_ID, 0)) AND
          (SELECTED.IS_SELECTED <> 0) AND (NOT_SELECTED.IS_SELECTED = 0)
";
            }
            

            // For variance calculation total cost or count values are calculated.
            var computeTotalSql = costAttributeId.HasValue
                ? $@"
SET @totalSelectedCost = 0;
SET @totalUnselectedCost = 0;

SELECT 
  TOP 1
  @totalSelectedCost = SUM(OBJ_COST)
FROM
  #Activities
WHERE
  IS_SELECTED <> 0
GROUP BY
  ACT_ID;

SELECT 
  TOP 1
  @totalUnselectedCost = SUM(OBJ_COST)
FROM
  #Activities
WHERE
  IS_SELECTED = 0
GROUP BY
  ACT_ID;
"
                : @"
SET @totalSelectedCost = @numberOfCases;
SET @totalUnselectedCost = @numberOfNotSelectedCases;
";

            // Only needed when weighting by cost, to bring each case's cost column next to its
            // events; the cost total branch sums the cost of a single activity's rows across
            // included and not-included cases, which equals the cost of all selected cases because
            // every case appears once per activity.
            var costJoinSql = costAttributeId.HasValue ? $@"
  LEFT OUTER JOIN {$"PA_ATTRIBUTE_CASE_{modelId}_{1}"} ON
    EVT_CASE_ID = CA_CASE_ID
" : "";

            // OBJ_COST means either summed case cost or distinct case count, so the same ratio
            // formulas in zeroCase serve both modes; without cost the totals are @numberOfCases
            // and @numberOfNotSelectedCases.
            var costValueSql = costAttributeId.HasValue
                ? $"SUM(COALESCE(TRY_CAST(CA_VALUE_{costAttributeId} AS FLOAT), 0)) AS OBJ_COST"
                : "COUNT(DISTINCT EO.EVT_CASE_ID) AS OBJ_COST";

            // Shared output columns for all three structural kinds. With selected 20, unselected
            // 30 and overall totals 100 and 400, A_PERCENTAGE is 0.4 and CHANGE is 0.4 − 0.2 =
            // 0.2. CONTRIBUTION is 0.2 × 50 = 10, and CONTRIBUTION_PERCENT is 10 / 100 = 0.1.
            var zeroCase = $@"
	  , COALESCE(SELECTED.OBJ_COUNT,0) AS SELECTED_CASE_COUNT
	  , COALESCE(NOT_SELECTED.OBJ_COUNT,0) AS NOTSELECTED_CASE_COUNT
	  , COALESCE(SELECTED.OBJ_COST,0) AS SELECTED
	  , COALESCE(NOT_SELECTED.OBJ_COST,0) AS NOTSELECTED
	  , CAST(COALESCE(SELECTED.OBJ_COST,0) AS FLOAT) / (COALESCE(SELECTED.OBJ_COST,0) + COALESCE(NOT_SELECTED.OBJ_COST,0)) A_PERCENTAGE
	  , (CAST(COALESCE(SELECTED.OBJ_COST,0) AS FLOAT) / (COALESCE(SELECTED.OBJ_COST,0) + COALESCE(NOT_SELECTED.OBJ_COST,0)) - (CAST(@totalSelectedCost AS FLOAT) / CAST((@totalSelectedCost + @totalUnselectedCost) AS FLOAT))) CHANGE
	  , ((CAST(COALESCE(SELECTED.OBJ_COST,0) AS FLOAT) / (COALESCE(SELECTED.OBJ_COST,0) + COALESCE(NOT_SELECTED.OBJ_COST,0)) - (CAST(@totalSelectedCost AS FLOAT) / CAST((@totalSelectedCost + @totalUnselectedCost) AS FLOAT))) * (COALESCE(SELECTED.OBJ_COST,0) + COALESCE(NOT_SELECTED.OBJ_COST,0))) CONTRIBUTION
	  , ((CAST(COALESCE(SELECTED.OBJ_COST,0) AS FLOAT) / (COALESCE(SELECTED.OBJ_COST,0) + COALESCE(NOT_SELECTED.OBJ_COST,0)) - (CAST(@totalSelectedCost AS FLOAT) / CAST((@totalSelectedCost + @totalUnselectedCost) AS FLOAT))) * (COALESCE(SELECTED.OBJ_COST,0) + COALESCE(NOT_SELECTED.OBJ_COST,0))/@totalSelectedCost) CONTRIBUTION_PERCENT
";

            // Build SQL for computing contribution for Activity influencer 1.
            var actInfluencerSql = GetEventBasedCountsTable("ACT_ID", "#ActivitiesWithCounts", "(POS.EVT_ACTIVITY_ID IS NULL) AND (NEG.EVT_ACTIVITY_ID IS NULL)", "#AllActivities",
                                "ACT_ID = POS.EVT_ACTIVITY_ID", "ACT_ID = NEG.EVT_ACTIVITY_ID", "ACT_ID IS NOT NULL", context.EventTableName,
                                context.NegatedEventTableName, costValueSql, costJoinSql);

            // Build SQL for computing contribution for next Activity influencer 2.
            var nextActInfluencerSql = GetEventBasedCountsTable("TRA_FROM, TRA_TO", "#TransitionsWithCounts", "(POS.EVT_ACTIVITY_ID IS NULL) AND (NEG.EVT_ACTIVITY_ID IS NULL) AND (POS.EVT_NEXT_ACTIVITY_ID IS NULL) AND (NEG.EVT_NEXT_ACTIVITY_ID IS NULL)", "#AllTransitions",
                                "(COALESCE(TRA_FROM, 0) = COALESCE(POS.EVT_ACTIVITY_ID, 0)) AND (COALESCE(TRA_TO, 0) = COALESCE(POS.EVT_NEXT_ACTIVITY_ID, 0)) AND (POS.EVT_TRANSITION_ORDER = 1)",
                                "(COALESCE(TRA_FROM, 0) = COALESCE(NEG.EVT_ACTIVITY_ID, 0)) AND (COALESCE(TRA_TO, 0) = COALESCE(NEG.EVT_NEXT_ACTIVITY_ID, 0)) AND (NEG.EVT_TRANSITION_ORDER = 1)", 
                                "(TRA_FROM IS NOT NULL) OR (TRA_TO IS NOT NULL)", context.EventTableName,
                                context.NegatedEventTableName, costValueSql, costJoinSql);

            // Counts unselected cases and collects every activity and case on both sides. It
            // builds per-activity counts via GetEventBasedCountsTable, names them in #Activities,
            // and computes the totals. Transitions, variations and the final output run only
            // inside IF (@totalSelectedCost > 0), so a zero selected total yields no rows.
            // Variations take one row per case, from events with no next activity.
            string getSql = $@"
DECLARE @numberOfNotSelectedCases BIGINT;
SELECT 
  @numberOfNotSelectedCases = COUNT(DISTINCT EVT_CASE_ID)
FROM 
  {context.NegatedEventTableName};

DECLARE @totalNumberOfCases BIGINT;
SET @totalNumberOfCases = @numberOfCases + @numberOfNotSelectedCases;
DECLARE @totalCost FLOAT;
SET @totalCost = @totalSelectedCost + @totalUnselectedCost;

SELECT 
  DISTINCT EVT_ACTIVITY_ID AS ACT_ID
INTO #AllActivities
FROM
  {context.OrderedEventsTableName};

SELECT 
  DISTINCT EVT_CASE_ID 
INTO #SelectedCases
FROM
  {context.EventTableName};

SELECT 
  EVT_CASE_ID AS CAS_ID
INTO #AllCases
FROM
  ((SELECT EVT_CASE_ID FROM #SelectedCases)
  UNION ALL
  (SELECT DISTINCT EVT_CASE_ID FROM {context.NegatedEventTableName})) AS x;

{actInfluencerSql}

SELECT 
  IS_INCLUDED,
  IS_SELECTED,
  PA_ACTIVITY.ACT_ID, 
  ACT_NAME,
  OBJ_COUNT,
  COALESCE(ACTIVITY_COSTS.OBJ_COST, 0) AS OBJ_COST 
INTO
  #Activities
FROM
  #ActivitiesWithCounts AS ACTIVITY_COSTS
    LEFT OUTER JOIN PA_ACTIVITY ON 
      PA_ACTIVITY.ACT_MODEL_ID = @modelId AND 
      ACTIVITY_COSTS.ACT_ID = PA_ACTIVITY.ACT_ID

DROP TABLE #ActivitiesWithCounts;

{computeTotalSql}
IF (@totalSelectedCost > 0)
BEGIN
SELECT 
  EO.EVT_ACTIVITY_ID AS TRA_FROM,    
  EO.EVT_NEXT_ACTIVITY_ID AS TRA_TO
INTO #AllTransitions
FROM
  ((SELECT EVT_ACTIVITY_ID, EVT_NEXT_ACTIVITY_ID FROM {context.EventTableName})
  UNION ALL
   (SELECT EVT_ACTIVITY_ID, EVT_NEXT_ACTIVITY_ID FROM {context.NegatedEventTableName})) AS EO
GROUP BY EO.EVT_ACTIVITY_ID, EO.EVT_NEXT_ACTIVITY_ID;

{nextActInfluencerSql}

SELECT 
  IS_INCLUDED,
  IS_SELECTED,
  TRA_FROM,    
  TRA_TO,
  OBJ_COUNT,
  COALESCE(TRANSITION_COSTS.OBJ_COST, 0) AS OBJ_COST 
INTO
  #Transitions
FROM
  #TransitionsWithCounts AS TRANSITION_COSTS;

DROP TABLE #TransitionsWithCounts;

SELECT 
  IS_SELECTED,
  VAR_ID,
  OBJ_COUNT,
  OBJ_COST
  {groupHash}
INTO
  #Variations
FROM
(
  (
    SELECT 
	  1 AS IS_SELECTED,
      {name} AS VAR_ID,
      {hashAs}
      COUNT(DISTINCT EO.EVT_CASE_ID) AS OBJ_COUNT,
      {costValueSql}
    FROM 
      {context.EventTableName} AS EO
        {costJoinSql}
        LEFT OUTER JOIN PA_CASE ON
	      EVT_CASE_ID = CAS_ID
        {variationMappingSql}
    WHERE
      EO.EVT_NEXT_ACTIVITY_ID IS NULL
    GROUP BY
      {group}
  ) UNION ALL (
    SELECT 
	  0 AS IS_SELECTED,
      {name} AS VAR_ID,
      {hashAs}
      COUNT(DISTINCT EO.EVT_CASE_ID) AS OBJ_COUNT,
      {costValueSql}
    FROM 
      {context.NegatedEventTableName} AS EO
        {costJoinSql}
        LEFT OUTER JOIN PA_CASE ON
    	  EVT_CASE_ID = CAS_ID
        {variationMappingSql}
    WHERE
      EO.EVT_NEXT_ACTIVITY_ID IS NULL
    GROUP BY
      {group}
  )
) AS x;

SELECT
  *
FROM
(
(
	SELECT
	  ((CASE WHEN (COALESCE(SELECTED.IS_INCLUDED, NOT_SELECTED.IS_INCLUDED) <> 0)
	    THEN ''
		ELSE '!'
	  END) + 'EventType') AS STRUCTURAL_TYPE,
      ((CASE WHEN (COALESCE(SELECTED.IS_INCLUDED, NOT_SELECTED.IS_INCLUDED) <> 0)
	    THEN ''
		ELSE '!'
	  END) + 'a=' + CAST(COALESCE(SELECTED.ACT_ID, NOT_SELECTED.ACT_ID) AS NVARCHAR(MAX))) AS OBJECT_ID,
	  COALESCE(SELECTED.ACT_NAME, NOT_SELECTED.ACT_NAME) AS STRUCTURAL_DESCRIPTION
      {zeroCase}
	FROM
	  #Activities AS SELECTED
        FULL OUTER JOIN #Activities AS NOT_SELECTED ON
          SELECTED.ACT_ID = NOT_SELECTED.ACT_ID AND 
		  ((SELECTED.IS_INCLUDED IS NULL) OR (NOT_SELECTED.IS_INCLUDED IS NULL) OR (SELECTED.IS_INCLUDED = NOT_SELECTED.IS_INCLUDED)) AND
		  SELECTED.IS_SELECTED <> 0 AND NOT_SELECTED.IS_SELECTED = 0
    WHERE
	  (COALESCE(SELECTED.IS_SELECTED, 1) <> 0 AND COALESCE(NOT_SELECTED.IS_SELECTED, 0) = 0)
      AND ((COALESCE(SELECTED.OBJ_COST,0) + COALESCE(NOT_SELECTED.OBJ_COST,0)) <> 0)
) UNION ALL (
	SELECT
	  ((CASE WHEN (COALESCE(SELECTED.IS_INCLUDED, NOT_SELECTED.IS_INCLUDED) <> 0)
	    THEN ''
		ELSE '!'
	  END) + 'Flow') AS STRUCTURAL_TYPE,
      ((CASE WHEN (COALESCE(SELECTED.IS_INCLUDED, NOT_SELECTED.IS_INCLUDED) <> 0)
	    THEN ''
		ELSE '!'
	  END) + 't=' + CAST(COALESCE(EVENT_TYPE_FROM.ACT_ID, 0) AS NVARCHAR(MAX)) + '.' + CAST(COALESCE(EVENT_TYPE_TO.ACT_ID, 0) AS NVARCHAR(MAX))) AS OBJECT_ID,
	  (COALESCE(EVENT_TYPE_FROM.ACT_NAME, 'START') + ' -> ' + COALESCE(EVENT_TYPE_TO.ACT_NAME, 'END')) AS STRUCTURAL_DESCRIPTION
      {zeroCase}
    FROM
	  #Transitions AS SELECTED
        FULL OUTER JOIN #Transitions AS NOT_SELECTED ON
          COALESCE(SELECTED.TRA_FROM, 0) = COALESCE(NOT_SELECTED.TRA_FROM, 0) AND 
          COALESCE(SELECTED.TRA_TO, 0) = COALESCE(NOT_SELECTED.TRA_TO, 0) AND 
		  ((SELECTED.IS_INCLUDED IS NULL) OR (NOT_SELECTED.IS_INCLUDED IS NULL) OR (SELECTED.IS_INCLUDED = NOT_SELECTED.IS_INCLUDED)) AND
          SELECTED.IS_SELECTED <> 0 AND NOT_SELECTED.IS_SELECTED = 0
        LEFT OUTER JOIN PA_ACTIVITY AS EVENT_TYPE_FROM ON
          COALESCE(SELECTED.TRA_FROM, NOT_SELECTED.TRA_FROM) = EVENT_TYPE_FROM.ACT_ID
        LEFT OUTER JOIN PA_ACTIVITY AS EVENT_TYPE_TO ON
          COALESCE(SELECTED.TRA_TO, NOT_SELECTED.TRA_TO) = EVENT_TYPE_TO.ACT_ID
    WHERE
	  (COALESCE(SELECTED.IS_SELECTED, 1) <> 0 AND COALESCE(NOT_SELECTED.IS_SELECTED, 0) = 0)
      AND ((COALESCE(SELECTED.OBJ_COST,0) + COALESCE(NOT_SELECTED.OBJ_COST,0)) <> 0)
) UNION ALL (
	SELECT
	  'Variation' AS STRUCTURAL_TYPE,
      ('var=' + CAST(COALESCE(SELECTED.VAR_ID, NOT_SELECTED.VAR_ID) AS NVARCHAR(MAX))) AS OBJECT_ID,
	  {hash} AS STRUCTURAL_DESCRIPTION
      {zeroCase}
	FROM
	  #Variations AS SELECTED
        {joinSql}
		LEFT OUTER JOIN PA_VARIATION AS VARIATION ON
		  COALESCE(SELECTED.VAR_ID, NOT_SELECTED.VAR_ID) = VARIATION.VAR_ID
    WHERE
	  (COALESCE(SELECTED.IS_SELECTED, 1) <> 0 AND COALESCE(NOT_SELECTED.IS_SELECTED, 0) = 0)
      AND ((COALESCE(SELECTED.OBJ_COST,0) + COALESCE(NOT_SELECTED.OBJ_COST,0)) <> 0)
)
) AS x
	ORDER BY
	  CONTRIBUTION_PERCENT DESC, STRUCTURAL_TYPE ASC, STRUCTURAL_DESCRIPTION ASC;
END;
";

            // The final result unions EventType, Flow and Variation rows. A "!" prefix marks rows
            // for cases without the object. OBJECT_IDs look like "a=12", "t=3.7" or "var=5", and
            // missing flow ends show as START and END. Rows with zero combined cost are dropped,
            // and ordering is by CONTRIBUTION_PERCENT descending.
            context.AddSql(getSql);

            context.AddParameter(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            // Assigned by the batch in both modes: from the per-activity cost sums or from the
            // case counts.
            var totalSelectedCostParam = context.AddParameter(new SqlParameter("@totalSelectedCost", SqlDbType.Float) { Direction = ParameterDirection.Output });
            var totalUnSelectedCostParam = context.AddParameter(new SqlParameter("@totalUnselectedCost", SqlDbType.Float) { Direction = ParameterDirection.Output }); ;

            var resultAnalysis = new Analysis.InfluencerAnalysis(_sqlCore, AnalysisType.StructuralInfluencers, translator, objectCounts, settings);

            // Loaded once before reading and handed to every per-row name lookup made while rows
            // are converted.
            var cachedActivityNames = SqlUtils.GetActivityNames(context.Connection, context.Transaction, modelId);
            _sqlCore.RowDataAnalysis.GetAnalysis(
                (cont, reader) => InfluencerRowObject.CreateStructuralInfluencerFromDatabase(reader,
                    activityIds => SqlUtils.GetActivityNamesByIds(context.Connection, context.Transaction, modelId, activityIds.ToArray(), cachedActivityNames), costAttributeId.HasValue),
                context, viewId, AnalysisType.StructuralInfluencers, 0, translator, settings,
                objects => objects,
                () => resultAnalysis);

            // Same zero-cost guard as the attribute path; only applies when a cost attribute was
            // resolved.
            if (costAttributeId.HasValue && Math.Abs(Convert.ToDouble(totalSelectedCostParam.Value)) < 1e-9)
            {
                throw UnsupportedOperation.Make(
                    "Weighted by Cost analysis requires non-zero values for at least some " +
                    "case attribute(s) named 'Cost' of the selected cases. Please update " +
                    "Cost values and run the analysis again.",
                    "Selected case costs have zero values");
            }
            
            //Add a summary row, if we are interested in them
            if (resultAnalysis.Contents != null)
            {
                resultAnalysis.LimitResultRows(settings);

                // The structural summary has fewer leading columns: label, two blanks, then the
                // visible case count.
                var resultList = new List<object>
                {
                    "Total",
                    "",
                    "",
                    resultAnalysis.VisibleNumberOfCases
                };

                if (costAttributeId.HasValue)
                {
                    var selectedCost = Convert.ToDouble(totalSelectedCostParam.Value);
                    var notSelectedCost = Convert.ToDouble(totalUnSelectedCostParam.Value);
                    resultList.Add(selectedCost + notSelectedCost);
                    resultList.Add(selectedCost);
                    resultList.Add(notSelectedCost);
                    // E.g. selected cost 250 and unselected 750 give a total of 1000 and a share
                    // of 0.25.
                    resultList.Add(selectedCost / (selectedCost+notSelectedCost));
                }
                else
                {
                    // Without cost, the selected count comes from the context's visible cases; the
                    // share uses 0 when that count is null, e.g. 40 of 160 gives 0.25.
                    resultList.Add(context.ObjectCounts.NVisibleCases);
                    resultList.Add(resultAnalysis.VisibleNumberOfCases - context.ObjectCounts.NVisibleCases);
                    resultList.Add((double)(context.ObjectCounts.NVisibleCases??0) / resultAnalysis.VisibleNumberOfCases);
                }

                resultAnalysis.Contents.AddRow(resultList.ToArray());
            }

            // Return results
            return resultAnalysis;
        }

        /// <summary>
        /// Emits SQL that counts, per key value (activity or transition), the cases that do or do
        /// not contain it on each side. Every key is cross joined with every case. IS_INCLUDED is 0
        /// when neither the selected nor the negated events match the key for that case.
        /// IS_SELECTED then comes from #SelectedCases membership, or from a positive match when
        /// included. ROW_NUMBER keeps one row per case and key, so repeated activities count once;
        /// rowFilter drops null keys.
        /// </summary>
        private string GetEventBasedCountsTable(string primaryFields, string targetTable, string testNotIncludedInCase, string allValuesTable,
            string joinPositive, string joinNegative, string rowFilter, string eventTableName, string negatedEventTableName,
            string costSql, string sourceJoinsSql)
        {
            // For 3 activities and 10 cases the cross join yields 30 candidate rows before the
            // ROW_ORDER = 1 deduplication against multiple matching events.
            var sql = $@"
SELECT
  {primaryFields}, 
  IS_INCLUDED,
  IS_SELECTED,
  COUNT(DISTINCT EO.EVT_CASE_ID) AS OBJ_COUNT,
  {costSql}
INTO
  {targetTable}
FROM
  (
    SELECT 
      {primaryFields},
      CAS_ID AS EVT_CASE_ID,
      (CASE WHEN ({testNotIncludedInCase})
        THEN 
          (CASE WHEN (SC.EVT_CASE_ID IS NULL)
            THEN 0
            ELSE 1
	        END)
        ELSE 
          (CASE WHEN POS.EVT_CASE_ID IS NULL
            THEN 0
            ELSE 1
          END)
      END) AS IS_SELECTED,
      (CASE WHEN ({testNotIncludedInCase}) 
        THEN 0
        ELSE 1
      END) AS IS_INCLUDED,
      ROW_NUMBER() OVER (PARTITION BY CAS_ID, {primaryFields} ORDER BY COALESCE(POS.EVT_START_TIME, NEG.EVT_START_TIME)) AS ROW_ORDER
    FROM 
      {allValuesTable}
        CROSS JOIN #AllCases
          LEFT OUTER JOIN #SelectedCases AS SC ON
            CAS_ID = SC.EVT_CASE_ID
          LEFT OUTER JOIN {eventTableName} AS POS ON
            {joinPositive} AND CAS_ID = POS.EVT_CASE_ID
          LEFT OUTER JOIN {negatedEventTableName} AS NEG ON
            {joinNegative} AND CAS_ID = NEG.EVT_CASE_ID
  ) AS EO
  {sourceJoinsSql}
WHERE
  (ROW_ORDER = 1) AND ({rowFilter})
GROUP BY IS_INCLUDED, {primaryFields}, IS_SELECTED;
";
                return sql;
            }


        /// <summary>
        /// Measures how each attribute value shifts durations relative to the average. A duration
        /// is either a whole case (last start minus first start) or, when a focus transition is
        /// set, each occurrence of that transition. Durations go into a temp table and feed the
        /// per-value averages built by GetAttributeValuesSql. Overtime totals come back through
        /// output parameters for the summary row.
        /// </summary>
        private GenericAnalysis GetDurationInfluence(SqlQueryContext context, SqlDatabaseOperation operation, long modelId, long viewId,
            long? costAttributeId, Translator translator, ObjectCounts objectCounts, InfluencerAnalysisSettings settings)
        {
            var selection = context.GetObjectSelection(viewId, settings);
            // Apply selections with final filtering which will be executed at the last minute in the case-level.
            context.ApplySelection(selection, context.GetOrdersInVariations, final: true);

            // Create temporary table for all case durations
            var tempGuid = Guid.NewGuid().ToString("N");
            // Defaults are unused unless a focus transition exists; i and j are the from/to
            // activity ids, with 0 standing for a missing one, and k is the transition order,
            // defaulting to 1.
            Int64 i = 0, j = 0, k = 1;
            if (context.FocusTransition != null)
            {
                // The resolved names are stored back into settings, which is also passed to the
                // result object below.
                settings["TransitionFromName"] = SqlUtils.GetActivityNameById(operation.Connection, operation.Transaction, modelId, context.FocusTransition.Item1 ?? 0);
                settings["TransitionToName"] = SqlUtils.GetActivityNameById(operation.Connection, operation.Transaction, modelId, context.FocusTransition.Item2  ?? 0);
                i = context.FocusTransition.Item1 ?? 0;
                j = context.FocusTransition.Item2 ?? 0;
                k = context.FocusTransition.Item3 ?? 1;
            }
            // Subtracting DATETIME values and casting to FLOAT gives days. @totalOverTime starts
            // as the summed excess of above-average durations: durations 2, 4 and 9 average 5,
            // giving 4. The weighted average is initialised to 0, and the cost branch later
            // overwrites it along with the overtime total.
            string durationTableSql = $@"
CREATE TABLE #DURATION_TABLE_{tempGuid} (
  DT_CAS_ID BIGINT, DT_DURATION FLOAT
)

INSERT INTO #DURATION_TABLE_{tempGuid}(DT_CAS_ID, DT_DURATION)
  SELECT
    EVT_CASE_ID AS DT_CAS_ID,
    CAST({(context.FocusTransition != null ? "CONVERT(DATETIME, EVT_NEXT_START_TIME) - CONVERT(DATETIME, EVT_START_TIME)" : "CONVERT(DATETIME, MAX(EVT_START_TIME)) - CONVERT(DATETIME, MIN(EVT_START_TIME))" )} AS FLOAT) AS DT_DURATION 
      FROM 
        {context.EventTableName} AS EO
{(context.FocusTransition != null ? $@"
    WHERE EVT_ACTIVITY_ID = {i}
      AND EVT_NEXT_ACTIVITY_ID = {j}
      AND EVT_TRANSITION_ORDER = {k}" : "")}
  GROUP BY
     {(context.FocusTransition != null ? "EVT_CASE_ID, EVT_START_TIME, EVT_NEXT_START_TIME" : "EVT_CASE_ID")}

SELECT 
  @durationAverageOfCases = AVG(DT_DURATION)
FROM 
  #DURATION_TABLE_{tempGuid}

SET 
  @weightedDurationAverageOfCases = 0

SELECT 
 @totalOverTime = COALESCE(SUM(DT_DURATION - @durationAverageOfCases),0)
FROM 
  #DURATION_TABLE_{tempGuid}
 WHERE   
   DT_DURATION > @durationAverageOfCases

";

            var attributeTypeId = settings.SelectedAttributeTypeId;
            var weightedByCost = settings.WeightedByCost;

            // Get all selected attribute type ids.
            var attributeIds = SqlUtils.GetAttributeTypeIds(context.Connection, context.Transaction, viewId, modelId,
                $"ATY_TYPE = {(int)ExtraAttributeType.CaseAttribute}");

            // Built before the zero check so an empty selection still returns a typed result; in
            // that case no SQL is queued.
            var resultAnalysis = new Analysis.InfluencerAnalysis(_sqlCore, AnalysisType.DurationInfluence, translator, objectCounts, settings);

            // 0 means no attribute was chosen; the duration SQL built above is discarded.
            if (attributeTypeId == 0)
            {
                return resultAnalysis;
            }

            // Two steps are reserved; one is taken now and the other just before returning.
            ProgressHelper.IncreaseProgressMaximum(2);
            ProgressHelper.AdvanceProgress(1);

            var attributeType = ExtraAttributeType.CaseAttribute;
            if (attributeTypeId != -1)
            {
                // Same attribute resolution as GetInfluencers: -1 covers all case attributes, and
                // a trace attribute falls back to all case attributes.
                attributeType = context.Connection.GetExtraAttributeType(attributeTypeId);
            }

            //If the trace level attribute id is selected, query handles as the new case attribute value == old trace attribute param
            if (attributeType == ExtraAttributeType.TraceAttribute)
            {
                attributeTypeId = -1;
                attributeType = ExtraAttributeType.CaseAttribute;
            }

            // Used only by the cost total, which sums each distinct case's cost from the view's
            // cached events.
            string currentDataTableName = operation.GetCachedEventTableNameForView(viewId);

            var attributeList = new List<AttributeType>();
            if (attributeTypeId != -1)
            {
                attributeList.Add(new AttributeType(attributeTypeId, 1, $"{(attributeType == ExtraAttributeType.CaseAttribute ? "CA_VALUE" : "EA_VALUE")}_{attributeTypeId}", modelId));
            }
            else
            {
                // Use all attribute type ids
                attributeList.AddRange(attributeIds.Select(attribute => new AttributeType(attribute, 1, $"CA_VALUE_{attribute}", modelId)));
            }

            // Returns the CREATE TABLE for the value table and, when attributes exist, the INSERT
            // that fills it from the duration table.
            var attributeValuesSql = GetAttributeValuesSql(attributeList, attributeType, costAttributeId, tempGuid);

            // Sums case costs over the view. A total below 1e-6 is set to 0 and the weighting is
            // skipped. Otherwise it computes the cost-weighted average duration and @totalOverTime
            // = Σ cost × |duration − weighted average| / total × @numberOfCases / 2. Costs 1 and 3
            // with durations 2 and 6 give an average of 5 and an overtime of 6/4 × 2/2 = 1.5. The
            // trailing IF guards the following BEGIN block.
            var costSql = costAttributeId > 0
                ? $@"
SELECT 
  @totalValue = SUM( COALESCE(TRY_CAST(CA_VALUE_{costAttributeId} AS FLOAT), 0) )
  FROM
  (
    SELECT
      DISTINCT EVT_CASE_ID
	  ,CA_VALUE_{costAttributeId}
	    FROM
          {currentDataTableName}
    LEFT OUTER JOIN {$"PA_ATTRIBUTE_{(attributeType == ExtraAttributeType.CaseAttribute ? "CASE" : "EVENT")}_{modelId}_{1}"} ON
        EVT_CASE_ID = CA_CASE_ID) as TotalValues;


IF (ABS(@totalValue) < 0.000001)
  BEGIN
  -- No need calculate
  SELECT @totalValue = 0
  END;
ELSE

BEGIN

SELECT 
  @weightedDurationAverageOfCases = SUM(COALESCE(TRY_CAST(CA_VALUE_{costAttributeId} AS FLOAT), 0) * DT_DURATION)/ @totalValue
FROM 
  #DURATION_TABLE_{tempGuid}
   LEFT OUTER JOIN {$"PA_ATTRIBUTE_{(attributeType == ExtraAttributeType.CaseAttribute ? "CASE" : "EVENT")}_{modelId}_{1}"} ON
        DT_CAS_ID = CA_CASE_ID;

SELECT 
 @totalOverTime = COALESCE(SUM( COALESCE(TRY_CAST(CA_VALUE_{costAttributeId} AS FLOAT), 0) * ABS(DT_DURATION - @weightedDurationAverageOfCases)),0) / @totalValue * @numberOfCases /2
FROM 
  #DURATION_TABLE_{tempGuid}
      LEFT OUTER JOIN {$"PA_ATTRIBUTE_{(attributeType == ExtraAttributeType.CaseAttribute ? "CASE" : "EVENT")}_{modelId}_{1}"} ON
        DT_CAS_ID = CA_CASE_ID

END

IF (ABS(@totalValue) > 0.000001)
"
                : "";

            // OVERTIME_PERCENT divides each value's overtime by @totalOverTime, and near-zero
            // overtime reports 0 without dividing. Cost weighting adds the cost column and drops
            // values whose summed cost is 0.
            var genericSql = $@"
-- PASQLCore Get Duration Influencers
{durationTableSql}
{costSql}

BEGIN
{attributeValuesSql}
SELECT 
    COALESCE(ATY.ATY_NAME, '(blank)') ATTRIBUTE_TYPE_NAME, 
    ATY.ATY_ID ATTRIBUTE_TYPE_ID,
    AVT_ATTRIBUTE_VALUE,
    AVT_CAS_COUNT ATTRIBUTE_VALUE_CASE_COUNT,
    {(costAttributeId > 0 ? "COALESCE(AVT_CASES_COST, 0) ATTRIBUTE_VALUE_COST, " : "")}
    AVT_AVG_DURATION AS CASE_AVERAGE,
    AVT_DURATION_DIFFERENCE AS DURATION_DIFFERENCE,
    AVT_OVERTIME AS OVERTIME,
    IIF(ABS(AVT_OVERTIME) < 0.000001, 0, AVT_OVERTIME / @totalOverTime)  AS OVERTIME_PERCENT
FROM
  #ATTRIBUTE_VALUE_TABLE_{tempGuid}
    LEFT OUTER JOIN PA_ATTRIBUTE_TYPE AS ATY ON
      ATY.ATY_ID = AVT_ATTRIBUTE_TYPE_ID
{(costAttributeId > 0 ? "WHERE COALESCE(AVT_CASES_COST,0) <> 0" : "")}
   ORDER BY OVERTIME_PERCENT DESC;

DROP TABLE #ATTRIBUTE_VALUE_TABLE_{tempGuid};
DROP TABLE #DURATION_TABLE_{tempGuid};
END;
";
            context.AddSql(genericSql);
            context.AddParameter(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = modelId });
            context.AddParameter(new SqlParameter("@attributeTypeId", SqlDbType.BigInt) { Value = attributeTypeId });
            // These four outputs are assigned by the batch; @totalValue only in the cost branch,
            // so it can come back as DBNull.
            SqlParameter totalValue = context.AddParameter(new SqlParameter("@totalValue", SqlDbType.Float) { Direction = ParameterDirection.Output });
            SqlParameter durationAverageOfCases = context.AddParameter(new SqlParameter("@durationAverageOfCases", SqlDbType.Float) { Direction = ParameterDirection.Output });
            SqlParameter weightedDurationAverageOfCases = context.AddParameter(new SqlParameter("@weightedDurationAverageOfCases", SqlDbType.Float) { Direction = ParameterDirection.Output });
            SqlParameter totalOverTime = context.AddParameter(new SqlParameter("@totalOverTime", SqlDbType.Float) { Direction = ParameterDirection.Output });

            _sqlCore.RowDataAnalysis.GetAnalysis(
                (cont, reader) => InfluencerRowObject.CreateDurationInfluencerFromDatabase(reader, weightedByCost),
                context, viewId, AnalysisType.DurationInfluence, 0, translator, settings,
                objects => objects,
                () => resultAnalysis);

            if (weightedByCost)
            {
                // DBNull is treated as zero so a missing total raises the same user-facing error
                // as an actual zero.
                if (Math.Abs(totalValue.Value == DBNull.Value ? 0 : Convert.ToDouble(totalValue.Value)) < 1e-9)
                {
                    throw UnsupportedOperation.Make(
                        "Weighted by Value analysis requires non-zero values for at least some " +
                        "case attribute(s) named 'Cost' of the selected cases. Please update " +
                        "Cost values and run the analysis again.",
                        "Selected case costs have zero values");
                }
            }
            // Copies the counts gathered while the query ran into the returned result's counts.
            resultAnalysis.ObjectCounts.OverrideWithValuesFrom(context.ObjectCounts);

            //Add a summary row, if we are interested in them
            if (resultAnalysis.Contents != null)
            {
                resultAnalysis.LimitResultRows(settings);
                var numberOfCases = resultAnalysis.VisibleNumberOfCases;
                // Summary layout: label, three empty attribute columns, then the visible case
                // count before the duration figures.
                var resultList = new List<object>
                {
                    "Total",
                    null,
                    null,
                    null,
                    numberOfCases
                };

                if (weightedByCost)
                {
                    // With cost: total cost and the weighted average duration; without it, the
                    // plain average, or null when no durations exist.
                    var currentTotalValue = Convert.ToDouble(totalValue.Value);
                    resultList.Add(currentTotalValue);
                    resultList.Add(Convert.ToDouble(weightedDurationAverageOfCases.Value));
                }
                else
                {
                    resultList.Add(durationAverageOfCases.Value == DBNull.Value ? (object)null : Convert.ToDouble(durationAverageOfCases.Value));
                }
                // The null sits in the duration difference column, which has no meaning for the
                // total row; overtime follows.
                resultList.Add(null);
                resultList.Add(Convert.ToDouble(totalOverTime.Value));

                resultAnalysis.Contents.AddRow(resultList.ToArray());
            }

            ProgressHelper.AdvanceProgress(1);
            return resultAnalysis;
        }
        private static string GetAttributeValuesSql(List<AttributeType> attributeList, ExtraAttributeType attributeType, long? costAttributeId, string tempGuid)
        {
            // Column order here must match the explicit column list in the INSERT at the end,
            // since the INSERT names no target columns.
            var fieldSql = $", AVT_AVG_DURATION FLOAT, AVT_DURATION_DIFFERENCE FLOAT, AVT_CAS_COUNT BIGINT, AVT_OVERTIME FLOAT {(costAttributeId > 0 ? ", AVT_CASES_COST FLOAT" : "")}" ;
            var initializationSql = $@"
-- PASQLCore  Count CaseAttributeValues

CREATE TABLE #ATTRIBUTE_VALUE_TABLE_{tempGuid} (
  AVT_ATTRIBUTE_TYPE_ID BIGINT, AVT_ATTRIBUTE_VALUE SQL_VARIANT{fieldSql}
)";

            // With no attributes only the empty table is created, so the final SELECT still runs
            // and returns no rows.
            if (attributeList.Count == 0)
            {
                return initializationSql;
            }

            // In the cost variant, {{0}} survives interpolation as {0}, which string.Format later
            // replaces with each attribute's column name to partition the window functions by
            // value.
            var caseCostSelect = costAttributeId > 0
                ? $@"
  ,DT_DURATION
  ,TRY_CAST(CA_VALUE_{costAttributeId} AS FLOAT) AS AT_COST
  ,AVG(DT_DURATION) OVER(PARTITION BY {{0}}) as AT_AVG_DURATION
  ,SUM(TRY_CAST(CA_VALUE_{costAttributeId} AS FLOAT)) OVER(PARTITION BY {{0}}) as AT_SUM_COST
"
                : @"
  ,COUNT(1) AS AVT_CAS_COUNT
  ,AVG(DT_DURATION) AS AVT_AVG_DURATION
  ,(AVG(DT_DURATION) - @durationAverageOfCases) AS AVT_DURATION_DIFFERENCE
  ,COUNT(1) * (AVG(DT_DURATION) - @durationAverageOfCases) AS AVT_OVERTIME";
            


            var selectSql = string.Join(@"
UNION ALL
", attributeList.Select(item =>
                            {
                                // Cases without a duration are excluded, so with a focus
                                // transition only cases containing it contribute. The cost variant
                                // wraps the per-case rows in an outer GROUP BY on attribute id and
                                // value.
                                return $@"
{(costAttributeId > 0 ? @"
(SELECT 
   AVT_ATTRIBUTE_TYPE_ID as AVT_ATTRIBUTE_TYPE_ID
 , AVT_ATTRIBUTE_VALUE as AVT_ATTRIBUTE_VALUE
 , SUM(DT_DURATION * AT_COST / AT_SUM_COST)  as AVT_AVG_DURATION
 , SUM(DT_DURATION * AT_COST / AT_SUM_COST) - @weightedDurationAverageOfCases as AVT_DURATION_DIFFERENCE
 , COUNT(1) AS AVT_CAS_COUNT
 , SUM(AT_COST) as AVT_CASES_COST
 , SUM((DT_DURATION - @weightedDurationAverageOfCases) * AT_COST ) / @totalValue * @numberOfCases as AVT_OVERTIME

FROM
" : "")}
(SELECT
  {item.ColumnName} AS AVT_ATTRIBUTE_VALUE,
  CAST({item.Id} AS BIGINT) AS AVT_ATTRIBUTE_TYPE_ID
    {string.Format(caseCostSelect, item.ColumnName)}
  FROM
     {$"PA_ATTRIBUTE_{(attributeType == ExtraAttributeType.CaseAttribute ? "CASE" : "EVENT")}_{item.ModelId}_{1}"} 
   LEFT OUTER JOIN  #DURATION_TABLE_{tempGuid} AS DUR ON
     DT_CAS_ID = CA_CASE_ID
       WHERE DT_DURATION IS NOT NULL
         {(costAttributeId > 0 ? "" : $"GROUP BY  {item.ColumnName}")}
)
{(costAttributeId > 0 ? @"
     as Durations
       GROUP BY  AVT_ATTRIBUTE_TYPE_ID, AVT_ATTRIBUTE_VALUE
) 
" : "")}

";
                            }));

            // AVT_ATTRIBUTE_VALUE is SQL_VARIANT so values of different attribute types can share
            // one column across the union.
            var generatedSql = $@"
{initializationSql}
INSERT INTO #ATTRIBUTE_VALUE_TABLE_{tempGuid}
SELECT  AVT_ATTRIBUTE_TYPE_ID, AVT_ATTRIBUTE_VALUE, AVT_AVG_DURATION, AVT_DURATION_DIFFERENCE, AVT_CAS_COUNT, AVT_OVERTIME {(costAttributeId > 0 ? ", AVT_CASES_COST" : "")}
FROM 
(
  {selectSql}
)
AS AllAttributeValues

";
            return generatedSql;
        }
        #endregion
    }
}
