/*
 * Builds and caches the in-memory pre-processing of an event log. PreProcess works out which
 * requested PreProcessTypes flags are still missing and, under a lock, runs PerformPreProcessing
 * for them. That step sets up case attribute lookups, then either copies results from the user
 * model event log through CopyPreProcessingFrom, or splits the event rows into case-aligned
 * segments, processes them in parallel and merges the results. Afterwards it derives visible
 * cases, duration statistics, object counts and name lookups, and frees temporary flow and
 * variation data. The _hasBeenPreProcessed flags are shared state: they are set before the work
 * and restored if it fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Functions = Selvano.Utils.Functions;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils.Calc;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    public partial class EventLog : EventAnalysis
    {
        /// <summary>
        /// Maps each rounded value of one event attribute to the ids of the events carrying it,
        /// taken from column 0 of each row. Segments are scanned in parallel, each filling its own
        /// dictionary so no lock is needed while scanning, and the partial dictionaries are merged
        /// at the end. An unknown attribute or missing contents gives an empty dictionary.
        /// </summary>
        private IDictionary<object, HashSet<long>> GetEventAttributeValuesForFilter(long attributeTypeId)
        {
            IDictionary<object, HashSet<long>> result;
            using (var tmr = new DebugTimer(""))
            {
                var attributeIndex = GetArrayIndexOfEventAttribute(attributeTypeId);

                if (attributeIndex != null && Contents != null)
                {
                    var segments = Contents.Rows.CreateSegments(Properties.Settings.Default.ParallelTaskSize);
                    var taskResults = new List<Dictionary<object, HashSet<long>>>();

                    Parallel.ForEach(segments, segment =>
                    {
                        var r = new Dictionary<object, HashSet<long>>();
                        HashSet<long> eventIds = null;
                        // prevValue lets a run of rows with the same value reuse eventIds without
                        // a lookup; != on object compares references, so equal boxed values still
                        // reach TryGetValue, which finds the existing set.
                        object prevValue = null;

                        segment.Each((item) =>
                        {
                            var rv = RoundAttributeValue(item[attributeIndex.Value]);
                            if (rv != prevValue)
                            {
                                if (!r.TryGetValue(rv, out eventIds))
                                {
                                    eventIds = new HashSet<long>();
                                    r[rv] = eventIds;
                                }

                                prevValue = rv;
                            }
                            eventIds.Add((int)item[0]);
                        });

                        // List<T> is not thread-safe, so the per-segment dictionaries are added
                        // under a lock.
                        lock (taskResults)
                        {
                            taskResults.Add(r);
                        }
                    });

                    // This early return is inside the timer block, so no completion message is
                    // logged in that case.
                    if (!taskResults.Any())
                    {
                        return new Dictionary<object, HashSet<long>>();
                    }

                    // The first partial dictionary becomes the result and is changed in place.
                    // Example: segments giving {x:{1,2}} and {x:{3}, y:{4}} merge to {x:{1,2,3},
                    // y:{4}}.
                    result = taskResults[0];

                    for (var i = 1; i < taskResults.Count; i++)
                    {
                        taskResults[i].Each((item) =>
                        {
                            HashSet<long> itemSet;
                            if (result.TryGetValue(item.Key, out itemSet))
                            {
                                itemSet.UnionWith(item.Value);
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
                ProgressHelper.AddMessage($"In-memory: Processing values of event attribute {attributeTypeId} completed {tmr.GetElapsedTimeString()}.");
            }

            return result;
        }

        /// <summary>
        /// Reads the cost of a case from its attribute row at CaseCostArrayIndex. Returns null when
        /// no cost attribute is set, when the value is null or when it is not numeric.
        /// </summary>
        public static double? GetCaseCost(EventLog eventLog, long caseId)
        {
            double? result = null;
            if (eventLog.CaseCostArrayIndex != null)
            {
                var index = eventLog.CaseCostArrayIndex.Value;
                var evt = eventLog.CaseAttributeValueDictionary[caseId][index];

                if (evt != null)
                {
                    if (evt.IsNumber())
                        result = Convert.ToDouble(evt);
                }
            }
            return result;
        }
        /// <summary>
        /// Same as GetCaseCost, but reads the event row itself at EventCostArrayIndex, so evt must
        /// use the event data's column layout.
        /// </summary>
        public static double? GetEventCost(EventLog eventLog, object[] evt)
        {
            double? result = null;
            if (eventLog.EventCostArrayIndex != null)
            {
                int index = eventLog.EventCostArrayIndex.Value;
                var eventCost = evt[index];

                if (eventCost != null)
                {
                    if (eventCost.IsNumber())
                        result = Convert.ToDouble(eventCost);
                }
            }
            return result;
        }

        /// <summary>
        /// Runs only the requested flags not yet done, unless forcePreprocess is set. A forced call
        /// with PreProcessTypes.None still runs PerformPreProcessing with no missing flags, which
        /// redoes the initialization and the serial steps.
        /// </summary>
        internal override void PreProcess(PreProcessTypes types, bool forcePreprocess = false)
        {
            // Clears the already done bits from types. Example: types 0b0110 and done 0b0011 give
            // done & types = 0b0010 and a difference of 0b0100.
            var typesDiff = (PreProcessTypes)(types - (_hasBeenPreProcessed & types));

            if ((int)typesDiff == 0 && !forcePreprocess)
                return;

            lock (_preProcessLock)
            {
                // Checked again under the lock because another thread may have finished the same
                // work while this one waited.
                typesDiff = (PreProcessTypes)(types - (_hasBeenPreProcessed & types));

                if ((int)typesDiff == 0 && !forcePreprocess)
                {
                    ProgressHelper.AddMessage($"In-memory: EventLog pre-processing for event log id {Id} has been performed by another thread. No need for further pre-processing.");

                    return;
                }

                using (var tmr = new DebugTimer("total"))
                {
                    var origTypes = _hasBeenPreProcessed;

                    try
                    {
                        ProgressHelper.AddMessage($"In-memory: EventLog pre-processing started for event log id {Id} that represents view {ModelViewId} containing {Contents?.Rows?.Count ?? 0} events. Tasks: {typesDiff} (original tasks were: {_hasBeenPreProcessed})");

                        // The flags are marked done before the work starts. A nested PreProcess
                        // call on the same thread, which the lock does not block, therefore sees
                        // them as done.
                        _hasBeenPreProcessed |= types;

                        PerformPreProcessing(origTypes, types, typesDiff);

                        ProgressHelper.AddMessage($"In-memory: Pre-processing completed {tmr.GetElapsedTimeString()}.");
                        ProgressHelper.AdvanceProgress(1);
                    }
                    catch (Exception ex)
                    {
                        // On failure the flags are rolled back so that a later call tries the work
                        // again; the exception is logged and rethrown.
                        _hasBeenPreProcessed = origTypes;
                        Log.WriteLogEntryForException(ex, ErrorCode.InMemoryError);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Splits the event rows into segments of about segmentSize rows for parallel processing.
        /// A segment ends only where the case id (column 2) changes, so the events of a case stay
        /// together.
        /// </summary>
        private IEnumerable<IEnumerable<object[]>> CreateSegments(int segmentSize)
        {
            var rows = Contents?.Rows;
            if (rows == null || rows.Count == 0) yield break;
            var start = 0;
            while (start < rows.Count)
            {
                // Math.Max keeps a zero or negative segmentSize from looping forever. Example with
                // case ids [1,1,2,2,2,3] and size 2: the segments are rows 0–1, 2–4 and 5.
                var end = Math.Min(start + Math.Max(segmentSize, 1), rows.Count);
                while (end < rows.Count && Equals(rows[end][2], rows[end - 1][2])) end++;
                // The Select runs lazily, after start has moved on, so it captures the copy from
                // instead of start.
                var from = start;
                yield return Enumerable.Range(from, end - from).Select(index => rows[index]);
                start = end;
            }
        }

        /// <summary>
        /// origTypes holds the flags done before this run, newTypes all requested flags and
        /// typesDiff only the missing ones.
        /// </summary>
        private void PerformPreProcessing(PreProcessTypes origTypes, PreProcessTypes newTypes, PreProcessTypes typesDiff)
        {
            using (var tmr = new DebugTimer("init"))
            {
                // Converts the base class's pair rows into a case-to-variation dictionary, but
                // only when this log's own map exists and is empty. The base copy is then
                // released.
                if ((typesDiff & PreProcessTypes.Variations) != 0 && base.CaseIdToVariationIdMap != null && CaseIdToVariationIdMap?.Any()==false)
                {
                    CaseIdToVariationIdMap = base.CaseIdToVariationIdMap.ToDictionary((key) => key[0], (val) => val[1]);
                    base.CaseIdToVariationIdMap = null;
                }
                // The top model log indexes its case attribute rows by case id (column 0). Other
                // logs share the user model log's dictionary when theirs is null or empty.
                if (IsTopModelEventLog)
                    CaseAttributeValues.Each((item) =>
                    {
                        var caseId = (long)item[0];

                        CaseAttributeValueDictionary[caseId] = item;
                    });
                else if(CaseAttributeValueDictionary?.Any() != true)
                    CaseAttributeValueDictionary = UserModelEventLog.CaseAttributeValueDictionary;

                ProgressHelper.AdvanceProgress(1);

                ProgressHelper.AddMessage($"In-memory: Event log pre-processing initializations completed {tmr.GetElapsedTimeString()}.");
            }

            var userLog = UserModelEventLog;
            // Results are inherited only from a different user model log that already has every
            // FlowsAndEventTypes flag, unless inheritance is disabled, and only when both logs
            // have the same number of event rows.
            var inherited = userLog != null && userLog != this && (!Settings.DisableEventLogPreProcessingInheritance) && ((userLog._hasBeenPreProcessed & PreProcessTypes.FlowsAndEventTypes) == PreProcessTypes.FlowsAndEventTypes)
                && Contents?.Rows != null && userLog.Contents?.Rows != null
                && Contents.Rows.Count == userLog.Contents.Rows.Count;

            ProgressHelper.AddMessage($"In-memory: Starting parallel pre-processing for event log id:{Id} model event log id:{userLog.Id} Inherited: {inherited} Event count:{Contents?.Rows?.Count} Event count in model:{userLog.Contents?.Rows?.Count}");

            var taskResults = new List<PreProcessTaskResult>();

            // The segment-parallel pass runs only when event data flags are missing and nothing is
            // inherited.
            if (!inherited && (typesDiff & PreProcessTypes.EventData) != 0)
            {
                var segments = CreateSegments(Properties.Settings.Default.ParallelTaskSize).ToArray();

                using (var tmr = new DebugTimer("parallel"))
                {
                    ProgressHelper.AddMessage($"In-memory: Starting parallel pre-processing for {segments.Length} segments.");

                    segments.ParallelForEach((segment) =>
                    {
                        try
                        {
                            var preProcessTaskResult = new PreProcessTaskResult(this, typesDiff);

                            preProcessTaskResult.ProcessSegment(segment);
                            ProgressHelper.AdvanceProgress(1);

                            // Results are added in completion order, so MergeTaskResults does not
                            // receive them in segment order.
                            lock (taskResults)
                                taskResults.Add(preProcessTaskResult);
                        }
                        catch (Exception ex)
                        {
                            ProgressHelper.AddMessage($"{ex}");
                            ProgressHelper.AddMessage(ex.StackTrace ?? "");
                            throw;
                        }
                    });

                    ProgressHelper.AddMessage($"In-memory: Event log parallel pre-processing completed {tmr.GetElapsedTimeString()}.");
                }
            }

            ProgressHelper.AdvanceProgress(1);

            using (var tmr = new DebugTimer("serial"))
            {
                if (inherited)
                {
                    CopyPreProcessingFrom(UserModelEventLog, newTypes);
                }
                else
                {
                    if ((typesDiff & PreProcessTypes.EventData) != 0)
                        MergeTaskResults(taskResults, origTypes, typesDiff);

                    ProgressHelper.AddMessage($"In-memory: Updating statistics {tmr.GetElapsedTimeString()}.");

                    // Visible cases come from Cases when case flags were requested, otherwise from
                    // the event data, and only when none are set yet.
                    if ((newTypes & PreProcessTypes.Cases) != 0 && !(VisibleCaseIds != null && VisibleCaseIds.Any()))
                        VisibleCaseIds = new HashSet<long>(Cases.Keys);
                    else if (!(VisibleCaseIds != null && VisibleCaseIds.Any()))
                        VisibleCaseIds = ExtractCaseIdsFromEventData();

                    ProgressHelper.AdvanceProgress(1);

                    if (newTypes.HasFlag(PreProcessTypes.DurationStatistics))
                    {
                        // Entries 0, 1 and 2 of the statistics feed the average, the median and
                        // the standard deviation. All three are divided by the same 86400, so they
                        // stay in one unit.
                        var durationStats = Functions.CalculateDurationStatistics(Cases.Values.Select(item => item.Duration));
                        AverageDuration = durationStats[0] / 86400;
                        MedianDuration = durationStats[1] / 86400;
                        DurationStdDeviation = durationStats[2] / 86400;
                    }
                }

                ProgressHelper.AddMessage($"In-memory: Updating object counts {tmr.GetElapsedTimeString()}.");
                UpdateObjectCounts();
                ProgressHelper.AdvanceProgress(1);

                // Runs on both paths. ToDictionary throws on two event types with the same name.
                _eventTypeNameToEventType = EventTypes.ToDictionary((key) => key.Value.Name, (val) => val.Value);

                ModelInformation.AttributeTypes?.Each(val=>val.EventLogInstance = this);

                ProgressHelper.AddMessage($"In-memory: Event log serial pre-processing completed {tmr.GetElapsedTimeString()}.");
            }

            // Optimizations
            {
                // Both counts are set to the full number of event types.
                ObjectCounts.NVisibleActivities = ObjectCounts.NSampledEventTypes = EventTypes.Count;
                EventTypeNameToEventTypeIdMap = EventTypes.ToDictionary((key) => key.Value.Name, (val) => val.Key);

                OptimizeObjectMemoryUsage();
            }
        }

        /// <summary>
        /// Every value in Variations must be a Variation, because the cast throws for any other
        /// IVariation.
        /// </summary>
        private void OptimizeObjectMemoryUsage()
        {
            ProgressHelper.AddMessage($"In-memory: Freeing temporary objects.");

            using (var tmr = new DebugTimer("free temporary objects"))
            {
                Flows.Values.Each((flow) =>
                    {
                        flow.OptimizeObjectMemoryUsage();
                    });

                Variations.Values.Each((variation) =>
                    {
                        ((Variation)variation).OptimizeObjectMemoryUsage();
                    });

                ProgressHelper.AddMessage($"In-memory: Freeing temporary objects completed {tmr.GetElapsedTimeString()}.");
            }
        }

        /// <summary>
        /// Rebuilds this log's cases, event types, flows and variations from another log as new
        /// objects bound to this log, with one parallel task per group. When no types are given,
        /// this log's own initialization runs first through a forced PreProcess, and all flags done
        /// in the source are copied.
        /// </summary>
        public void CopyPreProcessingFrom(EventLog from, PreProcessTypes? typesNullable = null)
        {
            if (typesNullable == null)
                PreProcess(PreProcessTypes.None, true);

            var types = typesNullable ?? from._hasBeenPreProcessed;

            // The flags are marked before copying. Unlike PreProcess, this method does not roll
            // them back if a task throws.
            _hasBeenPreProcessed |= types;

            ProgressHelper.AddMessage($"In-memory: Reusing applicable pre-process results from cached event log {from.Id}.");

            var parallelTasks = new List<Action>();

            if (types.HasFlag(PreProcessTypes.Cases) || types.HasFlag(PreProcessTypes.CaseEvents))
            {
                parallelTasks.Add(new Action(() =>
                {
                    // GC.GetTotalMemory measures the whole managed heap, so the deltas logged here
                    // also include allocations made by the other parallel tasks.
                    var memUsageBefore = GC.GetTotalMemory(false);

                    Cases = SegmentedParallelProcessItems(from.Cases, item => new Case(item.Value, this)).ToDictionary((key) => key.Id, (val) => val);

                    var memUsageAfter = GC.GetTotalMemory(false);

                    ProgressHelper.AddMessage($"In-memory: Cases generation completed. Count: {Cases.Count} Memory usage: {memUsageAfter} bytes. Delta: {memUsageAfter - memUsageBefore} bytes.");

                    memUsageBefore = memUsageAfter;

                    VariationIdToCaseIds = from.VariationIdToCaseIds;
                    memUsageAfter = GC.GetTotalMemory(false);

                    ProgressHelper.AddMessage($"In-memory: VariationIdToCaseIds generation completed. Count: {VariationIdToCaseIds.Count} Memory usage: {memUsageAfter} bytes. Delta: {memUsageAfter - memUsageBefore} bytes.");
                }));
            }

            if (types.HasFlag(PreProcessTypes.FlowsAndEventTypes) || types.HasFlag(PreProcessTypes.FlowOccurrences))
            {
                parallelTasks.Add(new Action(() =>
                {
                    var memUsageBefore = GC.GetTotalMemory(false);

                    // Event types must be rebuilt before flows, because each new Flow is built
                    // against this log's new EventTypes.
                    EventTypes = SegmentedParallelProcessItems(from.EventTypes, item =>
                            new EventType(item.Value, this)).ToDictionary((key) => key.Id, (val) => val);

                    var memUsageAfter = GC.GetTotalMemory(false);

                    ProgressHelper.AddMessage($"In-memory: EventTypes generation completed. Count: {EventTypes.Count} Memory usage: {memUsageAfter} bytes. Delta: {memUsageAfter - memUsageBefore} bytes.");

                    memUsageBefore = memUsageAfter;

                    Flows = SegmentedParallelProcessItems(from.Flows, item => new Flow(item.Value, this, EventTypes)).ToDictionary(key => key.Key, val => val);

                    memUsageAfter = GC.GetTotalMemory(false);

                    ProgressHelper.AddMessage($"In-memory: Flows parallel generation completed. Count: {Flows.Count} Memory usage: {memUsageAfter} bytes. Delta: {memUsageAfter - memUsageBefore} bytes.");

                    memUsageBefore = memUsageAfter;

                    // Attaches each flow to its source and target event types. A self-loop flow,
                    // where From equals To, is added only once.
                    Flows.Values.Each(flow =>
                    {
                        flow.From?.QuickAddTransition(flow);

                        if (flow.From != flow.To)
                            flow.To?.QuickAddTransition(flow);
                    });

                    memUsageAfter = GC.GetTotalMemory(false);

                    ProgressHelper.AddMessage($"In-memory: Attaching flows to event types completed. Count: {Flows.Count} Memory usage: {memUsageAfter} bytes. Delta: {memUsageAfter - memUsageBefore} bytes.");
                }));
            }

            if ((types & PreProcessTypes.Variations) != 0)
            {
                parallelTasks.Add(new Action(() =>
                {
                    var memUsageBefore = GC.GetTotalMemory(false);

                    Variations = SegmentedParallelProcessItems(from.Variations, item =>
                            (IVariation)new Variation(item.Value, this)).ToDictionary((key) => key.Id, (val) => val);

                    VariationIdToCaseIds = from.VariationIdToCaseIds;

                    var memUsageAfter = GC.GetTotalMemory(false);

                    ProgressHelper.AddMessage($"In-memory: Variations generation completed. Count: {Variations.Count} Memory usage: {memUsageAfter} bytes. Delta: {memUsageAfter - memUsageBefore} bytes.");
                }));
            }

            // The statistics task always runs, whatever flags are copied.
            parallelTasks.Add(new Action(() =>
            {
                ProgressHelper.AddMessage($"In-memory: Copying statistics.");

                VisibleCaseIds = from.VisibleCaseIds;
                AverageDuration = from.AverageDuration;
                MedianDuration = from.MedianDuration;
                DurationStdDeviation = from.DurationStdDeviation;
            }));

            ProgressHelper.AddMessage($"In-memory: Starting {parallelTasks.Count} parallel tasks.");

            // Parallel.Invoke waits for every task and wraps any exceptions in an
            // AggregateException.
            Parallel.Invoke(parallelTasks.ToArray());

            ProgressHelper.AddMessage($"In-memory: Finished {parallelTasks.Count} parallel tasks.");

            ProgressHelper.AdvanceProgress(1);
        }
    }
}
