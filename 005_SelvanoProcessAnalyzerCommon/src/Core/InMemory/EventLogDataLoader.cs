/*
 * Builds an in-memory EventLog for a model from its configured Cases and Events sources, each of
 * which may be a calculation script, a data table or an ODBC query. LoadData checks the
 * configuration, loads case rows first so that their names and hashes fill the shared case-name
 * map, then loads events, which look names up in that map and append placeholder case rows for
 * cases seen only in events. Both loads go through ReadDataTable, whose callbacks first resolve
 * column positions from the header, then filter and reshape every row. Event rows are then grouped
 * by case, time-sorted, reindexed and hashed into variation ids before being wrapped and passed to
 * the EventLog with its counts.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.Utils;
using Selvano.Utils.Calc;
using BaseContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;
using ModelDataSourceTypes = Selvano.ProcessAnalyzer.Common.CoreObject.Model.DataSourceTypes;
using ModelDataSourceParameters = Selvano.ProcessAnalyzer.Common.CoreObject.Model.DataSourceParameters;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory;

/// <summary>
/// One loader works for one model. LoadData is the only non-private entry point, and the private
/// helpers get their settings from the model held here and their shared maps and lists from
/// LoadData's arguments.
/// </summary>
public class EventLogDataLoader
{
    /// <summary>
    /// Used to build calculation contexts, read secure connection strings, reach the data table
    /// manager and the object cache for attribute types.
    /// </summary>
    readonly InMemoryCore _inMemoryCore;
    readonly Model _modelInformation;

    public EventLogDataLoader(InMemoryCore core, Model model)
    {
        _inMemoryCore = core;
        _modelInformation = model;
    }

    /// <summary>
    /// Throws UnsupportedOperation when the model has no data source, when Cases has an Unknown
    /// type, when Events has a missing or Unknown type, or when a source that will be loaded has no
    /// Columns. The returned log holds events that are grouped by case, time-ordered within each
    /// case and numbered from 0.
    /// </summary>
    internal EventLog LoadData(EventLogLoadingSettings settings)
    {
        if (_modelInformation.Configuration?.DataSource == null)
        {
            throw UnsupportedOperation.Make("Invalid Model. Datasource is not defined.");
        }

        ModelDataSourceParameters casesConfiguration = _modelInformation.Configuration.DataSource.Cases;
        // If no source set, Events table data is combined with virtual Cases table from model configuration in LoadEvents

        if (casesConfiguration is { DataSourceType: ModelDataSourceTypes.Unknown })
        {
            throw UnsupportedOperation.Make("DataSource configuration: In 'Cases' parameter 'DataSourceType' is unknown.");
        }

        // Cases are loaded only when they have a type and, for a DataTable type, a non-empty table
        // name. For example, a DataTable source with an empty name gives false, so an empty case
        // table is used and every case later comes from the events as a placeholder row.
        bool haveCaseAttributes = casesConfiguration is { DataSourceType: not null } && (casesConfiguration.DataSourceType != ModelDataSourceTypes.DataTable || !string.IsNullOrEmpty(casesConfiguration.DataTableName));

        // if no source set, use all other Case attributes as fields for virtual case attributes table

        ModelDataSourceParameters eventsConfiguration = _modelInformation.Configuration.DataSource.Events;

        if (eventsConfiguration?.DataSourceType is null or ModelDataSourceTypes.Unknown)
        {
            throw UnsupportedOperation.Make("DataSource configuration: In 'Events' parameter 'DataSourceType' is missing or unknown.");
        }

        // Same rule as for cases. When false, the event table stays empty and the log has no
        // events, cases from events or event types.
        bool haveEventAttributes = eventsConfiguration != null && (eventsConfiguration.DataSourceType != ModelDataSourceTypes.DataTable || !string.IsNullOrEmpty(eventsConfiguration.DataTableName));

        // Copies the configured column mapping with case-insensitive keys, so lookups of the
        // configured column names ignore the casing of the keys.
        Dictionary<string, string> eventColumns = eventsConfiguration?.Columns != null ? new Dictionary<string, string>(eventsConfiguration.Columns, StringComparer.InvariantCultureIgnoreCase) : null;

        if (eventsConfiguration != null)
        {
            if (haveEventAttributes && eventColumns == null)
            {
                throw UnsupportedOperation.Make("DataSource configuration: In 'Events' parameter 'Columns' is missing.");
            }
        }
        
        if (haveCaseAttributes && casesConfiguration.Columns == null)
        {
            throw UnsupportedOperation.Make("DataSource configuration: In 'Cases' parameter 'Columns' is missing.");
        }

        // Shared by both loads: LoadCases stores a hash for every case name it reads, and
        // LoadEvents reuses those hashes and adds names that appear only in events. Its keys are
        // also passed to the external query when events are loaded.
        ConcurrentDictionary<string, long> caseNameToIdMap = new();

        // Distinct names of the configured case attributes. LoadCases counts the ones that are not
        // columns of the case source, and each such name gets one empty slot at the end of every
        // case row.
        List<string> caseExtraRuntimeColumns = _modelInformation.Configuration?.CaseAttributes?.Select(ca => ca.Name).Distinct().ToList();

        List<AttributeType> attributeTypes = [];

        // Stays 0 when no case source is loaded, so placeholder case rows then get their size only
        // from the configured case attribute count.
        int numberOfRuntimeCaseColumns = 0;

        // attributeTypes is filled by both loads in turn: case attribute types first, then event
        // attribute types.
        var caseAttributes = haveCaseAttributes ? LoadCases(caseExtraRuntimeColumns, caseNameToIdMap, attributeTypes, out numberOfRuntimeCaseColumns) : new SimpleDataTable();

        // Filled by LoadEvents with event type hash to name. Its count is used for both the event
        // type count and the visible activity count.
        ConcurrentDictionary<long, string> eventTypeNames = [];

        // Receives the source position of the event Cost column, or 0 when no Cost column was
        // found.
        int eventSourceCostColumnId = 0;
        int casesWithEventsCount = 0;

        // Runs after the case load because event rows look up and extend the case map and append
        // rows to caseAttributes.
        var events = haveEventAttributes ? LoadEvents(haveCaseAttributes, caseAttributes, numberOfRuntimeCaseColumns, eventColumns, eventTypeNames, caseNameToIdMap, attributeTypes, out eventSourceCostColumnId, out casesWithEventsCount) : new SimpleDataTable();

        // Sort imported event log and calculate variation ids

        Dictionary<long, long> caseIdToVariationIdMap = SortAndCalculateVariations(events);

        List<EventWrapper> eventWrapperCollection;

        // Wrappers are built after sorting, in final row order, so the wrapper at position i wraps
        // the row whose index field is i.
        using (var timer = new DebugTimer("", true, nameof(LoadData)))
        {
            Log.WriteLogEntry($"Start creating EventWrappers for {events.Rows.Count} events.", source: nameof(LoadData));
            var eventRows = events.Rows;
            eventWrapperCollection = new List<EventWrapper>(eventRows.Count);
            for (var eventIndex = 0; eventIndex < eventRows.Count; eventIndex++)
            {
                eventWrapperCollection.Add(new EventWrapper(eventRows[eventIndex]));
            }
            Log.WriteLogEntry($"EventWrappers created {timer.GetElapsedTimeString()}.", source: nameof(LoadData));
        }

        // attributeTypes holds both kinds together, so it is split by kind for the EventLog.
        var caseExtraAttributeTypes = attributeTypes.Where(item => item.Type == ExtraAttributeType.CaseExtraAttribute).ToList();

        var eventExtraAttributeTypes = attributeTypes.Where(item => item.Type == ExtraAttributeType.EventExtraAttribute).ToList();

        // caseData includes the rows read from the case source plus the placeholder rows that
        // LoadEvents appended for cases found only in events.
        var eventLog = new EventLog(_inMemoryCore, null, _modelInformation, caseData: caseAttributes.Rows, eventData: null, embeddedEventLog: null, settings: settings, caseExtraAttributes: null, eventExtraAttributes: null, caseExtraAttributeTypes: caseExtraAttributeTypes, eventExtraAttributeTypes: eventExtraAttributeTypes, eventWrappers: eventWrapperCollection, eventTypeNames: eventTypeNames)
        {
            CaseIdToVariationIdMap = caseIdToVariationIdMap, // Match between caseIdHash -> Variation hash values.
            EventDataColumnNames = events.ColumnLabels.Skip(4).ToArray()
        };

        // 0 means no Cost column was found among the event columns. For example, Cost at source
        // position 5 gives array index 7.
        if (eventSourceCostColumnId != 0)
        {
            eventLog.EventCostArrayIndex = eventSourceCostColumnId + 2; // Cost value is 2 indexes after first index (EventIndex,CaseIdHash) because of optimizations.
        }

        // Store number of Cases with events to log event object
        eventLog.ObjectCounts.NTotalCases = casesWithEventsCount;
        // Falls back to 0 when the event table has no row list.
        eventLog.ObjectCounts.NTotalEvents = events.Rows?.Count ?? 0;
        eventLog.ObjectCounts.NTotalEventTypes = eventTypeNames.Count;
        // Variations are not counted here, even though CaseIdToVariationIdMap already holds one
        // entry per case that has events.
        eventLog.ObjectCounts.NTotalVariations = null;
        eventLog.ObjectCounts.NVisibleActivities = eventTypeNames.Count;
        // The model's stored counts are replaced by the loaded ones. The case count is the number
        // of distinct case names that kept at least one event, not the number of case rows.
        _modelInformation.OverwriteCounts(eventLog.ObjectCounts.NTotalEvents, eventLog.ObjectCounts.NTotalCases, eventLog.ObjectCounts.NTotalEventTypes);

        // Runs last, after the attribute types, data and counts are set on the log.
        eventLog.InitializeAttributeIndexMaps();

        return eventLog;
    }

    /// <summary>
    /// Reads the case source, drops rows without a case id and reshapes each row to the case hash,
    /// the case name, the other source columns and the empty runtime slots. For example, a source
    /// row [Region, CaseId, Cost] with one runtime slot becomes [Region, CaseId, Cost, null] and
    /// then [hash, CaseId, Region, Cost, null]. It then registers one case attribute type per
    /// column except the case id column.
    /// </summary>
    private SimpleDataTable LoadCases(List<string> caseExtraRuntimeColumns, IDictionary<string, long> caseNameToIdMap, List<AttributeType> attributeTypes, out int numberOfRuntimeCaseColumnsOut)
    {
        // The Cost column is always looked up by the literal name "Cost". Only the case id column
        // name comes from the configured Columns.
        var caseColumnNames = new Dictionary<DataSourceColumnNames, string>
        {
            { DataSourceColumnNames.Cost, "Cost" }
        };

        Dictionary<string, string> casesColumns = _modelInformation.Configuration.DataSource.Cases?.Columns != null ? new Dictionary<string, string>(_modelInformation.Configuration.DataSource.Cases.Columns, StringComparer.InvariantCultureIgnoreCase) : null;

        var eventCaseIdColumn = Model.GetConfigurationColumnName(DataSourceColumnNames.CaseIdentifier, casesColumns);

        caseColumnNames.Add(DataSourceColumnNames.CaseIdentifier, eventCaseIdColumn);

        int sourceCaseIdColumnId = 0;
        int sourceCostColumnId = 0;
        int numberOfRuntimeCaseColumns = 0;
        int skippedCaseRowsCaseName = 0;

        // The sample size matters only when the case table is read from an external data table.
        int? eventLogSampleSize = _modelInformation.Configuration?.DataSource.EventLogSampleSize;

        SimpleDataTable loadedCaseAttributes = ReadDataTable(ModelDataTableType.Cases, _modelInformation.Configuration.DataSource.Cases, eventLogSampleSize
            , columnCollection =>
            {
                // Find Case attribute column definition from first row

                var rcColumnIds = GetColumnIds(caseColumnNames, columnCollection);

                // GetColumnIds has already thrown if the case id column is absent, so this lookup
                // always finds a value.
                sourceCaseIdColumnId = rcColumnIds[DataSourceColumnNames.CaseIdentifier];
                // If Cost column is not known, it is not used, but loaded and sent to ExtraAttributes

                sourceCostColumnId = rcColumnIds.TryGetValue(DataSourceColumnNames.Cost, out int caseCostColumnId) ? caseCostColumnId : 0;

                // Compares configured names with every caption except the first. For example,
                // configured [Region, Priority] against captions [CaseId, Region] leaves Priority,
                // giving 1 runtime column.
                string[] columnNames = columnCollection.Skip(1).Select(col => Convert.ToString(col.Caption, CultureInfo.InvariantCulture))
                    .ToArray();

                numberOfRuntimeCaseColumns = caseExtraRuntimeColumns?.Except(columnNames).Count() ?? 0;

                // ReadDataTable appends this many null slots to every case row before filtering
                // and reshaping.
                return numberOfRuntimeCaseColumns;
            },
            row =>
            {
                // Filter out cases with missing case id

                if (string.IsNullOrEmpty(Convert.ToString(row[sourceCaseIdColumnId], CultureInfo.InvariantCulture)))
                {
                    // Convert.ToString turns null and DBNull into an empty string, so null, DBNull
                    // and "" case ids are all skipped and counted. A whitespace-only id is kept.
                    skippedCaseRowsCaseName++;
                    return true;
                }

                return false;
            }, (row, rowNumber, strings) =>
            {
                // Manipulate Case rows

                string caseIdString = row[sourceCaseIdColumnId].ToString();

                // A case name that repeats across rows reuses its stored hash. The hash is
                // computed from the string, so equal names always get equal hashes.
                if (!caseNameToIdMap.TryGetValue(caseIdString, out long caseIdHash))
                {
                    caseIdHash = HashGenerator.ComputeHashFromString(caseIdString);
                    caseNameToIdMap[caseIdString] = caseIdHash;
                }

                // Cost is normalised on the source row before reshaping, because
                // sourceCostColumnId is a position in the source layout.
                FormatCosts(row, sourceCostColumnId);

                // Only the case id column is dropped. Its value comes back as the name at position
                // 1, with the hash at position 0, and the runtime slots stay at the end.
                return Enumerable.Concat(new object[] { caseIdHash, caseIdString }, row.Where((col, index) => index != sourceCaseIdColumnId)).Select(item =>
                {
                    // Optimize string value copies in memory with help of common string list
                    SimpleDataTable.OptimizeValue(ref item, strings);
                    return item;
                }).ToArray();

            }
        );

        // Add needed columns and sort rows
        GetAttributesFromColumns(ExtraAttributeType.CaseExtraAttribute, _inMemoryCore, loadedCaseAttributes.Columns, attributeTypes, [sourceCaseIdColumnId]);

        // The skipped rows are reported once as a single warning after the whole source has been
        // read.
        if (skippedCaseRowsCaseName > 0)
        {
            Log.WriteLogEntry($"Case rows skipped:\r\nCaseId missing: {skippedCaseRowsCaseName}", ErrorCode.Warning, source: nameof(LoadCases));
        }

        // The count is passed out so that LoadEvents can size placeholder case rows to match the
        // loaded ones.
        numberOfRuntimeCaseColumnsOut = numberOfRuntimeCaseColumns;
        return loadedCaseAttributes;
    }

    /// <summary>
    /// Reads the event source, drops rows without a case id, time or event type, and turns each
    /// remaining row into [row number, case hash, event type hash, time, other source columns,
    /// runtime slots]. Case names not yet known get a hash and a placeholder case row. It also
    /// collects the event type names, counts the distinct cases that have events, and reports the
    /// source position of Cost through an out parameter.
    /// </summary>
    private SimpleDataTable LoadEvents(bool haveCaseAttributes, SimpleDataTable caseAttributes, int numberOfRuntimeCaseColumns, Dictionary<string, string> eventColumns, IDictionary<long, string> eventTypeNames, IDictionary<string, long> caseNameToIdMap, List<AttributeType> attributeTypes, out int eventSourceCostColumnIdOut, out int casesWithEventsCount)
    {
        // Count case attributes

        int nbrCaseAttributes = haveCaseAttributes ? caseAttributes.Columns.Count - 1 : _modelInformation.Configuration?.CaseAttributes?.Select(ca => ca.Name).Distinct().Count() ?? 0;

        // Count distinct cases with events

        ConcurrentDictionary<object, bool> casesWithEvents = new ConcurrentDictionary<object, bool>();

        // Event columns from column definitions or default column positions
        var eventColumnNames = new Dictionary<DataSourceColumnNames, string>();

        // The case id, event type and time column names come from the configured Columns, and Cost
        // uses the literal name. GetColumnIds throws for any of the first three that the source
        // lacks.
        string eventCaseIdColumn = Model.GetConfigurationColumnName(DataSourceColumnNames.CaseIdentifier, eventColumns);
        eventColumnNames.Add(DataSourceColumnNames.CaseIdentifier, eventCaseIdColumn);

        string eventTypeColumn = Model.GetConfigurationColumnName(DataSourceColumnNames.EventTypeName, eventColumns);
        eventColumnNames.Add(DataSourceColumnNames.EventTypeName, eventTypeColumn);

        string eventTimeColumn = Model.GetConfigurationColumnName(DataSourceColumnNames.Time, eventColumns);
        eventColumnNames.Add(DataSourceColumnNames.Time, eventTimeColumn);

        eventColumnNames.Add(DataSourceColumnNames.Cost, "Cost");
        // Column Ids for sorted columns

        int sourceCaseIdColumnId = 0;
        // These positions are set by the header callback before any row is filtered or reshaped,
        // and the row callbacks read them through the closures.
        int sourceTimeColumnId = 0;
        int sourceEventTypeColumnId = 0;
        int sourceCostColumnId = 0;
        // Configured event attribute names that are not source columns each get one null slot at
        // the end of every event row, added by CreateFinalEventDataRow rather than by
        // ReadDataTable.
        List<string> eventExtraRuntimeColumns = _modelInformation.Configuration?.EventAttributes?.Select(ea => ea.Name).Distinct().ToList();
        int numberOfRuntimeEventColumns = 0;

        int skippedRowsCaseName = 0;
        int skippedRowsTimeNull = 0;
        int skippedRowsTimeInvalid = 0;
        int skippedRowsEventTypeNull = 0;

        // Caches the type hash per raw cell value, so each distinct value is hashed and named only
        // once.
        ConcurrentDictionary<object, long> eventTypeCollection = new ConcurrentDictionary<object, long>();

        // Set in the header callback. It is used both to drop these columns from each event row
        // and to leave them out of the event attribute types.
        HashSet<int> skipEventColumns = null;


        int? eventLogSampleSize = _modelInformation.Configuration?.DataSource.EventLogSampleSize;

        SimpleDataTable events = ReadDataTable(ModelDataTableType.Events, _modelInformation.Configuration?.DataSource.Events, eventLogSampleSize, columnCollection =>
            {
                // Find columns from first row

                var rcColumnIds = GetColumnIds(eventColumnNames, columnCollection);

                sourceCaseIdColumnId = rcColumnIds[DataSourceColumnNames.CaseIdentifier];
                sourceTimeColumnId = rcColumnIds[DataSourceColumnNames.Time];
                sourceEventTypeColumnId = rcColumnIds[DataSourceColumnNames.EventTypeName];
                sourceCostColumnId = rcColumnIds.TryGetValue(DataSourceColumnNames.Cost, out int eventCostColumnId) ? eventCostColumnId : 0;
                // Compares configured names with the captions after the first three.
                string[] columnNames = columnCollection.Skip(3).Select(col => Convert.ToString(col.Caption, CultureInfo.InvariantCulture))
                        .ToArray();

                // These three source columns become the generated time and hash fields, so they
                // are not copied as ordinary event columns.
                skipEventColumns = [
                    sourceCaseIdColumnId,
                    sourceEventTypeColumnId,
                    sourceTimeColumnId
                ];
                // Calculate event attributes

                numberOfRuntimeEventColumns = eventExtraRuntimeColumns?.Except(columnNames).Count() ?? 0;

                return 0; // Runtime columns are created from events
            }
            , row => // Filter row
            {
                // Filter out events with missing case id
                var activityValue = row[sourceCaseIdColumnId];
                // The checks run in this order, so a row missing both case id and time is counted
                // only under a missing case id. An empty string counts as missing, but a
                // whitespace-only id does not.
                if (activityValue == null || activityValue == DBNull.Value ||
                    activityValue is string { Length: 0 })
                {
                    skippedRowsCaseName++;
                    return true;
                }

                // Filter out events with missing time
                var timeValue = row[sourceTimeColumnId];
                // Only null and DBNull are rejected here. A time string that cannot be parsed is
                // counted later, in the row callback, as an invalid time.
                if (timeValue == null || timeValue == DBNull.Value)
                {
                    skippedRowsTimeNull++;
                    return true;
                }
                var typeValue = row[sourceEventTypeColumnId];

                if (typeValue == null || typeValue == DBNull.Value)
                {
                    skippedRowsEventTypeNull++;
                    return true;
                }


                return false;
            },
            (row, rowNumber, strings) =>
            {
                // Any exception is logged with the row number and rethrown, which stops the whole
                // load.
                try
                {
                    // Get and add CaseIdHash at start of row

                    string caseName = row[sourceCaseIdColumnId].ToString();

                    // True means the time string could not be parsed. Returning null drops the
                    // row, and the skip is counted in skippedRowsTimeInvalid.
                    if (GetTimeStampFromRowData(row[sourceTimeColumnId], caseName, out DateTime timeStamp, ref skippedRowsTimeInvalid))
                        return null;

                    // Normalised before copying, so the final row holds a double or null in the
                    // Cost position.
                    FormatCosts(row, sourceCostColumnId);

                    // Can append a placeholder row to caseAttributes and records the case as
                    // having events.
                    long caseIdHash = GetCaseIdForEventData(caseAttributes, numberOfRuntimeCaseColumns, caseNameToIdMap, caseName, nbrCaseAttributes, casesWithEvents);

                    object eventType = row[sourceEventTypeColumnId];

                    long eventTypeId = GetEventTypeIdForEventData(eventTypeNames, eventTypeCollection, eventType);

                    return CreateFinalEventDataRow(row, skipEventColumns, numberOfRuntimeEventColumns, rowNumber, caseIdHash, eventTypeId, timeStamp, sourceCostColumnId, strings);
                }
                catch (Exception e)
                {
                    Log.WriteLogEntry($"Error manipulating row #{rowNumber}.", source: nameof(LoadEvents));
                    Log.WriteLogEntryForException(e);
                    throw;
                }
            }, caseNameToIdMap);

        // Add needed columns and sort rows
        GetAttributesFromColumns(ExtraAttributeType.EventExtraAttribute, _inMemoryCore, events.Columns, attributeTypes, skipEventColumns);

        // Inserted after the attribute types are built, so the skipped ids passed above still
        // refer to source column positions.
        events.Columns.Insert(0, new SimpleDataTable.Column("_EventIndex"));
        events.Columns.Insert(1, new SimpleDataTable.Column("_CaseNameHash"));

        // All four skip counters are reported together as one warning.
        if (skippedRowsCaseName > 0 || skippedRowsTimeNull > 0 || skippedRowsTimeInvalid > 0 || skippedRowsEventTypeNull > 0)
        {
            Log.WriteLogEntry($"Event rows skipped:\r\nCaseId missing: {skippedRowsCaseName}\r\nEvent Type value missing: {skippedRowsEventTypeNull}\r\nTime value missing: {skippedRowsTimeNull}\r\nTime value invalid: {skippedRowsTimeInvalid}", ErrorCode.Warning, source: nameof(LoadEvents));
        }

        // Stays 0 when the event source has no Cost column.
        eventSourceCostColumnIdOut = sourceCostColumnId;

        // Number of distinct case names with at least one kept event, including names that were
        // also in the case source.
        casesWithEventsCount = casesWithEvents.Count;

        return events;
    }

    /// <summary>
    /// Reads one source according to its DataSourceType. On the script and external paths shown
    /// here, getColumns receives the header before any row is processed and returns how many null
    /// slots to append to each row. filterRow returns true to drop a row, and manipulateRow returns
    /// the reshaped row. Types other than Expression, DataTable and Odbc throw.
    /// </summary>
    private SimpleDataTable ReadDataTable(ModelDataTableType dataType, ModelDataSourceParameters configuration, int? eventLogSampleSize, Func<SimpleDataTable.ColumnCollection, int> getColumns, Func<object[], bool> filterRow, Func<object[], long, IDictionary<string, string>, object[]> manipulateRow, IDictionary<string, long> caseNameToIdMap = null)
    {
        int numberOfRuntimeColumns;
        // configuration must not be null here. Both callers pass a configuration whose type has
        // already been checked.
        ProgressHelper.AddMessage($"Reading event log {dataType} data from {configuration.DataSourceType} data source.");

        SimpleDataTable returnValue;

        switch (configuration.DataSourceType)
        {
            case ModelDataSourceTypes.Expression:

                #region Expression

                {
                    // Preprocess types are read from the expression itself and set as the context
                    // defaults before it is evaluated.
                    var preProcessTypes = BaseContext.GetPreProcessTypesForExpression(configuration.Expression, () => "model data source expression");

                    var context = (ModelCalculationContext?)BaseContext.Create(typeof(ModelCalculationContext), _inMemoryCore, _modelInformation);
                    context.DefaultPreProcessTypes = preProcessTypes;

                    object loadedValue;

                    try
                    {
                        // A CalculationException gets a context entry naming the Cases or Events
                        // loading script, then goes on unchanged.
                        loadedValue = context.EvaluateExpression(configuration.Expression);
                    }
                    catch (CalculationException exception)
                    {
                        exception.Context.Add($"{dataType} loading script");
                        throw;
                    }

                    // A data frame is used as it is. Any other result must be convertible to an
                    // array of rows.
                    SimpleDataTable loadedDataFrame = loadedValue as SimpleDataTable;

                    if (loadedDataFrame == null)
                    {
                        // In the array form, the first element is the header and the rest are data
                        // rows. For example, [["CaseId","Cost"],["c1",5],["c2",7]] gives columns
                        // CaseId and Cost and two rows. An empty array or a non-array throws.
                        if (!Selvano.Utils.Calc.Functions.TryConvertToArray(loadedValue, out object[] rows) || rows.Length == 0)
                        {
                            throw new CalculationException("Loading script did not provide correct type of dataset which should be a dataframe or an array of objects",
                                ExceptionCodes.DataTableLoadScriptReturnedWrongType, new Dictionary<string, object> { { "DataType", dataType.ToString() }, { "ModelId", _modelInformation.Id }, { "ModelName", _modelInformation.Name } });
                        }

                        loadedDataFrame = new SimpleDataTable();

                        if (!Selvano.Utils.Calc.Functions.TryConvertToArray(rows[0], out object[] columns) || columns.Length == 0)
                        {
                            throw new CalculationException("Dataset does not contains columns", ExceptionCodes.DataTableLoadScriptReturnedUnknownData, new Dictionary<string, object> { { "DataType", dataType.ToString() }, { "ModelId", _modelInformation.Id }, { "ModelName", _modelInformation.Name } });
                        }

                        foreach (object column in columns)
                        {
                            loadedDataFrame.AddColumn(Convert.ToString(column, CultureInfo.InvariantCulture));
                        }

                        // Runs after the header columns exist but before any data row is built, so
                        // the callbacks know the column positions when they size and reshape rows.
                        numberOfRuntimeColumns = getColumns?.Invoke(loadedDataFrame.Columns) ?? 0;

                        // The header element is not a data row, hence one less.
                        List<object[]> rowCollection = new List<object[]>(rows.Length - 1);

                        for (int r = 1; r < rows.Length; r++)
                        {
                            // r counts the header as 0, so the first data row is reported as Row
                            // 1. A row that is empty or not an array throws.
                            if (!Selvano.Utils.Calc.Functions.TryConvertToArray(rows[r], out object[] items) || items.Length == 0)
                            {
                                throw new CalculationException("Dataset row does not contains columns",
                                    ExceptionCodes.DataTableLoadScriptReturnedInvalidRow, new Dictionary<string, object> { { "DataType", dataType.ToString() }, { "ModelId", _modelInformation.Id }, { "ModelName", _modelInformation.Name }, { "Row", r } });
                            }

                            // Concatenating a new object[n] appends n nulls, the empty slots for
                            // runtime attributes.
                            rowCollection.Add(numberOfRuntimeColumns == 0 ? items : items.Concat(new object[numberOfRuntimeColumns]).ToArray());
                        }

                        loadedDataFrame.Rows = rowCollection;
                    }
                    else
                    {
                        numberOfRuntimeColumns = getColumns?.Invoke(loadedDataFrame.Columns) ?? 0;

                        // Empty slots for possible custom attributes

                        if (numberOfRuntimeColumns > 0)
                        {
                            loadedDataFrame.Rows = loadedDataFrame.Rows.Select(row => row.Concat(Enumerable.Repeat((object)null, numberOfRuntimeColumns)).ToArray()).ToList();
                        }
                    }


                    // Rows are filtered and reshaped only when a row callback is given. Without
                    // one, filterRow is not applied on this path either.
                    if (manipulateRow != null)
                    {
                        // Rows rejected by filterRow are skipped first; rows for which manipulateRow returns null,
                        // such as events with an unparsable time, are dropped.
                        loadedDataFrame.ApplyRowFunctions(filterRow, null, manipulateRow);
                    }

                    returnValue = loadedDataFrame;

                    break;
                }

                #endregion

            case ModelDataSourceTypes.DataTable:

                #region DataTable

                {

                    // Returns null for tables whose type is neither Table nor Snowflake. dataTable
                    // is the table that was found, or null.
                    SimpleDataTable loadedDataFrame = ReadDataFrameFromDataTable(configuration, getColumns, filterRow, manipulateRow, out Integration.DataTable dataTable);

                    // dataTable?.IsLocal != false is true when no table was found or the table is
                    // local. So the external query is used only for a non-local table whose direct
                    // read gave no frame.
                    if (loadedDataFrame != null || dataTable?.IsLocal != false)
                    {
                        returnValue = loadedDataFrame;
                        break;
                    }

                    // If data is in external source (Snowflake), try to load using query

                    return ReadExternalDataTable(dataType, eventLogSampleSize, getColumns, filterRow, manipulateRow, caseNameToIdMap);
                }

                #endregion

            case ModelDataSourceTypes.Odbc:
                {
                    #region ODBC

                    // Start of the one-minute retry window, measured from the first attempt.
                    var totalReadMinutesStart = DateTime.Now;
                    var tries = 0;

                    while (true)
                    {
                        try
                        {
                            string connectionString;

                            // The connection string is either given inline or, when a key is set,
                            // read from secure storage for the model's project. An empty or
                            // missing value throws in both cases.
                            if (string.IsNullOrEmpty(configuration.OdbcConnectionStringKey))
                            {
                                connectionString = configuration.OdbcConnectionString ?? throw UnsupportedOperation.Make("'configuration.OdbcConnectionString' parameter is missing");

                                if (string.IsNullOrEmpty(connectionString))
                                    throw UnsupportedOperation.Make("'configuration.OdbcConnectionString' parameter is empty");
                            }
                            else
                            {
                                connectionString = _inMemoryCore.GetSecureValue(SecureValueStorage.ItemType.Odbc, _modelInformation.ProjectId, configuration.OdbcConnectionStringKey); // Map ConfigurationParameters to connectionstring

                                if (string.IsNullOrEmpty(connectionString))
                                    throw UnsupportedOperation.Make($"There is no ODBC connection string key '{configuration.OdbcConnectionStringKey}' for project id {_modelInformation.ProjectId}.");
                            }

                            returnValue = SimpleDataTable.ReadOdbcTable(connectionString, configuration.OdbcQuery, filterRow, getColumns, manipulateRow);
                        }
                        catch (InvalidOperationException e)
                        {
                            ProgressHelper.AddMessage("Connecting to ODBC failed.");
                            Log.WriteLogEntryForException(e);

                            // Retry when the ODBC driver fails to initialize its connection (e.g. SSL context errors).
                            if (e.InnerException is OdbcException {ErrorCode: -2146232009} && tries++ < 5 && (DateTime.Now - totalReadMinutesStart).TotalMinutes <= 1)
                            {
                                Thread.Sleep(500 + new Random().Next(1000));
                                ProgressHelper.AddMessage($"Retrying connection to ODBC data source. (attempt #{tries})");
                                continue;
                            }

                            throw;
                        }

                        // Leaves the retry loop after a successful read.
                        break;
                    }

                    break;

                    #endregion
                }

            default:
                throw UnsupportedOperation.Make($"DataSource configuration: Unsupported {dataType} DataSourceType: '{configuration.DataSourceType}'.");
        }

        return returnValue;
    }

    /// <summary>
    /// Resolves the configured table name or id to a data table and reads it through the data table
    /// manager, passing the three callbacks so that columns are resolved and rows are filtered and
    /// reshaped during the read.
    /// </summary>
    private SimpleDataTable ReadDataFrameFromDataTable(ModelDataSourceParameters configuration, Func<SimpleDataTable.ColumnCollection, int> getColumns, Func<object[], bool> filterRow, Func<object[], long, IDictionary<string, string>, object[]> manipulateRow, out Integration.DataTable dataTable)
    {
        // - configuration.DataTableName: External data table Name or GUID ID.

        SimpleDataTable returnValue = null;

        try
        {
            DataTableAnalysisSettings settings = new DataTableAnalysisSettings
            {
                ProjectId = _modelInformation.ProjectId,
                TableName = configuration.DataTableName,
                MaximumCount = 0
            };

            // Reconstruct settings from parameters

            settings = new DataTableAnalysisSettings(settings, _inMemoryCore, false);

            // With no resolved table id, no table is looked up. A warning is logged below, but the
            // read is still attempted with these settings.
            dataTable = settings.TableId != null ?
                _inMemoryCore.DataTableManager.GetDataTableById(settings.TableId.Value, loadIfNotLoaded: true, checkPermissions: false)
                : null;

            // Other table types return null, which lets ReadDataTable try the external query for a
            // non-local table.
            if (dataTable != null && dataTable.Configuration.Type != DataSourceTypeType.Table && dataTable.Configuration.Type != DataSourceTypeType.Snowflake)
            {
                return null;
            }

            if (dataTable == null)
            {
                Log.WriteLogEntry($"DataTable {configuration.DataTableName} (id: {settings.TableId}) was not found", ErrorCode.Warning);
            }
            else if (dataTable.Configuration == null)
            {
                Log.WriteLogEntry($"DataTable {configuration.DataTableName} (id: {settings.TableId}) does not have any configuration", ErrorCode.Warning);
            }
            else if (dataTable.Configuration.Columns == null)
            {
                Log.WriteLogEntry($"DataTable {configuration.DataTableName} (id: {settings.TableId}) does not have any configured columns", ErrorCode.Information);
            }

            // Snowflake tables are read through the expression builder. Every other case reads
            // directly.
            var useExpressionBuilder = dataTable?.Configuration?.Type == DataSourceTypeType.Snowflake;

            string metadata;
            returnValue = _inMemoryCore.DataTableManager.ReadDataFrame(settings, useExpressionBuilder, out metadata, dataTable?.ColumnTypes, getColumns, filterRow, manipulateRow, true);
        }
        catch (FaultException<UnsupportedOperation> ex)
        {
            // UnsupportedOperation faults are rethrown as a new fault whose message names the
            // model and the table. Other exceptions are reported the same way and rethrown
            // unchanged.
            string errorMessage = $"Loading model '{_modelInformation.Name}' (id: {_modelInformation.Id}) from DataTable data source '{configuration.DataTableName}' failed with error: {ex.Detail.Message}";
            ProgressHelper.AddMessage(errorMessage, ErrorCode.Error, source: nameof(ReadDataFrameFromDataTable));
            throw UnsupportedOperation.Make(errorMessage);
        }
        catch (Exception ex)
        {
            ProgressHelper.AddMessage($"Loading model '{_modelInformation.Name}' (id: {_modelInformation.Id}) from DataTable data source '{configuration.DataTableName}' failed with error: {ex.Message}", ErrorCode.Error, source: nameof(ReadDataFrameFromDataTable));
            throw;
        }

        return returnValue;
    }

    /// <summary>
    /// Reads a table from an external source by building a query expression for cases or events and
    /// evaluating it. This needs a configured sample size and throws without one.
    /// </summary>
    private SimpleDataTable ReadExternalDataTable(ModelDataTableType dataType, int? eventLogSampleSize, Func<SimpleDataTable.ColumnCollection, int> getColumns, Func<object[], bool> filterRow, Func<object[], long, IDictionary<string, string>, object[]> manipulateRow, IDictionary<string, long> caseNameToIdMap)
    {
        if (eventLogSampleSize == null)
        {
            throw UnsupportedOperation.Make("Unable to use Snowflake tables as data source for in-memory query.");
        }

        var context = (ModelCalculationContext?)BaseContext.Create(typeof(ModelCalculationContext), _inMemoryCore, _modelInformation);

        // For events, the known case names from the case load are passed on. For cases, no map is
        // passed, so no names are given.
        ExpressionBuilder expressionBuilder = new ExpressionBuilder(context, eventLogSampleSize, dataType == ModelDataTableType.Cases ? AggregationLevel.Cases : AggregationLevel.Events, caseNameToIdMap?.Keys);

        string evenCaseDataExpression = expressionBuilder.ToExpressionString(true, true);

        // Anything other than a data frame leads to the exception below.
        SimpleDataTable loadedValue = context.EvaluateExpression(evenCaseDataExpression, null, null, null, true) as SimpleDataTable;

        if (loadedValue == null)
        {
            throw UnsupportedOperation.Make("Unable to read event log data frame from external data source");
        }

        // Column names are fixed before getColumns runs, so the configured names can be found in
        // the result.
        expressionBuilder.FixColumnNamesIfNeeded(loadedValue);

        // Empty slots for possible custom attributes

        int numberOfRuntimeColumns = getColumns?.Invoke(loadedValue.Columns) ?? 0;

        if (numberOfRuntimeColumns > 0)
        {
            // Array.Resize pads with nulls. For example, a 6-value row with 2 runtime columns
            // becomes 8 values.
            for (int r = 0; r < loadedValue.Rows.Count; r++)
            {
                object[] cellValues = loadedValue.Rows[r];
                Array.Resize(ref cellValues, cellValues.Length + numberOfRuntimeColumns);
                loadedValue.Rows[r] = cellValues;
            }
        }

        if (manipulateRow != null)
        {
            // As on the script path, rows rejected by filterRow are skipped and null rows returned by manipulateRow are dropped here.
            loadedValue.ApplyRowFunctions(filterRow, null, manipulateRow);
        }

        return loadedValue;
    }

    /// <summary>
    /// Maps each requested role to the position of the first caption that matches its name,
    /// ignoring case. For example, captions [Case, Activity, Time, Cost] give positions 0, 1, 2 and
    /// 3. A missing Cost is simply left out of the result, and any other missing name throws with
    /// the list of available captions.
    /// </summary>
    private static Dictionary<DataSourceColumnNames, int> GetColumnIds(Dictionary<DataSourceColumnNames, string> columnNames, SimpleDataTable.ColumnCollection columnCollection)
    {
        var eventLogColumnIds = new Dictionary<DataSourceColumnNames, int>();

        if (columnNames != null)
        {
            foreach (var columnName in columnNames)
            {
                var index = columnCollection.FindIndex(item => item.Caption.Equals(columnName.Value, StringComparison.InvariantCultureIgnoreCase));
                int? id = index >= 0 ? index : null;

                if (!id.HasValue)
                {
                    if (columnName.Key != DataSourceColumnNames.Cost)
                    {
                        throw UnsupportedOperation.Make($"Column '{columnName.Value}' is missing from the data. Available columns in the data source: [{string.Join("], [", columnCollection.Select(item => item.Caption))}]");
                    }
                }
                else
                {
                    // Column id for skipColumns

                    eventLogColumnIds.Add(columnName.Key, id.Value);
                }
            }
        }

        return eventLogColumnIds;
    }

    /// <summary>
    /// Position 0 means there is no Cost column. A non-numeric, non-null value is parsed with
    /// invariant culture, so "1,234.5" becomes 1234.5 and "abc" becomes null. Numbers and nulls are
    /// left as they are.
    /// </summary>
    private void FormatCosts(object[] row, int costColumnId)
    {
        if (costColumnId == 0)
            return;

        var data = row[costColumnId];
        if (!data.IsNumber() && data != null)
        {
            // Clean garbage

            if (double.TryParse(data.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var costValue))
            {
                row[costColumnId] = costValue;
            }
            else
            {
                row[costColumnId] = null;
            }
        }
    }

    /// <summary>
    /// Adds one attribute type per column that is not in skipColumnIds, numbered 0, 1, 2 and so on
    /// in column order. An empty column set adds nothing.
    /// </summary>
    private void GetAttributesFromColumns(ExtraAttributeType attributeType, ICoreInterface core, SimpleDataTable.ColumnCollection attributesColumns, List<AttributeType> attributeTypes, HashSet<int> skipColumnIds)
    {
        if (attributesColumns.Count == 0)
            return;

        // Counts column positions, but only when a skip set is given. Without one, no column is
        // skipped.
        int Id = 0;
        int attributeOrder = 0;
        var attributes = new HashSet<string>();

        // Runs for every column, skipped ones included. Names are trimmed of spaces and compared
        // in upper case, so "Cost" and " cost " both become COST and the second throws.
        string CheckColumnName(SimpleDataTable.Column col, string attributeTypeStr)
        {
            string name = col.Caption.Trim(' ');
            if (name.Length == 0)
            {
                throw UnsupportedOperation.Make(attributeTypeStr + " source data is invalid, as it contains empty column names.");
            }
            var nameUpperCase = name.ToUpper();
            if (attributes.Contains(nameUpperCase))
            {
                throw UnsupportedOperation.Make(attributeTypeStr + " source data is invalid, as column name \"" + nameUpperCase
                    + "\" appears at least twice.");
            }
            attributes.Add(nameUpperCase);
            return name;
        }

        foreach (var attributeColumn in attributesColumns)
        {
            string name = CheckColumnName(attributeColumn, attributeType == ExtraAttributeType.EventExtraAttribute ? "Event" : "Case");

            if (skipColumnIds != null)
            {
                if (skipColumnIds.Contains(Id++))
                    continue;
            }

            AttributeType attributeColumnInfo;

            switch (attributeType)
            {
                case ExtraAttributeType.EventExtraAttribute:
                    // The model must have an id, because ModelId.Value is read for every attribute
                    // type.
                    attributeColumnInfo = new EventAttributeType(_inMemoryCore.ObjectCache, _modelInformation.ModelId.Value, null, name, attributeOrder++, null, AttributeValueOrigin.SourceExpression);
                    break;
                case ExtraAttributeType.CaseExtraAttribute:
                    attributeColumnInfo = new CaseAttributeType(_inMemoryCore.ObjectCache, _modelInformation.ModelId.Value, null, name, attributeOrder++, null, AttributeValueOrigin.SourceExpression);
                    break;
                default:
                    continue;
            }

            attributeTypes.Add(attributeColumnInfo);
        }
    }

    /// <summary>
    /// Returns true only for a string that cannot be parsed, after counting and reporting it. A
    /// DateTime passes through, and other values go through Convert.ToDateTime, which throws for
    /// values it cannot convert. LoadEvents then logs that exception with the row number and
    /// rethrows it.
    /// </summary>
    private static bool GetTimeStampFromRowData(object timeStamp, string caseName, out DateTime parsedTimeStamp, ref int skippedRowsTimeInvalid)
    {
        if (timeStamp is not DateTime)
        {
            if (timeStamp is string time)
            {
                if (!time.TryConvertToDateTime(out var dateTimeValue))
                {
                    skippedRowsTimeInvalid++;
                    ProgressHelper.AddMessage($"Data source: Invalid time format '{timeStamp}' in case '{caseName}'.");
                    parsedTimeStamp = DateTime.MinValue;
                    return true;
                }
                else
                    parsedTimeStamp = dateTimeValue;
            }
            else
            {
                parsedTimeStamp = Convert.ToDateTime(timeStamp);
            }
        }
        else
            parsedTimeStamp = (DateTime)timeStamp;
        return false;
    }

    /// <summary>
    /// The hash comes from the value's string form, so different raw values with the same text,
    /// such as 1 and "1", share one type id and one name entry.
    /// </summary>
    private static long GetEventTypeIdForEventData(IDictionary<long, string> eventTypeNames, ConcurrentDictionary<object, long> eventTypeCollection, object eventType)
    {
        if (!eventTypeCollection.TryGetValue(eventType, out var eventTypeId))
        {
            var eventTypeStr = eventType.ToString();
            eventTypeId = HashGenerator.ComputeHashFromString(eventTypeStr);
            eventTypeNames[eventTypeId] = eventTypeStr;
            eventTypeCollection[eventType] = eventTypeId;
        }

        return eventTypeId;
    }

    /// <summary>
    /// Returns the case hash for an event's case name. An unknown name gets a hash and a
    /// placeholder case row holding only the hash and the name, with nulls elsewhere. For example,
    /// nbrCaseAttributes 3 and no runtime columns give 2 + 3 + 0 = 5 slots.
    /// </summary>
    private static long GetCaseIdForEventData(SimpleDataTable caseAttributes, int numberOfRuntimeCaseColumns, IDictionary<string, long> caseNameToIdMap, string caseName, int nbrCaseAttributes, ConcurrentDictionary<object, bool> casesWithEvents)
    {
        if (!caseNameToIdMap.TryGetValue(caseName, out long caseIdHash))
        {
            // The second lookup inside the lock stops two callers that meet the same new name from
            // both appending a case row.
            lock (caseAttributes)
            {
                if (!caseNameToIdMap.TryGetValue(caseName, out caseIdHash))
                {
                    caseIdHash = HashGenerator.ComputeHashFromString(caseName);
                    caseNameToIdMap[caseName] = caseIdHash;

                    // Add empty case attributes if not already exists
                    object[] values = new object[2 + nbrCaseAttributes + numberOfRuntimeCaseColumns];
                    values[0] = caseIdHash;
                    values[1] = caseName;
                    caseAttributes.Rows.Add(values);
                }
            }
        }

        // Recorded for every event, whether or not the case came from the case source, so the
        // set's size is the number of distinct cases with events.
        casesWithEvents.TryAdd(caseName, true);

        return caseIdHash;
    }

    /// <summary>
    /// Builds the stored event row. For example, 6 source columns, 3 of them skipped, and 2 runtime
    /// columns give 4 + 3 + 2 = 9 slots: 4 generated fields, 3 copied values in source order, then
    /// 2 nulls.
    /// </summary>
    private static object[] CreateFinalEventDataRow(object[] row, HashSet<int> skipEventColumns, int numberOfRuntimeEventColumns, long rowNumber, long caseId, long eventTypeId, DateTime timeStamp, int sourceCostColumnId, IDictionary<string, string> strings)
    {
        var networkRow = new object[4 /* columns */ + (row.Length - skipEventColumns.Count) + numberOfRuntimeEventColumns];

        // Add generated columns
        networkRow[0] = rowNumber;
        networkRow[1] = caseId;
        networkRow[2] = eventTypeId;
        networkRow[3] = timeStamp;

        // Add other columns than the ones removed in skipEventColumns, optimize string allocations

        int target = 4;

        for (int col = 0; col < row.Length; col++)
        {
            if (!skipEventColumns.Contains(col))
            {
                object value = row[col];
                // Position 0 means there is no Cost column, so every value is optimised then.
                // Otherwise the Cost value is copied as it is.
                if (sourceCostColumnId == 0 || sourceCostColumnId != col)
                {
                    SimpleDataTable.OptimizeValue(ref value, strings);
                }

                networkRow[target++] = value;
            }
        }

        return networkRow;
    }

    /// <summary>
    /// Groups event rows by case hash, orders each case by time and then by original row number,
    /// and hashes each case's sequence of event type ids into a variation id. Cases with the same
    /// ordered activities therefore share a variation id. The rows are then renumbered in their new
    /// order. With no events, the map is empty and the rows are left as they are.
    /// </summary>
    private Dictionary<long, long> SortAndCalculateVariations(SimpleDataTable events)
    {
        using (var timer = new DebugTimer("", true, nameof(SortAndCalculateVariations)))
        {
            ConcurrentDictionary<long, long> caseIdToVariationIdMap = new ConcurrentDictionary<long, long>();

            if (events == null || !events.Rows.Any())
            {
                ProgressHelper.AddMessage("Data source does not contain events.", source: nameof(SortAndCalculateVariations));
            }
            else
            {
                ProgressHelper.AddMessage("Data source: Processing events.", source: nameof(SortAndCalculateVariations));

                // The parallel query is not ordered, so cases can come out in any order. Each
                // case's rows stay together and sorted.
                var sortedEvents = events.Rows
                    .AsParallel()
                    .GroupBy(item => (long)item[1])
                    .SelectMany(g =>
                    {
                        // Sort case and reindex events
                        var sortedVariationEvents = g
                            .OrderBy(item => item[3])
                            .ThenBy(item => item[0])
                            .ToArray();

                        // Need to get sorted variation so we can fix original variation ids(placeholders) with proper ones:
                        long variationId = HashGenerator.ComputeHashFromNumbers(sortedVariationEvents.Select(evt => (long)evt[2]));
                        caseIdToVariationIdMap[g.Key] = variationId;

                        return sortedVariationEvents;
                    })
                    .ToArray();

                // Position 0 is rewritten with the new position, which replaces the original row
                // number used as the tie-break.
                sortedEvents.Each((row, index) => row[0] = index);

                events.Rows = sortedEvents; // Events in right order and reindexed.

                ProgressHelper.AddMessage($"Data source: Processing {events.Rows.Count} events complete. {timer.GetElapsedTimeString()}.", source: nameof(SortAndCalculateVariations));
            }

            // Copied to a plain dictionary with one entry per case that has events.
            return caseIdToVariationIdMap.ToDictionary(key => key.Key, val => val.Value);
        }
    }
}
