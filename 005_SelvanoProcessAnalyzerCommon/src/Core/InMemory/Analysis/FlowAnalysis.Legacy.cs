/*
 * Builds the legacy flow analysis table. Settings come from the parameters. Each event-log flow,
 * or only the focus flow, is checked against a volume threshold in ProcessFlow and becomes one or
 * more result rows. When benchmarking attributes, all-occurrence mode or a focus occurrence is
 * active, the flow's occurrences are grouped by attribute values into temporary flows whose
 * durations and costs are rebuilt. Otherwise the flow is passed through UpdateFlow and emitted
 * directly. startCounts and endCounts collect per-group volumes under the same hash key stored
 * with each row, and UpdateSuccessorAndPredecessorProbability later divides by them before the
 * rows are sorted into the result.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis
{
    internal partial class FlowAnalysis
    {
        /// <summary>
        /// Returns the raw flow result when the ForceAnalysisResultType parameter is non-zero, and
        /// the tabular conversion otherwise.
        /// </summary>
        internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, global::Selvano.Utils.Translator translator, IDictionary<string, string> parameters)
        {
            // Initialize result object
            var settings = new FlowAnalysisSettings(parameters, false);
            var objectCounts = new global::Selvano.Utils.ObjectCounts(eventLog.ObjectCounts);
            var result = new Selvano.ProcessAnalyzer.Common.Analysis.FlowAnalysis(core, true, translator, objectCounts, parameters, null);

            // Each entry pairs a row with its group hash key. Later the rows are sorted by volume
            // (column 8) descending, then From name, To name and occurrence ascending, then
            // weighted duration, average duration, successor and predecessor probability
            // descending.
            var resultTable = new List<Tuple<string, object[]>>();
            // Consolidated mode reads UniqueCount instead of TotalCount and splits a flow's
            // occurrences into separate rows by occurrence number.
            bool showAllOccurence = settings.TransitionType == GraphAnalysisSettings.TransitionTypeType.AllTransitionsConsolidated;
            bool averageCost = settings.Cost == GraphAnalysisSettings.CostType.Average;
            int? eventCostArrayIndex = null;

            //Array
            if (eventLog.EventCostArrayIndex.HasValue) eventCostArrayIndex = eventLog.EventCostArrayIndex.Value;

            // Flows whose volume is below this are dropped. For example, 0.05 × 200 visible cases
            // gives 10, so a flow counted 9 times produces no row. If the product is null, the
            // comparison in ProcessFlow is false and nothing is dropped.
            var minFlowVolume = settings.MinTransitionPercentage * objectCounts.NVisibleCases;

            // Outer key is a group hash key. Inner key is the From event type id, with 0 standing
            // for START. The value is the summed volume. endCounts has the same shape, keyed by
            // the To id, with 0 for END.
            Dictionary<string, Dictionary<long, int>> startCounts = new Dictionary<string, Dictionary<long, int>>();
            Dictionary<string, Dictionary<long, int>> endCounts = new Dictionary<string, Dictionary<long, int>>();

            // Filter information about starting view in benchmarking.
            var benchmarkFilterName = string.Empty;
            if (settings.BenchmarkingViews) benchmarkFilterName = core.ViewCache.Get(settings.ModelViewId).GetPrettyName(translator);
            // "(blank)" replaces a null attribute value in output rows only when that benchmarking
            // kind is enabled; otherwise null is passed on.
            var benchmarkingCaseAttributeNullValue = settings.BenchmarkingCaseAttributes ? "(blank)" : null;
            var benchmarkingEventAttributeNullValue = settings.BenchmarkingEventAttributes ? "(blank)" : null;
            var benchmarkingEndEventAttributeNullValue = settings.BenchmarkingEndEventAttributes ? "(blank)" : null;

            // An index of 0 means the attribute kind is off, and every later step tests for != 0.
            var benchmarkingCaseAttributeIndex = settings.BenchmarkingCaseAttributes 
                ? GetBenchmarkingCaseAttributeIndex(eventLog, settings.SelectedBenchmarkCaseAttributes.ToList()) : 0;
            var benchmarkingEventAttributeIndex = settings.BenchmarkingEventAttributes 
                ? GetBenchmarkingEventAttributeIndex(eventLog, "Start Event", settings.SelectedBenchmarkStartEventAttributes.ToList()) : 0;
            var benchmarkingEndEventAttributeIndex = settings.BenchmarkingEndEventAttributes
                ? GetBenchmarkingEventAttributeIndex(eventLog, "End Event", settings.SelectedBenchmarkEndEventAttributes.ToList()) : 0;

            var selections = new ObjectSelection(settings);

            var focusTransition = selections.FocusTransition;

            // With a focus transition only the single flow returned by GetFocusFlow is processed;
            // if it returns null, the table stays empty.
            if (focusTransition != null)
            {
                var f = eventLog.GetFocusFlow(focusTransition);
                if (f != null)
                {
                    ProcessFlow(eventLog, showAllOccurence, f, minFlowVolume, settings, benchmarkFilterName, eventCostArrayIndex, averageCost, benchmarkingCaseAttributeIndex, benchmarkingCaseAttributeNullValue, benchmarkingEventAttributeIndex, benchmarkingEventAttributeNullValue, benchmarkingEndEventAttributeIndex, benchmarkingEndEventAttributeNullValue, resultTable, startCounts, endCounts);
                }
            }
            else
            {
                foreach (var flow in eventLog.Flows)
                {
                    // After this loop, probabilities are recomputed from startCounts and endCounts
                    // only if benchmarking, consolidated occurrences or a focus occurrence is
                    // active; otherwise rows keep the flow's own SuccessorProbability and
                    // PredecessorProbability.
                    ProcessFlow(eventLog, showAllOccurence, flow.Value, minFlowVolume, settings, benchmarkFilterName, eventCostArrayIndex, averageCost, benchmarkingCaseAttributeIndex, benchmarkingCaseAttributeNullValue, benchmarkingEventAttributeIndex, benchmarkingEventAttributeNullValue, benchmarkingEndEventAttributeIndex, benchmarkingEndEventAttributeNullValue, resultTable, startCounts, endCounts);
                }
            }

            // DEV-14617 also benchmarking attributes counts need to get calculated
            if (settings.BenchmarkingCaseAttributes || settings.BenchmarkingEventAttributes ||
                settings.BenchmarkingEndEventAttributes || showAllOccurence || focusTransition?.Item3 != null)
                UpdateSuccessorAndPredecessorProbability(eventLog, resultTable, startCounts, endCounts);

            // Order result table and copy values into result content.
            var sortedResults = new List<object[]>(resultTable
                 .OrderByDescending(item => item.Item2[8])
                 .ThenBy(item => item.Item2[0])
                 .ThenBy(item => item.Item2[1])
                 .ThenBy(item => item.Item2[4])
                 .ThenByDescending(item => item.Item2[14])
                 .ThenByDescending(item => item.Item2[12])
                 .ThenByDescending(item => item.Item2[9])
                 .ThenByDescending(item => item.Item2[10])
                 .Select(item => item.Item2));

            // Use sorted table as final values.
            result.Contents.Rows = sortedResults;

            // Legacy
            if (global::Selvano.Utils.Functions.GetParameterValue(result.Parameters, "ForceAnalysisResultType", 0, true) != 0)
                return result;

            return result.ConvertToTabularResult();
        }

        /// <summary>
        /// Emits rows for one flow into resultTable and adds its volumes to startCounts and
        /// endCounts. The grouped path builds one merged temporary flow per distinct main key. The
        /// plain path emits the original flow once under the all-null hash key.
        /// </summary>
        private static void ProcessFlow(EventLog eventLog, bool showAllOccurence, Flow flow, double? minFlowVolume, FlowAnalysisSettings settings, string benchmarkFilterName, int? eventCostArrayIndex, bool averageCost, int benchmarkingCaseAttributeIndex, string benchmarkingCaseAttributeNullValue, int benchmarkingStartEventAttributeIndex, string benchmarkingEventAttributeNullValue, int benchmarkingEndEventAttributeIndex, string benchmarkingEndEventAttributeNullValue, List<Tuple<string, object[]>> resultTable, Dictionary<string, Dictionary<long, int>> startCounts, Dictionary<string, Dictionary<long, int>> endCounts)
        {
            // The volume compared with the threshold follows the same mode choice used for the
            // row's count column.
            var minFlowVolumeThreshold = showAllOccurence ? flow.UniqueCount : flow.TotalCount;

            // Apply threshold filtering
            if (minFlowVolumeThreshold < minFlowVolume) return;

            #region Add Flow Values to result
            //Normal new flow
            var flowFromNull = flow.From == null;
            // A null From marks a transition from START and a null To a transition to END, so only
            // one event of each occurrence can be read.
            var flowToNull = flow.To == null;

            var selections = new ObjectSelection(settings);

            var focusTransition = selections.FocusTransition;

            // Item3 is a 1-based occurrence number; when it is set, only that occurrence of the
            // flow is kept.
            var flowIsFocusTransitionOrInFocusPath = focusTransition != null && focusTransition.Item3.HasValue;

            //Benchmarking needed... need to update the flow temp with the attribute values... AND Attribute indexes were defined || Occurrent are selected for all events
            if ((benchmarkingCaseAttributeIndex != 0 || benchmarkingStartEventAttributeIndex != 0 ||
                  benchmarkingEndEventAttributeIndex != 0 ||
                  showAllOccurence && !(flowToNull || flowFromNull)) || flowIsFocusTransitionOrInFocusPath
            )
            {
                // Maps each main key to the attribute values it was built from and the temporary
                // flow that accumulates every matching occurrence.
                var flowCollection = new Dictionary<string, Tuple<BenchmarkValues, Flow>>();

                //DEV-10098: Also include step "From -> START" and "END -> To"
                foreach (var oneFlow in flow.GetOccurrences(null))
                {
                    if (flowIsFocusTransitionOrInFocusPath)
                    {
                        // Occurrence is 0-based here, so focus Item3 = 2 keeps only occurrences
                        // with Occurrence 1.
                        if (oneFlow.Occurrence != (focusTransition.Item3.Value - 1L)) continue;
                    }

                    BenchmarkValues keyValues;
                    // Rows are grouped by the keys of the chosen attribute values, plus the
                    // occurrence when repeats are split, so equal attribute values share one
                    // merged flow.
                    var mainKey = CreateMainKey(eventLog, flowFromNull, flowToNull, oneFlow,
                        flowIsFocusTransitionOrInFocusPath || showAllOccurence, benchmarkingCaseAttributeIndex,
                        benchmarkingStartEventAttributeIndex, benchmarkingEndEventAttributeIndex, out keyValues);

                    // Duration (in seconds)
                    var duration = (!flowToNull && !flowFromNull) ? ((DateTime)oneFlow.To[4] - (DateTime)oneFlow.From[4]).TotalSeconds : 0.0;
                    // Costs
                    double fromCost;
                    double toCost;
                    double evtCost;
                    // Case cost is the whole case's cost. The out values are the event costs read
                    // from the From and To events, plus the chosen event cost.
                    var caseCost = GetCostOfOneOccurence(eventLog, eventCostArrayIndex, oneFlow, flowFromNull, flowToNull, out evtCost, out fromCost, out toCost);

                    // Add flow to temporary collection.
                    if (!flowCollection.TryGetValue(mainKey, out var fV))
                    {
                        // The first occurrence with a given key creates the temporary flow with
                        // count 1, and later ones are merged into it.
                        var tempFlow = CreateNewFlow(eventLog, flow, showAllOccurence, oneFlow.Occurrence, duration, caseCost, evtCost, fromCost, toCost);
                        fV = new Tuple<BenchmarkValues, Flow>(keyValues, tempFlow);
                        flowCollection.Add(mainKey, fV);
                    }
                    else
                    {
                        fV.Item2.Merge(flow, showAllOccurence, duration, caseCost, evtCost, fromCost, toCost);
                    }
                }

                // Add from temporary collection to bechmarking collection
                foreach (var f in flowCollection)
                {
                    var currentFlow = f.Value.Item2;
                    // Median, mean and deviation are computed only now, after every duration of
                    // the group has been collected.
                    UpdateFlowDurations(currentFlow, showAllOccurence);
                    var outputRow = AddFlow(currentFlow, eventLog.ModelViewId, benchmarkFilterName, showAllOccurence,
                        averageCost, f.Value.Item1.CaseAttribute ?? benchmarkingCaseAttributeNullValue,
                        f.Value.Item1.StartEventAttribute ?? benchmarkingEventAttributeNullValue,
                        f.Value.Item1.EndEventAttribute ?? benchmarkingEndEventAttributeNullValue,
                        settings.BenchmarkInlineAttributes);
                    //Benchmarking attributes have same order in dictionary mainkey und tableauModelid ->> unquie Key
                    var hashKey = GetAttributeHashCode(f.Value.Item1.CaseAttribute) +
                                  GetAttributeHashCode(f.Value.Item1.StartEventAttribute) +
                                  GetAttributeHashCode(f.Value.Item1.EndEventAttribute);

                    // The key is built from the same attribute keys as the row key, so each row
                    // finds its own group totals in startCounts and endCounts.
                    StartEndCountAdd (startCounts, endCounts, hashKey, f.Value.Item2.FromId, f.Value.Item2.ToId, showAllOccurence ? f.Value.Item2.UniqueCount : f.Value.Item2.TotalCount);

                    // Add to resultTable
                    resultTable.Add(new Tuple<string, object[]>(hashKey, outputRow));
                }
            }
            else
            {
                // Three nulls give "...", the same key as a benchmarked group whose attributes are
                // all null.
                var hashKey = GetAttributeHashCode(null) +
                              GetAttributeHashCode(null) +
                              GetAttributeHashCode(null);
                if (flowFromNull)
                {
                    // A flow from START is counted under start id 0 and its To id, and a flow to
                    // END under its From id and end id 0.
                    StartEndCountAdd(startCounts, endCounts, hashKey, 0, flow.ToId, flow.TotalCount);
                }
                if (flowToNull)
                {
                    StartEndCountAdd(startCounts, endCounts, hashKey, flow.FromId, 0, flow.TotalCount);
                }
                //Calculate Avg. Weighted Costs
                UpdateFlow(eventLog, flow);
                // No attribute values or inline attributes are passed, so the benchmarking columns
                // hold empty strings.
                resultTable.Add(new Tuple<string, object[]>(hashKey, AddFlow(flow, eventLog.ModelViewId, benchmarkFilterName, showAllOccurence, averageCost, null, null, null, null)));
            }

            #endregion
        }

        /// <summary>
        /// Returns the case cost and sets event costs from the column at eventCostArrayIndex. A
        /// side without an event, or with a non-numeric value, contributes 0, and without a cost
        /// column both event costs stay 0.
        /// </summary>
        private static double GetCostOfOneOccurence(EventLog eventLog, int? eventCostArrayIndex, Flow.FlowOccurrence oneFlow,
            bool startEvent, bool endEvent, out double evtCost, out double fromCost, out double toCost)
        {
            fromCost = 0;
            toCost = 0;
            // A case without a cost yields 0.
            double caseCost = EventLog.GetCaseCost(eventLog, oneFlow.CaseId).GetValueOrDefault();

            if (eventCostArrayIndex.HasValue)
            {
                if (!startEvent)
                {
                    var fromCosths = oneFlow.From[eventCostArrayIndex.Value];
                    //Can be string
                    if (fromCosths != null && fromCosths.IsNumber()) fromCost = Convert.ToDouble(fromCosths);
                }

                if (!endEvent)
                {
                    var toCosths = oneFlow.To[eventCostArrayIndex.Value];
                    if (toCosths != null && toCosths.IsNumber()) toCost = Convert.ToDouble(toCosths);
                }
            }

            // The event cost is the To cost for START flows, the From cost for END flows, and
            // otherwise the smaller of the two, e.g. From 5 and To 3 give 3.
            if (startEvent)
            {
                evtCost = toCost;
            }
            else if (endEvent)
            {
                evtCost = fromCost;
            }
            else
            {
                evtCost = Math.Min(toCost, fromCost);
            }

            return caseCost;
        }

        private static Flow CreateNewFlow(EventLog eventLog, Flow flow, bool showAllOccurence, int occurrence, double dur, double caseCost, double evtCost, double fromCost, double toCost)
        {
            // The new flow is detached from the log's flow, so merging group occurrences leaves
            // the original counters alone.
            var tempFlow = new Flow(eventLog, null)
            {
                CaseCost = caseCost,
                EventCost = evtCost,
                ToEventCost = toCost,
                FromEventCost = fromCost
            };
            // Only the mode's own fields are set, because AddFlow reads Unique* fields in
            // consolidated mode and Total* fields otherwise.
            if (showAllOccurence)
            {
                tempFlow.UniqueCount = 1;
                tempFlow.UniqueCost = evtCost + caseCost;
                tempFlow.Occurrence = occurrence;
                tempFlow.PreProcessUniqueDurations.Add(dur);
            }
            else
            {
                tempFlow.TotalCount = 1;
                tempFlow.TotalCost = evtCost + caseCost;
                tempFlow.PreProcessDurations.Add(dur);
            }

            // The weighted sum is added only when the combined cost is not practically zero. For
            // example, 120 s with event cost 2 and case cost 8 adds 1200.
            if (Math.Abs(evtCost + caseCost) > 0.0000001)
            {
                tempFlow.AddWeightedDurationSum(dur * (evtCost + caseCost));
            }

            // Needed for hashing
            tempFlow.SetDetachedFromTo(flow.From, flow.To, false);
            return tempFlow;
        }

        /// <summary>
        /// Encodes one attribute value as a key part of type name, text length and text, ending in
        /// ';', or "." for null. For example, int 42 gives "System.Int32:2:42;". The length prefix
        /// keeps concatenated parts unambiguous, and the type name keeps 42 and "42" apart.
        /// </summary>
        private static string GetAttributeHashCode(object o)
        {
            if (o == null) return ".";
            // The "o" and "R" formats with the invariant culture give the same text for equal
            // DateTime and double values on any machine culture.
            var text = o is DateTime d ? d.ToString("o", CultureInfo.InvariantCulture)
                : o is double x ? x.ToString("R", CultureInfo.InvariantCulture)
                : Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
            return $"{o.GetType().FullName}:{text.Length}:{text};";
        }

        /// <summary>
        /// Adds count to startCounts[key][start] and endCounts[key][end], creating the inner
        /// dictionaries on first use.
        /// </summary>
        private static void StartEndCountAdd(Dictionary<string, Dictionary<long, int>> startCounts, Dictionary<string, Dictionary<long, int>> endCounts, string key, long start, long end, int count)
        {
            if (!startCounts.TryGetValue(key, out var startCount))
            {
                startCounts.Add(key, new Dictionary<long, int>());
                startCounts[key].Add(start, count);
            } else {
                if (!startCount.TryGetValue(start, out var oldCountAdd))
                {
                    startCount[start] = count;
                }
                // When the id was absent, oldCountAdd is 0, so the stored value ends up as count
                // either way.
                startCount[start] = oldCountAdd + count;
            }

            if (!endCounts.TryGetValue(key, out var endCount))
            {
                endCounts.Add(key, new Dictionary<long, int>());
                endCounts[key].Add(end, count);
            }
            else
            {
                if (!endCount.TryGetValue(end, out var oldCountAdd))
                {
                    endCount[end] = count;
                }
                endCount[end] = oldCountAdd + count;
            }
        }

        /// <summary>
        /// Sets column 9 to the row's volume divided by the group total leaving the same From
        /// event, and column 10 to it divided by the group total entering the same To event. For
        /// example, A→B 30 and A→C 10 in one group give A→B a successor probability of 30 / 40 =
        /// 0.75.
        /// </summary>
        private static void UpdateSuccessorAndPredecessorProbability(EventLog eventLog, List<Tuple<string, object[]>> resultTable, Dictionary<string, Dictionary<long, int>> startCounts, Dictionary<string, Dictionary<long, int>> endCounts)
        {
            foreach (var row in resultTable)
            {
                // The names "START" and "END" map to id 0, matching the ids StartEndCountAdd used
                // for flows without a From or To event.
                long start = row.Item2[0].ToString().Equals("START") ?0:eventLog.GetEventTypeByName(row.Item2[0].ToString()).Id;
                long end = row.Item2[1].ToString().Equals("END") ? 0 : eventLog.GetEventTypeByName(row.Item2[1].ToString()).Id;
                var mainKey = row.Item1;
                // Column 8 holds the row's volume, which is also the count that was added to both
                // dictionaries for this row.
                row.Item2[9] = Convert.ToDouble((int)row.Item2[8])/startCounts[mainKey][start];
                row.Item2[10] = Convert.ToDouble((int)row.Item2[8])/endCounts[mainKey][end];
            }
        }

        /// <summary>
        /// Concatenates the case, start-event and end-event attribute parts in that fixed order,
        /// then ":occurrence" when needed. For example, case value "DE" alone with occurrence 2
        /// gives "System.String:2:DE;:2". The raw values are returned through keyValues.
        /// </summary>
        private static string CreateMainKey(EventLog eventLog, bool startEvent, bool endEvent, Flow.FlowOccurrence oneFlow, bool occurenceKeyNeeeded,
            int benchmarkingCaseAttributeIndex, int benchmarkingStartEventAttributeIndex, int benchmarkingEndEventAttributeIndex, out BenchmarkValues keyValues)
        {
            // Create hashtable key.
            var mainKey = "";

            object keyCaseAttribute;
            object keyEventAttribute;
            object keyEndEventAttribute;
            var keyOccurence = 0;

            mainKey = GetBenchmarkCaseAttributeKey(eventLog, oneFlow, mainKey, benchmarkingCaseAttributeIndex, out keyCaseAttribute);
            mainKey = GetBenchmarkStartEventAttributeKey(startEvent, oneFlow, mainKey, benchmarkingStartEventAttributeIndex, out keyEventAttribute);
            mainKey = GetBenchMarkEndEventAttributeKey(endEvent, oneFlow, mainKey, benchmarkingEndEventAttributeIndex, out keyEndEventAttribute);

            if (occurenceKeyNeeeded)
            {
                mainKey += $":{oneFlow.Occurrence}";
                keyOccurence = oneFlow.Occurrence;
            }

            keyValues = new BenchmarkValues(keyCaseAttribute, keyEventAttribute, keyEndEventAttribute, keyOccurence);
            return mainKey;
        }

        /// <summary>
        /// Only one case attribute may be selected; more throws. An id with no array index throws.
        /// An empty list looks up id 0.
        /// </summary>
        private static int GetBenchmarkingCaseAttributeIndex(EventLog eventLog, List<long> attributeList)
        {
            var attributeText = "Case";
            if (attributeList.Count > 1) ThrowTooManyAttributeException(eventLog, attributeText, attributeList);
            var attribute = attributeList.FirstOrDefault();
            var index = eventLog.GetArrayIndexOfCaseAttribute(attribute);
            if (index == null) ThrowAttributeNotFoundException(eventLog, attributeText, attribute);
            return index.Value;
        }

        /// <summary>
        /// Same rules as the case attribute, with name used in the error text.
        /// </summary>
        private static int GetBenchmarkingEventAttributeIndex(EventLog eventLog, string name, List<long> attributeList)
        {
            if (attributeList.Count > 1) ThrowTooManyAttributeException(eventLog, name, attributeList);
            var attribute = attributeList.FirstOrDefault();
            var index = eventLog.GetArrayIndexOfEventAttribute(attribute);
            if (index == null) ThrowAttributeNotFoundException(eventLog, name, attribute);
            return index.Value;
        }

        /// <summary>
        /// Appends the case's attribute value, looked up by the occurrence's case id, to the key;
        /// with index 0 the key is unchanged.
        /// </summary>
        private static string GetBenchmarkCaseAttributeKey(EventLog eventLog, Flow.FlowOccurrence oneFlow, string mainKey, int benchmarkingCaseAttributeIndex, out object keyCaseAttribute)
        {
            keyCaseAttribute = null;
            if (benchmarkingCaseAttributeIndex != 0)
            {
                object[] caseAttributes = eventLog.CaseAttributeValueDictionary[oneFlow.CaseId];
                mainKey += GetAttributeHashCode(caseAttributes[benchmarkingCaseAttributeIndex]);
                keyCaseAttribute = caseAttributes[benchmarkingCaseAttributeIndex];
            }
            else {
                GetAttributeHashCode(null);
            }

            return mainKey;
        }

        /// <summary>
        /// The From event's attribute is used only when a From event exists, so START flows get no
        /// start-event part.
        /// </summary>
        private static string GetBenchmarkStartEventAttributeKey(bool startEvent, Flow.FlowOccurrence oneFlow, string mainKey,
            int benchmarkingStartEventAttributeIndex, out object keyEventAttribute)
        {
            keyEventAttribute = null;
            if (benchmarkingStartEventAttributeIndex != 0 && !startEvent)
            {
                mainKey += GetAttributeHashCode(oneFlow.From[benchmarkingStartEventAttributeIndex]);
                keyEventAttribute = oneFlow.From[benchmarkingStartEventAttributeIndex];
            }
            else {
                GetAttributeHashCode(null);
            }

            return mainKey;
        }

        /// <summary>
        /// The To event's attribute is used only when a To event exists, so END flows get no
        /// end-event part.
        /// </summary>
        private static string GetBenchMarkEndEventAttributeKey(bool endEvent, Flow.FlowOccurrence oneFlow, string mainKey,
            int benchmarkingEndEventAttributeIndex, out object keyEndEventAttribute)
        {
            keyEndEventAttribute = null;
            if (benchmarkingEndEventAttributeIndex != 0 && !endEvent) {
                mainKey += GetAttributeHashCode(oneFlow.To[benchmarkingEndEventAttributeIndex]);
                keyEndEventAttribute = oneFlow.To[benchmarkingEndEventAttributeIndex];
            }
            else {
                GetAttributeHashCode(null);
            }

            return mainKey;
        }

        /// <summary>
        /// Always throws; callers rely on it never returning.
        /// </summary>
        private static void ThrowTooManyAttributeException(EventLog eventLog, string attributeText, IEnumerable<long> attribute)
        {
            throw global::Selvano.Utils.UnsupportedOperation.Make($"Too many {attributeText} attribute selected:'{attribute}'. FilterId: {eventLog.ViewId}. Please use one attribute and run the analysis again.", "Invalid parameter");
        }

        /// <summary>
        /// Always throws, so the following index.Value is reached only when an index was found.
        /// </summary>
        private static void ThrowAttributeNotFoundException(EventLog eventLog, string text, long attribute)
        {
            throw global::Selvano.Utils.UnsupportedOperation.Make($"{text} Attribute:'{attribute}' not found in model. FilterId: {eventLog.ViewId}. Please use correct attribute and run the analysis again.", "Invalid parameter");
        }

        /// <summary>
        /// Derives the group's duration figures from the collected per-occurrence durations, which
        /// are in seconds.
        /// </summary>
        private static void UpdateFlowDurations(Flow flow, bool showAllOccurence)
        {
            // Update merged flow statistics.
            var durations = showAllOccurence ?
                global::Selvano.Utils.Functions.CalculateDurationStatistics(flow.PreProcessUniqueDurations) :
                global::Selvano.Utils.Functions.CalculateDurationStatistics(flow.PreProcessDurations);

            if (showAllOccurence) {
                // Dividing by 86400 converts seconds to days; element 1 goes to the median and
                // element 3 to the duration field of the active mode.
                flow.UniqueMedianDuration = durations[1] / 86400;
                flow.UniqueDuration = durations[3] / 86400;
            }
            else {
                flow.MedianDuration = durations[1] / 86400;
                flow.Duration = durations[3] / 86400;
            }

            // The deviation is stored in one shared field for both modes.
            flow.DurationStdDeviation = durations[2] / 86400;

            flow.InitializeWeightedDurations();
        }

        /// <summary>
        /// Fills FromTotalCount and ToTotalCount and, when the log has a cost column, the weighted
        /// duration of an ungrouped flow.
        /// </summary>
        private static void UpdateFlow(EventLog eventLog, Flow flow)
        {
            // A missing event side falls back to the visible case count, or 0 when that is null.
            flow.FromTotalCount = flow.To?.Count ?? (int)eventLog.ObjectCounts.NVisibleCases.GetValueOrDefault();
            flow.ToTotalCount = flow.From?.Count ?? (int)eventLog.ObjectCounts.NVisibleCases.GetValueOrDefault();

            // Without either cost column there is nothing to weight by, so the weighted duration
            // is left as it is.
            if (!eventLog.EventCostArrayIndex.HasValue && !eventLog.CaseCostArrayIndex.HasValue) return;

            // For example, a sum of 1200, 3 cases and cost 10 give 1200 / 30 = 40 seconds, stored
            // as 40 / 86400 days.
            if (Math.Abs(flow.EventCost + flow.CaseCost) > 0.0000001) flow.WeightedDuration = flow.GetWeightedDurationSum() / (flow.CaseIds.Count * (flow.EventCost + flow.CaseCost)) / 86400;
        }

        /// <summary>
        /// Builds the 19-column output row: names, identifier, filter name, occurrence, the three
        /// attribute values, volume, probabilities (9, 10), duration figures (11–14) and costs
        /// (15–18).
        /// </summary>
        private static object[] AddFlow(
            Flow flow,
            global::Selvano.Utils.ModelViewId ids,
            string filterName,
            bool showAllOccurence,
            bool averageCost,
            object benchmarkingCaseAttributeValue,
            object benchmarkingStartEventAttributeValue,
            object benchmarkingEndEventAttributeValue,
            IDictionary<string, string> benchmarkInlineAttributes)
        {
            var repetitions = showAllOccurence ? flow.UniqueCount : flow.TotalCount;

            // The occurrence number is 1-based in consolidated mode and is added to the identifier
            // as ".n"; otherwise it is 0 with no suffix.
            var occured = showAllOccurence ? flow.Occurrence + 1 : 0;
            var lastOccurrence = showAllOccurence ? $".{occured}" : "";

            // DEV-11281 Order inline benchmarking values by benchmarking key.
            var benchmarkingInteger = "";
            // Only the keys "avc", "ave" and "avee" are appended, each followed by its value and
            // the matching attribute value; other keys are ignored.
            if (benchmarkInlineAttributes != null)
                foreach (var value in benchmarkInlineAttributes)
                    switch (value.Key)
                    {
                        case "avc":
                            benchmarkingInteger += $";{value.Key}={value.Value},{benchmarkingCaseAttributeValue ?? ""}";
                            break;
                        case "ave":
                            benchmarkingInteger += $";{value.Key}={value.Value},{benchmarkingStartEventAttributeValue ?? ""}";
                            break;
                        case "avee":
                            benchmarkingInteger += $";{value.Key}={value.Value},{benchmarkingEndEventAttributeValue ?? ""}";
                            break;
                    }

            // With averageCost, costs are divided by the row's volume, e.g. EventCost 50 over 10
            // repetitions gives 5.
            return new[]{
                   flow.From?.Name ?? "START",
                   flow.To?.Name ?? "END",
                   $"m={ids.ModelId ?? 0};v={ids.ViewId ?? 0};{flow.GetFullPathIdentifier(false)}{lastOccurrence}{benchmarkingInteger}",
                   filterName,
                   occured,
                   benchmarkingCaseAttributeValue ?? "",
                   benchmarkingStartEventAttributeValue ?? "",
                   benchmarkingEndEventAttributeValue ?? "",
                   showAllOccurence ? flow.UniqueCount : flow.TotalCount,
                   flow.SuccessorProbability,
                   flow.PredecessorProbability,
                   showAllOccurence ? flow.UniqueMedianDuration : flow.MedianDuration,
                   showAllOccurence ? flow.UniqueAverageDuration : flow.AverageDuration,
                   flow.DurationStdDeviation,
                   showAllOccurence ? flow.UniqueWeightedDuration : flow.WeightedDuration,
                   averageCost ? flow.EventCost / repetitions : flow.EventCost,
                   averageCost ? flow.FromEventCost / repetitions : flow.FromEventCost,
                   averageCost ? flow.ToEventCost / repetitions : flow.ToEventCost,
                   averageCost ? flow.CaseCost / repetitions : flow.CaseCost,
            };
        }
    }
}
