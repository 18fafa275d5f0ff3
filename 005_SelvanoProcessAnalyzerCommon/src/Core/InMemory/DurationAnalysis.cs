/*
 * Builds a duration distribution for the visible cases, either per case or for the span between
 * two focused event types. GetAnalysis gives a set of callbacks to EventLog.FocusFlowProcess. The
 * callbacks it runs feed durations in seconds into a shared closure, which counts them into
 * buckets and keeps the raw values. When that call returns, the bucket counts are sorted into the
 * result, the transition names are stored as parameters, and the result may be converted to
 * tabular form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    public class DurationAnalysis
    {
        internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters)
        {
            var result = new Common.Analysis.DurationAnalysis(core, translator, parameters);

            var objectSelection = new ObjectSelection(result.Settings);
            var maximumDuration = result.Settings.MaximumDuration;
            var granularity = result.Settings.Granularity;
            // Bucket index to number of durations in it; the counts are doubles but are cast to
            // int when the result is built.
            var durations = new Dictionary<long,double>();
            var durationList = new List<double>();
            var durationCount = 0;
            // Puts a duration into bucket ceil(seconds / granularity), capped at MaximumDuration.
            // With granularity 3600, 7200 s goes to bucket 2, 7201 s to bucket 3 and 0 s to bucket
            // 0. It also keeps the raw value for the statistics.
            Action<long> addDuration = (seconds) =>
            {
                var groupIndex = (long)Math.Ceiling((double)seconds / granularity);
                if (groupIndex > maximumDuration)
                {
                    groupIndex = maximumDuration;
                }
                if (durations.TryGetValue(groupIndex, out var num))
                {
                    durations[groupIndex] = num + 1;
                }
                else
                {
                    durations[groupIndex] = 1;
                }
                durationCount++;
                durationList.Add(seconds);
            };
            var focusTransition = objectSelection.FocusTransition;
            // These stay "UnDefined" unless a callback that sets the names runs.
            var fromName = "UnDefined";
            var toName = "UnDefined";
            EventLog.FocusFlowProcess(
                eventLog,
                result.Settings,
                focusFlowInitialization: () =>
                {
                },
                focusFlowActionOneOccurence: (caseId, duration) =>
                {
                    addDuration(Convert.ToInt64(duration));
                },
                focusFlowActionAllOccurences: (caseId, duration) =>
                {
                    addDuration(Convert.ToInt64(duration));
                },
                postProcessFocusFlowAction: (fromId, toId) =>
                {
                    objectCounts.NVisibleCases = durationCount;
                    // Indexes 0, 1 and 2 of the returned array are read as average, median and
                    // standard deviation. Each is divided by 86400 to turn seconds into days.
                    var durationStatistics = Functions.CalculateDurationStatistics(durationList);
                    result.AverageDuration = durationStatistics[0] / 86400;
                    result.MedianDuration = durationStatistics[1] / 86400;
                    result.DurationStdDeviation = durationStatistics[2] / 86400;
                    fromName = eventLog.EventTypes[fromId.GetValueOrDefault()].Name;
                    toName = eventLog.EventTypes[toId.GetValueOrDefault()].Name;
                },
                invalidFlowAction: (fromId, toId) =>
                {
                    fromName = "InvalidTransitionId";
                    toName = "InvalidTransitionId";
                },
                startEndFlowAction: () =>
                {
                    // Adds one zero-length duration per visible case, so every count lands in
                    // bucket 0 and all statistics are zero.
                    eventLog.VisibleCaseIds.Each(item =>
                    {
                        addDuration(0);
                    });
                    result.AverageDuration = 0;
                    result.MedianDuration = 0;
                    result.DurationStdDeviation = 0;
                    fromName = focusTransition.Item1.HasValue ? eventLog.EventTypes[focusTransition.Item1.Value].Name: "";
                    toName = focusTransition.Item2.HasValue ? eventLog.EventTypes[focusTransition.Item2.Value].Name: "";
                },
                defaultAction: () =>
                {
                    eventLog.Cases.Values.Each(item =>
                    {
                        // Each case's Duration is cast to long, which drops any fractional
                        // seconds.
                        addDuration((long)item.Duration);
                    });
                    result.AverageDuration = eventLog.AverageDuration;
                    result.MedianDuration = eventLog.MedianDuration;
                    result.DurationStdDeviation = eventLog.DurationStdDeviation;
                    fromName = "";
                    toName = "";
                });
            result.Parameters["TransitionFromName"] = fromName;
            result.Parameters["TransitionToName"] = toName;
            // Buckets are emitted in ascending index order whatever order they were filled in.
            result.Durations = durations.OrderBy(item => item.Key).Select(item => new Common.Analysis.DurationAnalysis.Duration(item.Key, (int)item.Value))
                .ToList();

            result.ObjectCounts.OverrideWithValuesFrom(objectCounts);

            // Tabular output is produced only when the settings force it; otherwise the typed
            // result is returned.
            if (result.Settings.ForceAnalysisResultType == AnalysisResultType.Tabular)
            {
                return result.ConvertToTabularResult();
            }
            return result;
        }
    }
}
