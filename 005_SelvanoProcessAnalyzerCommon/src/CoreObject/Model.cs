using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Core.InMemory;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;
using Selvano.Utils.Calc;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// A process mining model (PA_MODEL): its metadata, counts, views, reports, attribute and event
    /// types, and its JSON configuration (MOD_CONFIGURATION).
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class Model : GenericModel, IRowDataObject
    {
        /// <summary>
        /// Bit 0 of MOD_FLAGS marks the model as deleted (archived).
        /// </summary>
        public const int FLAG_DELETED = 0x01;

        [Flags]
        public enum FlagsType
        {
            None = 0,
            Deleted = FLAG_DELETED
        }

        /// <summary>
        /// Parameter names understood when listing models.
        /// </summary>
        public const string DeletedModelsOnly = nameof(DeletedModelsOnly);
        public const string NonDeletedModelsOnly = nameof(NonDeletedModelsOnly);

        /// <summary>
        /// Where the event log data of a model comes from.
        /// </summary>
        public enum DataSourceTypes
        {
            Unknown = 0,
            DataTable,
            ExternalDataTable,
            SqlQuery,
            Expression,
            Odbc
        }

        public enum ExternalDataSourceTypeType
        {
            Redshift,
            Snowflake,
            Spark
        }

        /// <summary>
        /// One of the DataSource.Cases / DataSource.Events blocks of the configuration.
        /// </summary>
        public class DataSourceParameters
        {
            [JsonConverter(typeof(StringEnumConverter))]
            public DataSourceTypes? DataSourceType { get; set; }
            public string DataTableName { get; set; }
            [JsonConverter(typeof(StringEnumConverter))]
            public ExternalDataSourceTypeType? ExternalDataSourceType { get; set; }
            public string ExternalTableName { get; set; }
            /// <summary>
            /// Maps a column role (CaseId, EventType, Timestamp, Cost) to the column name in the source.
            /// </summary>
            public Dictionary<string, string> Columns { get; set; }
            public string Expression { get; set; }
            public string OdbcConnectionString { get; set; }
            public string OdbcConnectionStringKey { get; set; }
            public string OdbcQuery { get; set; }
        }

        public class DataSourceConfiguration
        {
            public DataSourceParameters Cases { get; set; }
            public DataSourceParameters Events { get; set; }
            public int? EventLogSampleSize { get; set; }
        }

        public class OcelDataSourceConfiguration
        {
            public string Events { get; set; }
            public Dictionary<string, string> EventTypes { get; set; }
            public string Objects { get; set; }
            public Dictionary<string, string> ObjectTypes { get; set; }
            public string EventToObject { get; set; }
            public string ObjectToObject { get; set; }
        }

        public class CacheUsageConfiguration
        {
            public TimeSpan? DropUnusedModelsAfter { get; set; }
            public TimeSpan? DropUnusedFiltersAfter { get; set; }
        }

        /// <summary>
        /// In-model permissions: Initialization runs first, Case filters the cases a user sees and
        /// EventLogKey tells the filtered event logs apart.
        /// </summary>
        public class PermissionsConfiguration
        {
            public string Initialization { get; set; }
            public string Case { get; set; }
            public string EventLogKey { get; set; }
        }

        /// <summary>
        /// The parsed MOD_CONFIGURATION JSON.
        /// </summary>
        public class ModelConfiguration
        {
            public DataSourceConfiguration DataSource { get; set; }
            public OcelDataSourceConfiguration OcelDataSource { get; set; }
            public List<CalculatedAttributeConfiguration> EventAttributes { get; set; }
            public List<CalculatedAttributeConfiguration> CaseAttributes { get; set; }
            public CacheUsageConfiguration CacheUsage { get; set; }
            public PermissionsConfiguration Permissions { get; set; }
            public List<string> MasterDataObjectTypes { get; set; }
            /// <summary>Whether the service loads the model's event log when it starts (InMemoryCore.LoadModelsOnStartup).</summary>
            public bool LoadOnStartup { get; set; }

            /// <summary>
            /// Null for a null or blank text; invalid JSON throws.
            /// </summary>
            public static ModelConfiguration GetConfigurationFromJson(string json)
            {
                return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<ModelConfiguration>(json);
            }
        }

        public static ModelConfiguration GetConfigurationFromJson(string json) => ModelConfiguration.GetConfigurationFromJson(json);

        /// <summary>
        /// The source column configured for a role in the Columns block; when the block does not name
        /// it, the role name itself (CaseId, EventType, Timestamp, Cost) is the column name.
        /// </summary>
        public static string GetConfigurationColumnName(DataSourceColumnNames role, IDictionary<string, string> columns)
        {
            var key = role switch
            {
                DataSourceColumnNames.CaseId => "CaseId",
                DataSourceColumnNames.EventType => "EventType",
                DataSourceColumnNames.Timestamp => "Timestamp",
                _ => role.ToString()
            };
            return columns != null && columns.TryGetValue(key, out var column) && !string.IsNullOrEmpty(column) ? column : key;
        }

        private string _configurationJson;
        private ModelConfiguration _configuration;

        [DataMember] public int Flags { get; set; }
        [DataMember] public int IntType { get; set; }
        [DataMember] public DateTime? LastImportDate { get; set; }
        [DataMember] public int? LastImportByUserId { get; set; }
        [DataMember] public string ReplacedByModel { get; set; }
        [DataMember] public long? ReplacedByModelId { get; set; }
        [DataMember] public int? CompatibilityVersion { get; set; }
        [DataMember] public long NOpens { get; set; }

        [DataMember]
        public string ConfigurationJson
        {
            get => _configurationJson;
            set { _configurationJson = value; _configuration = null; }
        }

        /// <summary>
        /// Parsed lazily from ConfigurationJson; null when there is no configuration.
        /// </summary>
        public ModelConfiguration Configuration => _configuration ??= GetConfigurationFromJson(_configurationJson);

        public List<View> Views { get; set; }
        public List<Report> Reports { get; set; }
        public IEnumerable<Activity> EventTypes { get; set; }
        public IEnumerable<AttributeType> AttributeTypes { get; set; }

        public IEnumerable<AttributeType> CaseAttributeTypes => AttributeTypes?.Where(item => item.Type == ExtraAttributeType.CaseAttribute) ?? Enumerable.Empty<AttributeType>();
        public IEnumerable<AttributeType> EventAttributeTypes => AttributeTypes?.Where(item => item.Type == ExtraAttributeType.EventAttribute) ?? Enumerable.Empty<AttributeType>();

        public bool IsDeleted => (Flags & FLAG_DELETED) == FLAG_DELETED;
        public ModelViewId ModelViewId => new ModelViewId(ProjectId, Id, DefaultViewId);
        public bool IsDataSourceDefined => Configuration?.DataSource != null;
        public bool IsOcelModel => Configuration?.OcelDataSource != null;

        /// <summary>
        /// A model with neither a data source nor an OCEL data source keeps its events in the PA
        /// database itself.
        /// </summary>
        public bool UsesPaDatabaseAsDataSource => !IsDataSourceDefined && !IsOcelModel;

        public bool HasInModelPermissions => !string.IsNullOrEmpty(Configuration?.Permissions?.Case);

        /// <summary>
        /// Key suffix of the current user's permission-filtered event log: EventLogKey evaluated
        /// after Initialization, as ApplyModelPermissionsToEventLog sets it. Null without in-model
        /// permissions and while models load at startup, where there is no user.
        /// </summary>
        public string GetEventLogKeySuffix(InMemoryCore core, bool startupModelLoading = false)
        {
            if (!HasInModelPermissions || startupModelLoading) return null;
            var context = global::Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext.CreatePermissionCalculationContext(core, Configuration.Permissions.Initialization);
            return Convert.ToString(context.EvaluateExpression(Configuration.Permissions.EventLogKey), CultureInfo.InvariantCulture);
        }
        public bool HasCalculatedCaseAttributes => Configuration?.CaseAttributes?.Any() == true;
        public bool HasCalculatedAttributes => HasCalculatedCaseAttributes || Configuration?.EventAttributes?.Any() == true;

        /// <summary>
        /// Attributes are exportable when at least one attribute of that kind is.
        /// </summary>
        public bool CasesExportable => CaseAttributeTypes.Any(item => item.Exportable);
        public bool EventsExportable => EventAttributeTypes.Any(item => item.Exportable);

        /// <summary>
        /// Calculated attributes whose names are not yet among the model's attributes: the data
        /// rows need that many extra columns.
        /// </summary>
        public int NumberOfRuntimeCaseDataColumns => CountRuntimeColumns(Configuration?.CaseAttributes, CaseAttributeTypes);
        public int NumberOfRuntimeEventDataColumns => CountRuntimeColumns(Configuration?.EventAttributes, EventAttributeTypes);

        private static int CountRuntimeColumns(IEnumerable<CalculatedAttributeConfiguration> configured, IEnumerable<AttributeType> existing)
        {
            return configured?.Select(item => item.Name).Where(name => !string.IsNullOrEmpty(name)).Distinct()
                .Count(name => existing.All(item => item.Name != name)) ?? 0;
        }

        /// <summary>
        /// True once the counts and attributes come from a loaded event log.
        /// </summary>
        public bool UpdatedFromEventLog { get; private set; }

        public Model(long id, long projectId, string name, string description, int flags, string configurationJson) : base(id, id)
        {
            ProjectId = projectId;
            Name = name;
            Description = description;
            Flags = flags;
            ConfigurationJson = configurationJson;
        }

        private Model(Model other) : base(other.ModelId, other.Id)
        {
            CopyGenericModelFrom(other);
            Flags = other.Flags; IntType = other.IntType; LastImportDate = other.LastImportDate; LastImportByUserId = other.LastImportByUserId;
            ReplacedByModel = other.ReplacedByModel; ReplacedByModelId = other.ReplacedByModelId; CompatibilityVersion = other.CompatibilityVersion;
            NOpens = other.NOpens; ConfigurationJson = other.ConfigurationJson;
            Views = other.Views?.ToList(); Reports = other.Reports?.ToList(); EventTypes = other.EventTypes?.ToList(); AttributeTypes = other.AttributeTypes?.ToList();
            UpdatedFromEventLog = other.UpdatedFromEventLog;
        }

        /// <summary>
        /// A shallow copy: the lists are new, their items shared.
        /// </summary>
        public Model CreateCopy() => new Model(this);

        /// <summary>
        /// A copy with another name; a null name keeps the name. The copy keeps the ids, so saving it updates the model.
        /// </summary>
        public Model CreateCopy(string name)
        {
            var copy = new Model(this) { Views = null, Reports = null, UpdatedFromEventLog = false };
            if (name != null) copy.Name = name;
            return copy;
        }

        /// <summary>
        /// Parses the JSON first, so an invalid configuration leaves the model unchanged and throws.
        /// </summary>
        public void ValidateAndSetConfigurationJson(string configurationJson)
        {
            ModelConfiguration configuration;
            try
            {
                configuration = GetConfigurationFromJson(configurationJson);
            }
            catch (JsonException e)
            {
                throw UnsupportedOperation.Make($"Invalid model configuration: {e.Message}", "Invalid model configuration.");
            }
            _configurationJson = configurationJson;
            _configuration = configuration;
        }

        public AttributeType GetCaseAttributeByName(string name) => CaseAttributeTypes.FirstOrDefault(item => item.Name == name);
        public AttributeType GetEventAttributeByName(string name) => EventAttributeTypes.FirstOrDefault(item => item.Name == name);

        public List<string> GetDefaultMasterDataObjectTypes() => Configuration?.MasterDataObjectTypes?.ToList();

        public ObjectCounts GetObjectCounts()
        {
            return new ObjectCounts { NTotalEvents = NEvents, NTotalCases = NCases, NTotalEventTypes = NEventTypes };
        }

        public void OverwriteCounts(long? nEvents, long? nCases, long? nEventTypes)
        {
            NEvents = nEvents;
            NCases = nCases;
            NEventTypes = nEventTypes;
        }

        /// <summary>
        /// Takes the counts, event types and attributes from a loaded event log.
        /// </summary>
        public void UpdateFromEventLog(EventLog eventLog)
        {
            OverwriteCounts(eventLog.ObjectCounts?.NTotalEvents ?? NEvents, eventLog.ObjectCounts?.NTotalCases ?? NCases, eventLog.ObjectCounts?.NTotalEventTypes ?? NEventTypes);
            if (eventLog.EventTypes != null) EventTypes = eventLog.EventTypes.Values.ToList();
            AttributeTypes = eventLog.VisibleEventAttributes.Concat(eventLog.VisibleCaseAttributes).ToList();
            NEventAttributes = eventLog.VisibleEventAttributes.Count();
            NCaseAttributes = eventLog.VisibleCaseAttributes.Count();
            UpdatedFromEventLog = true;
        }

        /// <summary>
        /// Adds an attribute type for each configured calculated attribute that is not yet among the
        /// given attributes (next free data index of its kind) and marks the existing ones as
        /// calculated. Returns the visible attributes including the new ones.
        /// </summary>
        public IEnumerable<AttributeType> UpdateCalculatedAttributes(ICoreInterface core, IEnumerable<AttributeType> visibleAttributes)
        {
            var result = (visibleAttributes ?? Enumerable.Empty<AttributeType>()).ToList();
            void Update(IEnumerable<CalculatedAttributeConfiguration> configurations, ExtraAttributeType type)
            {
                foreach (var config in configurations ?? Enumerable.Empty<CalculatedAttributeConfiguration>())
                {
                    if (string.IsNullOrEmpty(config.Name)) continue;
                    var existing = result.FirstOrDefault(item => item.Type == type && item.Name == config.Name);
                    if (existing != null)
                    {
                        existing.CalculationExpression = config.Expression;
                        existing.ValueOrigin = AttributeValueOrigin.Calculated;
                        continue;
                    }
                    int dataIndex = result.Where(item => item.Type == type).Select(item => item.AttributeDataIndex ?? -1).DefaultIfEmpty(-1).Max() + 1;
                    result.Add(type == ExtraAttributeType.CaseAttribute
                        ? new CaseAttributeType(null, Id, null, config.Name, dataIndex, config.Expression, AttributeValueOrigin.Calculated)
                        : new EventAttributeType(null, Id, null, config.Name, dataIndex, config.Expression, AttributeValueOrigin.Calculated));
                }
            }
            Update(Configuration?.EventAttributes, ExtraAttributeType.EventAttribute);
            Update(Configuration?.CaseAttributes, ExtraAttributeType.CaseAttribute);
            AttributeTypes = result;
            return result;
        }

        /// <summary>
        /// Finishes a model read from the database: the default view is the first published view
        /// when none is set, and the view count follows the views.
        /// </summary>
        public void Initialize(ICoreInterface core)
        {
            if (Views != null)
            {
                NViews = Views.Count;
                DefaultViewId ??= Views.FirstOrDefault(view => view.PublishMode == PublishMode.Published)?.Id;
            }
        }

        /// <summary>
        /// Loads the event log of this model from the PA database.
        /// </summary>
        public EventLog GetEventLog(SqlCore core, SqlDatabaseOperation operation, ObjectCounts objectCounts, bool startupModelLoading, IDictionary<string, string> parameters)
        {
            return new Core.Sql.EventAnalysis(core).GetAnalysisForEventLog(operation, Id, Translator.GetDefaultTranslator(), objectCounts, parameters, startupModelLoading, this) as EventLog;
        }

        /// <summary>
        /// Names of the filter cache tables of this model that exist in the data source of its
        /// events data table.
        /// </summary>
        public IEnumerable<string> GetCacheTableNames(InMemoryCore core)
        {
            var tableName = Configuration?.DataSource?.Events?.DataTableName;
            var tableId = tableName == null ? null : core.DataTableManager.GetTableIdByName(ProjectId, tableName);
            if (tableId == null) return Enumerable.Empty<string>();
            var connection = core.DataTableManager.GetDataTableById(tableId.Value, loadIfNotLoaded: true, checkPermissions: false)?.GetSqlDataSourceConnection(core);
            return connection?.GetTableNamesMatchingPatterns(new[] { core.ModelFilterCache.GetCacheTableNamePrefix(Id) + "%" }) ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Column types of the data table holding the objects of an OCEL object type; null when the
        /// model has no such object type.
        /// </summary>
        public ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetOcelCaseColumnsForObjectType(DataTableManager dataTableManager, string objectType)
        {
            string tableName = null;
            if (objectType == null || Configuration?.OcelDataSource?.ObjectTypes?.TryGetValue(objectType, out tableName) != true) return null;
            var tableId = dataTableManager.GetTableIdByName(ProjectId, tableName);
            return tableId == null ? null : dataTableManager.GetDataTableById(tableId.Value, loadIfNotLoaded: true, checkPermissions: false)?.ColumnTypes;
        }

        /// <summary>
        /// The model of a row of the metadata database context, with the values <see cref="ReadModelsFromDatabase"/> reads from the same columns.
        /// </summary>
        public static Model CreateFromDatabase(Sql.Entities.DbModel dbModel)
        {
            var model = new Model(dbModel.Id, dbModel.ProjectId ?? 0, dbModel.Name ?? "", dbModel.Description ?? "", 0, null);
            model.CreatedDate = dbModel.CreatedDate ?? DateTime.MinValue;
            model.CreatedByUserId = dbModel.CreatorId ?? 0;
            model.LastModifiedDate = dbModel.LastModifiedDate ?? model.CreatedDate;
            model.LastModifiedByUserId = dbModel.LastModifierId ?? model.CreatedByUserId;
            model.LastImportDate = dbModel.LastImportDate;
            model.LastImportByUserId = dbModel.LastImporterId;
            model.DeletedDate = dbModel.ArchivedDate;
            model.DeletedByUserId = dbModel.ArchivedByUserId;
            model.Flags = dbModel.Flags;
            model.NEvents = dbModel.NEvents;
            model.NEventTypes = dbModel.NEventTypes;
            model.NCases = dbModel.NCases;
            model.NEventAttributes = dbModel.NEventAttributes;
            model.NCaseAttributes = dbModel.NCaseAttributes;
            model.ConfigurationJson = dbModel.Configuration;
            return model;
        }

        /// <summary>
        /// Reads the models matching the SQL conditions (alias [1] for PA_MODEL). Unless raw, deleted
        /// models are left out.
        /// </summary>
        public static IEnumerable<Model> ReadModelsFromDatabase(SqlDatabaseOperation operation, string sqlWheres, string sqlJoins, IDictionary<string, string> parameters, bool raw, string sqlOrderBy, GetModel getModel)
        {
            var wheres = new List<string>();
            if (!string.IsNullOrWhiteSpace(sqlWheres)) wheres.Add("(" + sqlWheres + ")");
            if (!raw) wheres.Add($"(COALESCE([1].MOD_FLAGS, 0) & {FLAG_DELETED}) = 0");
            var sql = $@"
SELECT [1].MOD_ID, [1].MOD_PROJECT_ID, [1].MOD_NAME, [1].MOD_DESCRIPTION, [1].MOD_CREATED_DATE, [1].MOD_CREATED_BY,
  [1].MOD_LAST_MODIFIED_DATE, [1].MOD_LAST_MODIFIED_BY, [1].MOD_LAST_IMPORT_DATE, [1].MOD_LAST_IMPORT_BY,
  [1].MOD_ARCHIVED_DATE, [1].MOD_ARCHIVED_BY, [1].MOD_FLAGS, [1].MOD_NUM_EVENTS, [1].MOD_NUM_ACTIVITIES, [1].MOD_NUM_CASES,
  [1].MOD_NUM_EVENT_ATTRIBUTE_TYPES, [1].MOD_NUM_CASE_ATTRIBUTE_TYPES, [1].MOD_CONFIGURATION
FROM PA_MODEL AS [1] {sqlJoins}
{(wheres.Count > 0 ? "WHERE " + string.Join(" AND ", wheres) : "")}
{(string.IsNullOrWhiteSpace(sqlOrderBy) ? "ORDER BY [1].MOD_ID" : "ORDER BY " + sqlOrderBy)}";
            var result = new List<Model>();
            var cmd = operation.CreateCommand(sql);
            using (var reader = new SqlDataStackReader(cmd.ExecuteReader()))
            {
                while (reader.Read())
                {
                    var model = new Model(reader.GetInt64(), reader.GetInt64Def(0), reader.GetStringDef(""), reader.GetStringDef(""), 0, null);
                    model.CreatedDate = reader.GetDateTime(DateTime.MinValue);
                    model.CreatedByUserId = reader.GetInt32Def(0);
                    model.LastModifiedDate = reader.GetDateTime(model.CreatedDate);
                    model.LastModifiedByUserId = reader.GetInt32Def(model.CreatedByUserId);
                    model.LastImportDate = reader.GetNullableDateTime();
                    model.LastImportByUserId = reader.GetNullableInt32();
                    model.DeletedDate = reader.GetNullableDateTime();
                    model.DeletedByUserId = reader.GetNullableInt32();
                    model.Flags = reader.GetInt32Def(0);
                    model.NEvents = reader.GetNullableInt64();
                    model.NEventTypes = reader.GetNullableInt64();
                    model.NCases = reader.GetNullableInt64();
                    model.NEventAttributes = reader.GetNullableInt64();
                    model.NCaseAttributes = reader.GetNullableInt64();
                    model.ConfigurationJson = reader.GetNullableString();
                    result.Add(model);
                }
            }
            return result;
        }

        public static Model CreateFromServiceObject(ICoreInterface core, Service.Client.ServiceReference.Model model)
        {
            if (model == null) return null;
            return new Model(model.Id, model.ProjectId, model.Name, model.Description, model.Flags, model.ConfigurationJson)
            {
                IntType = model.IntType,
                ParentProjectId = model.ParentProjectId,
                DefaultViewId = model.DefaultViewId,
                CreatedDate = model.CreatedDate,
                CreatedByUserId = model.CreatedByUserId,
                LastModifiedDate = model.LastModifiedDate,
                LastModifiedByUserId = model.LastModifiedByUserId,
                LastImportDate = model.LastImportDate,
                LastImportByUserId = model.LastImportByUserId,
                DeletedDate = model.DeletedDate,
                DeletedByUserId = model.DeletedByUserId,
                ReplacedByModel = model.ReplacedByModel,
                ReplacedByModelId = model.ReplacedByModelId,
                NModels = model.NModels,
                NViews = model.NViews,
                NAnalyses = model.NAnalyses,
                NEvents = model.NEvents,
                NCases = model.NCases,
                NEventTypes = model.NEventTypes,
                NEventAttributes = model.NEventAttributes,
                NCaseAttributes = model.NCaseAttributes
            };
        }

        /// <summary>
        /// From the model JSON of the REST service: id, projectId, name, description, configuration,
        /// createdDate, creatorId, lastModifiedDate, lastModifierId and the n* counts.
        /// </summary>
        public static Model CreateFromJson(JToken json)
        {
            var configuration = json["configuration"];
            return new Model((long)json["id"], (long?)json["projectId"] ?? 0, (string)json["name"], (string)json["description"], 0,
                configuration == null || configuration.Type == JTokenType.Null ? null : configuration.Type == JTokenType.String ? (string)configuration : configuration.ToString(Newtonsoft.Json.Formatting.None))
            {
                CreatedDate = (DateTime?)json["createdDate"] ?? DateTime.MinValue,
                CreatedByUserId = (int?)json["creatorId"] ?? 0,
                LastModifiedDate = (DateTime?)json["lastModifiedDate"] ?? DateTime.MinValue,
                LastModifiedByUserId = (int?)json["lastModifierId"] ?? 0,
                NEvents = (long?)json["nEvents"],
                NCases = (long?)json["nCases"],
                NEventTypes = (long?)json["nEventTypes"],
                NEventAttributes = (long?)json["nEventAttributes"],
                NCaseAttributes = (long?)json["nCaseAttributes"]
            };
        }

        #region Native format

        /// <summary>
        /// Writes the model part of the native format: &lt;model configuration="" scripts=""&gt; with
        /// the cases (written by writeCases), the id-name lists of the event types, event
        /// attributes and case attributes, then the views and the reports. The scripts travel as
        /// their export JSON in an attribute.
        /// </summary>
        public void ExportToXml(XmlWriter xmlWriter, ICoreInterface core, EventLog eventLog, Action writeCases, IEnumerable<Script> scripts, IEnumerable<Report> reports, IEnumerable<View> views)
        {
            xmlWriter.WriteStartElement("model");
            xmlWriter.WriteAttributeString("configuration", ConfigurationJson ?? "");
            var scriptList = scripts?.ToList();
            if (scriptList != null && scriptList.Any())
                xmlWriter.WriteAttributeString("scripts", Script.Export(core, scriptList));
            writeCases();
            void WriteMap(string name, IDictionary<long, string> items)
            {
                xmlWriter.WriteStartElement(name);
                Selvano.Utils.Functions.WriteToFlatXml(items, xmlWriter);
                xmlWriter.WriteEndElement();
            }
            WriteMap("eventTypes", eventLog.EventTypeNames ?? new Dictionary<long, string>());
            WriteMap("eventAttributes", eventLog.VisibleEventAttributes.ToDictionary(item => item.Id, item => item.Name));
            WriteMap("caseAttributes", eventLog.VisibleCaseAttributes.ToDictionary(item => item.Id, item => item.Name));
            xmlWriter.WriteStartElement("views");
            foreach (var view in views ?? Enumerable.Empty<View>()) view.ExportToXml(xmlWriter);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteStartElement("reports");
            foreach (var report in reports ?? Enumerable.Empty<Report>()) report.ExportToXml(xmlWriter);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Reads the scripts of a model element written by ExportToXml into this model's project;
        /// null when it has none. The reader stays on the model element.
        /// </summary>
        public IEnumerable<Script> ReadFromXml(XmlReader reader, Session.ISessionManager sessionManager, int streamVersion)
        {
            var scripts = reader.GetAttribute("scripts");
            if (string.IsNullOrEmpty(scripts)) return null;
            return Script.CreateFromExport(scripts, new Dictionary<string, string> { { "ProjectId", ProjectId.ToString(CultureInfo.InvariantCulture) } })
                .Select(item => { item.Id = null; item.ModelId = Id; return item; }).ToList();
        }

        #endregion

        #region IRowDataObject

        public object Order => Name;

        public Func<Type, long, string> NameConverter { get; set; }

        private string GetIdAsString(Type objectType, long? id)
        {
            if (id == null) return null;
            return NameConverter != null ? NameConverter(objectType, id.Value) : id.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The cells follow the 22 columns of ModelReportAnalysis.
        /// </summary>
        public void WriteRow(SimpleDataTable contents, Translator translator, IDictionary<string, string> parameters)
        {
            contents.AddRow(new object[] { Name, Id, GetIdAsString(typeof(Project), ProjectId), CreatedDate, GetIdAsString(typeof(User), CreatedByUserId),
                NViews, NAnalyses, NEvents, NCases, NEventTypes, NCaseAttributes, NEventAttributes, NOpens,
                LastModifiedDate, GetIdAsString(typeof(User), LastModifiedByUserId), DeletedDate, GetIdAsString(typeof(User), DeletedByUserId),
                ProjectId, ReplacedByModel, ReplacedByModelId, CompatibilityVersion, ConfigurationJson });
        }

        #endregion
    }
}
