/*
 * Writes one model's imported event rows and case attribute rows into SQL Server, one chunk of a
 * reader or table at a time. Each chunk first resolves case, activity and attribute type names to
 * ids through lazily loaded per-instance dictionaries; names not yet known are inserted in
 * batches, and their new ids are added to those dictionaries. The rows, now holding ids, are bulk
 * copied into a session temp table and merged from there into PA_EVENT and the attribute value
 * tables. Each chunk ends by adding a work queue row for the model. All commands run on the base
 * operation's connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Sql
{
    /// <summary>
    /// Writes imported events and case data of the operation's model into the event-log tables:
    /// PA_CASE, PA_ACTIVITY, PA_EVENT, PA_ATTRIBUTE_TYPE and the PA_ATTRIBUTE_{EVENT|CASE}_{model}_{index}
    /// value tables. Variation updates and model statistics are left to the model work queue.
    /// </summary>
    public class SqlImportDatabaseOperation : SqlDatabaseOperation
    {
        /// <summary>
        /// Case names longer than this are cut to this length by CaseName. InsertNames also uses it
        /// as the NVarChar size for every name it inserts, activity names included.
        /// </summary>
        private const int CaseNameMaxLength = 440;
        /// <summary>
        /// AttributeValue cuts string attribute values to this many characters; values that are not
        /// strings are never cut.
        /// </summary>
        private const int AttributeValueMaxLength = 4000;

        private readonly Core.SqlCore _core;
        /// <summary>
        /// Each of these caches is null until its property is first read. After that, InsertNames
        /// adds new ids to it, so it stays in step with the database for the life of this instance.
        /// </summary>
        private IDictionary<string, long> _activityNameToId;
        private IDictionary<string, long> _caseNameToId;
        private IDictionary<string, long> _caseAttributeTypeNameToId;
        private IDictionary<string, long> _eventAttributeTypeNameToId;

        /// <summary>
        /// Set when the import is a copy of a project, which takes users and ownership over from the stream.
        /// </summary>
        public bool CopyingProject { get; set; }

        /// <summary>
        /// SessionManager is copied from core. Work queue rows use it for the user and operation
        /// ids, and fall back to user 0 and a NULL operation when it is null.
        /// </summary>
        public SqlImportDatabaseOperation(Core.SqlCore core, string connectionString, long modelId = 0)
            : base(connectionString, modelId)
        {
            _core = core;
            SessionManager = core.SessionManager;
        }

        #region Name to id maps of the model

        /// <summary>
        /// Keys are ACT_NAME exactly as stored. ImportEvents looks rows up by the Convert.ToString
        /// text of column 1, so every event type must be imported before that lookup.
        /// </summary>
        public IDictionary<string, long> ActivityNameToId => _activityNameToId ??= GetNameToIdMappingFromDatabase(ModelId, @"
SELECT ACT_NAME, ACT_ID FROM PA_ACTIVITY WHERE ACT_MODEL_ID = @modelId", 0);

        public IDictionary<string, long> CaseNameToId => _caseNameToId ??= GetNameToIdMappingFromDatabase(ModelId, @"
SELECT CAS_NAME, CAS_ID FROM PA_CASE WHERE CAS_MODEL_ID = @modelId", 0);

        /// <summary>
        /// The query upper-cases ATY_NAME, so these maps are keyed by upper-case names and every
        /// lookup must upper-case the name too, as ImportAttributeColumns does.
        /// </summary>
        public IDictionary<string, long> CaseAttributeTypeNameToId => _caseAttributeTypeNameToId ??= GetAttributeTypeNameToId(ExtraAttributeType.CaseAttribute);

        public IDictionary<string, long> EventAttributeTypeNameToId => _eventAttributeTypeNameToId ??= GetAttributeTypeNameToId(ExtraAttributeType.EventAttribute);

        private IDictionary<string, long> GetAttributeTypeNameToId(ExtraAttributeType attributeType)
        {
            // The numeric attribute type is bound as @extraId32 and filters ATY_TYPE, so case and
            // event attribute types with the same name get separate entries.
            return GetNameToIdMappingFromDatabase(ModelId, @"
SELECT UPPER(ATY_NAME), ATY_ID FROM PA_ATTRIBUTE_TYPE WHERE ATY_MODEL_ID = @modelId AND ATY_TYPE = @extraId32", (int)attributeType);
        }

        #endregion

        #region Names

        /// <summary>
        /// Adds the event types not yet in the model to PA_ACTIVITY.
        /// </summary>
        public void ImportEventTypes(IEnumerable<string> eventTypes)
        {
            InsertNames(eventTypes, ActivityNameToId,
                "INSERT INTO PA_ACTIVITY (ACT_MODEL_ID, ACT_NAME) VALUES ({1},{2}); SELECT {0} = SCOPE_IDENTITY();");
        }

        /// <summary>
        /// Adds the attribute types not yet in the model; the extra (stream) kinds are stored as
        /// the event and case attribute types.
        /// </summary>
        public void ImportAttributes(List<string> attributes, ExtraAttributeType attributeType)
        {
            // CaseExtra and CaseAttribute both go to the case attribute map and are stored as
            // CaseAttribute. Every other kind is stored as an event attribute.
            var isCaseAttribute = attributeType == ExtraAttributeType.CaseExtra || attributeType == ExtraAttributeType.CaseAttribute;
            SqlBatchOperationHelper.ImportAttributeTypes(this, ModelId, attributes,
                isCaseAttribute ? CaseAttributeTypeNameToId : EventAttributeTypeNameToId,
                isCaseAttribute ? ExtraAttributeType.CaseAttribute : ExtraAttributeType.EventAttribute);
        }

        private void ImportCases(IEnumerable<string> caseNames)
        {
            InsertNames(caseNames, CaseNameToId,
                "INSERT INTO PA_CASE (CAS_MODEL_ID, CAS_NAME) VALUES ({1},{2}); SELECT {0} = SCOPE_IDENTITY();");
        }

        /// <summary>
        /// Inserts the names missing from nameToId in batches; {0} is the new id, {1} the model and {2} the name.
        /// </summary>
        private void InsertNames(IEnumerable<string> names, IDictionary<string, long> nameToId, string insertSql)
        {
            // Null names and names already in the map are skipped. Names that differ only in
            // letter case collapse to the first one seen: ["A", "a", "B"] with none known gives
            // ["A", "B"].
            var newNames = names.Where(name => name != null && !nameToId.ContainsKey(name))
                .Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
            if (!newNames.Any()) return;

            // The batch is only acted on through AddCommand and Flush. When either returns true,
            // TakeIds reads each pending output parameter into nameToId and clears the pending
            // list.
            using (var helper = new SqlBatchOperationHelper(this))
            {
                var pending = new List<KeyValuePair<string, SqlParameter>>();
                void TakeIds()
                {
                    pending.ForEach(item => nameToId[item.Key] = Convert.ToInt64(item.Value.Value));
                    pending.Clear();
                }

                foreach (var name in newNames)
                {
                    // The three parameters are added in the order id, model, name, which is the
                    // order the {0}, {1}, {2} placeholders in insertSql use.
                    var id = helper.AddParameter(new SqlParameter("@id", SqlDbType.BigInt) { Direction = ParameterDirection.Output });
                    helper.AddParameter(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ModelId });
                    helper.AddParameter(new SqlParameter("@name", SqlDbType.NVarChar, CaseNameMaxLength) { Value = name });
                    pending.Add(new KeyValuePair<string, SqlParameter>(name, id));
                    if (helper.AddCommand(insertSql)) TakeIds();
                }

                // Flush sends the last partial batch. Without it, the ids of the last names would
                // never reach nameToId, and the later map lookups would throw
                // KeyNotFoundException.
                if (helper.Flush()) TakeIds();
            }
        }

        #endregion

        #region Events and case data

        /// <summary>
        /// Imports events: column 0 is the case name, 1 the event type, 2 the start time and the
        /// rest are event attributes, of which a column named "cost" gives the event cost.
        /// </summary>
        public void ImportEvents(SimpleDataTable table)
        {
            // Fewer than three columns means there is no start time column, so the import is
            // rejected before anything is written.
            if (table.Columns.Count < 3)
            {
                throw UserInputErrorOperation.Make($"Minimum 3 columns needed ({table.Columns.Count} columns)", "Import Error: Invalid data");
            }

            // The search starts at index 3, so only an attribute column can be the cost column;
            // the result is -1 when there is none. With labels [Case, Type, Time, Cost, Resource],
            // costIndex is 3 and attributeIndexes is [4].
            var costIndex = table.ColumnLabels.ToList().FindIndex(3, label => string.Equals(label, "cost", StringComparison.InvariantCultureIgnoreCase));
            var attributeIndexes = Enumerable.Range(3, table.Columns.Count - 3).Where(i => i != costIndex).ToList();
            // Attribute types are created before the data table is built, so every column's type
            // id is known. The ids follow the order of attributeIndexes.
            var attributeTypeIds = ImportAttributeColumns(table, attributeIndexes, ExtraAttributeType.EventAttribute);

            // Rows with no case name or event type are dropped. ROW_NO below is the position in
            // this filtered list, not in the source table.
            var rows = table.Rows.Where(row => row[0] != null && row[1] != null).ToList();
            // Cases and event types are inserted before the loop because the loop indexes
            // CaseNameToId and ActivityNameToId directly.
            ImportCases(rows.Select(row => CaseName(row[0])));
            ImportEventTypes(rows.Select(row => Convert.ToString(row[1], CultureInfo.InvariantCulture)));

            var data = new DataTable();
            data.Columns.Add("ROW_NO", typeof(int));
            data.Columns.Add("CASE_ID", typeof(long));
            data.Columns.Add("ACTIVITY_ID", typeof(long));
            data.Columns.Add("START_TIME", typeof(DateTime));
            data.Columns.Add("COST", typeof(double));
            // There is one A_{id} column per attribute type, in the same order as the values added
            // from attributeIndexes, so each value lands in its own type's column.
            attributeTypeIds.ForEach(id => data.Columns.Add("A_" + id, typeof(object)));
            for (var r = 0; r < rows.Count; r++)
            {
                var row = rows[r];
                // r is the key that later ties this row to its new EVT_ID. The cost becomes DBNull
                // when there is no cost column, the row is too short or the cell is null;
                // otherwise it is parsed with the invariant culture, so "1.5" gives 1.5.
                var values = new List<object>
                {
                    r,
                    CaseNameToId[CaseName(row[0])],
                    ActivityNameToId[Convert.ToString(row[1], CultureInfo.InvariantCulture)],
                    ToDateTime(row[2]),
                    costIndex >= 0 && costIndex < row.Length && row[costIndex] != null ? Convert.ToDouble(row[costIndex], CultureInfo.InvariantCulture) : DBNull.Value
                };
                values.AddRange(attributeIndexes.Select(i => AttributeValue(row, i)));
                data.Rows.Add(values.ToArray());
            }

            // SQL_VARIANT columns accept attribute values of any type. EVT_ID is left nullable and
            // stays empty until the MERGE output fills it. Column names match the DataTable so
            // BulkCopy can map them by name.
            CreateCommand($@"
CREATE TABLE #ImportEvents (ROW_NO INT PRIMARY KEY, CASE_ID BIGINT, ACTIVITY_ID BIGINT, START_TIME DATETIME, COST FLOAT, EVT_ID BIGINT NULL
  {string.Concat(attributeTypeIds.Select(id => $", A_{id} SQL_VARIANT"))});
CREATE TABLE #ImportEventIds (ROW_NO INT PRIMARY KEY, EVT_ID BIGINT);").ExecuteNonQuery();
            BulkCopy(data, "#ImportEvents");

            // MERGE on a false condition inserts every row and lets OUTPUT pair the source row with its new EVT_ID.
            var command = CreateCommand($@"
MERGE PA_EVENT AS target
USING #ImportEvents AS source ON 1 = 0
WHEN NOT MATCHED THEN
  INSERT (EVT_MODEL_ID, EVT_CASE_ID, EVT_ACTIVITY_ID, EVT_START_TIME, EVT_COST)
  VALUES (@modelId, source.CASE_ID, source.ACTIVITY_ID, source.START_TIME, source.COST)
OUTPUT source.ROW_NO, inserted.EVT_ID INTO #ImportEventIds (ROW_NO, EVT_ID);

UPDATE source SET EVT_ID = ids.EVT_ID FROM #ImportEvents AS source INNER JOIN #ImportEventIds AS ids ON ids.ROW_NO = source.ROW_NO;

{GetVariationUpdateSql(SessionManager?.CurrentOperationId, SessionManager?.CurrentUserId ?? 0, "(SELECT DISTINCT CASE_ID FROM #ImportEvents) AS importedCases", "CASE_ID")}
");
            // @modelId serves both the INSERT and the variation update SQL embedded in the same
            // batch.
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ModelId });
            command.ExecuteNonQuery();

            // This runs after EVT_ID has been filled, so attribute values are keyed by the new
            // event ids.
            WriteAttributeValues("#ImportEvents", "EVT_ID", ExtraAttributeType.EventAttribute, attributeTypeIds);
            // Temp tables last for the whole session. Dropping them lets the next chunk on the
            // same connection create them again; otherwise that CREATE TABLE would fail.
            CreateCommand("DROP TABLE #ImportEvents; DROP TABLE #ImportEventIds;").ExecuteNonQuery();
            // One work queue row is added per call, so an import read in chunks adds one row per
            // chunk.
            AddWorkQueueItem(WorkItemType.EventImportFinished);
        }

        /// <summary>
        /// Imports case attributes: column 0 is the case name and the rest are case attributes. For a
        /// case given on several rows the last row counts.
        /// </summary>
        public void ImportCaseExtraData(SimpleDataTable table)
        {
            if (table.Columns.Count < 2)
            {
                throw UserInputErrorOperation.Make("Data for Case Attributes import should contain at least one case attribute column", "Import Error: Invalid import data");
            }

            // Every column after the case name is an attribute. Unlike events, no cost column is
            // singled out.
            var attributeIndexes = Enumerable.Range(1, table.Columns.Count - 1).ToList();
            var attributeTypeIds = ImportAttributeColumns(table, attributeIndexes, ExtraAttributeType.CaseAttribute);

            // The comparer makes "c1" and "C1" one case. The key keeps the first spelling while
            // the value is replaced, so rows (c1, red), (C1, blue) give key "c1" with the blue
            // row. This keeps one row per case name for the CASE_ID primary key below.
            var lastRows = new Dictionary<string, object[]>(StringComparer.InvariantCultureIgnoreCase);
            table.Rows.Where(row => row[0] != null).ToList().ForEach(row => lastRows[CaseName(row[0])] = row);
            ImportCases(lastRows.Keys);

            var data = new DataTable();
            data.Columns.Add("CASE_ID", typeof(long));
            attributeTypeIds.ForEach(id => data.Columns.Add("A_" + id, typeof(object)));
            foreach (var item in lastRows)
            {
                var values = new List<object> { CaseNameToId[item.Key] };
                values.AddRange(attributeIndexes.Select(i => AttributeValue(item.Value, i)));
                data.Rows.Add(values.ToArray());
            }

            CreateCommand($@"
CREATE TABLE #ImportCases (CASE_ID BIGINT PRIMARY KEY {string.Concat(attributeTypeIds.Select(id => $", A_{id} SQL_VARIANT"))});").ExecuteNonQuery();
            BulkCopy(data, "#ImportCases");
            // The MERGE overwrites only the columns in this import. A case's values for other
            // attribute types are left as they were.
            WriteAttributeValues("#ImportCases", "CASE_ID", ExtraAttributeType.CaseAttribute, attributeTypeIds);
            CreateCommand("DROP TABLE #ImportCases;").ExecuteNonQuery();
            AddWorkQueueItem(WorkItemType.CaseImportFinished);
        }

        /// <summary>
        /// The attribute type ids of the given columns, in column order; missing types are created.
        /// </summary>
        private List<long> ImportAttributeColumns(SimpleDataTable table, List<int> columnIndexes, ExtraAttributeType attributeType)
        {
            // The column caption is the attribute name. Duplicate captions resolve to the same
            // type id.
            var names = columnIndexes.Select(i => table.Columns[i].Caption).ToList();
            ImportAttributes(names, attributeType);
            var nameToId = attributeType == ExtraAttributeType.CaseAttribute ? CaseAttributeTypeNameToId : EventAttributeTypeNameToId;
            // Names are upper-cased to match the map keys. A name that ImportAttributes did not
            // add would throw KeyNotFoundException here.
            return names.Select(name => nameToId[name.ToUpper()]).ToList();
        }

        /// <summary>
        /// Copies the A_{attribute type id} columns of the source table into the attribute value tables
        /// that hold each attribute type (ATY_VALUE_INDEX), keyed by the source's id column.
        /// </summary>
        private void WriteAttributeValues(string sourceTable, string sourceIdColumn, ExtraAttributeType attributeType, List<long> attributeTypeIds)
        {
            // There is nothing to write when there are no attribute columns, for example an event
            // table holding only the three fixed columns and a cost column.
            if (!attributeTypeIds.Any()) return;

            var isCase = attributeType == ExtraAttributeType.CaseAttribute;
            var idColumn = isCase ? "CA_CASE_ID" : "EA_EVENT_ID";
            var valuePrefix = isCase ? "CA_VALUE_" : "EA_VALUE_";
            // Maps each attribute type id to its value index; each index is a separate physical
            // table.
            var valueIndexes = SqlUtils.GetModelAllAttributeIdsWithIndex(Connection, Transaction, attributeType, ModelId);
            // Grouping by value index gives one MERGE per table: types 7 and 9 at index 0 and type
            // 12 at index 1 give two MERGEs. Distinct keeps a repeated type from appearing twice
            // in one SET list.
            foreach (var group in attributeTypeIds.Distinct().GroupBy(id => valueIndexes[id]))
            {
                var valueTable = string.Format(CultureInfo.InvariantCulture, SqlUtils.ATTRIBUTE_TABLE_NAME_TEMPLATE, isCase ? "CASE" : "EVENT", ModelId, group.Key);
                // Matched rows have only this group's value columns overwritten. Unmatched source
                // ids get a new row holding just the id and these columns.
                CreateCommand($@"
MERGE {valueTable} AS target
USING {sourceTable} AS source ON target.{idColumn} = source.{sourceIdColumn}
WHEN MATCHED THEN
  UPDATE SET {string.Join(", ", group.Select(id => $"{valuePrefix}{id} = source.A_{id}"))}
WHEN NOT MATCHED THEN
  INSERT ({idColumn}{string.Concat(group.Select(id => $", {valuePrefix}{id}"))})
  VALUES (source.{sourceIdColumn}{string.Concat(group.Select(id => $", source.A_{id}"))});").ExecuteNonQuery();
            }
        }

        private void BulkCopy(DataTable data, string destinationTable)
        {
            // KeepNulls writes DBNull as NULL instead of applying column defaults. A timeout of 0
            // removes the time limit. Passing Transaction enlists the copy in the operation's
            // transaction.
            using (var bulkCopy = new SqlBulkCopy(Connection, SqlBulkCopyOptions.KeepNulls, Transaction) { BulkCopyTimeout = 0 })
            {
                foreach (DataColumn column in data.Columns)
                {
                    // Mapping by name means the DataTable column order need not match the temp
                    // table's.
                    bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                }
                bulkCopy.DestinationTableName = destinationTable;
                bulkCopy.WriteToServer(data);
            }
        }

        private void AddWorkQueueItem(WorkItemType workItemType)
        {
            var command = CreateCommand(@"
INSERT INTO PA_MODEL_WORK_QUEUE (MOQ_TYPE, MOQ_MODEL_ID, MOQ_USER_ID, MOQ_OPERATION_ID, MOQ_CREATED_DATE)
VALUES (@type, @modelId, @userId, @operationId, GETDATE());");
            command.Parameters.Add(new SqlParameter("@type", SqlDbType.Int) { Value = (int)workItemType });
            command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ModelId });
            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = SessionManager?.CurrentUserId ?? 0 });
            command.Parameters.Add(new SqlParameter("@operationId", SqlDbType.BigInt) { Value = (object)SessionManager?.CurrentOperationId ?? DBNull.Value });
            command.ExecuteNonQuery();
        }

        private static string CaseName(object value)
        {
            var name = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Callers filter out null values first. A 500-character name keeps its first 440
            // characters, so names that differ only after that point become the same case.
            return name.Length > CaseNameMaxLength ? name.Substring(0, CaseNameMaxLength) : name;
        }

        private static object AttributeValue(object[] row, int index)
        {
            // A short row yields DBNull for missing trailing columns, so ragged rows still fill
            // every A_ column.
            var value = index < row.Length ? row[index] : null;
            if (value is string text && text.Length > AttributeValueMaxLength) return text.Substring(0, AttributeValueMaxLength);
            return value ?? DBNull.Value;
        }

        private static object ToDateTime(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case DateTime dateTime: return dateTime;
                case DateTimeOffset dateTimeOffset: return dateTimeOffset.DateTime;
                // A DateTimeOffset keeps its clock time and drops its offset. Other values are
                // parsed as invariant text, and text that cannot be parsed throws FormatException.
                default: return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
        }

        #endregion

        #region Import from SQL queries

        public void SqlImportEvents(SqlCommand command)
        {
            // The reader is disposed only after every result set and chunk has been imported.
            using (var reader = command.ExecuteStackReader())
            {
                SqlImportEvents(reader);
            }
        }

        /// <summary>
        /// Imports the events of every result set in chunks of "ChunkSize" rows (200000 by default).
        /// </summary>
        public void SqlImportEvents(IDataReader reader, IDictionary<string, string> parameters = null)
        {
            // The chunk size comes from the "ChunkSize" entry in parameters and defaults to 200000
            // rows.
            var chunkSize = parameters.GetParameterValue("ChunkSize", 200000, true);
            ImportInChunks(reader, chunkSize, ImportEvents);
        }

        public void SqlImportCaseExtraData(SqlCommand command)
        {
            using (var reader = command.ExecuteStackReader())
            {
                // Case data uses a fixed chunk size of 200000 rows; no parameter can change it.
                ImportInChunks(reader, 200 * 1000, ImportCaseExtraData);
            }
        }

        /// <summary>
        /// Imports the rows of the query into a data table of the operation's project; after the first
        /// chunk the rows are appended. TableId is the id of the data table.
        /// </summary>
        public void SqlImportDataTable(SqlCommand command, IDictionary<string, string> parameters)
        {
            // The cast throws InvalidCastException unless the core's Integration is an
            // Integration.SqlCore.
            var integration = (Integration.SqlCore)_core.Integration;
            using (var reader = command.ExecuteStackReader())
            {
                ImportInChunks(reader, 4 * 1000 * 1000, table =>
                {
                    // TableId is set again on every chunk, and ProjectId falls back to 0 when it
                    // has no value. Setting "Append" changes the caller's dictionary, so every
                    // chunk after the first is appended rather than starting a new table.
                    TableId = integration.ImportRows(this, ProjectId.GetValueOrDefault(), table, parameters);
                    parameters["Append"] = true.ToString();
                });
            }
        }

        /// <summary>
        /// The outer loop runs once per result set and builds a new SimpleDataTable each time,
        /// because columns can differ between sets. The inner loop calls import only for chunks
        /// that have rows and clears the rows before reading more. If ReadChunk reads up to
        /// chunkSize rows, 450000 rows with a size of 200000 give imports of 200000, 200000 and
        /// 50000.
        /// </summary>
        private static void ImportInChunks(IDataReader reader, int chunkSize, Action<SimpleDataTable> import)
        {
            do
            {
                var table = new SimpleDataTable(reader, false);
                bool more;
                do
                {
                    more = table.ReadChunk(reader, chunkSize);
                    if (table.Rows.Any())
                    {
                        import(table);
                        table.ClearRows();
                    }
                } while (more);
            } while (reader.NextResult());
        }

        #endregion

        #region Variations

        public IDictionary<long, long> GetCaseIdToVariationIdMap(IEnumerable<long> caseIds)
        {
            // Delegates to SqlUtils on this operation's connection and transaction.
            return SqlUtils.GetCaseIdToVariationIdMap(Connection, Transaction, caseIds);
        }

        /// <summary>
        /// T-SQL that queues the variation update of the cases in column caseIdColumn of casesTableSql
        /// (a table or an aliased subquery) for the model @modelId; nothing is queued when it has no
        /// cases. The caller gives @modelId.
        /// </summary>
        public static string GetVariationUpdateSql(long? operationId, int userId, string casesTableSql, string caseIdColumn)
        {
            // COALESCE joins the case ids into one list with no leading comma, so ids 5 and 8 give
            // "5,8". With no rows the variable stays NULL and nothing is queued. The user and
            // operation ids are written into the text as invariant literals, or NULL when there is
            // no operation. Because the text DECLAREs @modifiedCases, it can appear only once per
            // batch.
            return $@"
DECLARE @modifiedCases VARCHAR(MAX);
SELECT @modifiedCases = COALESCE(@modifiedCases + ',', '') + CAST({caseIdColumn} AS VARCHAR(20)) FROM {casesTableSql};
IF @modifiedCases IS NOT NULL
  INSERT INTO PA_MODEL_WORK_QUEUE (MOQ_TYPE, MOQ_MODEL_ID, MOQ_USER_ID, MOQ_OPERATION_ID, MOQ_CREATED_DATE, MOQ_VALUE)
  VALUES ({(int)WorkItemType.ModifiedCaseVariations}, @modelId, {userId.ToString(CultureInfo.InvariantCulture)}, {(operationId.HasValue ? operationId.Value.ToString(CultureInfo.InvariantCulture) : "NULL")}, GETDATE(), @modifiedCases);
";
        }

        #endregion
    }
}
