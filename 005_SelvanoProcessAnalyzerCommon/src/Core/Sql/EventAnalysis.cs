/*
 * Builds the SQL batch that reads one model's events, with extra per-event attribute columns
 * joined from a per-model attribute table, and runs an event data analysis over it.
 * GetAnalysisForEventLog creates a query context, loads case attribute type ids into it and has
 * GetEvents add the event query. It then sets up a memory fail point unless the DisableFaultPoint
 * parameter is set, and asks RowDataAnalysis for the analysis. ApplyExtraAttributeColumns grows
 * the column list and join text through ref strings. When no attribute ids are passed in,
 * GetAttributeColumnIds reads them from the database.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
  public class EventAnalysis
  {
    private readonly SqlCore _sqlCore;

    public EventAnalysis(SqlCore sqlCore)
    {
      _sqlCore = sqlCore;
    }


    private SqlQueryContext CreateAnalysisQueryContext(long modelId,
      IDictionary<string, string> parameters)
    {
      // The context is created with ApplyMaximumCount turned off; the caller owns it and disposes
      // it in a using block.
      return new SqlQueryContext(modelId, parameters, _sqlCore.QueryManager) { ApplyMaximumCount = false };
    }

    /// <summary>
    /// Gets generic event log analysis object.
    /// </summary>
    /// <param name="operation"> </param>
    /// <param name="modelId">Identification number of the model.</param>
    /// <param name="translator">Translator object.</param>
    /// <param name="objectCounts">Object counts in the system, used for progress reporting</param>
    /// <param name="parameters">The parameters.</param>
    /// <param name="startupModelLoading"> Flag to tell that function is called during the startup model loading.</param>
    /// <returns>
    /// Generic analysis object.
    /// </returns>
    public GenericAnalysis GetAnalysisForEventLog(SqlDatabaseOperation operation, long modelId, Translator translator,
      ObjectCounts objectCounts, IDictionary<string, string> parameters, bool startupModelLoading,
      Model modelInformation)
    {
      using (var context = CreateAnalysisQueryContext(modelId, parameters))
      {
        // Case attribute type ids are read on the same operation and stored on the context before
        // the event query is added.
        context.CaseAttributeTypeIds = GetAttributeColumnIds(operation, modelId, ExtraAttributeType.Case);
        GetEvents(context, operation);
        context.NumberOfAdditionalRuntimeCaseDataColumns = modelInformation.NumberOfRuntimeCaseDataColumns;
        if (Functions.GetParameterValueAsBool(parameters, "DisableFaultPoint"))
        {
          ProgressHelper.AddMessage(
            "Memory fault point generation skipped due to server having run out of physical memory earlier.");
        }
        else context.InitializeEventLogMemoryFailPoint(operation);

        // Missing counts count as zero. For example, 1,000,000 events and 50,000 cases give
        // 1,050,000 elements; with a ParallelTaskSize of 100,000, steps = 2 * 1,000,000 / 100,000
        // = 20. Integer division gives 0 steps when there are few events.
        long estimatedNumElements = (objectCounts.NTotalEvents ?? 0) + (objectCounts.NTotalCases ?? 0);
        //Use less steps since getting variants is pretty fast.
        long estimatedStepsCount = (2 * (objectCounts.NTotalEvents ?? 0) / Settings.Default.ParallelTaskSize);
        ProgressHelper.AddMessage(string.Format("Estimation of elements: {0} and {1} progress steps and {2} cases and {3} events.",
          estimatedNumElements, estimatedStepsCount, (objectCounts.NTotalCases ?? 0), (objectCounts.NTotalEvents ?? 0)));
        Analysis.EventAnalysis analysis = _sqlCore.RowDataAnalysis.GetEventDataAnalysis(context, modelId, estimatedNumElements, estimatedStepsCount, translator,
          parameters,
          () =>
            new EventLog(_sqlCore, null, modelInformation, translator, objectCounts, parameters),
            startupModelLoading, modelInformation.NumberOfRuntimeEventDataColumns) as Analysis.EventAnalysis;

        // These values are copied from the context into the analysis before the using block
        // disposes the context.
        analysis.CaseIdToVariationIdMap = context.CaseIdToVariationIdMap;
        analysis.CaseAttributeValues = context.CaseAttributeValues;
        analysis.EventTypeNames = context.EventTypeNames;

        return analysis;
      }

    }

    /// <summary>
    /// Gets events and populates <see cref="SqlQueryContext.Events"/>
    /// </summary>
    /// <param name="context">Context that holds <see cref="SqlQueryContext.ModelId"/></param>
    /// <param name="operation"> </param>
    public static void GetEvents(SqlQueryContext context, SqlDatabaseOperation operation)
    {
      //Get extra data columns if exists
      long modelId = context.ModelId.Value;
      // Both strings start empty and are extended by reference; with no activity attribute types,
      // only the five base columns are selected.
      string sqlExtraDataColumns = "", sqlExtraDataJoins = "";

      // Activity attributes are joined from PA_ATTRIBUTE_EVENT_{modelId}_1, matched on
      // MAIN.EVT_ID.
      ApplyExtraAttributeColumns(operation, modelId, ref sqlExtraDataColumns, ref sqlExtraDataJoins, ExtraAttributeType.Activity, "MAIN.EVT_ID");

      //Select headers + data from additional data tables.
      string sqlHeader = @"
  MAIN.EVT_ID,
  MAIN.EVT_CASE_ID,
  MAIN.EVT_ACTIVITY_ID,
  MAIN.EVT_START_TIME,
  MAIN.EVT_COST
  " + sqlExtraDataColumns + @"
";

      // Events of one case come out together and in time order, with EVT_ID breaking ties between
      // equal start times.
      string sqlBottom = "ORDER BY MAIN.EVT_CASE_ID, MAIN.EVT_START_TIME, MAIN.EVT_ID";
      // A MaximumCount of zero or less adds no TOP clause, so all rows are returned.
      string sqlTop = context.Settings.MaximumCount > 0 ? string.Format("TOP {0}", context.Settings.MaximumCount) : "";

      // The bounds come from the first statement of the batch. If the model has no events they are
      // NULL, and the comparisons match no rows.
      string sqlEvtConditions = "WHERE EVT_ID >= @minEventId AND EVT_ID <= @maxEventId AND EVT_MODEL_ID = @modelId";

      // Placeholders: {0} columns, {1} joins, {2} ORDER BY, {3} TOP (which must come before the
      // columns), {4} WHERE, {5} table name.
      string command = string.Format(@"
DECLARE @minEventId BIGINT, @maxEventId BIGINT;

SELECT @minEventId = MIN(EVT_ID), @maxEventId = MAX(EVT_ID)
FROM {5}
WHERE 
  EVT_MODEL_ID = @modelId;

SELECT
  {3}
  {0}
FROM
  {5} AS MAIN
  {1}
{4}
{2}
;
", sqlHeader, sqlExtraDataJoins, sqlBottom, sqlTop, sqlEvtConditions, "PA_EVENT");

      // GetEvents runs no query itself; it only adds the batch to the context.
      context.AddSql(command);
    }

    internal static void ApplyExtraAttributeColumns(SqlDatabaseOperation operation, long modelId,
      ref string sqlExtraDataColumns, ref string sqlExtraDataJoins, ExtraAttributeType attributeType, string matchTarget,
      IEnumerable<long> attributeTypeIds = null)
    {
      // CAS_NAME is added even when there are no attribute ids. Each fragment starts with a comma
      // because it follows the fixed columns.
      if (attributeType == ExtraAttributeType.Case)
      {
        //Cases need addition name column to be selected
        sqlExtraDataColumns += ",CAS_NAME";
      }

      string extraAttributeFieldPrefix = attributeType == ExtraAttributeType.Case ? "CAS_EXTRA_" : "EVT_EXTRA_";
      string targetIdColumn = attributeType == ExtraAttributeType.Case ? "CA_CASE_ID" : "EA_EVENT_ID";
      string attributeColumnName = attributeType == ExtraAttributeType.Case ? "CA_VALUE_" : "EA_VALUE_";
      // For example, a Case attribute in model 42 uses table PA_ATTRIBUTE_CASE_42_1.
      string attributeTableName = string.Format("PA_ATTRIBUTE_{0}_{1}_{2}",
        (attributeType == ExtraAttributeType.Case ? "CASE" : "EVENT"), modelId, 1);

      //If columnIds not given, use all
      var colIds = attributeTypeIds ?? GetAttributeColumnIds(operation, modelId, attributeType);

      // The ids are materialized once, so the query or sequence is not enumerated twice.
      var enumerable = colIds as long[] ?? colIds.ToArray();
      // With no ids, neither a join nor columns are added. Otherwise, id 7 for activities yields
      // ", [EA_VALUE_7] AS EVT_EXTRA_7".
      if (enumerable.Length > 0)
      {
        //Joinaus lisätietotauluun
        sqlExtraDataJoins += string.Format(@"
-- PASQLCore ApplyExtraAttributeColumns
LEFT OUTER JOIN {0} ON 
  {0}.{2} = {1}
", attributeTableName, matchTarget, targetIdColumn);
        //Lisätietokenttien selektointi
        sqlExtraDataColumns +=
          string.Join("", enumerable.Select(item =>
            string.Format(", [{0}{1}] AS {2}", attributeColumnName, item, extraAttributeFieldPrefix + item)));
      }

    }

    /// <summary>
    /// Selects ATY_ID for rows whose ATY_TYPE equals the enum's integer value; the reader is
    /// disposed when reading ends.
    /// </summary>
    private static List<long> GetAttributeColumnIds(SqlDatabaseOperation operation, long modelId,
      ExtraAttributeType attributeType)
    {
      List<long> result;
      using (SqlDataReader reader = SqlUtils
        .GetAttributeTypesQueryCommand(
          operation.Connection, operation.Transaction, null, modelId, "ATY_ID",
          string.Format("ATY_TYPE = {0}", (int)attributeType))
        .ExecuteReader())
      {
        result = ReadSelectedAttributeTypeIds(reader);
      }
      return result;
    }

    /// <summary>
    /// Reads column 0 of each row as Int64; returns an empty list when there are no rows.
    /// </summary>
    private static List<long> ReadSelectedAttributeTypeIds(SqlDataReader reader)
    {
      var result = new List<long>();
      while (reader.Read())
      {
        var attribute = reader.GetInt64(0);
        result.Add(attribute);
      }
      return result;
    }

  }
}
