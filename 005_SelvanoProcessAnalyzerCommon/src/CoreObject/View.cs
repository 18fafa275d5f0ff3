using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// A view, called filter in the user interface (PA_VIEW): a named set of filter rules on a
    /// model, with the object types it hides. Its event log is the model's event log filtered by
    /// its rules in order.
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class View : GenericModel, IRowDataObject
    {
        private List<FilterRule> _rules = new List<FilterRule>();

        [DataMember] public long? ParentId { get; set; }
        [DataMember] public PublishMode PublishMode { get; set; }
        [DataMember] public int Flags { get; set; }
        [DataMember] public long CaseSampleSize { get; set; }
        [DataMember] public int IntRecalculationMode { get; set; }
        [DataMember] public DateTime? LastRecalculationDate { get; set; }
        [DataMember] public bool AreFiltersUpToDate { get; set; }
        [DataMember] public string RulesJson { get; set; }

        /// <summary>
        /// The object types the view hides; HiddenObjectsValid tells they were read or calculated.
        /// </summary>
        public HashSet<long> HiddenEventTypes { get; set; } = new HashSet<long>();
        public HashSet<long> HiddenCaseAttributes { get; set; } = new HashSet<long>();
        public HashSet<long> HiddenEventAttributes { get; set; } = new HashSet<long>();
        public bool HiddenObjectsValid { get; set; }

        /// <summary>
        /// The top level rules in their order.
        /// </summary>
        [DataMember]
        public IEnumerable<FilterRule> Rules
        {
            get => _rules;
            set => _rules = value?.ToList() ?? new List<FilterRule>();
        }

        /// <summary>
        /// Every rule of the view, each top level rule followed by its children.
        /// </summary>
        public IEnumerable<FilterRule> AllExpressions => _rules.SelectMany(item => new[] { item }.Concat(item.AllChildExpressions));

        public int NFilterRules => AllExpressions.Count();

        /// <summary>
        /// A view can be calculated when each of its rules is a known, valid rule.
        /// </summary>
        public bool IsValidForCalculation => AllExpressions.All(item => item.IsValid);

        public ModelViewId ModelViewId => new ModelViewId(ProjectId, ModelId, Id);

        public View(long id, long? modelId, string name) : base(modelId, id)
        {
            Name = name;
        }

        #region Creation

        public static View CreateFromDatabase(DbFilter filter)
        {
            return new View(filter.Id, filter.ModelId, filter.Name)
            {
                ProjectId = filter.Model?.ProjectId ?? 0,
                Description = filter.Description,
                Flags = filter.Flags ?? 0,
                PublishMode = filter.PublishMode ?? PublishMode.Private,
                CreatedDate = filter.CreatedDate ?? DateTime.MinValue,
                CreatedByUserId = filter.CreatedByUserId ?? 0,
                LastModifiedDate = filter.LastModifiedDate ?? filter.CreatedDate ?? DateTime.MinValue,
                LastModifiedByUserId = filter.LastModifiedByUserId ?? filter.CreatedByUserId ?? 0,
                RulesJson = filter.RulesJson
            };
        }

        public static View CreateFromServiceObject(ICoreInterface core, Service.Client.ServiceReference.View view)
        {
            if (view == null) return null;
            return new View(view.Id, view.ModelId, view.Name)
            {
                ProjectId = view.ProjectId,
                ParentId = view.ParentId,
                Description = view.Description,
                Flags = view.Flags,
                PublishMode = view.PublishMode,
                CaseSampleSize = view.CaseSampleSize,
                IntRecalculationMode = view.IntRecalculationMode,
                LastRecalculationDate = view.LastRecalculationDate,
                AreFiltersUpToDate = view.AreFiltersUpToDate,
                RulesJson = view.RulesJson,
                CreatedDate = view.CreatedDate,
                CreatedByUserId = view.CreatedByUserId,
                LastModifiedDate = view.LastModifiedDate,
                LastModifiedByUserId = view.LastModifiedByUserId,
                DeletedDate = view.DeletedDate,
                DeletedByUserId = view.DeletedByUserId
            };
        }

        /// <summary>
        /// From the filter JSON of the REST service (names in any case): Id, ModelId, ProjectId,
        /// Name, Description, PublishMode, CreatedBy/CreatedDate, LastModifiedBy/LastModifiedDate and
        /// the rules (Configuration).
        /// </summary>
        public static View CreateFromJson(JToken json)
        {
            var obj = (JObject)json;
            JToken Value(string name) => obj.GetValue(name, StringComparison.OrdinalIgnoreCase);
            var rules = Value("Configuration") ?? Value("RulesJson");
            var view = new View((long?)Value("Id") ?? 0, (long?)Value("ModelId"), (string)Value("Name"))
            {
                ProjectId = (long?)Value("ProjectId") ?? 0,
                Description = (string)Value("Description"),
                CreatedDate = (DateTime?)Value("CreatedDate") ?? DateTime.MinValue,
                CreatedByUserId = (int?)(Value("CreatedBy") ?? Value("CreatedByUserId")) ?? 0,
                LastModifiedDate = (DateTime?)Value("LastModifiedDate") ?? DateTime.MinValue,
                LastModifiedByUserId = (int?)(Value("LastModifiedBy") ?? Value("LastModifiedByUserId")) ?? 0,
                RulesJson = rules == null || rules.Type == JTokenType.Null ? null : rules.Type == JTokenType.String ? (string)rules : rules.ToString(Newtonsoft.Json.Formatting.None)
            };
            var publishMode = Value("PublishMode");
            if (publishMode != null && publishMode.Type == JTokenType.Integer) view.PublishMode = (PublishMode)(int)publishMode;
            else if (Enum.TryParse((string)publishMode, true, out PublishMode mode)) view.PublishMode = mode;
            return view;
        }

        /// <summary>
        /// A copy of the view (same id) without the given rules and their children.
        /// </summary>
        public static View CreateViewWithRemovedFilterRules(ICoreInterface core, long viewId, IEnumerable<long> filterRuleIds, IDictionary<string, string> parameters)
        {
            var source = core.GetViews(new[] { viewId }, new Dictionary<string, string> { { "IncludeFilterRules", bool.TrueString } }).FirstOrDefault() ?? throw UnauthorizedAccess.Make();
            var removed = new HashSet<long>(filterRuleIds);
            var view = source.MakeCopy();
            view.Rules = source.Rules.Where(item => item.Id == null || !removed.Contains(item.Id.Value)).Select(item => item.MakeCopy(core, null, true)).ToList();
            foreach (var rule in view.Rules) rule.RemoveChildRules(removed);
            return view;
        }

        /// <summary>
        /// A copy of the view (same id) with copies of its rules.
        /// </summary>
        public View MakeCopy(ICoreInterface core)
        {
            var copy = MakeCopy();
            copy.Rules = Rules.Select(item => item.MakeCopy(core)).ToList();
            return copy;
        }

        private View MakeCopy()
        {
            var copy = new View(Id, ModelId, Name);
            copy.CopyGenericModelFrom(this);
            copy.ParentId = ParentId; copy.PublishMode = PublishMode; copy.Flags = Flags; copy.CaseSampleSize = CaseSampleSize;
            copy.IntRecalculationMode = IntRecalculationMode; copy.LastRecalculationDate = LastRecalculationDate; copy.AreFiltersUpToDate = AreFiltersUpToDate;
            copy.RulesJson = RulesJson; copy.Rules = Rules;
            copy.HiddenEventTypes = new HashSet<long>(HiddenEventTypes); copy.HiddenCaseAttributes = new HashSet<long>(HiddenCaseAttributes);
            copy.HiddenEventAttributes = new HashSet<long>(HiddenEventAttributes); copy.HiddenObjectsValid = HiddenObjectsValid;
            return copy;
        }

        #endregion

        #region Rules

        public void AddRules(IEnumerable<FilterRule> rules)
        {
            foreach (var rule in rules ?? Enumerable.Empty<FilterRule>())
            {
                rule.SetParent(null, this);
                _rules.Add(rule);
            }
        }

        /// <summary>
        /// Puts copies of the parent view's rules in front of this view's rules, marked as
        /// inherited from them.
        /// </summary>
        public void InheritFilterRules(ICoreInterface core, View parentView)
        {
            var inherited = parentView.Rules.Select(item =>
            {
                var copy = item.MakeCopy(core);
                copy.InheritedFromId = item.Id;
                copy.InheritedFromViewId = parentView.Id;
                copy.SetParent(null, this);
                return copy;
            }).ToList();
            _rules = inherited.Concat(_rules).ToList();
            ParentId = parentView.Id;
        }

        /// <summary>
        /// Writes every top level rule (with its children) to the database under this view.
        /// </summary>
        public void WriteRulesToDatabase(SqlDatabaseOperation operation, IdMapper idMapper = null)
        {
            foreach (var rule in _rules)
            {
                rule.SetParent(null, this);
                rule.WriteToDatabase(operation, null, idMapper);
            }
        }

        /// <summary>
        /// Filter rules from the JSON of a selection (a filter configuration) on the given log.
        /// </summary>
        public static List<FilterRule> ExtractFilterRulesFromJson(EventLog eventLog, string json, int userId)
        {
            var selection = new ObjectSelection { SelectionJson = json };
            return selection.CreateFilterRules(ViewFilterType.IncludeOnlySelectedCases, userId, eventLog.ModelViewId, null, eventLog).ToList();
        }

        /// <summary>
        /// Evaluates the given rules (all rules when none are given) in the database, collecting
        /// the hidden objects, then lets updateViewSettings store them.
        /// </summary>
        public void EvaluateRules(SqlDatabaseOperation operation, ref HashSet<long> hiddenEventTypes, ref HashSet<long> hiddenBreadcrumbActivities, ref HashSet<long> hiddenVariationIds,
            ref HashSet<long> hiddenCaseAttributes, ref HashSet<long> hiddenEventAttributes, Action<CalculationContext> updateViewSettings, IEnumerable<FilterRule> rules = null)
        {
            var context = new CalculationContext(operation, this, Id, hiddenEventTypes, hiddenBreadcrumbActivities, hiddenVariationIds, hiddenCaseAttributes, hiddenEventAttributes);
            context.Evaluate(rules ?? _rules, updateViewSettings);
            hiddenEventTypes = context.HiddenEventTypes;
            hiddenBreadcrumbActivities = context.HiddenCases;
            hiddenVariationIds = context.HiddenVariations;
            hiddenCaseAttributes = context.HiddenCaseAttributes;
            hiddenEventAttributes = context.HiddenEventAttributes;
            HiddenEventTypes = new HashSet<long>(hiddenEventTypes);
            HiddenCaseAttributes = new HashSet<long>(hiddenCaseAttributes);
            HiddenEventAttributes = new HashSet<long>(hiddenEventAttributes);
            HiddenObjectsValid = true;
        }

        /// <summary>
        /// The event log of the rules applied one after the other to the given log: each rule
        /// filters the result of the previous one into a new log. The logs in between go through
        /// elFunc (key, builder, reuse) when given, so that a cache can keep them. The result is
        /// pre-processed for the given types.
        /// </summary>
        public static EventLog ProcessFilterRules(IEnumerable<FilterRule> rules, long? viewId, SqlDatabaseOperation operation, InMemoryCore core, EventLog eventLog,
            PreProcessTypes minimumPreProcessTypes = PreProcessTypes.FilterEventLog, IDictionary<string, string> parameters = null,
            Func<string, EventLog> getCacheItem = null, Func<string, Func<EventLog>, bool, EventLog> elFunc = null)
        {
            var current = eventLog;
            var processed = new List<string>();
            foreach (var rule in rules ?? Enumerable.Empty<FilterRule>())
            {
                var source = current;
                processed.Add(rule.ToCacheString());
                var key = $"{source.ModelId}:{viewId}:{source.EventLogKeySuffix}:{string.Join("|", processed)}";
                EventLog Build()
                {
                    var result = source.CreateMetaDataCopy(viewId, source.ModelEventLog, source, parameters);
                    var context = new CalculationContext(operation, core, viewId) { EventLog = source };
                    rule.Process(context, core, source, result);
                    result.ProcessedFilterRules.Add(rule);
                    return result;
                }
                current = getCacheItem?.Invoke(key) ?? (elFunc != null ? elFunc(key, Build, true) : Build());
            }
            if (minimumPreProcessTypes != PreProcessTypes.NoChanges)
                current.PreProcess(minimumPreProcessTypes);
            return current;
        }

        public static EventLog ProcessFilterRules(IEnumerable<FilterRule> rules, long? viewId, InMemoryCore core, EventLog eventLog, IDictionary<string, string> parameters,
            PreProcessTypes minimumPreProcessTypes)
        {
            return ProcessFilterRules(rules, viewId, null, core, eventLog, minimumPreProcessTypes, parameters);
        }

        /// <summary>
        /// The event log of this view from the given model event log. A view stored with its
        /// filter as JSON (VIE_CONFIGURATION) and no rule rows gets its rules from that JSON.
        /// </summary>
        public EventLog ProcessFilterRulesForFilter(SqlDatabaseOperation operation, InMemoryCore core, EventLog eventLog)
        {
            var rules = _rules.Any() || string.IsNullOrWhiteSpace(RulesJson)
                ? _rules
                : ExtractFilterRulesFromJson(eventLog, RulesJson, core.SessionManager.CurrentUserId);
            return ProcessFilterRules(rules, Id, operation, core, eventLog);
        }

        public EventLog ProcessFilterRulesForFilter(InMemoryCore core, EventLog eventLog)
        {
            return ProcessFilterRulesForFilter(null, core, eventLog);
        }

        #endregion

        #region Permissions and cache

        /// <summary>
        /// A private view is seen by its creator and by the filter managers of its model; the
        /// other publish modes by everyone who sees the model.
        /// </summary>
        public bool IsVisibleForCurrentUser(ICoreInterface core)
        {
            return PublishMode != PublishMode.Private
                || CreatedByUserId == core.SessionManager.CurrentUserId
                || core.SessionManager.UserHasPermissionForModel(new[] { PermissionType.FilterManager }, ModelViewId.ReplaceViewId(null));
        }

        public void RefreshCache(ICoreInterface core)
        {
            core?.ViewCache.AddIdMapping(ModelViewId);
        }

        public string GetPrettyName(Translator translator)
        {
            return string.IsNullOrEmpty(Name) ? string.Format(translator.Translate("Filter {0}"), Id) : Name;
        }

        public void ApplyIdMapping(IdMapper idMapper, int? userIdOverride)
        {
            if (userIdOverride != null)
            {
                CreatedByUserId = userIdOverride.Value;
                LastModifiedByUserId = userIdOverride.Value;
            }
            foreach (var rule in _rules) rule.ApplyIdMapping(idMapper, userIdOverride);
        }

        #endregion

        #region XML and database

        /// <summary>
        /// &lt;view id name description publishMode parentId caseSampleSize createdByUserId
        /// createdDate lastModifiedByUserId lastModifiedDate&gt;rule...&lt;/view&gt;
        /// </summary>
        public void ExportToXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("view");
            xmlWriter.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("name", Name ?? "");
            xmlWriter.WriteAttributeString("description", Description ?? "");
            xmlWriter.WriteAttributeString("publishMode", ((int)PublishMode).ToString(CultureInfo.InvariantCulture));
            if (ParentId != null) xmlWriter.WriteAttributeString("parentId", ParentId.Value.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("caseSampleSize", CaseSampleSize.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("recalculationMode", IntRecalculationMode.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("createdByUserId", CreatedByUserId.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("createdDate", CreatedDate.ToString("s"));
            xmlWriter.WriteAttributeString("lastModifiedByUserId", LastModifiedByUserId.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("lastModifiedDate", LastModifiedDate.ToString("s"));
            if (RulesJson != null) xmlWriter.WriteAttributeString("configuration", RulesJson);
            foreach (var rule in _rules) rule.ExportToXml(xmlWriter);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Reads a view element written by ExportToXml into the given model and project; a view with no parent gets parent id 0, as
        /// the import reads it.
        /// </summary>
        public static View CreateFromXml(ICoreInterface core, XmlTextReader reader, long projectId, long modelId, bool importingFromOtherDatabase)
        {
            string Attribute(string name) => reader.GetAttribute(name);
            var view = new View(Convert.ToInt64(Attribute("id"), CultureInfo.InvariantCulture), modelId, Attribute("name"))
            {
                ProjectId = projectId,
                Description = Attribute("description"),
                PublishMode = (PublishMode)Convert.ToInt32(Attribute("publishMode") ?? "0", CultureInfo.InvariantCulture),
                ParentId = Convert.ToInt64(Attribute("parentId") ?? "0", CultureInfo.InvariantCulture),
                CaseSampleSize = Convert.ToInt64(Attribute("caseSampleSize") ?? "0", CultureInfo.InvariantCulture),
                IntRecalculationMode = Convert.ToInt32(Attribute("recalculationMode") ?? "0", CultureInfo.InvariantCulture),
                CreatedByUserId = Convert.ToInt32(Attribute("createdByUserId") ?? "0", CultureInfo.InvariantCulture),
                CreatedDate = Convert.ToDateTime(Attribute("createdDate") ?? DateTime.MinValue.ToString("s"), CultureInfo.InvariantCulture),
                LastModifiedByUserId = Convert.ToInt32(Attribute("lastModifiedByUserId") ?? "0", CultureInfo.InvariantCulture),
                LastModifiedDate = Convert.ToDateTime(Attribute("lastModifiedDate") ?? DateTime.MinValue.ToString("s"), CultureInfo.InvariantCulture),
                RulesJson = Attribute("configuration")
            };
            // The reader ends on the view's end tag (or on the empty view element), where the
            // caller looks for the next view.
            if (!reader.IsEmptyElement && reader.ReadToDescendant("rule"))
            {
                var depth = reader.Depth;
                do
                {
                    view._rules.Add(FilterRule.CreateFromXml(core, reader, modelId, view.Id, importingFromOtherDatabase));
                    while (reader.Depth > depth && reader.Read()) { }
                } while (reader.ReadToNextSibling("rule"));
            }
            return view;
        }

        /// <summary>
        /// Reads the views matching the conditions (PA_VIEW alias v, its PA_MODEL alias [1]), with their rules when
        /// "IncludeFilterRules" is set; onViewAdded is called for each. The optional SQL joins,
        /// the initialization and finalization SQL and their parameters come from the caller.
        /// </summary>
        public static Dictionary<long, View> ReadViewsFromDatabase(SqlDatabaseOperation operation, string sqlWheres, Action<View> onViewAdded,
            Func<long, Func<Type, long, string>> nameConverterForModel, IDictionary<string, string> parameters,
            string sqlJoins = "", string initSql = "", string finalizeSql = "", DbParameter[] sqlParameters = null)
        {
            var result = new Dictionary<long, View>();
            var command = operation.CreateCommand($@"
{initSql}
SELECT v.VIE_ID, v.VIE_MODEL_ID, [1].MOD_PROJECT_ID, v.VIE_PARENT_ID, v.VIE_NAME, v.VIE_DESCRIPTION, v.VIE_FLAGS, v.VIE_PUBLISH_MODE,
  v.VIE_CASE_SAMPLE_SIZE, v.VIE_RECALCULATION_MODE, v.VIE_CREATED_DATE, v.VIE_CREATED_BY, v.VIE_LAST_MODIFIED_DATE, v.VIE_LAST_MODIFIED_BY, v.VIE_CONFIGURATION
FROM PA_VIEW AS v
  LEFT OUTER JOIN PA_MODEL AS [1] ON [1].MOD_ID = v.VIE_MODEL_ID
  {sqlJoins}
{(string.IsNullOrWhiteSpace(sqlWheres) ? "" : "WHERE " + sqlWheres)}
ORDER BY v.VIE_ID;
{finalizeSql}");
            if (sqlParameters != null) command.Parameters.AddRange(sqlParameters);
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var view = new View(reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetInt64(1), reader.IsDBNull(4) ? null : reader.GetString(4))
                    {
                        ProjectId = reader.IsDBNull(2) ? 0 : reader.GetInt64(2),
                        ParentId = reader.IsDBNull(3) ? null : reader.GetInt64(3),
                        Description = reader.IsDBNull(5) ? null : reader.GetString(5),
                        Flags = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                        PublishMode = reader.IsDBNull(7) ? PublishMode.Private : (PublishMode)reader.GetInt32(7),
                        CaseSampleSize = reader.IsDBNull(8) ? 0 : reader.GetInt64(8),
                        IntRecalculationMode = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                        CreatedDate = reader.IsDBNull(10) ? DateTime.MinValue : reader.GetDateTime(10),
                        CreatedByUserId = reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                        LastModifiedDate = reader.IsDBNull(12) ? DateTime.MinValue : reader.GetDateTime(12),
                        LastModifiedByUserId = reader.IsDBNull(13) ? 0 : reader.GetInt32(13),
                        RulesJson = reader.IsDBNull(14) ? null : reader.GetString(14)
                    };
                    if (nameConverterForModel != null && view.ModelId != null) view.NameConverter = nameConverterForModel(view.ModelId.Value);
                    result[view.Id] = view;
                }
            }
            if (parameters.GetParameterValueAsBool("IncludeFilterRules") && result.Any())
                ReadRulesFromDatabase(operation, result);
            foreach (var view in result.Values) onViewAdded?.Invoke(view);
            return result;
        }

        /// <summary>
        /// Reads the rules (PA_VIEW_FILTER_RULE) and their settings of the views and puts each rule
        /// under its parent rule or, for a top level rule, under its view, in rule order.
        /// </summary>
        private static void ReadRulesFromDatabase(SqlDatabaseOperation operation, Dictionary<long, View> views)
        {
            var command = operation.CreateCommand();
            var names = views.Keys.Select((id, index) => { command.Parameters.AddWithValue("@view" + index, id); return "@view" + index; }).ToList();
            command.CommandText = $@"
SELECT r.VFR_VERSION, r.VFR_TYPE, r.VFR_ID, r.VFR_MODEL_ID, r.VFR_VIEW_ID, r.VFR_PARENT_ID, r.VFR_ORDER, r.VFR_FLAGS, r.VFR_CREATED_DATE, r.VFR_CREATED_BY,
  r.VFR_SOURCE_ANALYSIS_TYPE, r.VFR_INHERITED_FROM_ID, p.VFR_VIEW_ID
FROM PA_VIEW_FILTER_RULE AS r
  LEFT OUTER JOIN PA_VIEW_FILTER_RULE AS p ON p.VFR_ID = r.VFR_INHERITED_FROM_ID
WHERE r.VFR_VIEW_ID IN ({string.Join(",", names)})
ORDER BY r.VFR_VIEW_ID, r.VFR_ORDER, r.VFR_ID;
SELECT VFP_FILTER_RULE_ID, VFP_KEY, VFP_VALUE
FROM PA_VIEW_FILTER_RULE_PARAMETER
WHERE VFP_FILTER_RULE_ID IN (SELECT VFR_ID FROM PA_VIEW_FILTER_RULE WHERE VFR_VIEW_ID IN ({string.Join(",", names)}));";
            var rules = new List<FilterRule>();
            using (var reader = new SqlDataStackReader(command.ExecuteReader()))
            {
                while (reader.Read()) rules.Add(FilterRule.CreateFromDatabase(reader));
                var byId = rules.Where(item => item.Id != null).ToDictionary(item => item.Id.Value);
                reader.NextResult();
                while (reader.Read())
                {
                    var ruleId = reader.GetInt64();
                    var key = reader.GetString();
                    var value = reader.GetNullableString();
                    if (byId.TryGetValue(ruleId, out var rule)) rule.AddSetting(key, value);
                }
                foreach (var rule in rules)
                {
                    if (rule.ParentId != null && byId.TryGetValue(rule.ParentId.Value, out var parent)) parent.AddChild(rule);
                    else if (rule.ViewId != null && views.TryGetValue(rule.ViewId.Value, out var view)) view._rules.Add(rule);
                }
            }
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
        /// The cells follow the columns of FilterReportAnalysis.
        /// </summary>
        public void WriteRow(SimpleDataTable contents, Translator translator, IDictionary<string, string> parameters)
        {
            contents.AddRow(new object[] { Name, Id, GetIdAsString(typeof(Model), ModelId), GetIdAsString(typeof(Project), ProjectId), ParentId, PublishMode.ToString(), NFilterRules,
                CaseSampleSize, CreatedDate, GetIdAsString(typeof(User), CreatedByUserId), LastModifiedDate, GetIdAsString(typeof(User), LastModifiedByUserId), Description });
        }

        #endregion
    }
}
