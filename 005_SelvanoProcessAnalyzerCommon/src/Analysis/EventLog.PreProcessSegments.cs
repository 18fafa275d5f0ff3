/*
 * Turns an ordered run of event rows into process-mining aggregates: per-event-type counts and
 * costs, flows between consecutive event types, cases with start and end times and event lists,
 * and variations. ProcessSegment walks the rows once, updating event-type totals and passing each
 * adjacent pair of rows to AddFlow. AddFlow detects a case boundary by a change of case id and
 * splits it into an end flow and a start flow. The Process* flags choose which aggregates are
 * built, and per-case state such as occurrence counters and the variation path is kept in fields
 * reset at segment or case start. EventTypeAnalysis defines the activities result table, its
 * column SQL types, and its settings and shallow-copy behaviour.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Core.InMemory;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Functions = Selvano.Utils.Functions;
using Selvano.Utils;
using Selvano.Utils.Calc;
namespace Selvano.ProcessAnalyzer.Common.Analysis {
    public partial class EventLog {
        public partial class PreProcessTaskResult {
            /// <summary>
            /// Records the transition from fromEvt to toEvt, where a null side marks the start or
            /// end of a case. Rows are read as [2] case id, [3] event type id and [4] timestamp.
            /// index is the position of toEvt in segment, and startOfCaseIndex is the first row of
            /// the current case, moved forward when a case boundary is crossed.
            /// </summary>
            void AddFlow(List<object[]> segment, int index, ref int startOfCaseIndex, object[] fromEvt, long? fromCaseId, object[] toEvt, long? toCaseId) {
                // Case start: the Case is stored by case id, so if a case id appears again later
                // in a separate run, the later run replaces the earlier Case.
                if (fromEvt == null) {
                    var caseId = toCaseId.GetValueOrDefault();
                    var variationId = ProcessVariations ? _eventLog.CaseIdToVariationIdMap[caseId] : 0;
                    if (ProcessCases || ProcessCaseEvents) {
                        var @case = new Case(_eventLog, caseId, _eventLog.CaseAttributeValueDictionary[caseId], variationId);
                        Cases[caseId] = @case;
                        @case.StartTime = (DateTime?)toEvt?[4];
                    }
                    // Occurrence counters are per case, so they restart at each case start.
                    if (ProcessFlowOccurrences) {
                        _flowOccurrences.Clear();
                    }
                    if (ProcessVariations) {
                        // Only the first case seen for a variation gets a path list; for later
                        // cases it stays null, so ProcessSegment appends nothing for them.
                        if (Variations.ContainsKey(variationId)) {
                            _variationPathCollection = null;
                        } else {
                            _variationPathCollection = new List<long>();
                            Variations[variationId] = new Variation(_eventLog, variationId, _variationPathCollection);
                        }
                    }
                } else if (toEvt == null) {
                    // Case end: the case's events are the rows from startOfCaseIndex up to but
                    // excluding index, e.g. start 3 and index 7 give rows 3 to 6.
                    if (ProcessCases || ProcessCaseEvents) {
                        var @case = Cases[fromCaseId.Value];
                        @case.EndTime = (DateTime?)fromEvt[4];
                        if (ProcessCaseEvents) {
                            @case.Events = segment.GetRange(startOfCaseIndex, index - startOfCaseIndex);
                        }
                    }
                }
                // Adjacent rows from different cases are split into a start flow for the new case
                // and an end flow for the old one. The end call still sees the old
                // startOfCaseIndex, which is moved to the new case's first row only afterwards.
                if (fromCaseId != null && toCaseId != null && fromCaseId != toCaseId) {
                    AddFlow(segment, index, ref startOfCaseIndex, null, null, toEvt, toCaseId);
                    AddFlow(segment, index, ref startOfCaseIndex, fromEvt, fromCaseId, null, null);
                    startOfCaseIndex = index;
                } else if (ProcessFlowchart || ProcessFlowOccurrences || ProcessFlowchartCosts) {
                    // Event type id 0 stands for the virtual start or end, so start flows use key
                    // (0, type) and end flows use key (type, 0).
                    var fromEventTypeId = fromEvt != null ? (long)fromEvt[3] : 0L;
                    var toEventTypeId = toEvt != null ? (long)toEvt[3] : 0L;
                    var key = Flow.GetKey(fromEventTypeId, toEventTypeId);
                    var caseId = fromCaseId ?? toCaseId.GetValueOrDefault();
                    double caseCost = 0.0, eventCost = 0.0;
                    double? fromEventCost = null, toEventCost = null;
                    if (ProcessFlowchartCosts) {
                        caseCost = GetCaseCost(caseId).GetValueOrDefault();
                        fromEventCost = fromEvt == null ? (double?)null : GetEventCost(fromEvt).GetValueOrDefault();
                        toEventCost = toEvt == null ? (double?)null : GetEventCost(toEvt).GetValueOrDefault();
                        // A missing side falls back to the other side's cost, so the flow cost is
                        // the smaller of the two, or the single one for start and end flows: from
                        // 3 and to 7 give 3, and from 5 with no to gives 5.
                        eventCost = Math.Min(fromEventCost ?? toEventCost.GetValueOrDefault(), toEventCost ?? fromEventCost.GetValueOrDefault());
                    }
                    var unique = false;
                    Flow flow;
                    if (Flows.TryGetValue(key, out flow)) {
                        ++flow.TotalCount;
                        flow.TotalCost += caseCost + eventCost;
                        flow.CaseCost += caseCost;
                        flow.EventCost += eventCost;
                        flow.FromEventCost += fromEventCost ?? 0.0;
                        flow.ToEventCost += toEventCost ?? 0.0;
                        // Unique figures count each case once per flow: a case passing A to B
                        // twice adds 2 to TotalCount but only 1 to UniqueCount.
                        if (flow.CaseIdsHash.Add(caseId)) {
                            unique = true;
                            ++flow.UniqueCount;
                            flow.UniqueCost += caseCost + eventCost;
                        }
                    } else {
                        unique = true;
                        flow = new Flow(_eventLog, new HashSet<long>()) {
                            TotalCost = caseCost + eventCost, TotalCount = 1, UniqueCost = caseCost + eventCost,
                            UniqueCount = 1
                        };
                        flow.CaseCost = caseCost;
                        flow.EventCost = eventCost;
                        flow.FromEventCost = fromEventCost ?? 0.0;
                        flow.ToEventCost = toEventCost ?? 0.0;
                        flow.CaseIds.Add(caseId);
                        Flows[key] = flow;
                        // Endpoint event types are looked up in EventTypes, which ProcessSegment
                        // fills for each row before passing it here.
                        var fromType = fromEventTypeId != 0 ? EventTypes[fromEventTypeId] : null;
                        var toType = toEventTypeId != 0 ? EventTypes[toEventTypeId] : null;
                        flow.SetFromTo(fromType, toType);
                    }
                    // Durations are kept only for flows between two real events; a missing
                    // timestamp is read as DateTime.MinValue.
                    if (toEventTypeId != 0) {
                        if (fromEventTypeId != 0) {
                            var fromTime = fromEvt != null ? (DateTime?)fromEvt[4] ?? DateTime.MinValue : DateTime.MinValue;
                            var toTime = toEvt != null ? (DateTime?)toEvt[4] ?? DateTime.MinValue : DateTime.MinValue;
                            // Duration in seconds, e.g. 10:00:00 to 10:02:30 gives 150, and the
                            // weighted sum then adds 150 times the case cost plus event cost.
                            var difference = toTime.Subtract(fromTime).TotalSeconds;
                            flow.PreProcessDurations.Add(difference);
                            flow.AddWeightedDurationSum(difference * (caseCost + eventCost));
                            if (unique)
                                flow.PreProcessUniqueDurations.Add(difference);
                            if (ProcessFlowOccurrences) {
                                // j numbers repeated passes of the same flow within a case from 0,
                                // e.g. the third A to B in one case gets 2.
                                if (!_flowOccurrences.TryGetValue(key, out var j)) j = -1;
                                flow.Occurrences.Add(new Flow.FlowOccurrence(flow, fromEvt, toEvt, ++j, caseId));
                                _flowOccurrences[key] = j;
                            }
                        } else if (ProcessFlowOccurrences) {
                            flow.Occurrences.Add(new Flow.FlowOccurrence(flow, fromEvt, toEvt, 0, caseId));
                        }
                    } else if (fromEventTypeId != 0 && ProcessFlowOccurrences) {
                        flow.Occurrences.Add(new Flow.FlowOccurrence(flow, fromEvt, toEvt, 0, caseId));
                    }
                }
            }
            /// <summary>
            /// Rows of a case must be adjacent, since a case boundary is only seen where the case
            /// id changes between neighbouring rows.
            /// </summary>
            public void ProcessSegment(IEnumerable<object[]> segmentEnum) {
                // Materialised so AddFlow can take index ranges for the case event lists.
                var segment = segmentEnum.ToList();
                // Per-segment state is reset so nothing carries over from a previously processed
                // segment.
                _prevCostCaseId = null;
                _prevCaseCost = null;
                _variationPathCollection = null;
                _flowOccurrences = new Dictionary<long, int>();
                object[] prevEvt = null;
                long? prevCaseId = null;
                var startOfCaseIndex = 0;
                segment.Each(
                    (evt, index) => {
                        long? eventType = null;
                        var caseId = (long)evt[2];
                        if (ProcessFlowchart || ProcessFlowOccurrences || ProcessFlowchartCosts) {
                            eventType = (long)evt[3];
                            // Costs are computed only when cost processing is on; otherwise every
                            // cost total stays 0.
                            double caseCost = ProcessFlowchartCosts ? GetCaseCost(caseId).GetValueOrDefault() : 0.0,
                            eventCost = ProcessFlowchartCosts ? GetEventCost(evt).GetValueOrDefault() : 0.0;
                            if (EventTypes.TryGetValue(eventType.Value, out var et)) {
                                ++et.Count;
                                et.CaseCost += caseCost;
                                et.EventCost += eventCost;
                                if (ProcessFlowchart || ProcessFlowchartCosts) {
                                    // BuildTimeCaseIds makes UniqueCount and the unique costs
                                    // count each case once per event type.
                                    if (et.BuildTimeCaseIds.Add(caseId)) {
                                        ++et.UniqueCount;
                                        et.UniqueCaseCost += caseCost;
                                        et.UniqueEventCost += eventCost;
                                    }
                                }
                            } else {
                                // A new event type starts with this row counted once, both as
                                // total and as unique.
                                et = new EventType(_eventLog, _eventLog.ModelInformation.ModelId, eventType.Value,
                                    _eventLog.EventTypeNames[eventType.Value]) {
                                    Count = 1, UniqueCount = 1, StartCount = 0,
                                    EventCost = eventCost, UniqueEventCost = eventCost, CaseCost = caseCost,
                                    UniqueCaseCost = caseCost
                                };
                                if (ProcessFlowchart || ProcessFlowchartCosts) {
                                    et.BuildTimeCaseIds.Add(caseId);
                                }
                                EventTypes[eventType.Value] = et;
                            }
                        }
                        // The first row has no predecessor, so this call opens its case with a
                        // start flow.
                        AddFlow(segment, index, ref startOfCaseIndex, prevEvt, prevCaseId, evt, caseId);
                        // Appended after AddFlow, which sets up the path list when this row starts
                        // a new case, so the case's first row is included.
                        if (_variationPathCollection != null)
                            _variationPathCollection.Add(eventType ?? (long)evt[3]);
                        prevEvt = evt;
                        prevCaseId = caseId;
                    });
                // Closes the last case with an end flow; passing segment.Count makes its event
                // list run to the last row. An empty segment skips this.
                if (prevEvt != null) {
                    AddFlow(segment, segment.Count, ref startOfCaseIndex, prevEvt, prevCaseId, null, null);
                }
            }
        }
    }
    /// <summary>
    /// The data contract namespace is part of the serialized form, so changing it breaks reading
    /// data written with the old one.
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class EventTypeAnalysis : AnalysisRowData {
        /// <summary>
        /// When initializeContent is false the table is left unset, as MakeShallowCopy does before
        /// copying from another instance.
        /// </summary>
        public EventTypeAnalysis(ICoreInterface core, bool initializeContent, Translator translator, ObjectCounts objectCounts, IDictionary<string,string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null) : base(core, translator, AnalysisType.EventTypes, objectCounts, Functions.GetSafeParameters(parameters), childAnalyses) {
            if (initializeContent) {
                Contents = InitializeDataTable();
            }
        }
        public EventTypeAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis) : base(core, analysis) {}
        /// <summary>
        /// Without source values, the settings are built from the default translator.
        /// </summary>
        public override AnalysisSettings CreateParameterContainer(IDictionary<string,string> copyFrom = null) {
            return copyFrom != null
                   ? new EventTypeAnalysisSettings(copyFrom)
                   : new EventTypeAnalysisSettings(Translator.GetDefaultTranslator());
        }
        /// <summary>
        /// Pairs column captions with SQL types by position: the first eight match the fixed
        /// columns built in InitializeDataTable, and any further ones, such as the optional
        /// relative start pair, are FLOAT.
        /// </summary>
        protected override IList<Tuple<string,string>> GetColumnDatabaseTypes() {
            var cols = Contents.Columns;
            var c = 0;
            var types = new List<Tuple<string,string>> {
                new Tuple<string, string>(cols[c++].Caption, "NVARCHAR(440)"), // Name
                new Tuple<string, string>(cols[c++].Caption, "BIGINT"), // Id
                new Tuple<string, string>(cols[c++].Caption, "INT"), // Count
                new Tuple<string, string>(cols[c++].Caption, "INT"), // Unique count
                new Tuple<string, string>(cols[c++].Caption, "FLOAT"), // Event cost
                new Tuple<string, string>(cols[c++].Caption, "FLOAT"), // Unique event cost
                new Tuple<string, string>(cols[c++].Caption, "FLOAT"), // Case cost
                new Tuple<string, string>(cols[c++].Caption, "FLOAT") // Unique case cost
            };
            for (; c < cols.Count; ++c)
                types.Add(new Tuple<string, string>(cols[c].Caption, "FLOAT"));
            return types;
        }
        /// <summary>
        /// Also stores the parsed settings in Settings; ShowRelativeStart adds two columns after
        /// the fixed eight.
        /// </summary>
        private SimpleDataTable InitializeDataTable() {
            var settings = new EventTypeAnalysisSettings(Parameters);
            Settings = settings;
            var dataTable = new SimpleDataTable(Translate("Activities"));
            dataTable.AddColumn(Translate("Name"), ColumnSortMode.SortableAscending, false, false, false, null, false, "NVARCHAR(440)");
            dataTable.AddColumn(Translate("Id"), ColumnSortMode.SortableAscending, false, true, false, null, false, "BIGINT");
            dataTable.AddColumn(Translate("Count"), ColumnSortMode.SortableDescending, false, false, false, null, false, "INT");
            dataTable.AddColumn(Translate("Unique Count"), ColumnSortMode.SortableAscending, false, false, false, null, false, "INT");
            dataTable.AddColumn(Translate("Event Cost"), ColumnSortMode.SortableAscending, false, false, false, null, false, "FLOAT");
            dataTable.AddColumn(Translate("Unique Event Cost"), ColumnSortMode.SortableAscending, false, false, false, null, false, "FLOAT");
            dataTable.AddColumn(Translate("Case Cost"), ColumnSortMode.SortableAscending, false, false, false, null, false, "FLOAT");
            dataTable.AddColumn(Translate("Unique Case Cost"), ColumnSortMode.SortableAscending, false, false, false, null, false, "FLOAT");
            if (settings.ShowRelativeStart) {
                dataTable.AddColumn(Translate("Relative Start"), ColumnSortMode.SortableAscending, false, false, false, 2, true, "FLOAT");
                dataTable.AddColumn(Translate("Relative Start Std. Deviation"), ColumnSortMode.SortableAscending, false, false, false, 3, true, "FLOAT");
            }
            return dataTable;
        }
        /// <summary>
        /// Built without content and then filled in by ShallowCopyFrom.
        /// </summary>
        public override GenericAnalysis MakeShallowCopy() {
            var result = new EventTypeAnalysis(Core, false, Translator, ObjectCounts, Parameters);
            result.ShallowCopyFrom(this);
            return result;
        }
        protected override void ShallowCopyFrom(GenericAnalysis other) {
            base.ShallowCopyFrom(other);
            var a = (EventTypeAnalysis)other;
            // Parameters are rebuilt from the source's as a new EventTypeAnalysisSettings object.
            Parameters = new EventTypeAnalysisSettings(a.Parameters);
        }
    }
}
