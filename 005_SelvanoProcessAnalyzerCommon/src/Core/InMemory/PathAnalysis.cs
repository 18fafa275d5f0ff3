/*
 * Builds an in-memory path analysis of an event log around a root event type, defaulting to the
 * process starter when none is given. It keeps the variations that contain the root, inverting
 * them for predecessor analysis, and has Common.Analysis.PathAnalysis derive transitions from
 * them. When cost or durations are requested, it replays every case of each variation, event by
 * event, and accumulates values per transition key in VariationValues. The transition and
 * variation maps must be built before replay, and the accumulated values are written back onto the
 * transitions afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using VariationSection = Selvano.ProcessAnalyzer.Common.Analysis.PathAnalysis.VariationSection;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    /// <summary>
    /// Stateless helper whose static methods share data only through the maps passed between them
    /// during one GetAnalysis call.
    /// </summary>
    class PathAnalysis
    {
        /// <summary>
        /// The recursive flag keeps the absolute-path setting chosen by the first call.
        /// </summary>
        internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, bool recursive = false)
        {
            // Settings are parsed again on every call, so the recursive call sees the
            // RootEventType written into parameters just before it.
            var analysisSettings = new PathAnalysisSettings(parameters, false, false);
            // AbsolutePath becomes "1" only when the caller gave no root event type, i.e. the root
            // was chosen here.
            if (!recursive)
                parameters["AbsolutePath"] = analysisSettings.RootEventTypeId == 0 ? "1" : "0";

            // A root id of 0 means no root was chosen, and -1 means no single root, which is
            // handled in the else branch.
            if (analysisSettings.RootEventTypeId == 0)
            {
                // The selection is cleared before recursing, so the default root is analysed
                // without the caller's selection.
                ObjectSelection.RemoveSelection(parameters);
                var procevtypeid = eventLog.GetProcessStarterEventTypeId();
                // A missing process starter (id 0) is mapped to -1, so the recursive call takes
                // the else branch instead of recursing again.
                parameters["RootEventType"] = (procevtypeid == 0 ? -1 : procevtypeid).ToString();

                return GetAnalysis(core, eventLog, translator, objectCounts, parameters, true);
            }
            else
            {
                Common.Analysis.PathAnalysis analysis = new Common.Analysis.PathAnalysis(core, translator, parameters, null);
                using (Selvano.Utils.DebugTimer dt = new Selvano.Utils.DebugTimer("",true))
                {
                    ObjectSelection selection = new ObjectSelection(analysisSettings);
                    // The selection only gets the root activity when a single root exists.
                    if (analysisSettings.RootEventTypeId != -1)
                        selection.AddActivity(analysisSettings.RootEventTypeId);

                    // With a root, only variations whose event types include it are kept; with -1,
                    // every variation of the log is used unfiltered.
                    IDictionary<long, IVariation> acceptedVariations = 
                        analysisSettings.RootEventTypeId != -1 ? eventLog.Variations.Where(item => item.Value.EventTypeIds.Contains(analysisSettings.RootEventTypeId)).ToDictionary(key => key.Key, item => item.Value) : eventLog.Variations;

                    // Any direction other than Successors gets inverted paths, so later steps can
                    // walk them as if going forward.
                    if (analysisSettings.Direction != PathAnalysisDirectionType.Successors)
                    {
                        acceptedVariations = RevertAcceptedVariationsPath(acceptedVariations);
                    }

                    analysis.SetRootActivity(analysisSettings.RootEventTypeId, acceptedVariations);

                    ProgressHelper.AddMessage("In-memory: Variations analysed in path analysis " + dt.GetElapsedTimeString() + ".");
                    dt.Start();

                    // The list index doubles as a stable position for each transition in the
                    // helper methods below.
                    List<KeyValuePair<Transition, List<VariationSection>>> transitionOrdersInVariationsList = analysis.transitionOrdersInVariations.ToList();
                    Dictionary<long, Dictionary<long, TransitionKeyList>> variationIdTransitionMap;
                    // Returns one empty accumulator per transition key and fills
                    // variationIdTransitionMap with variation id, then order, then transition
                    // keys.
                    Dictionary<long, VariationValues> transitionOrdersInVariationsValues = CreateTransitionAndVariationsMaps(transitionOrdersInVariationsList, out variationIdTransitionMap);

                    ProgressHelper.AddMessage("In-memory: Transition map created in path analysis " + dt.GetElapsedTimeString() + ".");
                    dt.Start();

                    // Case and event costs are looked up only when some cost output is requested;
                    // otherwise every cost in the replay stays 0.
                    bool calculatedCost = analysisSettings.ShowCostForFlow || analysisSettings.ShowCostForEventType || analysisSettings.DurationWeightedByCost;

                    if (calculatedCost || analysisSettings.IncludeDurations)
                    {
                        if (acceptedVariations != null)
                        {
                            foreach (var variation in variationIdTransitionMap)
                            {
                                // The root order is taken from the first entry of this variation's
                                // order map, i.e. the order recorded for the earliest listed
                                // transition that occurs in it.
                                var firstItem = variation.Value.First();
                                var rootTransitionOrder = firstItem.Key;

                                // Computed once per variation and shared by all its cases, which
                                // all follow the same event-type sequence.
                                var variationKeys = CreateVariationKeys(variation.Key, transitionOrdersInVariationsList, variationIdTransitionMap);

                                // Each case adds its own durations and costs to the shared
                                // accumulators, so values total over all cases of all variations.
                                foreach (var ourCase in eventLog.GetCasesFromVariation(variation.Key))
                                {
                                    ProcessCase(eventLog, rootTransitionOrder, ourCase, analysisSettings.Direction, transitionOrdersInVariationsValues, variationKeys, calculatedCost);
                                }
                            }
                        }
                    }

                    ProgressHelper.AddMessage("In-memory: Transition values calculated in path analysis " + dt.GetElapsedTimeString() + ".");
                    dt.Start();

                    UpdatedTransitionsDurationsAndCost(transitionOrdersInVariationsList, transitionOrdersInVariationsValues, analysisSettings);

                    ProgressHelper.AddMessage("In-memory: Transition values updated in path analysis " + dt.GetElapsedTimeString() + ".");
                    dt.Start();

                    // Activity names come from the event log by PathId, which must be a key of
                    // EventTypeNames.
                    foreach (var activity in analysis.Activities.Values)
                    {
                        activity.Name = eventLog.EventTypeNames[activity.PathId];
                    }

                    if (analysis.Settings.IncludeLayout)
                    {
                        analysis.GenerateLayout();
                    }

                    // Counts are copied first into the caller's objectCounts and then back into
                    // the analysis, so both end up holding the merged values.
                    objectCounts.OverrideWithValuesFrom(analysis.ObjectCounts);
                    analysis.ObjectCounts.OverrideWithValuesFrom(objectCounts);

                    if (analysisSettings.IncludeLayout)
                        analysis.GenerateLayout();

                    ProgressHelper.AddMessage("In-memory: Layout created in path analysis " + dt.GetElapsedTimeString() + ".");
                }
                // Tabular output is produced only when forced; otherwise the graph analysis object
                // itself is returned.
                if (analysisSettings.ForceAnalysisResultType == AnalysisResultType.Tabular)
                {
                    return analysis.ConvertToTabularResult();
                }
                else
                {
                    return analysis;
                }
            }
        }

        /// <summary>
        /// Accumulates, for one transition key, the cases, costs and durations seen during case
        /// replay.
        /// </summary>
        private class VariationValues
        {
            public readonly HashSet<long> CaseSet;
            public double CaseCostSum;
            public double EventCost;
            public double StartEventCost;
            public readonly List<double> Durations;
            public double UniqueWeightedDurationSum;
            public double UniqueCostSum;

            public VariationValues()
            {
                this.CaseSet = new HashSet<long>();
                this.CaseCostSum = 0;
                this.StartEventCost = 0;
                this.EventCost = 0;
                this.Durations = new List<double>();
                this.UniqueWeightedDurationSum = 0;
                this.UniqueCostSum = 0;
            }

            /// <summary>
            /// Called once per occurrence of the transition in a case, so a case can contribute
            /// several durations but its case cost only once.
            /// </summary>
            public void Merge(long caseId, double caseCost, double? startEventCost, double? endEventCost, double duration)
            {
                // HashSet.Add returns false for a repeated case id, keeping CaseCostSum free of
                // duplicates.
                if (this.CaseSet.Add(caseId))
                {
                    this.CaseCostSum += caseCost;
                }
                this.StartEventCost += startEventCost ?? 0;
                // Takes the smaller cost when both ends have one, otherwise whichever end is
                // present, with a missing end cost counting as 0. Example: start 5 and end 3 give
                // 3, start 5 and no end give 5, no start and end 4 give 4.
                double eventCost = startEventCost.HasValue ? endEventCost.HasValue ? Math.Min(startEventCost.GetValueOrDefault(), endEventCost.GetValueOrDefault()) : startEventCost.GetValueOrDefault() : endEventCost.GetValueOrDefault();
                this.EventCost += eventCost;
                this.Durations.Add(duration);
                // Unlike CaseCostSum, the case cost is added here on every occurrence, so each
                // duration is weighted by case cost plus event cost.
                this.UniqueWeightedDurationSum += (caseCost + eventCost) * duration;
                this.UniqueCostSum += caseCost + eventCost;
            }
        }

        /// <summary>
        /// Replays one case's events in analysis direction and merges each step into the transition
        /// keys mapped for its position.
        /// </summary>
        private static void ProcessCase(EventLog eventLog, long rootTransitionOrder, EventLog.Case c, PathAnalysisDirectionType direction, Dictionary<long, VariationValues> transitionOrdersInVariationsValues, Dictionary<long, TransitionKeyList> variationKeys, bool calculatedCost)
        {
            double caseCost = calculatedCost ? EventLog.GetCaseCost(eventLog, c.Id) ?? 0 : 0;
            bool firstEvent = false;
            // Starts at -1, so the first event gets position 0, matching the order numbering of
            // variation sections.
            int transitionOrder = -1;
            long lastEventType = -1;
            double? lastCost = null;
            DateTime lastTime = DateTime.MinValue;
            double duration = 0;
            // Each row is read with the activity id at index 3 and the timestamp at index 4.
            foreach (object[] eventRow in GetEventListInOrder(c, direction))
            {
                transitionOrder++;
                // Once the root position is reached the flag stays true, so only the root event
                // and everything after it are recorded.
                if (transitionOrder >= rootTransitionOrder)
                    firstEvent = true;

                long activity = (long)eventRow[3];
                double eventCost = calculatedCost ? EventLog.GetEventCost(eventLog, eventRow) ?? 0 : 0;

                // The gap is cut to whole seconds by the long cast; for the first event lastTime
                // is DateTime.MinValue, so the gap is measured from that value.
                duration = (long)(((DateTime)eventRow[4]) - lastTime).TotalSeconds;
                // In reversed order the timestamps decrease, so the sign is flipped to keep
                // durations positive.
                if (direction == PathAnalysisDirectionType.Predecessors)
                {
                    duration = -duration;
                }

                if (firstEvent)
                {
                    // Passing lastEventType == 0 routes the step to the first transition of the
                    // list whenever the previous event had type 0, instead of routing it by
                    // position.
                    UpdateTransitionVariationsValues(transitionOrdersInVariationsValues, variationKeys, c.Id, lastEventType == 0, caseCost, lastCost, eventCost, duration, transitionOrder);
                }

                lastEventType = activity;
                lastCost = eventCost;
                lastTime = (DateTime)eventRow[4];
            }
            // A closing step is merged under order -1 with no end cost, reusing the duration of
            // the last event step.
            if (firstEvent)
            {
                UpdateTransitionVariationsValues(transitionOrdersInVariationsValues, variationKeys, c.Id, false, caseCost, lastCost, null, duration, -1);
            }
        }

        /// <summary>
        /// Each transition's VariationSections record the variations and positions where it occurs;
        /// several transitions can share one position in a variation.
        /// </summary>
        private static Dictionary<long, VariationValues> CreateTransitionAndVariationsMaps(List<KeyValuePair<Transition, List<VariationSection>>> transitionOrdersInVariationsList, out Dictionary<long, Dictionary<long, TransitionKeyList>> variationIdTransitionMap)
        {
            var transitionOrdersInVariationsValues = new Dictionary<long, VariationValues>();
            variationIdTransitionMap = new Dictionary<long, Dictionary<long, TransitionKeyList>>();
            for (int transitionOrder = 0; transitionOrder < transitionOrdersInVariationsList.Count; transitionOrder++)
            {
                // A repeated transition key replaces the earlier accumulator rather than adding a
                // second one.
                var aKey = transitionOrdersInVariationsList[transitionOrder].Key.Key;
                transitionOrdersInVariationsValues[aKey] = new VariationValues();
                foreach (var transitionVariation in transitionOrdersInVariationsList[transitionOrder].Value)
                {
                    // Inner maps are created lazily, so a variation appears only if at least one
                    // transition occurs in it.
                    if (!variationIdTransitionMap.TryGetValue(transitionVariation.Variation.Id, out var transitionOrderVars))
                    {
                        transitionOrderVars = new Dictionary<long, TransitionKeyList>();
                        variationIdTransitionMap.Add(transitionVariation.Variation.Id, transitionOrderVars);
                    }
                    if (!transitionOrderVars.TryGetValue(transitionVariation.Order, out var keyValues))
                    {
                        keyValues = new TransitionKeyList();
                        transitionOrderVars.Add(transitionVariation.Order, keyValues);
                    }
                    keyValues.Add(aKey);
                }
            }
            return transitionOrdersInVariationsValues;
        }

        /// <summary>
        /// Wraps a list of transition keys so it can be stored and extended inside the order maps.
        /// </summary>
        private class TransitionKeyList
        {
            public IList<long> KeyList;

            public TransitionKeyList()
            {
                KeyList = new List<long>();
            }
            public TransitionKeyList(long key)
            {
                KeyList = new List<long>() { key };
            }

            public void Add(long value)
            {
                KeyList.Add(value);
            }
        }

        /// <summary>
        /// Builds, for the variation with id aKey, a map from event position to the transition keys
        /// to update. The transition list must not be empty, and aKey must be a key of
        /// variationIdTransitionMap.
        /// </summary>
        private static Dictionary<long, TransitionKeyList> CreateVariationKeys(long aKey, List<KeyValuePair<Transition, List<VariationSection>>> transitionOrdersInVariationsList, Dictionary<long, Dictionary<long, TransitionKeyList>> variationIdTransitionMap)
        {
            var variationKeys = new Dictionary<long, TransitionKeyList>();
            // Position 0 always starts with the first transition of the whole list, which
            // UpdateTransitionVariationsValues also uses for start transitions.
            long first = transitionOrdersInVariationsList.First().Key.Key;
            variationKeys.Add(0, new TransitionKeyList(first));
            // Positions are sorted ascending with -1 placed last, so the closing entry is inserted
            // after all real positions.
            foreach (var pair in variationIdTransitionMap[aKey].OrderBy(item => item.Key == -1 ? long.MaxValue : item.Key))
            {
                if (!variationKeys.TryGetValue(pair.Key, out var keyList))
                {
                    keyList = new TransitionKeyList();
                    variationKeys.Add(pair.Key, keyList);
                }
                // At position 0 the first transition is skipped, so it is not listed twice and its
                // values are not merged twice.
                foreach (var keyValue in pair.Value.KeyList)
                    if (pair.Key != 0 || keyValue != first)
                        keyList.Add(keyValue);
            }
            return variationKeys;
        }

        /// <summary>
        /// Writes accumulated values onto each transition, converting seconds to days by dividing
        /// by 86400.
        /// </summary>
        private static void UpdatedTransitionsDurationsAndCost(List<KeyValuePair<Transition, List<VariationSection>>> transitionOrdersInVariationsList, Dictionary<long, VariationValues> transitionOrdersInVariationsValues, PathAnalysisSettings settings)
        {
            for (int transitionOrder = 0; transitionOrder < transitionOrdersInVariationsList.Count; transitionOrder++)
            {
                var transitionAndVariations = transitionOrdersInVariationsList[transitionOrder];
                var t = transitionAndVariations.Key;
                VariationValues values = transitionOrdersInVariationsValues[t.Key];
                double caseCostSum = values.CaseCostSum;

                if (settings.IncludeDurations)
                {
                    // Index 1 is used as the median and index 3 as the average; both are in
                    // seconds, so 43200 becomes 0.5 days.
                    var statistics = Functions.CalculateDurationStatistics(values.Durations);
                    var median = statistics[1] / 86400;
                    var average = statistics[3] / 86400;
                    if (settings.Duration == GraphAnalysisSettings.DurationType.Median)
                    {
                        t.MedianDuration = t.UniqueMedianDuration = median;
                    }
                    else
                    {
                        t.Duration = t.UniqueDuration = average;
                    }

                    if (settings.DurationWeightedByCost)
                    {
                        // The cost-weighted mean duration in days; with a zero cost sum the double
                        // division gives NaN or infinity instead of throwing.
                        t.WeightedDuration = t.UniqueWeightedDuration = values.UniqueWeightedDurationSum / (86400 * values.UniqueCostSum);
                    }
                }
                if (settings.ShowCostForFlow)
                {
                    t.TotalCost = t.UniqueCost = caseCostSum + values.EventCost;
                }
                // Uses +=, so a From event type shared by several transitions collects the cost of
                // each of them.
                if (settings.ShowCostForEventType && t.From != null)
                {
                    var startEventCost = caseCostSum + values.StartEventCost;
                    t.From.EventCost += startEventCost;
                    t.From.UniqueEventCost += startEventCost;
                }
            }
        }

        /// <summary>
        /// Merges one step either into the first listed transition (start transitions) or into
        /// every key mapped for the given position; positions without keys are ignored.
        /// </summary>
        private static void UpdateTransitionVariationsValues(Dictionary<long, VariationValues> transitionVariationsValues, Dictionary<long, TransitionKeyList> keyList, long caseId, bool startTransition, double caseCost, double? startEventCost, double? endeventCost, double duration, int order)
        {
            // The keyList[0] entry is always present, since CreateVariationKeys adds it before
            // anything else.
            if (startTransition)
            {
                transitionVariationsValues[keyList[0].KeyList[0]].Merge(caseId, caseCost, startEventCost, endeventCost, duration);
            }
            else
            {
                if (keyList.TryGetValue(order, out var keyValues))
                {
                    foreach (var keyValue in keyValues.KeyList)
                    {
                        transitionVariationsValues[keyValue].Merge(caseId, caseCost, startEventCost, endeventCost, duration);
                    }
                }
            }
        }

        /// <summary>
        /// Returns events in the order the analysis walks them, newest first for predecessors.
        /// </summary>
        private static List<object[]> GetEventListInOrder(EventLog.Case c, PathAnalysisDirectionType direction)
        {
            if (direction == PathAnalysisDirectionType.Predecessors)
            {
                // Reverses a new list, so the case's own event list keeps its order.
                List<object[]> events = new List<object[]>(c.Events);
                events.Reverse();
                return events.ToList();
            }
            else
            {
                return c.Events;
            }
        }

        /// <summary>
        /// Builds a new map with the same keys, so the caller's dictionary is not changed.
        /// </summary>
        private static IDictionary<long, IVariation> RevertAcceptedVariationsPath(IDictionary<long, IVariation> acceptedVariations)
        {
            IDictionary<long, IVariation> newAcceptedVariation = new Dictionary<long, IVariation>();

            foreach (var value in acceptedVariations)
            {
                // The path is inverted on the object returned by CreateCopy, not on the variation
                // held in the event log's map.
                var newVariation = value.Value.CreateCopy();
                newVariation.InvertPath();
                newAcceptedVariation.Add(value.Key, newVariation);
            }

            acceptedVariations = newAcceptedVariation;

            return acceptedVariations;
        }

    }
}
