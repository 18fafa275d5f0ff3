/*
 * Imports an OCEL 2 JSON log into a project as a set of persisted data tables, then creates a
 * model copy whose configuration points at those tables. ImportFromStream parses the whole stream
 * and first calls ReadTables to build one empty table per declared event type and per declared
 * object type. ReadEvents and ReadObjects then fill the main events and objects tables. Along the
 * way they append attribute rows into those per-type tables and relationship rows into the
 * event-to-object and object-to-object tables passed in. The events and objects tables are
 * persisted first, and each later table gets foreign keys naming them just before it is persisted.
 * The persisted table names are then merged into the copied model's configuration JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Sql.DataServices;
using Selvano.Utils;
using Functions = Selvano.Utils.Functions;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Serialization
{
    /// <summary>
    /// Reads an OCEL 2 JSON document and writes it out through the InMemoryCore's data table and
    /// model managers; the instance holds only that core.
    /// </summary>
    internal class OcelFile
    {
        private readonly InMemoryCore _core;

        public OcelFile(InMemoryCore core)
        {
            _core = core;
        }

        /// <summary>
        /// Sentinel for object attributes that carry no "time"; ReadObjects groups them under this
        /// key and writes them out as DateTime.MinValue, so an attribute stamped exactly at the
        /// epoch is handled the same way.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Fixed column names shared by the generated tables, the foreign keys between them and the
        /// default column mappings at the end of the class.
        /// </summary>
        public const string COLUMN_EVENTS_EVENT_ID = "OcelEventId";
        public const string COLUMN_EVENTS_TYPE = "OcelEventType";
        public const string COLUMN_EVENTS_TIME = "OcelEventTime";
        public const string COLUMN_OBJECTS_OBJECT_ID = "OcelObjectId";
        public const string COLUMN_OBJECTS_TYPE = "OcelObjectType";
        public const string COLUMN_EVENT_TYPES_EVENT_ID = "OcelEventTypeEventId";
        public const string COLUMN_OBJECT_TYPES_OBJECT_ID = "OcelObjectTypeObjectId";
        public const string COLUMN_OBJECT_TYPES_TIME = "OcelObjectTypeTime";
        public const string COLUMN_OBJECT_TYPES_CHANGED_FIELD = "OcelObjectTypeChangedField";
        public const string COLUMN_EVENT_OBJECT_EVENT_ID = "OcelEventToObjectSourceId";
        public const string COLUMN_EVENT_OBJECT_EVENT_TYPE = "OcelEventToObjectSourceType";
        public const string COLUMN_EVENT_OBJECT_OBJECT_ID = "OcelEventToObjectTargetId";
        public const string COLUMN_EVENT_OBJECT_OBJECT_TYPE = "OcelEventToObjectTargetType";
        public const string COLUMN_EVENT_OBJECT_QUALIFIER = "OcelEventToObjectQualifier";
        public const string COLUMN_OBJECT_OBJECT_SOURCE_ID = "OcelObjectToObjectSourceId";
        public const string COLUMN_OBJECT_OBJECT_SOURCE_TYPE = "OcelObjectToObjectSourceType";
        public const string COLUMN_OBJECT_OBJECT_TARGET_ID = "OcelObjectToObjectTargetId";
        public const string COLUMN_OBJECT_OBJECT_TARGET_TYPE = "OcelObjectToObjectTargetType";
        public const string COLUMN_OBJECT_OBJECT_QUALIFIER = "OcelObjectToObjectQualifier";
        public const string COLUMN_OBJECT_OBJECT_DIRECTION = "OcelObjectToObjectDirection";

        /// <summary>
        /// Requires importContext.ProjectId to be set, since its Value is read unconditionally; the
        /// optional "Connection" parameter holds a JSON DataSourceConfiguration, and without it the
        /// core's default data source type is used.
        /// </summary>
        public void ImportFromStream(ImportOperationContext importContext, Stream iStream, IDictionary<string, string>? parameters = null)
        {
            var projectId = importContext.ProjectId!.Value;
            using (new DebugTimer())
            {
				var connection = Selvano.Utils.Functions.GetParameterValue(parameters, "Connection", null, true);
				DataSourceConfiguration dataSourceConfig;
				if (connection == null) dataSourceConfig = new DataSourceConfiguration { Type = _core.DefaultDataSource };
				else dataSourceConfig = JObject.Parse(connection).ToObject<DataSourceConfiguration>()!;

                DistributedSqlConnection dataSource = DataTable.GetSqlDataSourceConnection(_core, dataSourceConfig, projectId);

                // The whole stream is read into one string and parsed as a JSON object, so the
                // entire log is held in memory during the import.
                var ocellRootJObject = JObject.Parse(new StreamReader(iStream).ReadToEnd());
                // All four top-level arrays must be present; otherwise the import stops here,
                // before any table is persisted.
                if (ocellRootJObject["events"] == null ||
                    ocellRootJObject["objects"] == null ||
                    ocellRootJObject["eventTypes"] == null ||
                    ocellRootJObject["objectTypes"] == null)
                {
                    throw UnsupportedOperation.Make("The file being imported does not contain data in OCEL 2-standard format");
                }

                // When the data source cannot key long strings, every id and qualifier column uses
                // StringAsKey instead of String.
                var stringTypeForKeys = dataSource.SupportsLongStringKeys ? ColumnDataType.String : ColumnDataType.StringAsKey;
				// Type tables are built before events and objects are read, because ReadEvents and
				// ReadObjects look up the target table by type name through the dictionary
				// indexer.
				var eventTypesDf = ReadTables((JArray)ocellRootJObject["eventTypes"]!, false, stringTypeForKeys);
                var objectTypesDf = ReadTables((JArray)ocellRootJObject["objectTypes"]!, true, stringTypeForKeys);

                // Get the model
                Model sourceModel = _core.ModelManager.GetModelInformation(importContext.SafeModelId, true);

                // The qualifier is part of the key, so one event may link to the same object
                // several times with different qualifiers.
                SimpleDataTable eventObjectDf = new SimpleDataTable();
                eventObjectDf.AddColumn(COLUMN_EVENT_OBJECT_EVENT_ID, stringTypeForKeys);
                eventObjectDf.AddColumn(COLUMN_EVENT_OBJECT_OBJECT_ID, stringTypeForKeys);
                eventObjectDf.AddColumn(COLUMN_EVENT_OBJECT_QUALIFIER, stringTypeForKeys);
                eventObjectDf.PrimaryKey = [COLUMN_EVENT_OBJECT_EVENT_ID, COLUMN_EVENT_OBJECT_OBJECT_ID, COLUMN_EVENT_OBJECT_QUALIFIER];

                SimpleDataTable objectObjectDf = new SimpleDataTable();
                objectObjectDf.AddColumn(COLUMN_OBJECT_OBJECT_SOURCE_ID, stringTypeForKeys);
                objectObjectDf.AddColumn(COLUMN_OBJECT_OBJECT_TARGET_ID, stringTypeForKeys);
                objectObjectDf.AddColumn(COLUMN_OBJECT_OBJECT_QUALIFIER, stringTypeForKeys);
                objectObjectDf.PrimaryKey = [COLUMN_OBJECT_OBJECT_SOURCE_ID, COLUMN_OBJECT_OBJECT_TARGET_ID, COLUMN_OBJECT_OBJECT_QUALIFIER];

                // Besides returning the events and objects tables, these calls fill the per-type
                // tables and the two relationship tables as side effects.
                SimpleDataTable eventsDf = ReadEvents((JArray)ocellRootJObject["events"]!, eventTypesDf, eventObjectDf, stringTypeForKeys);
                SimpleDataTable objectsDf = ReadObjects((JArray)ocellRootJObject["objects"]!, objectTypesDf, objectObjectDf, stringTypeForKeys);

                // All table names derive from the source model's name; for a model named "Orders"
                // this gives "Orders - events", "Orders - objects", "Orders - event-to-object" and
                // so on.
                var fileNameBase = sourceModel.Name;
                var dataTableParameters = new Dictionary<string, string>();

                var eventsDataTableName = fileNameBase + " - events";
                // The events and objects tables are persisted before the link and type tables,
                // whose foreign keys refer to them by these names.
                var eventsDt = _core.DataTableManager.PersistToDataTable(eventsDataTableName, eventsDf, dataTableParameters,
                    projectId, dataSource);

                var objectsDataTableName = fileNameBase + " - objects";
                var objectsDt = _core.DataTableManager.PersistToDataTable(objectsDataTableName, objectsDf, dataTableParameters,
                    projectId, dataSource);

                // Foreign keys are attached only now, just before this table is persisted, and
                // point at the two tables persisted above.
                eventObjectDf.ForeignKeys = [
                    new(eventsDataTableName, [new(COLUMN_EVENT_OBJECT_EVENT_ID, COLUMN_EVENTS_EVENT_ID)]),
                    new(objectsDataTableName, [new(COLUMN_EVENT_OBJECT_OBJECT_ID, COLUMN_OBJECTS_OBJECT_ID)])
                ];

                var dataTableName = fileNameBase + " - event-to-object";
                var eventObjectDt = _core.DataTableManager.PersistToDataTable(dataTableName, eventObjectDf, dataTableParameters,
                    projectId, dataSource);

                // Both the source and target columns reference the objects table, so each end of
                // an object-to-object link is an object id.
                objectObjectDf.ForeignKeys = [
                    new(objectsDataTableName, [new(COLUMN_OBJECT_OBJECT_SOURCE_ID, COLUMN_OBJECTS_OBJECT_ID)]),
                    new(objectsDataTableName, [new(COLUMN_OBJECT_OBJECT_TARGET_ID, COLUMN_OBJECTS_OBJECT_ID)])
                ];

                dataTableName = fileNameBase + " - object-to-object";
                var objectObjectDt = _core.DataTableManager.PersistToDataTable(dataTableName, objectObjectDf, dataTableParameters,
                    projectId, dataSource);

                // Each event type gets its own table named "<model> - eventtype - <type>", keyed
                // in this dictionary by type name so the configuration JSON can map type to table.
                Dictionary<string, DataTable> eventTypeDataTables = new Dictionary<string, DataTable>();
                foreach (var eventType in eventTypesDf)
                {
                    dataTableName = fileNameBase + " - eventtype - " + eventType.Key;
                    eventType.Value.ForeignKeys = [
                        new(eventsDataTableName, [new(COLUMN_EVENT_TYPES_EVENT_ID, COLUMN_EVENTS_EVENT_ID)])
                    ];
                    eventTypeDataTables[eventType.Key] = _core.DataTableManager.PersistToDataTable(dataTableName, eventType.Value, dataTableParameters,
                        projectId, dataSource);
                }

                // Same as the event types, but each table's id column references the objects
                // table.
                Dictionary<string, DataTable> objectTypeTables = new Dictionary<string, DataTable>();
                foreach (var objectType in objectTypesDf)
                {
                    dataTableName = fileNameBase + " - objecttype - " + objectType.Key;
                    objectType.Value.ForeignKeys = [
                        new(objectsDataTableName, [new(COLUMN_OBJECT_TYPES_OBJECT_ID, COLUMN_OBJECTS_OBJECT_ID)])
                    ];
                    objectTypeTables[objectType.Key] = _core.DataTableManager.PersistToDataTable(dataTableName, objectType.Value, dataTableParameters,
                        projectId, dataSource);
                }

                // The OCEL configuration is applied to this copy, which is then stored together
                // with the source model.
                var createdModel = sourceModel.CreateCopy(null);

                // Placeholders in the template are replaced with JSON-string-encoded table names;
                // the type maps become comma-joined "type": "table" pairs, e.g. types A and B give
                // "A": "<A table name>","B": "<B table name>". "DataSource" is set to null next to
                // the OCEL settings.
                var ocelDataSourceSetting = """
                    {
                      "DataSource": null,
                      "OcelDataSource": {
                        "Events": "[[Events]]",
                        "EventTypes": {
                          [[EventTypes]]
                        },
                        "Objects": "[[Objects]]",
                        "ObjectTypes": {
                          [[ObjectTypes]]
                        },
                        "EventToObject": "[[EventToObject]]",
                        "ObjectToObject": "[[ObjectToObject]]"
                      }
                    }
                    """
                    .Replace("[[Events]]", Functions.JsonStringEncode(eventsDt.Name))
                    .Replace("[[EventTypes]]", string.Join(",", eventTypeDataTables.Select(et => $"\"{Functions.JsonStringEncode(et.Key)}\": \"{Functions.JsonStringEncode(et.Value.Name)}\"")))
                    .Replace("[[Objects]]", Functions.JsonStringEncode(objectsDt.Name))
                    .Replace("[[ObjectTypes]]", string.Join(",", objectTypeTables.Select(ot => $"\"{Functions.JsonStringEncode(ot.Key)}\": \"{Functions.JsonStringEncode(ot.Value.Name)}\"")))
                    .Replace("[[EventToObject]]", Functions.JsonStringEncode(eventObjectDt.Name))
                    .Replace("[[ObjectToObject]]", Functions.JsonStringEncode(objectObjectDt.Name));

                // The OCEL settings are merged into the copy's existing configuration, validated,
                // and the model is saved with the current user.
                createdModel.ValidateAndSetConfigurationJson(Functions.MergeJson(createdModel.ConfigurationJson, ocelDataSourceSetting));
                importContext.DbContext.SetModel(_core, createdModel, sourceModel,
                    _core.SessionManager.CurrentUserId, null);
            }
        }

        /// <summary>
        /// Builds the events table and fills the per-type attribute tables and the event-to-object
        /// table; an event with no "type" is skipped entirely, with no event row, attribute row or
        /// relationships.
        /// </summary>
        private SimpleDataTable ReadEvents(JArray eventsJArray, Dictionary<string, SimpleDataTable> eventTypes, SimpleDataTable eventObjectDf, ColumnDataType stringTypeForKeys)
        {
            SimpleDataTable eventsDf = new SimpleDataTable();
            eventsDf.AddColumn(COLUMN_EVENTS_EVENT_ID, stringTypeForKeys);
            eventsDf.AddColumn(COLUMN_EVENTS_TYPE, ColumnDataType.String);
            eventsDf.AddColumn(COLUMN_EVENTS_TIME, ColumnDataType.DateTime);
            eventsDf.PrimaryKey = [COLUMN_EVENTS_EVENT_ID];

            foreach (var eventJToken in eventsJArray)
            {
                JObject evt = eventJToken.Value<JObject>()!;
                var id = evt["id"]?.Value<string>()!;
                var type = evt["type"]?.Value<string>()!;
                if (type != null)
                {
                    // A missing "time" stores a null timestamp rather than skipping the event.
                    DateTime? eventTimestamp = evt["time"]?.Value<DateTime>();
                    eventsDf.AddRow(id, type, eventTimestamp);

                    // The type must have been declared in "eventTypes"; an undeclared type makes
                    // the dictionary indexer throw.
                    var eventAttributesDf = eventTypes[type];

                    // Add event attributes to the table
                    var attributeRow = Enumerable.Repeat((object?)null, eventAttributesDf.Columns.Count).ToArray();
                    attributeRow[0] = id;

                    // Attributes whose name is not a column of the type table are dropped, and
                    // declared attributes absent from the event stay null.
                    foreach (var attribute in evt["attributes"].OrEmptyIfNull())
                    {
                        var name = attribute["name"]?.Value<string>()!;
                        var value = (attribute["value"])?.ToObject<object>();
                        var colIndex = eventAttributesDf.GetColumnIndex(name);
                        if (colIndex != null)
                        {
                            attributeRow[colIndex.Value] = value;
                        }
                    }
                    eventAttributesDf.AddRow(attributeRow);

                    // Each relationship adds one row of event id, object id and qualifier to the
                    // shared event-to-object table.
                    foreach (var relationship in evt["relationships"].OrEmptyIfNull())
                    {
                        var objectId = relationship["objectId"]?.Value<string?>()!;
                        var qualifier = relationship["qualifier"]?.Value<string?>()!;
                        eventObjectDf.AddRow([id, objectId, qualifier]);
                    }
                }
            }

            return eventsDf;
        }

        /// <summary>
        /// Builds the objects table and fills the per-type attribute tables and the
        /// object-to-object table; object attributes are time-versioned, so one object can produce
        /// several attribute rows.
        /// </summary>
        private SimpleDataTable ReadObjects(JArray objectsJArray, Dictionary<string, SimpleDataTable> objectTypes, SimpleDataTable objectObjectDf, ColumnDataType stringTypeForKeys)
        {
            SimpleDataTable objectsDf = new SimpleDataTable();
            objectsDf.AddColumn(COLUMN_OBJECTS_OBJECT_ID, stringTypeForKeys);
            objectsDf.AddColumn(COLUMN_OBJECTS_TYPE, ColumnDataType.String);
            objectsDf.PrimaryKey = [COLUMN_OBJECTS_OBJECT_ID];

            // Reused for every object and cleared per object; it groups that object's attributes
            // by their timestamp.
            Dictionary<DateTime, List<JToken>> attributesByDateTime = new Dictionary<DateTime, List<JToken>>();

            foreach (var objectJToken in objectsJArray)
            {
                JObject obj = objectJToken.Value<JObject>()!;
                var id = obj["id"]?.Value<string>()!;
                var type = obj["type"]?.Value<string>()!;
                if (type != null)
                {
                    objectsDf.AddRow(id, type);
                    var objectAttributesDf = objectTypes[type];

                    attributesByDateTime.Clear();
                    foreach (var attribute in obj["attributes"].OrEmptyIfNull())
                    {
                        // An attribute without "time" falls into the UnixEpoch bucket, which sorts
                        // before any later timestamp.
                        var timestamp = attribute["time"]?.Value<DateTime>() ?? UnixEpoch;
                        if (!attributesByDateTime.TryGetValue(timestamp, out var list))
                        {
                            attributesByDateTime[timestamp] = [attribute];
                        }
                        else
                        {
                            list.Add(attribute);
                        }
                    }

                    // Layout follows ReadTables for object types: 0 is the object id, 1 the time,
                    // 2 the changed-field list, and declared attributes follow.
                    var attributeRow = Enumerable.Repeat((object?)null, objectAttributesDf.Columns.Count).ToArray();
                    attributeRow[0] = id;

                    var isInitial = true;
                    List<string> changedAttributes = new();
                    // One row per distinct time in ascending order, and values carry forward
                    // because attributeRow is reused. Example: status=open with no time, then
                    // status=closed and price=5 at T1, gives (id, MinValue, null, open, null) and
                    // then (id, T1, "status,price", closed, 5).
                    foreach (var eventAttributes in attributesByDateTime.OrderBy(ch => ch.Key))
                    {
                        attributeRow[1] = eventAttributes.Key != UnixEpoch ? eventAttributes.Key : DateTime.MinValue;
						changedAttributes.Clear();
						foreach (var change in eventAttributes.Value)
                        {
                            var name = change["name"]?.Value<string>()!;
                            changedAttributes.Add(name);
							var value = (change["value"])?.ToObject<object>();
                            var colIndex = objectAttributesDf.GetColumnIndex(name);
                            if (colIndex != null)
                            {
                                attributeRow[colIndex.Value] = value;
                            }
                        }
                        // The first row has no changed-field list even if its time is a real
                        // timestamp; later rows list every attribute name in that time group,
                        // including names that are not columns.
                        attributeRow[2] = isInitial ? null : string.Join(",", changedAttributes);
                        // A copy is added so each row has its own array while attributeRow keeps
                        // accumulating values for the next time group.
                        objectAttributesDf.AddRow(attributeRow.ToArray());
                        isInitial = false;
                    }

                    // NOTE! Empty OCEL events are not supported, so i add an timestamp which is pretty much 'always' before any event
                    // recorded in an Ocel file, just to keep the structure happy
                    if (attributesByDateTime.Count == 0)
                    {
                        // An object with no attributes still gets exactly one row, stamped
                        // DateTime.MinValue with its attribute columns null.
                        attributeRow[1] = DateTime.MinValue;
                        attributeRow[2] = null;
                        objectAttributesDf.AddRow(attributeRow);
                    }

                    // Each relationship adds one row of this object's id as source, the target
                    // object id and the qualifier.
                    foreach (var relationship in obj["relationships"].OrEmptyIfNull())
                    {
                        var objectId = relationship["objectId"]?.Value<string?>()!;
                        var qualifier = relationship["qualifier"]?.Value<string?>()!;
                        objectObjectDf.AddRow([id, objectId, qualifier]);
                    }
                }
            }

            return objectsDf;
        }

        /// <summary>
        /// Builds one empty table per declared type, keyed by type name; a later declaration with
        /// the same name replaces an earlier one.
        /// </summary>
        private Dictionary<string, SimpleDataTable> ReadTables(JArray rootJArray, bool isObject, ColumnDataType stringTypeForKeys)
        {
            // This projection is lazy and is enumerated once by the loop below.
            var allTypes = rootJArray.OrEmptyIfNull().Select(eventType =>
            {
                JObject o = eventType.Value<JObject>()!;
                string? name = o["name"]?.Value<string?>()!;
                List<(string Name, string Type)>? attributes = o["attributes"]?.Select(att => (att["name"]?.Value<string?>()!, att["type"]?.Value<string?>()!)).ToList();
                return (name, attributes);
            });

            // Create a table for each type in the model (one table per type)
            Dictionary<string, SimpleDataTable> tablesPerType = new Dictionary<string, SimpleDataTable>();
            foreach (var otyp in allTypes)
            {
                var sdt = new SimpleDataTable();
                // Every type table starts with an id column; object tables also get a time column
                // and a changed-field column, and use the id plus time as primary key.
                sdt.AddColumn(isObject ? COLUMN_OBJECT_TYPES_OBJECT_ID : COLUMN_EVENT_TYPES_EVENT_ID, stringTypeForKeys);

                if (isObject)
                {
                    sdt.AddColumn(COLUMN_OBJECT_TYPES_TIME, ColumnDataType.DateTime);
                    sdt.AddColumn(COLUMN_OBJECT_TYPES_CHANGED_FIELD, ColumnDataType.String);
                    sdt.PrimaryKey = [COLUMN_OBJECT_TYPES_OBJECT_ID, COLUMN_OBJECT_TYPES_TIME];
                }
                else
                {
                    sdt.PrimaryKey = [COLUMN_EVENT_TYPES_EVENT_ID];
                }

                foreach (var att in otyp.attributes!)
                {
                    ColumnDataType attributeType;
                    // The attribute type is matched case-insensitively, so "Integer" maps to
                    // Integer; any unrecognized type falls back to String.
                    switch (att.Type.ToLowerInvariant())
                    {
                        case "string":
                            attributeType = ColumnDataType.String;
                            break;
                        case "integer":
                            attributeType = ColumnDataType.Integer;
                            break;
                        case "float":
                            attributeType = ColumnDataType.Float;
                            break;
                        case "boolean":
                            attributeType = ColumnDataType.Bool;
                            break;
                        case "time":
                            attributeType = ColumnDataType.DateTime;
                            break;
                        default:
                            attributeType = ColumnDataType.String;
                            break;
                    }
                    // Attribute columns follow the fixed columns in declaration order, which is
                    // what the column-index lookups in ReadEvents and ReadObjects resolve against.
                    sdt.AddColumn(att.Name, attributeType);
                }

                tablesPerType[otyp.name!] = sdt;
            }

            return tablesPerType;
        }

        /// <summary>
        /// Default roles for event data: the object id acts as the case, the event type as the
        /// activity and the event time as the timestamp.
        /// </summary>
        public static IDictionary<ColumnRole, string> DefaultEventColumnMapping = new ReadOnlyDictionary<ColumnRole, string>(new Dictionary<ColumnRole, string>
        {
            [ColumnRole.Case] = COLUMN_OBJECTS_OBJECT_ID,
            [ColumnRole.Activity] = COLUMN_EVENTS_TYPE,
            [ColumnRole.Timestamp] = COLUMN_EVENTS_TIME,
        });

        /// <summary>
        /// Default roles for case data, where only the object id is mapped, as the case.
        /// </summary>
        public static IDictionary<ColumnRole, string> DefaultCaseColumnMapping = new ReadOnlyDictionary<ColumnRole, string>(new Dictionary<ColumnRole, string>
        {
            [ColumnRole.Case] = COLUMN_OBJECTS_OBJECT_ID,
        });

        /// <summary>
        /// Composite key of event id and object id for projected event data.
        /// </summary>
        public static string[] DefaultProjectedEventDataPrimaryKey = [COLUMN_EVENTS_EVENT_ID, COLUMN_OBJECTS_OBJECT_ID];
    }
}
