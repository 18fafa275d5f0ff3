/*
 * Extends EventLog with helpers that filter raw event rows by event type, turn ids into display
 * names and set the visible attribute lists, and adds the nested types built on its data. Event
 * rows are object arrays whose item 3 holds the event type id as a boxed long, and every type
 * filter here reads that slot. Case pairs a case data row with its event rows and asks its owning
 * EventLog for attribute values, variations and flows. Variation holds an ordered path of event
 * type ids and derives path strings and flow keys from it. PreProcessTaskResult decodes
 * PreProcessTypes into flags, holds result dictionaries and reads cost values from case and event
 * rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using EventWrapper = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.EventWrapper;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;
using ICalcObject = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ICalcObject;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    public partial class EventLog : EventAnalysis, ICalcObject
    {
        /// <summary>
        /// Accepts either a collection of EventType objects or names, or a single one, and resolves
        /// each to an id. In a collection, unresolved names map to 0 and are dropped, so an id of 0
        /// can never match. A single unresolved name leaves the set null and gives an empty result.
        /// An empty collection gives an empty set, so nothing matches. The returned filter is lazy
        /// and runs only when enumerated.
        /// </summary>
        public IEnumerable<object[]> GetEventDataByTypes(object param, IEnumerable<object[]> eventData)
        {
            HashSet<long> eventTypeIds = null;
            if (param is ICollection)
            {
                eventTypeIds = new HashSet<long>(((ICollection) param).Cast<object>()
                    .Select(item => ((item as EventType)?.Id ?? GetEventTypeIdByName(item.ToString())) ?? 0L)
                    .Where(item => item != 0L));
            }
            else
            {
                EventType eventType = param as EventType;
                long? eventTypeId = param is EventType ? eventType.Id : GetEventTypeIdByName(param.ToString());
                if (eventTypeId != null)
                {
                    eventTypeIds = new HashSet<long>();
                    eventTypeIds.Add(eventTypeId.Value);
                }
            }

            if (eventTypeIds == null)
            {
                return Enumerable.Empty<object[]>();
            }

            // The cast unboxes item 3, so that slot must hold a boxed long; a boxed int would
            // throw InvalidCastException.
            return eventData.Where(item => eventTypeIds.Contains((long)item[3]));
        }

        /// <summary>
        /// Builds the same id set as GetEventDataByTypes, then returns one matching row chosen by
        /// start. A start of 0 or more counts matches from the front, so start 1 gives the second
        /// match. A negative start counts from the end: -1 maps to index 0 of the reversed
        /// sequence, which is the last match, and -2 gives the one before it. Returns null when no
        /// type resolves or there are too few matches.
        /// </summary>
        public object[] GetEventByTypes(object param, IList<object[]> eventData, int start = 0)
        {
            HashSet<long> eventTypeIds = null;
            if (param is ICollection)
            {
                eventTypeIds = new HashSet<long>(((ICollection)param).Cast<object>()
                    .Select(item => ((item as EventType)?.Id ?? GetEventTypeIdByName(item.ToString())) ?? 0L)
                    .Where(item => item != 0L));
            }
            else
            {
                EventType eventType = param as EventType;
                long? eventTypeId = param is EventType ? eventType.Id : GetEventTypeIdByName(param.ToString());
                if (eventTypeId != null)
                {
                    eventTypeIds = new HashSet<long>();
                    eventTypeIds.Add(eventTypeId.Value);
                }
            }

            if (eventTypeIds == null)
            {
                return null;
            }

            IEnumerable<object[]> e;
            if (start >= 0)
            {
                e = eventData;
            }
            else
            {
                // Enumerable.Reverse yields a reversed sequence and leaves the caller's list
                // unchanged.
                e = eventData.Reverse();
                start = -start - 1;
            }

            e = e.Where(item => eventTypeIds.Contains((long) item[3]));
            return e.Skip(start).FirstOrDefault();
        }

        /// <summary>
        /// Wraps each matching row in an EventWrapper tied to this log and collects them into an
        /// object array. Unlike GetEventDataByTypes, the result is built at once.
        /// </summary>
        public object[] GetEventWrappersByTypes(object param, IEnumerable<object[]> eventData)
        {
            return GetEventDataByTypes(param, eventData).Select(item => new EventWrapper(this, item)).Cast<object>().ToArray();
        }

        /// <summary>
        /// Looks the id up in the store that matches the requested type. If the id is unknown
        /// there, or the type is not Activity, Case or AttributeType, it falls back to the
        /// invariant id text, so an unknown id 42 gives "42".
        /// </summary>
        public string GetObjectName(Type objectType, long id)
        {
            if (objectType == typeof(CoreObject.Activity))
            {
                if (EventTypeNames.TryGetValue(id, out var name))
                {
                    return name;
                }

                return id.ToString(CultureInfo.InvariantCulture);
            }
            else if (objectType == typeof(Case))
            {
                if (Cases.TryGetValue(id, out var name))
                {
                    return name.Name;
                }

                return id.ToString(CultureInfo.InvariantCulture);
            }
            else if (objectType == typeof(AttributeType))
            {
                // Linear search over the model's attribute types; the first one with a matching id
                // wins.
                var attributeType = ModelInformation.AttributeTypes.FirstOrDefault(item => item.Id == id);
                if (attributeType != null)
                {
                    return attributeType.Name;
                }

                return id.ToString(CultureInfo.InvariantCulture);
            }

            return id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// When both lists are given, event attributes followed by case attributes go into
        /// VisibleAttributes. When only one is given, just its own property is set. When both are
        /// null, nothing is assigned.
        /// </summary>
        internal void SetVisibleAttributes(
            IEnumerable<AttributeType> visibleCaseAttributes,
            IEnumerable<AttributeType> visibleEventAttributes)
        {
            if (visibleCaseAttributes != null)
            {
                if (visibleEventAttributes != null)
                {
                    VisibleAttributes = visibleEventAttributes.Concat(visibleCaseAttributes);
                    return;
                }

                VisibleCaseAttributes = visibleCaseAttributes;
                return;
            }

            if (visibleEventAttributes != null)
            {
                VisibleEventAttributes = visibleEventAttributes;
            }
        }

        /// <summary>
        /// Always throws, so an EventLog can't be shallow-copied through the GenericAnalysis API.
        /// </summary>
        public override GenericAnalysis MakeShallowCopy()
        {
            throw UnsupportedOperation.Make("MakeShallowCopy is not supported for EventLog objects", "Unsupported operation.");
        }

        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            throw UnsupportedOperation.Make("ShallowCopyFrom is not supported for EventLog objects", "Unsupported operation.");
        }

        /// <summary>
        /// Serializes an EventLog as an object holding only its calcId, for example {"calcId":
        /// ...}. Reading it back always throws. CanConvert matches the exact EventLog type only,
        /// not derived types.
        /// </summary>
        public class JsonConverter : Newtonsoft.Json.JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var c = (ICalcObject)value;
                writer.WriteStartObject();
                writer.WritePropertyName("calcId");
                writer.WriteValue(c.CalcId);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                JsonSerializer serializer)
            {
                throw new NotSupportedException("Reading EventLog objects from JSON is not supported");
            }

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(EventLog);
            }
        }

        /// <summary>
        /// A single case: its data row, its event rows in order, the variation it follows and
        /// optional start and end times. Name reads CaseData[1], so CaseData must hold at least two
        /// items. The id-only constructor leaves CaseData, Events and EventLogInstance null.
        /// </summary>
        public class Case : ICalcObject
        {
            public string Name
            {
                get { return CaseData[1].ToString(); }
            }

            public long Id { get; set; }
            public long VariationId { get; set; }

            public DateTime? StartTime { get; set; }
            public DateTime? EndTime { get; set; }
            public string CalcId => $"Case:{Id}";

            public EventLog EventLogInstance { get; private set; }
            public object[] CaseData;

            /// <summary>
            /// Orders by CalcId text, so "Case:10" sorts before "Case:9". Any object that is not an
            /// ICalcObject, null included, gives -1.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (!(obj is ICalcObject cmObj))
                {
                    return -1;
                }

                return string.Compare(CalcId, cmObj.CalcId, StringComparison.InvariantCulture);
            }

            /// <summary>
            /// Returns seconds between the two times, so 10:00:00 to 10:01:30 gives 90. If either
            /// time is missing it returns 0.
            /// </summary>
            public double Duration
            {
                get
                {
                    if (StartTime != null && EndTime != null)
                    {
                        return (EndTime.Value - StartTime.Value).TotalSeconds;
                    }

                    return 0;
                }
            }

            public List<object[]> Events { get; internal set; }

            public Case(EventLog eventLog, long caseId, object[] caseData, long variationId, List<object[]> events = null)
            {
                EventLogInstance = eventLog;
                Id = caseId;
                CaseData = caseData;
                VariationId = variationId;
                Events = events;
            }

            public Case(long caseId)
            {
                Id = caseId;
            }

            /// <summary>
            /// Shares the source's CaseData array and Events list by reference and copies the
            /// times, so changes to those collections show in both cases.
            /// </summary>
            public Case(Case from, EventLog eventLog)
                : this(eventLog, from.Id, from.CaseData, from.VariationId, from.Events)
            {
                StartTime = from.StartTime;
                EndTime = from.EndTime;
            }

            public override string ToString()
            {
                return CalcId + " " + Name;
            }

            /// <summary>
            /// n is 1-based: each row of the wanted type counts n down, and the row that brings it
            /// to 0 is returned, so n = 2 yields the second such row. With n of 0 or less the
            /// counter never reaches 0, so the result is null. FirstOrDefault stops the scan at the
            /// hit.
            /// </summary>
            public object[] GetNthEventOfType(long eventTypeId, int n)
            {
                return Events.Where(evt =>
                {
                    if ((long) evt[3] == eventTypeId)
                    {
                        return --n == 0;
                    }

                    return false;
                }).FirstOrDefault();
            }

            /// <summary>
            /// Finds the n-th (0-based) direct step from one event type to the next, counting only
            /// adjacent rows. A null or 0 from id means case start: the result is non-null only if
            /// n is 0 and the first row has the to type. A null or 0 to id means case end, handled
            /// the same way with the last row. Returns null when both ids are null or the case has
            /// no events.
            /// </summary>
            public Tuple<object[], object[]> GetNthFlow(long? fromEventTypeId, long? toEventTypeId, long? n)
            {
                if ((fromEventTypeId == null && toEventTypeId == null) || (Events == null || Events.Count == 0))
                {
                    return null;
                }

                long? startEvent = null;
                long? endEvent = null;

                int currentEvent = -1;
                n = n ?? 0;
                if ((fromEventTypeId ?? 0) == 0)
                {
                    if (n == 0 && (long?)Events[0][3] == toEventTypeId)
                    {
                        return new Tuple<object[], object[]>(null, Events[0]);
                    }

                    return null;
                }
                else if ((toEventTypeId ?? 0) == 0)
                {
                    if (n == 0 && (long?) Events[Events.Count - 1][3] == fromEventTypeId)
                    {
                        return new Tuple<object[], object[]>(Events[Events.Count - 1], null);
                    }

                    return null;
                }

                // startEvent holds the index of the previous row only if that row had the from
                // type; any other row clears it. Trace for types A,B,A,B with A to B and n = 1:
                // index 1 matches and n drops to 0. Index 3 matches with n = 0, so the pair (row
                // 2, row 3) is returned.
                foreach (var evt in Events)
                {
                    currentEvent++;
                    long? eventType = (long?) evt[3];
                    if (startEvent != null)
                    {
                        if (eventType == toEventTypeId)
                        {
                            if (n-- <= 0)
                            {
                                endEvent = currentEvent;
                                break;
                            }
                        }
                    }

                    if (eventType == fromEventTypeId)
                    {
                        startEvent = currentEvent;
                    }
                    else
                    {
                        startEvent = null;
                    }
                }

                if (endEvent != null)
                {
                    return new Tuple<object[], object[]>(Events[(int)startEvent.Value],
                        Events[(int)endEvent.Value]);
                }

                return null;
            }

            /// <summary>
            /// Asks the owning log where this attribute sits in the case value rows, then reads
            /// this case's row. The out flag tells a missing attribute apart from an existing
            /// attribute whose value is null.
            /// </summary>
            public object GetCaseAttributeValue(long attributeTypeId, out bool attributeExists)
            {
                var arrayIndex = EventLogInstance.GetArrayIndexOfCaseAttribute(attributeTypeId);
                attributeExists = arrayIndex != null;
                if (arrayIndex == null)
                {
                    return null;
                }

                return EventLogInstance.CaseAttributeValueDictionary[Id][arrayIndex.Value];
            }

            public object GetCaseAttributeValue(string attributeTypeName, out bool attributeExists)
            {
                var arrayIndex = EventLogInstance.GetArrayIndexOfCaseAttribute(attributeTypeName);
                attributeExists = arrayIndex != null;
                // Like the id overload, this returns null only when the attribute does not
                // exist.
                if (arrayIndex != null)
                {
                    return EventLogInstance.CaseAttributeValueDictionary[Id][arrayIndex.Value];
                }

                return null;
            }

            /// <summary>
            /// Takes the other case's event list by reference only when it has one. It copies the
            /// variation only when this case's VariationId is 0, which is treated as unset.
            /// </summary>
            public void MergeFrom(Case from)
            {
                if (from.Events != null)
                {
                    Events = from.Events;
                }

                if (VariationId == 0)
                {
                    VariationId = from.VariationId;
                }
            }

            /// <summary>
            /// Maps the flow keys of this case's variation to Flow objects from the owning log.
            /// Distinct drops repeated keys, which a path produces when it repeats the same step.
            /// The mapping is lazy.
            /// </summary>
            public IEnumerable<Flow> GetFlows()
            {
                return ((Variation)EventLogInstance.Variations[VariationId]).GetFlowKeys().Distinct()
                    .Select(item => EventLogInstance.Flows[item]);
            }
        }

        /// <summary>
        /// An ordered path of event type ids. CalcId wraps the short path string as
        /// "Variation:#.&lt;path&gt;.#". It compares the same way Case does.
        /// </summary>
        public class Variation : ICalcObject, IVariation
        {
            public long Id { get; set; }
            public string CalcId => "Variation:" + PathString;
            public EventLog EventLogInstance { get; }

            public int CompareTo(object obj)
            {
                if (!(obj is ICalcObject cmObj))
                {
                    return -1;
                }

                return string.Compare(CalcId, cmObj.CalcId, StringComparison.InvariantCulture);
            }

            public IList<long> EventTypeIds { get; set; }

            public string PathString
            {
                get { return "#." + ShortPathString + ".#"; }
            }

            public string ShortPathString { 
                get
                {
                    return VariationCore.BuildPathString(EventTypeIds, false, false);
                }
            }

            /// <summary>
            /// Computed by the owning log on every access; it is not stored.
            /// </summary>
            public long CaseCount => GetCaseCount();

            private long GetCaseCount()
            {
                return EventLogInstance.GetCaseCountFromVariation(Id);
            }

            public int InvertOrder(int order)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Replaces the path with a new reversed List rather than reversing in place, so a list
            /// shared by another holder stays as it was.
            /// </summary>
            public void InvertPath()
            {
                EventTypeIds = EventTypeIds.Reverse().ToList();
            }

            /// <summary>
            /// Emits one key from the start to the first type, one per adjacent pair, and one from
            /// the last type to the end. Path [A,B,C] gives (null,A), (A,B), (B,C), (C,null), four
            /// keys, which is always Count + 1. An empty path fails at EventTypeIds[0].
            /// </summary>
            public IEnumerable<long> GetFlowKeys()
            {
                List<long> ret = new List<long>() {Flow.GetKey(null, EventTypeIds[0])};

                for (int i = 0; i < EventTypeIds.Count; i++)
                {
                    ret.Add(Flow.GetKey(EventTypeIds[i],
                        i >= EventTypeIds.Count - 1 ? (long?) null : EventTypeIds[i + 1]));
                }

                return ret;
            }

            /// <summary>
            /// Stores the given list itself without copying; CreateCopy copies it with ToList so
            /// the two variations don't share one path.
            /// </summary>
            public Variation(EventLog eventLog, long variationId, IList<long> _variationPathCollection)
            {
                EventLogInstance = eventLog;
                Id = variationId;
                EventTypeIds = _variationPathCollection;
            }

            public Variation(IVariation from, EventLog eventLog) : this(eventLog, from.Id, from.EventTypeIds)
            {
            }

            public IVariation CreateCopy()
            {
                return new Variation(EventLogInstance, Id, EventTypeIds.ToList());
            }

            /// <summary>
            /// Resolves names through the eventLog argument rather than EventLogInstance unless
            /// names are passed in. Names that are passed in must follow the path order.
            /// </summary>
            public string GetEventTypeString(EventLog eventLog, IEnumerable<string> eventTypeNames = null)
            {
                if (eventTypeNames == null)
                {
                    eventTypeNames = eventLog.GetEventTypeNamesByIds(EventTypeIds);
                }

                return VariationCore.BuildPathString(eventTypeNames, true, true);
            }

            public override string ToString()
            {
                return CalcId;
            }

            /// <summary>
            /// Requires EventTypeIds to be a List&lt;long&gt;; any other IList implementation makes
            /// the cast throw.
            /// </summary>
            public void OptimizeObjectMemoryUsage()
            {
                ((List<long>) EventTypeIds).TrimExcess();
            }
        }

        public partial class PreProcessTaskResult
        {
            /// <summary>
            /// _prevCostCaseId and _prevCaseCost cache the last case cost. A repeated call for the
            /// same case id skips the lookup, and a different id replaces the cached value.
            /// </summary>
            private EventLog _eventLog;
            private long? _prevCostCaseId;
            private double? _prevCaseCost;
            private List<long> _variationPathCollection;
            private Dictionary<long, int> _flowOccurrences;

            /// <summary>
            /// Positions of the cost value in a case value row and in an event row; null means
            /// there is no cost value to read.
            /// </summary>
            private long? CaseCostArrayIndex;
            private long? EventCostArrayIndex;


            private bool ProcessVariations;
            private bool ProcessFlowchartCosts;
            private bool ProcessFlowchart;
            private bool ProcessCaseEvents;
            private bool ProcessCases;
            private bool ProcessFlowOccurrences;

            public IDictionary<long, HashSet<long>> EventTypeIdToVariationIdsMap =
                new Dictionary<long, HashSet<long>>();

            public IDictionary<long, EventType> EventTypes = new Dictionary<long, EventType>();
            public IDictionary<long, Variation> Variations = new Dictionary<long, Variation>();
            public IDictionary<long, Flow> Flows = new Dictionary<long, Flow>();
            public IDictionary<long, Case> Cases { get; private set; } = new Dictionary<long, Case>();

            /// <summary>
            /// Decodes the requested work into flags. The &amp; tests are true if any bit of the
            /// mask is set, while HasFlag needs all of its bits. Case processing is also turned on
            /// whenever variations are requested. EventCostArrayIndex keeps null as null and
            /// otherwise converts the log's value to long?.
            /// </summary>
            public PreProcessTaskResult(EventLog eventLog, PreProcessTypes types)
            {
                _eventLog = eventLog;

                ProcessVariations = (types & PreProcessTypes.Variations) != 0;
                ProcessFlowchartCosts = types.HasFlag(PreProcessTypes.FlowchartCosts);
                ProcessFlowchart = types.HasFlag(PreProcessTypes.FlowsAndEventTypes);
                ProcessCaseEvents = types.HasFlag(PreProcessTypes.CaseEvents);
                ProcessCases = ProcessVariations || (types & PreProcessTypes.CaseObjectRelated) != 0;
                ProcessFlowOccurrences = (types & PreProcessTypes.FlowOccurrences) != 0;

                CaseCostArrayIndex = _eventLog.CaseCostArrayIndex;
                EventCostArrayIndex = _eventLog.EventCostArrayIndex == null
                    ? null
                    : (long?)_eventLog.EventCostArrayIndex;
            }

            /// <summary>
            /// Returns null when there is no cost position or the stored value fails IsNumber;
            /// otherwise it returns the value converted to double. The cache means a run of calls
            /// for one case reads the dictionary only once.
            /// </summary>
            private double? GetCaseCost(long caseId)
            {
                if (CaseCostArrayIndex == null)
                {
                    return null;
                }

                if (_prevCostCaseId == null || _prevCostCaseId.Value != caseId)
                {
                    long index = CaseCostArrayIndex.Value;
                    _prevCaseCost = _eventLog.CaseAttributeValueDictionary[caseId][index]
                        .IsNumber()
                        ? (double?)Convert.ToDouble(_eventLog.CaseAttributeValueDictionary[caseId][index])
                        : null;
                    _prevCostCaseId = caseId;
                }

                return _prevCaseCost;
            }

            /// <summary>
            /// Reads the cost slot of the event row directly, with no cache. A null or non-numeric
            /// value gives null; otherwise it returns the value converted to double.
            /// </summary>
            private double? GetEventCost(object[] evt)
            {
                if (EventCostArrayIndex == null)
                {
                    return null;
                }

                long index = EventCostArrayIndex.Value;
                var obj = evt[index];

                if (obj == null || !obj.IsNumber())
                {
                    return null;
                }

                return (double)Convert.ToDouble(evt[index]);
            }
        }
    }
}
