/*
 * Computes an in-memory path analysis around a root event type. It picks the variations that
 * contain the root, or all of them when the root is -1, and inverts their paths unless the
 * direction is successors. The common path analysis result then builds the transitions from these
 * variations. Each variation id and event order is mapped to the transition keys found there, and
 * every case of those variations is replayed event by event to merge case cost, event cost and
 * step durations into one VariationValues per transition. Durations in days and costs are then
 * written onto the transitions and their source activities; the replay only runs when a cost or
 * duration setting asks for it.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using System.Collections.Immutable;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis
{
    internal class PathAnalysis
    {
        /// <summary>
        /// Accumulates, for one transition key, the cases seen, the summed costs and every step
        /// duration merged into it; UpdatedTransitionsDurationsAndCost reads these sums after all
        /// cases are replayed.
        /// </summary>
        class VariationValues
        {
            /// <summary>
            /// Case ids already merged, so a case's cost enters CaseCostSum once even when the case
            /// passes the transition several times.
            /// </summary>
            public readonly HashSet<long> CaseSet;
            public double CaseCostSum;
            public double EventCost;
            public double StartEventCost;
            /// <summary>
            /// One entry per Merge call, in seconds; predecessor steps arrive here already made
            /// positive by ProcessCase.
            /// </summary>
            public readonly List<double> Durations;
            /// <summary>
            /// Sum of (case cost + event cost) times duration; divided by 86400 times UniqueCostSum
            /// it gives the cost-weighted duration in days.
            /// </summary>
            public double UniqueWeightedDurationSum;
            /// <summary>
            /// Unlike CaseCostSum, this adds the case cost on every merge, so a case that passes
            /// twice weighs twice.
            /// </summary>
            public double UniqueCostSum;
            public VariationValues()
            {
                CaseSet = new HashSet<long>();
                CaseCostSum = 0;
                StartEventCost = 0;
                EventCost = 0;
                Durations = new List<double>();
                UniqueWeightedDurationSum = 0;
                UniqueCostSum = 0;
            }

            public void Merge(long caseId, double caseCost, double? startEventCost, double? endEventCost, double duration)
            {
                if (CaseSet.Add(caseId))
                {
                    CaseCostSum += caseCost;
                }
                StartEventCost += startEventCost ?? 0;
                double allEventCost;
                if (startEventCost.HasValue && endEventCost.HasValue)
                {
                    // With both costs known the smaller one counts: a start cost of 5 and an end
                    // cost of 3 give 3.
                    allEventCost = Math.Min(startEventCost.Value, endEventCost.Value);
                }
                else
                {
                    // Otherwise whichever side exists counts, so an end cost of 4 alone gives 4,
                    // and with neither it is 0. The closing call from ProcessCase passes a null
                    // end cost, so the start cost is used there.
                    allEventCost = endEventCost ?? startEventCost ?? 0;
                }
                EventCost += allEventCost;
                Durations.Add(duration);
                UniqueWeightedDurationSum += (caseCost + allEventCost) * duration;
                UniqueCostSum += caseCost + allEventCost;
            }
        }

        /// <summary>
        /// Holds the transition keys that share one order position within a variation.
        /// </summary>
        class TransitionKeyList
        {
            public IList<long> KeyList;

            public TransitionKeyList()
            {
                this.KeyList = new List<long>();
            }

            public TransitionKeyList(long key)
            {
                this.KeyList = new List<long> { key };
            }

            public void Add(long value)
            {
                this.KeyList.Add(value);
            }
        }

        /// <summary>
        /// The parameters dictionary is both read and written, so the caller's dictionary comes
        /// back with AbsolutePath set and, for a root of 0, with RootEventType rewritten and the
        /// selection removed.
        /// </summary>
        internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, IDictionary<string, string> parameters, bool recursive = false)
        {
            var settings = new PathAnalysisSettings(parameters);
            // Written by the first call only, so the recursive call, whose root is never 0, keeps
            // the "1".
            if (!recursive)
                parameters["AbsolutePath"] = settings.RootEventTypeId == 0 ? "1" : "0";
            // A root of 0 means no root was given: the process starter event type is used instead,
            // or -1 (all variations) when the log reports 0, and the analysis restarts with the
            // rewritten parameters.
            if (settings.RootEventTypeId == 0)
            {
                ObjectSelection.RemoveSelection(parameters);
                var processstarter = eventLog.GetProcessStarterEventTypeId();
                parameters["RootEventType"] = (processstarter != 0 ? processstarter : -1).ToString();
                return GetAnalysis(core, eventLog, parameters, true);
            }
            var analysisResult = new Selvano.ProcessAnalyzer.Common.Analysis.PathAnalysis(core, Translator.GetTranslator(parameters), parameters);
            using (var t = new DebugTimer())
            {
                var objectSelection = new ObjectSelection(settings);

                // -1 stands for no single root, so no activity is added.
                if (settings.RootEventTypeId != -1)
                {
                    objectSelection.AddActivity(settings.RootEventTypeId);
                }


                IDictionary<long, IVariation> acceptedVariations;
                if (settings.RootEventTypeId != -1)
                {
                    // Only variations that contain the root event type take part.
                    acceptedVariations = eventLog.Variations
                        .Where(item => item.Value.EventTypeIds.Contains(settings.RootEventTypeId))
                        .ToDictionary(key => key.Key, item => item.Value);
                }
                else
                {
                    acceptedVariations = eventLog.Variations;
                }

                var direction = settings.Direction;
                // For any direction other than successors, SetRootActivity receives inverted
                // copies of the paths.
                if (direction != PathAnalysisDirectionType.Successors)
                {
                    acceptedVariations = RevertAcceptedVariationsPath(acceptedVariations);
                }


                analysisResult.SetRootActivity(settings.RootEventTypeId, acceptedVariations);

                ProgressHelper.AddMessage($"In-memory: Variations analysed in path analysis {t.GetElapsedTimeString()}.");
                t.Start();

                // Materialized once so that CreateTransitionAndVariationsMaps, CreateVariationKeys
                // and UpdatedTransitionsDurationsAndCost all see the same order;
                // CreateVariationKeys takes the first entry as the start transition.
                var transitionOrdersInVariations = analysisResult.transitionOrdersInVariations.ToList();
                Dictionary<long, Dictionary<long, TransitionKeyList>> variationIdTransitionMap;
                // Returns one fresh VariationValues per transition key and fills
                // variationIdTransitionMap as variation id → order → transition keys.
                var transitionOrdersInVariationsValues = CreateTransitionAndVariationsMaps(transitionOrdersInVariations, out variationIdTransitionMap);

                ProgressHelper.AddMessage($"In-memory: Transition map created in path analysis {t.GetElapsedTimeString()}.");
                t.Start();

                // When no cost setting is on, ProcessCase uses 0 for every case and event cost, so
                // only durations are collected.
                var calculatedCost = settings.ShowCostForFlow || settings.ShowCostForEventType || settings.DurationWeightedByCost;
                if (calculatedCost || settings.IncludeDurations)
                {
                    if (acceptedVariations != null)
                    {
                        foreach (var variation in variationIdTransitionMap)
                        {
                            // The key of the first order enumerated for this variation becomes the
                            // position at which ProcessCase starts merging; events before it serve
                            // only as the previous event.
                            var firstTransitionOrder = variation.Value.First();
                            var variationKey = firstTransitionOrder.Key;
                            var variationKeys = CreateVariationKeys(variation.Key, transitionOrdersInVariations, variationIdTransitionMap);
                            foreach (var c in eventLog.GetCasesFromVariation(variation.Key))
                            {
                                ProcessCase(eventLog, variationKey, c, direction, transitionOrdersInVariationsValues, variationKeys, calculatedCost);
                            }
                        }
                    }
                }
                ProgressHelper.AddMessage($"In-memory: Transition values calculated in path analysis {t.GetElapsedTimeString()}.");
                t.Start();
                // Runs even when the replay was skipped, in which case the VariationValues are
                // still at their initial zeros.
                UpdatedTransitionsDurationsAndCost(transitionOrdersInVariations, transitionOrdersInVariationsValues, settings);
                ProgressHelper.AddMessage($"In-memory: Transition values updated in path analysis {t.GetElapsedTimeString()}.");
                t.Start();

                foreach (var a in analysisResult.Activities.Values)
                {
                    // Activity names come from the event log, keyed by PathId.
                    a.Name = eventLog.EventTypeNames[a.PathId];
                }

                analysisResult.ObjectCounts.OverrideWithValuesFrom(eventLog.ObjectCounts);
                ProgressHelper.AddMessage($"In-memory: Layout created in path analysis {t.GetElapsedTimeString()}.");
            }

            // The tabular output is a conversion of the finished graph result.
            if (settings.ForceAnalysisResultType == AnalysisResultType.Tabular)
            {
                return analysisResult.ConvertToTabularResult();
            }
            else
            {
                return analysisResult;
            }
        }

        /// <summary>
        /// Walks one case's events in the analysis direction, counting positions from 0. Once the
        /// position reaches rootTransitionOrder, each step is merged into the keys variationKeys
        /// lists for that position, with the previous event's cost as start cost and the current
        /// event's cost as end cost.
        /// </summary>
        private static void ProcessCase(
            EventLog eventLog,
            long rootTransitionOrder,
            EventLog.Case c,
            PathAnalysisDirectionType direction,
            Dictionary<long, VariationValues> transitionOrdersInVariationsValues,
            Dictionary<long, TransitionKeyList> variationKeys,
            bool calculatedCost)
        {
            var caseCost = calculatedCost ? EventLog.GetCaseCost(eventLog, c.Id) ?? 0 : 0;
            var rootOrderReached = false;
            int order = -1;
            var prevEventType = -1L;
            double? prevEventCost = null;
            var prevTimeStamp = DateTime.MinValue;
            double duration = 0;
            foreach (var e in GetEventListInOrder(c, direction))
            {
                order++;
                // rootOrderReached stays true after the first hit, so every later position is
                // recorded as well.
                if (order >= rootTransitionOrder) rootOrderReached = true;
                // Event arrays hold the event type id at index 3 and the timestamp at index 4.
                var eventType = (long)e[3];
                var eventCost = calculatedCost ? EventLog.GetEventCost(eventLog, e) ?? 0 : 0;

                // Whole seconds since the previous event: 10:00:00 followed by 10:01:30.7 gives
                // 90. For the first event the previous timestamp is still DateTime.MinValue.
                duration = (long)((DateTime)e[4] - prevTimeStamp).TotalSeconds;
                if (direction == PathAnalysisDirectionType.Predecessors)
                {
                    // Reversed events run backwards in time, so negating turns -90 back into 90.
                    duration = -duration;
                }
                if (rootOrderReached)
                {

                    // A previous event type id of 0 sends the step to the start transition instead
                    // of to the keys for this position.
                    UpdateTransitionVariationsValues(
                        transitionOrdersInVariationsValues,
                        variationKeys,
                        c.Id,
                        prevEventType == 0,
                        caseCost,
                        prevEventCost,
                        eventCost,
                        duration,
                        order);
                }
                prevEventType = eventType;
                prevEventCost = eventCost;
                prevTimeStamp = (DateTime)e[4];
            }

            // After the last event, one closing step is merged under order -1 with no end cost and
            // with the last step's duration, so transitions listed at -1 receive it.
            if (rootOrderReached)
            {
                UpdateTransitionVariationsValues(
                    transitionOrdersInVariationsValues,
                    variationKeys,
                    c.Id,
                    false,
                    caseCost,
                    prevEventCost,
                    null,
                    duration,
                    -1);
            }
        }

        /// <summary>
        /// Builds the order → transition keys table for one variation. Order 0 always begins with
        /// the first transition of the whole list; the variation's orders are then added in
        /// ascending order with -1 last.
        /// </summary>
        private static Dictionary<long, TransitionKeyList> CreateVariationKeys(long aKey, List<KeyValuePair<Transition, List<Selvano.ProcessAnalyzer.Common.Analysis.PathAnalysis.VariationSection>>> transitionOrdersInVariationsList, Dictionary<long, Dictionary<long, TransitionKeyList>> variationIdTransitionMap)
        {
            var variationKeys = new Dictionary<long, TransitionKeyList>();
            var transitionStartKey = transitionOrdersInVariationsList.First().Key.Key;
            variationKeys.Add(0, new TransitionKeyList(transitionStartKey));
            // Sorting -1 as long.MaxValue places it after all real orders, so orders {2, -1, 0}
            // are visited as 0, 2, -1.
            foreach (var order in variationIdTransitionMap[aKey].OrderBy(item => item.Key == -1 ? long.MaxValue : item.Key))
            {
                TransitionKeyList transitionKeyList;
                if (!variationKeys.TryGetValue(order.Key, out transitionKeyList))
                {
                    transitionKeyList = new TransitionKeyList();
                    variationKeys.Add(order.Key, transitionKeyList);
                }
                foreach (var o in order.Value.KeyList)
                {
                    // Skips only the start key at order 0, because it is already the first entry
                    // there.
                    if ((order.Key != 0 || o != transitionStartKey))
                    {
                        transitionKeyList.Add(o);
                    }
                }
            }

            return variationKeys;
        }

        /// <summary>
        /// Each transition's variation sections tell which variation contains it at which order;
        /// this inverts them into variation id → order → keys. Transitions at the same order of one
        /// variation share one TransitionKeyList, and a repeated transition key replaces its
        /// VariationValues with a new one.
        /// </summary>
        private static Dictionary<long, VariationValues> CreateTransitionAndVariationsMaps(
            List<KeyValuePair<Transition, List<Selvano.ProcessAnalyzer.Common.Analysis.PathAnalysis.VariationSection>>> transitionOrdersInVariationsList,
            out Dictionary<long, Dictionary<long, TransitionKeyList>> variationIdTransitionMap)
        {
            var result = new Dictionary<long, VariationValues>();
            variationIdTransitionMap = new Dictionary<long, Dictionary<long, TransitionKeyList>>();
            for (int i = 0; i < transitionOrdersInVariationsList.Count; i++)
            {
                var variationKey = transitionOrdersInVariationsList[i].Key.Key;
                result[variationKey] = new VariationValues();

                foreach (var t in transitionOrdersInVariationsList[i].Value)
                {
                    Dictionary<long, TransitionKeyList> variationTransitionMap;
                    if (!variationIdTransitionMap.TryGetValue(t.Variation.Id, out variationTransitionMap))
                    {
                        variationTransitionMap = new Dictionary<long, TransitionKeyList>();
                        variationIdTransitionMap.Add(t.Variation.Id, variationTransitionMap);
                    }

                    TransitionKeyList keyList;
                    if (!variationTransitionMap.TryGetValue(t.Order, out keyList))
                    {
                        keyList = new TransitionKeyList();
                        variationTransitionMap.Add(t.Order, keyList);
                    }

                    keyList.Add(variationKey);
                }
            }

            return result;
        }

        /// <summary>
        /// Turns the accumulated values into transition figures: durations in days (86400 seconds
        /// each), and costs built from the case cost sum plus event costs.
        /// </summary>
        private static void UpdatedTransitionsDurationsAndCost(
            List<KeyValuePair<Transition, List<Selvano.ProcessAnalyzer.Common.Analysis.PathAnalysis.VariationSection>>> transitionOrdersInVariationsList,
            Dictionary<long, VariationValues> transitionOrdersInVariationsValues,
            PathAnalysisSettings settings)
        {
            for (int i = 0; i < transitionOrdersInVariationsList.Count; i++)
            {
                var transition = transitionOrdersInVariationsList[i];
                var transitionCore = transition.Key;
                var values = transitionOrdersInVariationsValues[transitionCore.Key];

                // Holds CaseCostSum, which counts each distinct case's cost once; both cost
                // branches below add it.
                var caseDurationSum = values.CaseCostSum;
                if (settings.IncludeDurations)
                {
                    var durationStats = Functions.CalculateDurationStatistics(values.Durations);
                    // Index 1 of the statistics is used as the median and index 3 as the average,
                    // both in seconds, so 172800 s becomes 2.0 days.
                    var medianDuration = durationStats[1] / 86400.0;
                    var avgDuration = durationStats[3] / 86400.0;
                    // Only the chosen statistic is written; the other duration properties keep
                    // their values.
                    if (settings.Duration == GraphAnalysisSettings.DurationType.Median)
                    {
                        transitionCore.MedianDuration = transitionCore.UniqueMedianDuration = medianDuration;
                    }
                    else
                    {
                        transitionCore.Duration = transitionCore.UniqueDuration = avgDuration;
                    }
                    if (settings.DurationWeightedByCost)
                    {
                        // Merges of cost 1 over 86400 s and cost 3 over 172800 s give 604800 /
                        // 345600 = 1.75 days. A UniqueCostSum of 0 yields NaN or infinity from the
                        // double division rather than an exception.
                        transitionCore.WeightedDuration = transitionCore.UniqueWeightedDuration = values.UniqueWeightedDurationSum / (86400 * values.UniqueCostSum);
                    }
                }
                if (settings.ShowCostForFlow)
                {
                    transitionCore.UniqueCost = transitionCore.TotalCost = caseDurationSum + values.EventCost;
                }
                // Uses += so an activity that is the source of several transitions sums their
                // costs; transitions with no From activity are skipped.
                if (settings.ShowCostForEventType && transitionCore.From != null)
                {
                    var cost = caseDurationSum + values.StartEventCost;
                    transitionCore.From.EventCost += cost;
                    transitionCore.From.UniqueEventCost += cost;
                }
            }
        }

        /// <summary>
        /// For predecessors, returns a reversed copy and leaves c.Events untouched; otherwise
        /// returns c.Events itself, so callers must not modify the result.
        /// </summary>
        private static List<object[]> GetEventListInOrder(EventLog.Case c, PathAnalysisDirectionType direction)
        {
            List<object[]> events;
            if (direction == PathAnalysisDirectionType.Predecessors)
            {
                events = new List<object[]>(c.Events);
                events.Reverse();
                events = events.ToList();
            }
            else
            {
                events = c.Events;
            }

            return events;

        }

        /// <summary>
        /// Returns a new dictionary with the same keys, whose values are CreateCopy results with
        /// InvertPath applied; the input dictionary keeps its own entries.
        /// </summary>
        private static IDictionary<long, IVariation> RevertAcceptedVariationsPath(IDictionary<long, IVariation> acceptedVariations)
        {
            IDictionary<long, IVariation> newVariations = new Dictionary<long, IVariation>();
            foreach (var e in acceptedVariations)
            {
                var newVariation = e.Value.CreateCopy();
                newVariation.InvertPath();
                newVariations.Add(e.Key, newVariation);
            }

            acceptedVariations = newVariations;
            return acceptedVariations;
        }

        /// <summary>
        /// Merges one step into the keys for the given order. A start transition goes only to the
        /// first key under order 0, and an order with no keys is ignored.
        /// </summary>
        private static void UpdateTransitionVariationsValues(
            Dictionary<long, VariationValues> transitionVariationsValues,
            Dictionary<long, TransitionKeyList> keyList,
            long caseId,
            bool startTransition,
            double caseCost,
            double? startEventCost,
            double? endeventCost,
            double duration,
            int order
            )
        {
            if (startTransition)
            {
                transitionVariationsValues[keyList[0].KeyList[0]].Merge(caseId, caseCost, startEventCost, endeventCost, duration);
            }
            else
            {
                TransitionKeyList tKeyList;
                if (keyList.TryGetValue(order, out tKeyList))
                {
                    foreach (var key in tKeyList.KeyList)
                    {
                        transitionVariationsValues[key].Merge(caseId, caseCost, startEventCost, endeventCost, duration);
                    }
                }
            }

        }


    }
}
