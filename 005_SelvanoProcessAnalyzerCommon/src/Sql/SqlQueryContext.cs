/*
 * Builds one SQL batch from initialization statements, query statements and shared parameters, and
 * runs it through SqlQueryManager, handing the resulting stack reader to a caller-supplied factory
 * one object at a time. For event logs the model id is mandatory and bound as @modelId.
 * ReadObjects then places two queries ahead of the others, case rows with variation and attribute
 * values followed by activity names. OnReaderStarted consumes their result sets before the factory
 * sees the main results. Disposing releases any memory reservation made by
 * InitializeEventLogMemoryFailPoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Core.Sql;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Selvano.ProcessAnalyzer.Common.Sql
{
    public class SqlQueryContext : IDisposable
    {
        public long? ModelId { get; private set; }

        /// <summary>
        /// Shared by every statement of the batch and sent with each run.
        /// </summary>
        readonly List<SqlParameter> parameters = new List<SqlParameter>();
        readonly List<string> sqlCommands = new List<string>();
        /// <summary>
        /// Initialization statements are placed ahead of sqlCommands in the batch, so their result
        /// sets come first.
        /// </summary>
        readonly List<string> sqlInitializations = new List<string>();

        public SqlQueryManager QueryManager { get; private set; }
        public GenericAnalysis Analysis { get; set; }
        public AnalysisSettings Settings { get; set; }

        public bool ApplyMaximumCount { get; set; }

        /// <summary>
        /// Holds the memory reservation from InitializeEventLogMemoryFailPoint until Dispose.
        /// </summary>
        System.Runtime.MemoryFailPoint _memoryFailPoint;

        /// <summary>
        /// Extra trailing slots in each case value row for values not read from the database;
        /// OnReaderStarted leaves them null.
        /// </summary>
        public int NumberOfAdditionalRuntimeCaseDataColumns = 0;

        /// <summary>
        /// Filled from the activity result set in OnReaderStarted and keyed by ACT_ID.
        /// </summary>
        internal IDictionary<long, string> EventTypeNames;

        public SqlQueryContext(IDictionary<string, string> parameters, SqlQueryManager manager)
        {
            // No @modelId parameter is bound here, although the event-log queries refer to it.
            Initialize(null, parameters, manager);
        }

        public SqlQueryContext(long? modelId, IDictionary<string, string> parameters, SqlQueryManager manager)
        {
            Initialize(modelId, parameters, manager, true);
        }

        void Initialize(long? modelId, IDictionary<string, string> settings, SqlQueryManager manager, bool forEventLog = false)
        {
            Settings = AnalysisSettings.Factory.CreateFrom(settings);
            QueryManager = manager;

            if (forEventLog)
            {
                // An event-log context without a model throws the exception built by
                // UnauthorizedAccess.Make.
                if (modelId == null)
                    throw UnauthorizedAccess.Make();
                
                ModelId = modelId;

                 // @modelId is referenced by the initialization queries that ReadObjects adds for
                 // event logs.
                 AddParameter(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ModelId });
            }
            else
            {
                ModelId = null;
            }
        }

        public void AddSql(string commandSql)
        {
            sqlCommands.Add(commandSql);
        }

        public void AddInitializationSql(string commandSql)
        {
            sqlInitializations.Add(commandSql);
        }

        public SqlParameter AddParameter(SqlParameter parameter)
        {
            // Returns the already registered parameter when both name and value match, so the same
            // binding requested twice is sent once; otherwise the new one is appended.
            SqlParameter existingParam = parameters.Find(item => item.ParameterName.Equals(parameter.ParameterName));
            if (existingParam != null && existingParam.Value.Equals(parameter.Value))
                return existingParam;

            parameters.Add(parameter);
            return parameter;
        }

        #region IDisposable

        ~SqlQueryContext()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose method to implement Dispose Pattern
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Dispose method to implement Dispose Pattern
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases the reservation; the finalizer path does nothing.
            if (disposing && (_memoryFailPoint != null))
            {
                _memoryFailPoint.Dispose();
                _memoryFailPoint = null;
            }
        }

        #endregion

        /// <summary>
        /// Queues a case query that returns CAS_ID, CAS_VARIATION_ID and then the extra case
        /// attribute columns for CaseAttributeTypeIds, in that order, which OnReaderStarted relies
        /// on. The column list and joins are passed by ref so ApplyExtraAttributeColumns can extend
        /// them. A null ModelId falls back to 0.
        /// </summary>
        void ApplyIncludeCaseVariationRelations()
        {
            string sqlColumns = "";
            string sqlJoins = "";

            // Include Case Variation relations in the same query
            sqlColumns += ", CAS_VARIATION_ID";

            Core.Sql.EventAnalysis.ApplyExtraAttributeColumns(null, ModelId.GetValueOrDefault(), ref sqlColumns, ref sqlJoins, ExtraAttributeType.CaseAttribute, "CAS_ID", CaseAttributeTypeIds);

            // Find the lowest and highest CAS_ID of the model with MIN and MAX first
            // and then run the actual query within that range.

            AddInitializationSql(
            @"
DECLARE @minCaseId BIGINT, @maxCaseId BIGINT;

SELECT @minCaseId = MIN(CAS_ID), @maxCaseId = MAX(CAS_ID)
FROM PA_CASE
WHERE 
  CAS_MODEL_ID = @modelId;

SELECT
  CAS_ID
  " + sqlColumns + @"
FROM
  PA_CASE
    " + sqlJoins + @"
WHERE
  CAS_ID >= @minCaseId AND CAS_ID <= @maxCaseId AND CAS_MODEL_ID = @modelId;
");
        }

        /// <summary>
        /// Queues a result set of ACT_ID and ACT_NAME pairs; it has to come after the case query
        /// because OnReaderStarted reads cases first.
        /// </summary>
        void ApplyIncludeEventTypeNames()
        {
            // Same approach as above
            AddInitializationSql(
            @"
DECLARE @minActivityId BIGINT, @maxActivityId BIGINT;

SELECT @minActivityId = MIN(ACT_ID), @maxActivityId = MAX(ACT_ID)
FROM PA_ACTIVITY
WHERE 
  ACT_MODEL_ID = @modelId;

SELECT
  ACT_ID,
  ACT_NAME
FROM
  PA_ACTIVITY
WHERE
  ACT_ID >= @minActivityId AND ACT_ID <= @maxActivityId AND ACT_MODEL_ID = @modelId;
");
        }

        /// <summary>
        /// Pairs of case id and variation id, only for cases that have a variation; it is backed by
        /// a Stack, so enumeration yields the pairs in reverse read order.
        /// </summary>
        internal IEnumerable<long[]> CaseIdToVariationIdMap { get; private set; }

        /// <summary>
        /// One row per case: the case id first, then the attribute values, then
        /// NumberOfAdditionalRuntimeCaseDataColumns empty slots.
        /// </summary>
        internal IEnumerable<object[]> CaseAttributeValues { get; private set; }

        /// <summary>
        /// Selects which extra case attribute columns the case query includes.
        /// </summary>
        public List<long> CaseAttributeTypeIds { get; set; }

        /// <summary>
        /// Consumes the two event-log result sets and leaves the reader on the main query's
        /// results. readCounter spans both sets, so progress advances by stepValue every
        /// updateInterval rows across them. Without forEventLog nothing is read and the message
        /// reports 0.
        /// </summary>
        internal void OnReaderStarted(SqlDataStackReader reader, long updateInterval, long stepValue, bool forEventLog)
        {
            int readCounter = 0;

            if (forEventLog)
            {
                CaseIdToVariationIdMap = new Stack<long[]>();
                CaseAttributeValues = new List<object[]>();

                var typeLookupDictionary = new Dictionary<string, string>();

                while (reader.Read())
                {
                    // Fields are read in column order: case id, then variation id, then the
                    // remaining attribute columns.
                    var caseId = reader.GetInt64();

                    var variationId = reader.GetNullableInt64();
                    if (variationId != null)
                        ((Stack<long[]>)CaseIdToVariationIdMap).Push(new[] { caseId, variationId.Value });

                    // Sized to drop the variation column and add the runtime slots. With 5 columns
                    // (id, variation, 3 attributes) and 2 runtime columns the row has 6 slots:
                    // indices 1 to 3 hold attributes and 4 to 5 stay null.
                    object[] values = new object[reader.FieldCount - 1 + NumberOfAdditionalRuntimeCaseDataColumns];

                    values[0] = caseId; // CaseId

                    int fieldIndex = 0;

                    while (reader.HasUnreadFields)
                    {
                        var value = reader.GetValue(null);

                        // Set types back again to XML document and/or XES XML nodes
                        SimpleDataTable.ReadValueFromReader(1, typeLookupDictionary, fieldIndex, ref value);

                        // The pre-increment keeps index 0 for the case id.
                        values[++fieldIndex] = value;
                    }

                    ((List<object[]>)CaseAttributeValues).Add(values);

                    if (++readCounter % updateInterval == 0L) ProgressHelper.AdvanceProgress(stepValue);
                }

                
                // Moves to the activity name result set.
                reader.NextResult();

                EventTypeNames = new Dictionary<long, string>();

                while (reader.Read())
                {
                    var activityId = reader.GetInt64();

                    // A repeated activity id keeps the last name read.
                    EventTypeNames[activityId] = reader.GetString();

                    if (++readCounter % updateInterval == 0L) ProgressHelper.AdvanceProgress(stepValue);
                }

                // Moves past the activity names so the caller's factory starts on the main query's
                // first result set.
                reader.NextResult();
            }

            ProgressHelper.AddMessage(string.Format("Read {0} additional objects.", readCounter), ErrorCode.RESERVED_RANGE_IGNORE_ERROR_CODE);
        }

        internal void InitializeEventLogMemoryFailPoint(SqlDatabaseOperation operation)
        {
            // Divides by 1024*1024 because MemoryFailPoint takes megabytes: 3,500,000,000 bytes
            // becomes 3337. Estimates under 1 MB give 0 and skip the reservation. ModelId must
            // have a value here.
            int estimateForEvenLog = (int)(operation.GetMemoryUsageEstimateForEventLog(ModelId.Value) / (1024 * 1024));
            if (estimateForEvenLog > 0)
                try
                {
                    _memoryFailPoint = new System.Runtime.MemoryFailPoint(estimateForEvenLog);
                }
                catch (Exception ex)
                {
                    // A failed reservation (MemoryFailPoint throws InsufficientMemoryException) is
                    // logged and rethrown.
                    Log.WriteLogEntryForException(ex, ErrorCode.RESERVED_RANGE_OTHER_ERROR_CODE);
                    throw;
                }
        }

        /// <summary>
        /// Runs the query and passes the reader to the object factory until it returns false.
        /// </summary>
        public void ReadObjects(Func<SqlDataStackReader, bool> objectFactory, long approximatedObjectCount = 0, SqlQueryContext context = null, long updateInterval = 200, long updateStep = 0L, bool forEventLog = false)
        {
            // The progress step is the given update step or the minimum of the update interval and the approximated object count.

            long stepValue = 0L;

            // For example, approximatedObjectCount 50, updateInterval 200 and no updateStep give a
            // step of 50. Without an approximation the step stays 0 and periodic progress adds
            // nothing.
            if (approximatedObjectCount > 0L)
                stepValue = updateStep > 0L ? updateStep : Math.Min(updateInterval, approximatedObjectCount);

            using (var timer = new DebugTimer())
            {
                // Must run before the command text is built so the event-log queries are included
                // ahead of sqlCommands.
                if (forEventLog)
                {
                    ApplyIncludeCaseVariationRelations();
                    ApplyIncludeEventTypeNames();
                }

                var commandStr = string.Join(Environment.NewLine, sqlInitializations) + string.Join(Environment.NewLine, sqlCommands) + Environment.NewLine;

                
                QueryManager.RunSqlStackReader(commandStr, parameters, reader =>
                {
                    try
                    {
                        // The extra result sets are consumed through the context argument, not
                        // this instance, and are skipped when no context is passed.
                        context?.OnReaderStarted(reader, updateInterval, stepValue, forEventLog);
                        ProgressHelper.AddMessage("Additional reading operation complete. " + timer.GetElapsedTimeString() + ".", ErrorCode.RESERVED_RANGE_IGNORE_ERROR_CODE);

                        ProgressHelper.AdvanceProgress(1L);

                        int readCounter = 0;

                        // The factory reads one object per call and returns false when done; each
                        // true call counts as one object.
                        while (objectFactory(reader))
                        {
                            if (++readCounter % updateInterval == 0L)
                                ProgressHelper.AdvanceProgress(stepValue);
                        }

                        if ((readCounter % updateInterval) > 0L)
                        {

                            // Reports the rows after the last full interval: 450 rows with
                            // interval 200 leave 50, capped by approximatedObjectCount, and 0 when
                            // there is no approximation.
                            long valueToAdvance = approximatedObjectCount > 0L ? Math.Min(readCounter % updateInterval, approximatedObjectCount) : 0L;

                            ProgressHelper.AdvanceProgress(valueToAdvance);
                        }
                    }
                    catch (System.Threading.ThreadAbortException ex)
                    {
                        // ResetAbort stops the abort from being raised again at the end of the
                        // catch block, so the OperationAborted exception thrown next is what
                        // callers see.
                        System.Threading.Thread.ResetAbort();
                        Log.WriteLogEntryForException(ex, ErrorCode.RESERVED_RANGE_OTHER_ERROR_CODE);

                        throw OperationAborted.Make();
                    }

                            // This becomes the RunSqlStackReader result, which ReadObjects
                            // ignores.
                            return true;
                }, "ReadObjects");
            }
        }

          /// <summary>
          /// Runs the accumulated statements without the event-log queries or progress reporting,
          /// and returns whatever func produces from the reader.
          /// </summary>
          public T RunSqlStackReader<T>(Func<SqlDataStackReader, T> func)
          {
                using (new DebugTimer())
                {

                    var commandStr = string.Join(Environment.NewLine, sqlInitializations) + string.Join(Environment.NewLine, sqlCommands) + Environment.NewLine;
                    return QueryManager.RunSqlStackReader(commandStr, parameters, func);
                }
            }
    }
}
