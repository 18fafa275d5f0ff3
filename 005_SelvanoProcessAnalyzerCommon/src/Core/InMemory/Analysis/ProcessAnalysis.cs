/*
 * Builds process-flow analysis results from an in-memory event log. GetAnalysis adds attribute
 * value statistics to copies of the log's event types, then filters and limits the flows by
 * volume. GetAnalysisComparison gets a filtered log and a benchmark log and combines analyses of
 * both into a benchmark comparison. Both read their settings from the parameter dictionary. Both
 * return the raw analysis, or its tabular form when "ForceAnalysisResultType" is absent or equals
 * Table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Activity;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Newtonsoft.Json;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis
{
    public class ProcessAnalysis
    {
        internal static Selvano.ProcessAnalyzer.Common.Analysis.GenericAnalysis GetAnalysis(InMemoryCore core, Selvano.ProcessAnalyzer.Common.Analysis.EventLog eventLog, Translator translator, IDictionary<string, string> parameters)
        {
            var settings = new ProcessAnalysisSettings(parameters);
            var oc = new ObjectCounts(eventLog.ObjectCounts);

            var output = new Selvano.ProcessAnalyzer.Common.Analysis.ProcessAnalysis(core, Translator.GetDefaultTranslator(), parameters);

            // Statistics below are attached to the values of this dictionary, and the kept flows
            // are later passed this same dictionary in MakeDetachedCopy. The event log's own
            // EventTypes entries are read for their CaseIds.
            var eventTypes = eventLog.EventTypes.ToDictionary(key => key.Key, val => val.Value.MakeDetachedCopy());
            // Chooses one counting mode for both the attribute statistics and the flow threshold:
            // per case, or per occurrence.
            bool uniqueOnly = settings.TransitionType == Selvano.ProcessAnalyzer.Common.Analysis.ProcessAnalysisSettings.TransitionTypeType.UniqueTransitions;

            //Case attribute statistics
            settings.ShownCaseAttributes?.Each(shownCaseAttributeId =>
            {
                // A null index means the log has no such case attribute, and that attribute is
                // skipped.
                int? attributeIndex = eventLog.GetArrayIndexOfCaseAttribute(shownCaseAttributeId);
                if (attributeIndex != null)
                {
                    eventTypes.Values.Each(eventType =>
                    {
                        Dictionary<string, AttributeValueStatistics> statistics = new Dictionary<string, AttributeValueStatistics>();
                        eventLog.EventTypes[eventType.Id].CaseIds.Each(caseId =>
                        {
                            // Invariant culture keeps the grouping key the same whatever the
                            // thread culture, so equal values always merge.
                            var attributeValue = System.Convert.ToString(eventLog.CaseAttributeValueDictionary[caseId][attributeIndex.Value], CultureInfo.InvariantCulture);
                            if (!statistics.TryGetValue(attributeValue, out AttributeValueStatistics stat))
                            {
                                statistics[attributeValue] = stat = new AttributeValueStatistics(ExtraAttributeType.Case, shownCaseAttributeId, attributeValue, 0);
                            }
                            // If an activity occurs 3 times in one case, total mode adds 3 to that
                            // case's attribute value and unique mode adds 1.
                            var unique = (uniqueOnly) ? 1 : eventLog.GetCountOfEventTypesWithinCase(caseId, eventType.Id);

                            stat.Count = stat.Count + unique;
                        });
                        // Keeps the ShowAttributeMaxRowCount most frequent values, with ties
                        // ordered by string value ascending.
                        statistics.Values.OrderByDescending(stat => stat.Count).ThenBy(stat => stat.StringValue).Take(settings.ShowAttributeMaxRowCount).Each(eventType.AddAttributeStatistics);
                    });
                }

            });
            //Events attribute statistics

            settings.ShownEventAttributes?.Each(shownEventAttributeId =>
            {
                // Each entry maps one event attribute value to the ids of the events that carry
                // it.
                var eaVals = eventLog.GetEventAttributeValuesAsObjects(shownEventAttributeId);
                eventTypes.Values.Each(eventType =>
                {
                    eaVals.SelectMany(eav =>
                    {
                        // Counts only the events of the current activity. For example, if value
                        // "A" has events 1, 2 and 5, and only 2 and 5 are of this type, the count
                        // is 2.
                        int count = eav.Value.Count(ed => eventLog.EventIdToEventWrapper[(int)ed].EventTypeId == eventType.Id);
                        // Values with no events of this activity yield nothing, so they never take
                        // a top-N slot.
                        if (count != 0)
                        {
                            return new[] { new AttributeValueStatistics(
                                    ExtraAttributeType.Event, shownEventAttributeId,
                                    Convert.ToString(eav.Key, CultureInfo.InvariantCulture),
                                    count) };
                        }
                        else
                        {
                            return Enumerable.Empty<AttributeValueStatistics>();
                        }
                    }).OrderByDescending(stat => stat.Count).ThenBy(stat => stat.StringValue).Take(settings.ShowAttributeMaxRowCount).Each(eventType.AddAttributeStatistics);
                });
            });

            //Calculate min flow volume to be shown.
            IEnumerable<Flow> flows = eventLog.Flows.Values;

            // The threshold is a fraction of the visible cases. For example, 0.05 × 200 cases
            // gives 10, so flows counted below 10 are dropped. If either operand is null the
            // product is null, every comparison is false, and no flow passes.
            double? minFlowVolume = settings.MinTransitionPercentage * oc.NVisibleCases;
            if (uniqueOnly)
                flows = flows.Where(flow => flow.UniqueCount >= minFlowVolume);
            else
            {
                flows = flows.Where(flow => flow.TotalCount >= minFlowVolume);
            }
            // A MaximumCount of zero or less means no limit. Otherwise the limit is applied after
            // the threshold, so it keeps the largest of the remaining flows.
            if (settings.MaximumCount > 0)
            {
                flows = flows.OrderByDescending(flow => (uniqueOnly) ? flow.UniqueCount : flow.TotalCount).Take(settings.MaximumCount);
            }

            // ToArray runs the deferred filter and sort chain once, rather than on every later
            // enumeration.
            flows = flows.Select(item => item.MakeDetachedCopy(eventTypes)).ToArray();

            // This counts every event type, including those left with no shown flow.
            oc.NVisibleActivities = eventTypes.Count;
            output.Initialize(oc, eventTypes.ToDictionary(key => key.Key, val => val.Value as Selvano.ProcessAnalyzer.Common.CoreObject.Activity), flows, null);

            output.AverageDuration = eventLog.AverageDuration;
            output.MedianDuration = eventLog.MedianDuration;
            output.DurationStdDeviation = eventLog.DurationStdDeviation;

            if (Functions.GetParameterValue(output.Parameters, "ForceAnalysisResultType", (int)AnalysisResultType.Table) != (int)AnalysisResultType.Table)
            {
                return output;
            }
            else
            {
                return output.ConvertToTabularResult();
            }
        }



        /// <summary>
        /// Unlike GetAnalysis, this attaches no attribute statistics and applies no flow threshold.
        /// Both logs are passed through as they are.
        /// </summary>
        internal static Selvano.ProcessAnalyzer.Common.Analysis.GenericAnalysis GetAnalysisComparison(InMemoryCore core, SqlDatabaseOperation operation, EventLog eventLog, Translator translator, IDictionary<string, string> parameters,
    EventLog.PreProcessTypes minimumPreProcessTypes = EventLog.PreProcessTypes.FilterEventLog)
        {
            var settings = new ProcessAnalysisSettings(parameters);

            var oc = new ObjectCounts(eventLog.ObjectCounts);

            Dictionary<long, Activity> evts = new Dictionary<long, Activity>();
            Dictionary<long, Activity> evtsBenchmark = new Dictionary<long, Activity>();

            List<Transition> trans = new List<Transition>();
            List<Transition> transBenchmark = new List<Transition>();
            //Load analysis context

            EventLog benchmark = eventLog.GetEventLogsForComparison(core, operation, parameters, out EventLog filtered, true, minimumPreProcessTypes, true);

            // The filtered log comes from the out parameter and the benchmark log from the return
            // value. Dictionary.Add throws if two event types share an Id.
            foreach (KeyValuePair<long, EventType> et in filtered.EventTypes)
            {
                evts.Add(et.Value.Id, et.Value);
            }
            foreach (KeyValuePair<long, Flow> fl in filtered.Flows)
            {
                trans.Add(fl.Value);
            }
            foreach (KeyValuePair<long, EventType> et in benchmark.EventTypes)
            {
                evtsBenchmark.Add(et.Value.Id, et.Value);
            }
            foreach (KeyValuePair<long, Flow> fl in benchmark.Flows)
            {
                transBenchmark.Add(fl.Value);
            }

            var output = new Selvano.ProcessAnalyzer.Common.Analysis.ProcessAnalysis(core, Translator.GetDefaultTranslator(), filtered.ObjectCounts, evts, trans, null, parameters);
            // The benchmark analysis gets only the visible case count as its object counts.
            var outputB = new Selvano.ProcessAnalyzer.Common.Analysis.ProcessAnalysis(core, Translator.GetDefaultTranslator(), new ObjectCounts() { NVisibleCases = benchmark.ObjectCounts.NVisibleCases.GetValueOrDefault() }, evtsBenchmark, transBenchmark, null, parameters);
            // The benchmark analysis is listed before the filtered one.
            var ret = settings.CreateBenchmarkAnalysis(core, new List<GenericAnalysis> { outputB, output });

            // Here the order is reversed from the list above: filtered count first, then benchmark
            // count.
            ret.ComparedCaseCounts = new Tuple<long, long>(filtered.ObjectCounts.NVisibleCases.GetValueOrDefault(), benchmark.ObjectCounts.NVisibleCases.GetValueOrDefault());
            // These counts are a copy of the input log's counts, not of the filtered log's counts.
            ret.ObjectCounts = oc;

            if (Functions.GetParameterValue(ret.Parameters, "ForceAnalysisResultType", (int)AnalysisResultType.Table) != (int)AnalysisResultType.Table)
            {
                return ret;
            }
            else
            {
                return ret.ConvertToTabularResult();
            }
        }
    }
}
