/*
 * Holds an in-memory event log: the cases, event types, flows, variations and attribute metadata
 * of a model or of a filtered view of it, with event rows kept in Contents. Logs are linked
 * through ModelEventLog. The root log refers to itself and supplies the case objects and event
 * rows that derived logs look up by id. CreateMetaDataCopy derives a view log that shares lookup
 * maps and attribute indexes with its source but starts with empty case, variation and flow
 * collections, and can preprocess it. Attribute value maps group case ids by rounded value, are
 * built in parallel per segment, and are cached when a log is its own filter log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.Utils;
using EventType = Selvano.ProcessAnalyzer.Common.CoreObject.EventType;
using ICalcObject = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ICalcObject;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    [JsonConverter(typeof(EventLog.JsonConverter))]
    public partial class EventLog : EventAnalysis, ICalcObject, Selvano.Utils.ICalcObject, IComparable
    {
        /// <summary>
        /// When set, UserModelEventLog returns this log instead of its model log.
        /// </summary>
        internal bool IsModelEventLogForUser;
        /// <summary>
        /// Bit flags of the preprocessing steps already applied. SafeVisibleCaseIds tests the Cases
        /// bit to decide whether Cases can be trusted to be filled.
        /// </summary>
        private EventAnalysis.PreProcessTypes _hasBeenPreProcessed;
        public PreProcessTypes AppliedPreProcessTypes => _hasBeenPreProcessed;

        private readonly object _preProcessLock = new object();

        public long? CaseCostArrayIndex;
        public int? EventCostArrayIndex;
        public string EventLogKeySuffix;
        /// <summary>
        /// CreateMetaDataCopy gives copies these same dictionary instances, so a log and the logs
        /// derived from it share these lookups.
        /// </summary>
        private Dictionary<long, int> _caseAttributeIdToAttributeIndex;
        private Dictionary<string, int> _caseAttributeNameToAttributeIndex;
        private Dictionary<long, int> _eventAttributeIdToAttributeIndex;
        private Dictionary<string, int> _eventAttributeNameToAttributeIndex;
        private Dictionary<string, EventType> _eventTypeNameToEventType;

        public long? ViewId { get; }
        public long? ModelId => ModelInformation.ModelId;

        public ModelViewId ModelViewId
        {
            // Built anew on every read from the model's project and model ids and this log's own
            // view id.
            get { return new ModelViewId((long?)ModelInformation.ProjectId, ModelInformation.ModelId, ViewId); }
        }

        /// <summary>
        /// Used as the sort key by CompareTo and in ToString; a null ViewId yields just
        /// "EventLog:".
        /// </summary>
        public string CalcId => $"EventLog:{ViewId}";

        public EventLog ModelEventLog { get; }
        public EventLog UserModelEventLog => IsModelEventLogForUser ? this : ModelEventLog;
        public bool IsModelEventLog => ModelEventLog == this;

        /// <summary>
        /// Follows ModelEventLog links upward until it reaches a log that is its own model log. The
        /// constructor points a log without a given model log at itself, which ends the recursion.
        /// </summary>
        public EventLog TopModelEventLog => ModelEventLog != this ? ModelEventLog.TopModelEventLog : this;
        public bool IsTopModelEventLog => TopModelEventLog == this;

        public EventLog FilterEventLog { get; }

        public IEnumerable<Case> VisibleCases
        {
            get
            {
                var topEventLog = TopModelEventLog;
                // Cases are resolved in the top model log, not in this one, so each visible id
                // must be a key of the top log's Cases. The query is lazy and runs again on each
                // enumeration.
                return VisibleCaseIds.Select(caseId => topEventLog.Cases[caseId]);
            }
        }

        /// <summary>
        /// Null when the top model log has no Contents.
        /// </summary>
        public IList<object[]> EventIdToEventData => TopModelEventLog.Contents?.Rows;

        public HashSet<long> SafeVisibleCaseIds
        {
            get
            {
                // Three fallbacks are tried in order: a copy of the visible ids if any exist, then
                // ids read from the event rows while cases are not yet preprocessed, then all keys
                // of Cases. An empty VisibleCaseIds is treated like an absent one.
                if (VisibleCaseIds?.Any() == true)
                {
                    return new HashSet<long>(VisibleCaseIds);
                }
                if ((_hasBeenPreProcessed & PreProcessTypes.Cases) == 0)
                {
                    return ExtractCaseIdsFromEventData();
                }
                return new HashSet<long>(Cases.Keys);
            }
        }

        public IEnumerable<AttributeType> VisibleCaseAttributes
        {
            get
            {
                return VisibleAttributes?.Where(item => item.Type == ExtraAttributeType.Case) ?? Enumerable.Empty<AttributeType>();
            }
            set
            {
                // Keeps the current event attributes and replaces only the case ones. The getter
                // is read before VisibleAttributes is reassigned, so the old event attributes
                // survive.
                VisibleAttributes = VisibleEventAttributes.Concat(value);
            }
        }

        /// <summary>
        /// The attribute types of the log: its visible case and event attributes.
        /// </summary>
        public IEnumerable<AttributeType> CaseAttributeTypes => VisibleCaseAttributes;
        public IEnumerable<AttributeType> EventAttributeTypes => VisibleEventAttributes;

        /// <summary>
        /// Case attribute types of the model log whose Id matches no visible case attribute.
        /// </summary>
        public IEnumerable<AttributeType> HiddenCaseAttributes =>
            ModelEventLog.ModelInformation.CaseAttributeTypes.Where(item => VisibleCaseAttributes.All(item2 => item.Id != item2.Id));

        public IEnumerable<AttributeType> VisibleEventAttributes
        {
            get
            {
                return VisibleAttributes?.Where(item => item.Type == ExtraAttributeType.Event) ?? Enumerable.Empty<AttributeType>();
            }
            set
            {
                // Mirror of the case setter: keeps the visible case attributes and replaces the
                // event ones.
                VisibleAttributes = value.Concat(VisibleCaseAttributes);
            }
        }

        public IEnumerable<AttributeType> HiddenEventAttributes =>
            ModelEventLog.ModelInformation.EventAttributeTypes.Where(item => VisibleEventAttributes.All(item2 => item.Id != item2.Id));

        public IEnumerable<AttributeType> VisibleAttributes
        {
            get { return _attributeTypes; }
            internal set
            {
                // Attribute types owned by another log are copied with this log as owner through
                // CreateCopy. The list is sorted by name and materialized, so later reads don't
                // repeat the copying; null gives an empty list.
                _attributeTypes = (value?.Select(item => (object)item.EventLogInstance == this ? item : item.CreateCopy(this)) ?? Enumerable.Empty<AttributeType>())
                    .OrderBy(it => it.Name)
                    .ToList();
            }
        }

        private IEnumerable<AttributeType> _attributeTypes;
        /// <summary>
        /// Cases by id; CreateMetaDataCopy gives each copy a new, empty dictionary.
        /// </summary>
        public IDictionary<long, Case> Cases { get; private set; } = new Dictionary<long, Case>();

        public IDictionary<long, EventType> EventTypes = new Dictionary<long, EventType>();

        public IDictionary<long, Flow> Flows = new Dictionary<long, Flow>();

        public IDictionary<long, IVariation> Variations = new Dictionary<long, IVariation>();

        public List<FilterRule> ProcessedFilterRules { get; set; } = new List<FilterRule>();

        public IDictionary<long, ICollection<long>> VariationIdToCaseIds { get; private set; } = new Dictionary<long, ICollection<long>>();
        public IDictionary<long, long> CaseIdToVariationIdMap { get; set; } = new Dictionary<long, long>();

        public IDictionary<string, long> EventTypeNameToEventTypeIdMap { get; set; } = new Dictionary<string, long>();
        public IDictionary<long, HashSet<long>> EventTypeIdToVariationIdsMap = new Dictionary<long, HashSet<long>>();

        /// <summary>
        /// Updated by SetAccessed, which CreateMetaDataCopy calls on the source log.
        /// </summary>
        public DateTime LastAccess { get; private set; } = DateTime.Now;
        public double AverageDuration { get; set; }
        public double MedianDuration { get; set; }
        public double DurationStdDeviation { get; set; }
        /// <summary>
        /// Ids of the cases visible in this log; VisibleCases resolves them against the top model
        /// log.
        /// </summary>
        public HashSet<long> VisibleCaseIds = new HashSet<long>();

        /// <summary>
        /// Memo of distinct-value counts by attribute type id, filled by GetAttributeValueCount.
        /// </summary>
        public IDictionary<long, int> AttributeUniqueCountDictionary = new Dictionary<long, int>();

        public IDictionary<long, object[]> CaseAttributeValueDictionary = new Dictionary<long, object[]>();

        public EventLog EventLogInstance => this;

        // This is TRUE if EVENT GRANULARITY filters are used and enabled in FILTER
        public bool EventGranularityUsedForFiltering { get; set; }

        /// <summary>
        /// When no model or filter log is given, the new log becomes its own of each. That makes it
        /// a top model log, and its own filter log, which turns on attribute value caching.
        /// </summary>
        public EventLog(ICoreInterface core, long? viewId, Model modelInformation, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, EventLog modelEventLog = null, EventLog filterEventLog = null, IEnumerable<AttributeType> visibleCaseAttributes = null, IEnumerable<AttributeType> visibleEventAttributes = null) : base(core, translator, objectCounts, Functions.GetSafeParameters(parameters))
        {
            ProgressHelper.AddMessage($"In-memory: Creating event log {Id}. ModelId: {modelInformation.ModelViewId.SafeModelId}");
            ViewId = viewId;
            ModelEventLog = modelEventLog ?? this;
            FilterEventLog = filterEventLog ?? this;
            ModelInformation = modelInformation;

            IEnumerable<AttributeType> allCaseAndEventAttributes = null;
            // If either visible list is given, the two are joined, case attributes first, with a
            // null one counting as empty, and the model's attribute types are ignored. Only when
            // both are null does the model's full AttributeTypes set become visible.
            if (visibleCaseAttributes != null || visibleEventAttributes != null)
            {
                allCaseAndEventAttributes = visibleCaseAttributes ?? Enumerable.Empty<AttributeType>();
                if (visibleEventAttributes != null)
                {
                    allCaseAndEventAttributes = allCaseAndEventAttributes.Concat(visibleEventAttributes);
                }
       
            }
            VisibleAttributes = allCaseAndEventAttributes ??
                                (modelInformation.AttributeTypes == null
                                    ? Enumerable.Empty<AttributeType>()
                                    : modelInformation.AttributeTypes.OrderBy(at => at.Name).ToArray());
        }

        /// <summary>
        /// A model event log from loaded data (EventLogDataLoader): the case rows (case id, name,
        /// attribute values), the events as wrappers (index, case id, event type id, time,
        /// attribute values) or as event rows, the case and event attribute types and the names of
        /// the event types. The events become the rows of Contents: index, name (none), case id,
        /// event type id, time and the attribute values.
        /// </summary>
        public EventLog(ICoreInterface core, long? viewId, Model modelInformation, IEnumerable<object[]> caseData, IEnumerable<object[]> eventData, EventLog embeddedEventLog,
            EventLogLoadingSettings settings, IEnumerable<AttributeType> caseExtraAttributes, IEnumerable<AttributeType> eventExtraAttributes,
            IEnumerable<AttributeType> caseExtraAttributeTypes, IEnumerable<AttributeType> eventExtraAttributeTypes,
            IEnumerable<CoreObject.EventWrapper> eventWrappers, IDictionary<long, string> eventTypeNames)
            : this(core, viewId, modelInformation, Translator.GetDefaultTranslator(), new ObjectCounts(), settings, embeddedEventLog?.ModelEventLog, embeddedEventLog,
                caseExtraAttributeTypes ?? caseExtraAttributes ?? Enumerable.Empty<AttributeType>(), eventExtraAttributeTypes ?? eventExtraAttributes ?? Enumerable.Empty<AttributeType>())
        {
            // Wrappers take precedence over eventData. Each wrapper becomes [index, null, case id,
            // event type id, time, attributes...]: a wrapper with index 7, case 3, type 2, time t
            // and attributes a, b gives the row [7, null, 3, 2, t, a, b]. Events reverses this
            // layout.
            var rows = eventWrappers != null
                ? eventWrappers.Select(item => new object[] { item.EventArrayIndex, null, item.CaseId, item.EventTypeId, item.TimeStamp }.Concat(item.AttributeValues).ToArray())
                : eventData ?? Enumerable.Empty<object[]>();
            // This constructor always passes non-null attribute lists to the bare constructor, so
            // visible attributes come from the extra attribute types, or stay empty, and never
            // from the model.
            Contents = new SimpleDataTable();
            Contents.AddRows(rows);
            CaseAttributeValues = caseData?.ToList() ?? new List<object[]>();
            // The names are copied into a new dictionary, so later changes to the passed one don't
            // reach this log.
            EventTypeNames = eventTypeNames != null ? new Dictionary<long, string>(eventTypeNames) : new Dictionary<long, string>();
        }

        /// <summary>
        /// Names of the attribute columns of the loaded event data.
        /// </summary>
        public string[] EventDataColumnNames { get; set; }

        /// <summary>
        /// Filled on the first read of Events from the Contents rows by dropping column 1, the
        /// name. Each wrapper gets [index, case id, event type id, time, attributes...]. The list
        /// is then kept, so rows added to Contents afterwards don't appear in Events.
        /// </summary>
        private IList<CoreObject.EventWrapper> _events;

        /// <summary>
        /// The events of the log as wrappers (index, case id, event type id, time, attribute values).
        /// </summary>
        public IList<CoreObject.EventWrapper> Events => _events ??= (Contents?.Rows ?? new List<object[]>())
            .Select(row => new CoreObject.EventWrapper(new[] { row[0], row[2], row[3], row[4] }.Concat(row.Skip(5)).ToArray()) { EventLogInstance = this })
            .ToList();

        /// <summary>
        /// The events of the top model log by event index.
        /// </summary>
        public IList<CoreObject.EventWrapper> EventIdToEventWrapper => TopModelEventLog.Events;

        ~EventLog()
        {
            // The finalizer only logs the removal; it runs on the finalizer thread when the
            // collector reclaims the log.
            ProgressHelper.AddMessage($"In-memory: Remove event log {Id}. ModelId: {ModelInformation.ModelViewId.SafeModelId}");
        }

        public override AnalysisSettings CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            // Given values are copied into the settings; otherwise defaults from the default
            // translator are used.
            if (copyFrom != null)
            {
                return new EventAnalysisSettings(copyFrom);
            }
            return new EventAnalysisSettings(Translator.GetDefaultTranslator());
        }

        public override string ToString()
        {
            return CalcId + " " + ModelInformation.Name;
        }

        public int CompareTo(object obj)
        {
            // Objects that aren't ICalcObject give -1, placing this log before them. Otherwise
            // CalcIds are compared character by character under the invariant culture, so
            // "EventLog:10" sorts before "EventLog:9".
            if (!(obj is ICalcObject calcObj))
            {
                return -1;
            }
            return String.Compare(CalcId, calcObj.CalcId, StringComparison.InvariantCulture);
        }

        public void SetAccessed()
        {
            LastAccess = DateTime.Now;
        }

        internal EventLog CreateMetaDataCopy(long? viewId, EventLog modelEventLog, EventLog filterEventLog = null, 
            IDictionary<string, string> parameters = null, EventAnalysis.PreProcessTypes minimumPreProcessTypes = PreProcessTypes.None )
        {
            SetAccessed();
            // The object initializer runs after the constructor and overwrites its defaults.
            // Cases, variations, visible ids, event types and flows start empty for the new view.
            // Variation and event-type maps, event type names, case attribute values and the
            // attribute index maps are the source's own instances. Filter rules are copied into a
            // new list, so rules added to the copy don't change the source.
            var filteredEventLog = new EventLog(Core, viewId, ModelInformation, Translator, new ObjectCounts(ObjectCounts), parameters ?? Parameters, modelEventLog, filterEventLog, VisibleCaseAttributes, VisibleEventAttributes)
            {
                Cases = new Dictionary<long, Case>(),
                VariationIdToCaseIds = new Dictionary<long, ICollection<long>>(),
                EventTypeIdToVariationIdsMap = EventTypeIdToVariationIdsMap,
                EventTypeNames = EventTypeNames,
                VisibleCaseIds = new HashSet<long>(),
                EventTypes = new Dictionary<long, EventType>(),
                Flows = new Dictionary<long, Flow>(),
                CaseIdToVariationIdMap = CaseIdToVariationIdMap,
                CaseAttributeValues = CaseAttributeValues,
                EventCostArrayIndex = EventCostArrayIndex,
                CaseCostArrayIndex = CaseCostArrayIndex,
                EventLogKeySuffix = EventLogKeySuffix,
                ProcessedFilterRules = new List<FilterRule>(ProcessedFilterRules),
                _caseAttributeIdToAttributeIndex = _caseAttributeIdToAttributeIndex,
                _caseAttributeNameToAttributeIndex = _caseAttributeNameToAttributeIndex,
                _eventAttributeIdToAttributeIndex = _eventAttributeIdToAttributeIndex,
                _eventAttributeNameToAttributeIndex = _eventAttributeNameToAttributeIndex,
            };

            // Event rows are copied into a new table only when the source has any.
            if (Contents != null)
            {
                filteredEventLog.Contents = new SimpleDataTable(Contents, false);
            }

            // With None the copy keeps empty Cases until it is preprocessed later.
            if (minimumPreProcessTypes != PreProcessTypes.None)
            {
                filteredEventLog.PreProcess(minimumPreProcessTypes, false);
            }
            return filteredEventLog;
        }
        //
        // For determining the heap exhaust limit
        //
        public static long GetMemoryUsageEstimateForEventLog(long nEvents, long nEventAttributes,
            long nCases, long nCaseAttributes, long nEventTypes, long nVariations)
        {
            // Example: 920 events with 2 attributes, 100 cases with 1 attribute, 10 event types
            // and 5 variations give events 618,240, temporaries 6,528, cases 66,400 and types
            // about 8,278. The multiplier is log10(920/92) = 1, so the estimate is about 6 ×
            // 699,446 ≈ 4,196,673.
            long eventSum = 0;
            double temporarySum = 0;
            double eventMultiplier = 1.0;
            if (nEvents != 0)
            {
                eventSum = nEvents * (68 * 8 + (nEventAttributes * 64));
                temporarySum = nVariations * (128 + (nEvents / (double)nCases) * 128);
                // A damping divisor that grows with the event count: 92,000 events give
                // log10(1000) = 3, dividing the total by 3. Smaller logs are clamped to 1, so they
                // are never scaled up.
                eventMultiplier = Math.Log10(nEvents / 92.0);
                if (eventMultiplier < 1.00)
                {
                    eventMultiplier = 1.0;
                }
            }
            var caseSum = nCases * (75 * 8 + (nCaseAttributes * 64));
            var eventTypeSum = nEventTypes * 256 + Math.Pow(nEventTypes, 1.65) * 128.0;
            var estTotal = (long)(6 * ((eventSum + caseSum + eventTypeSum + temporarySum) / eventMultiplier));
            ProgressHelper.AddMessage($"In-memory: # Cases: {nCases}, # Event Types: {nEventTypes}, # Events: {nEvents}, # Variations: {nVariations}, # Event Attributes: {nEventAttributes}. # Case Attributes: {nCaseAttributes}");
            return estTotal;
        }

        public ICollection<Case> GetCasesFromVariation(long variationId)
        {
            // The variation id must be a key of VariationIdToCaseIds, and each of its case ids a
            // key of this log's Cases. The result is an array snapshot.
            var cases = VariationIdToCaseIds[variationId].Select(item => Cases[item]).ToArray();
            return cases;
        }

        public int GetCaseCountFromVariation(long variationId)
        {
            return VariationIdToCaseIds[variationId].Count;
        }

        internal IDictionary<object, HashSet<long>> GetCaseAttributeValuesAsObjects(long selectedAttributeTypeId)
        {
            var modelId = ModelInformation?.ModelId;
            // Results are cached through Core only when this log is its own filter log, keyed by
            // attribute kind, model id (0 when null), attribute id, log Id and key suffix. Other
            // logs recompute the map on each call.
            if (this == FilterEventLog)
            {
                return Core.CacheGet<IDictionary<object, HashSet<long>>>(SqlCore.CacheTypes.Filters, SqlCore.GetAttributevalueCacheKey(ExtraAttributeType.Case, modelId ?? 0, selectedAttributeTypeId, Id, EventLogKeySuffix), () => GetCaseAttributeValuesForFilter(selectedAttributeTypeId), ModelInformation,false);
            }
            return GetCaseAttributeValuesForFilter(selectedAttributeTypeId);
        }

        internal int GetAttributeValueCount(ExtraAttributeType attributeType, long selectedAttributeTypeId)
        {
            int count;
            // Memoized by attribute type id alone; the first count computed for an id is returned
            // on later calls.
            if (AttributeUniqueCountDictionary.TryGetValue(selectedAttributeTypeId, out count))
            {
                return count;
            }
             // The count is the number of distinct rounded values, with blanks counted as one
             // value "(blank)".
             count = (attributeType == ExtraAttributeType.Case ? GetCaseAttributeValuesAsObjects(selectedAttributeTypeId) : GetEventAttributeValuesAsObjects(selectedAttributeTypeId)).Keys.Count;
            AttributeUniqueCountDictionary[selectedAttributeTypeId] = count;
            return count;
        }

        internal IDictionary<object, HashSet<long>> GetEventAttributeValuesAsObjects(long selectedAttributeTypeId)
        {
            var modelId = ModelInformation?.ModelId;
            if (this == FilterEventLog)
            {
                return Core.CacheGet<IDictionary<object, HashSet<long>>>(SqlCore.CacheTypes.Filters, SqlCore.GetAttributevalueCacheKey(ExtraAttributeType.Event, modelId ?? 0, selectedAttributeTypeId, Id, EventLogKeySuffix), () => GetEventAttributeValuesForFilter(selectedAttributeTypeId), ModelInformation, false);
            }
            return GetEventAttributeValuesForFilter(selectedAttributeTypeId);
        }

        private object RoundAttributeValue(object v)
        {
            // Null becomes "(blank)" because dictionary keys cannot be null.
            if (v == null)
            {
                return "(blank)";
            }
            if (v.IsFloat())
            {
                // Rounding to 9 decimals lets 0.1+0.2 (0.30000000000000004) and 0.3 share one key.
                return Math.Round(Convert.ToDouble(v, CultureInfo.InvariantCulture), 9);
            }
            // Other numbers become long, so a boxed int 5 and a boxed long 5, which are not Equal
            // as objects, map to the same key.
            return v.IsNumber() ? Convert.ToInt64(v) : v;
        }

        private static IEnumerable<U> SegmentedParallelProcessItems<T, U>(IEnumerable<T> items, Func<T, U> itemFunc)
        {
            // Items are split into segments of ParallelTaskSize, and each segment's results are
            // appended under a lock. The result order follows segment completion, not input order.
            var segments = Functions.CreateSegments(items, Properties.Settings.Default.ParallelTaskSize);
            var result = new List<U>();
            Parallel.ForEach(segments, segment =>
            {
                var itemList = segment.Select(itemFunc);
                lock (result)
                {
                    result.AddRange(itemList);
                }
            });
            return result;
        }

        //
        // Build attribute value dictionary on demand for a selected attribute.
        //
        private IDictionary<object, HashSet<long>> GetCaseAttributeValuesForFilter(long attributeTypeId)
        {
            using (DebugTimer processValuesTimer = new DebugTimer(""))
            {
                // A null index means the attribute has no column in the case data, and the result
                // is an empty map.
                var attributeIndex = GetArrayIndexOfCaseAttribute(attributeTypeId);
                Dictionary<object, HashSet<long>> result;
                if (attributeIndex != null)
                {
                    // Each segment of visible cases builds its own dictionary, so grouping needs
                    // no lock; only adding the finished partial map is locked.
                    var segments = Functions.CreateSegments(VisibleCases, Properties.Settings.Default.ParallelTaskSize);
                    var taskResults = new List<Dictionary<object, HashSet<long>>>();
                    Parallel.ForEach(segments, segment =>
                    {
                        var subResult = new Dictionary<object, HashSet<long>>();
                        HashSet<long> caseIds = null;
                        object prevValue = null;
                        segment.Each(item =>
                        {
                            var value = item.CaseData[attributeIndex.Value];
                            var roundedValue = RoundAttributeValue(value);
                            // The object references are compared, so the lookup is skipped only
                            // when the very same object repeats, such as one string instance on
                            // consecutive cases. Otherwise TryGetValue finds the existing set by
                            // value equality.
                            if (roundedValue != prevValue)
                            {
                                if (!subResult.TryGetValue(roundedValue, out caseIds))
                                {
                                    caseIds = new HashSet<long>();
                                    subResult[roundedValue] = caseIds;
                                }
                                prevValue = roundedValue;
                            }
                            caseIds.Add(item.Id);
                        });
                        lock (taskResults)
                        {
                            taskResults.Add(subResult);
                        }
                    });
                    // With no segments, meaning no visible cases, an empty map is returned.
                    // Returning here skips the progress message, although the timer is still
                    // disposed.
                    if (!taskResults.Any())
                    {
                        return new Dictionary<object, HashSet<long>>();
                    }
                    // The first partial map becomes the result and the others are unioned into it.
                    // For example {"x":{1,2}} and {"x":{3},"y":{4}} merge into
                    // {"x":{1,2,3},"y":{4}}; later sets are adopted by reference when their key is
                    // new.
                    result = taskResults[0];
                    for (int i = 1; i < taskResults.Count; i++)
                    {
                        taskResults[i].Each(item =>
                        {
                            if (result.TryGetValue(item.Key, out var caseIds))
                            {
                                caseIds.UnionWith(item.Value);
                            }
                            else
                            {
                                result[item.Key] = item.Value;
                            }
                        });
                    }
                }
                else
                {
                    result = new Dictionary<object, HashSet<long>>();
                }
                // Logged for both a found and a missing attribute index, with the elapsed time.
                ProgressHelper.AddMessage(
                    $"In-memory: Processing values of case attribute {attributeTypeId} completed {processValuesTimer.GetElapsedTimeString()}.");
                return result;
            }
        }

    }
}
