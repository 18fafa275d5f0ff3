/*
 * Lists the event types of a log with counts and costs. It can also give each type an average
 * relative start: where its events fall within a case, from 0 at the case start to 1 at its end.
 * GetAnalysis chooses the chart form or the table form by analysis type. Both forms get their
 * types from GetEventTypes, which ranks them and then fills in relative start values. The chart
 * form always computes relative starts and orders types by them. Any other analysis type yields
 * null.
 */
using System;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    internal class EventTypeAnalysis
    {
        internal static GenericAnalysis GetAnalysis(
            InMemoryCore core,
            EventLog eventLog,
            Translator translator, ObjectCounts objectCounts,
            AnalysisType analysisType,
            IDictionary<string, string> parameters)
        {
            if (analysisType == AnalysisType.EventTypesChart)
            {
                // ShowRelativeStart is forced on, because the chart sorts types by the value it
                // fills in.
                var settingsForCheck = new EventTypeAnalysisSettings(parameters, false) {ShowRelativeStart = true};
                var resultForCheck = new EventTypeChartAnalysis(core, translator, parameters);

                // Latest average relative start first.
                resultForCheck.AddEventTypes(GetEventTypes(eventLog, settingsForCheck).OrderByDescending(item => item.RelativeStart).Cast<Activity>().ToArray());
                resultForCheck.SetDurations(eventLog.AverageDuration, eventLog.MedianDuration, eventLog.DurationStdDeviation);
                resultForCheck.ObjectCounts.OverrideWithValuesFrom(objectCounts);
                if (resultForCheck.Parameters.GetParameterValue("ForceAnalysisResultType", (int)AnalysisResultType.Tabular) != (int)AnalysisResultType.Tabular)
                {
                    return resultForCheck;
                }
                else
                {
                    return resultForCheck.ConvertToTabularResult();
                }
            }

            // Here relative starts are computed only if the parameters ask for them.
            if (analysisType == AnalysisType.EventTypes)
            {
                var settings = new EventTypeAnalysisSettings(parameters, false);
                var result = new Common.Analysis.EventTypeAnalysis(core, true, translator, objectCounts, parameters);

                foreach (var eventType in GetEventTypes(eventLog, settings))
                {
                    var newItem = AddEventType(eventType);
                    result.Contents.AddRow(newItem.ToArray());
                }

                if (result.Parameters.GetParameterValue("ForceAnalysisResultType", (int)AnalysisResultType.Tabular) !=
                    (int)AnalysisResultType.Tabular)
                {
                    return result;
                }
                else
                {
                    return result.ConvertToTabularResult();
                }
            }

            return null;
        }

        private static List<EventType> GetEventTypes(EventLog eventLog, EventTypeAnalysisSettings settings)
        {
            var result = GetAllEventTypes(eventLog, settings);
            CalculateRelativeStart(eventLog, result, settings);
            return result;
        }

        /// <summary>
        /// Types are ranked by Count descending, with ties broken by name. They are cut to
        /// MaximumCount only when that value is positive and below the number of types. A log
        /// without event types gives an empty list.
        /// </summary>
        private static List<EventType> GetAllEventTypes(EventLog eventLog, EventTypeAnalysisSettings settings)
        {
            var result = eventLog.EventTypes == null
                ? (new List<EventType>())
                : ((settings.MaximumCount > 0) &&
                   (settings.MaximumCount < eventLog.EventTypes.Count)
                    ? eventLog.EventTypes.Values
                        .OrderByDescending(item => item.Count).ThenBy(item => item.Name)
                        .Take(settings.MaximumCount)
                        .ToList()
                    : eventLog.EventTypes.Values
                        .OrderByDescending(item => item.Count).ThenBy(item => item.Name)
                        .ToList());
            return result;
        }

        /// <summary>
        /// Results are stored in RelativeStart and StdDeviationRelativeStart on the given EventType
        /// objects. Callers therefore see them through the same list.
        /// </summary>
        private static void CalculateRelativeStart(EventLog eventLog, List<EventType> eventTypes,
            EventTypeAnalysisSettings settings)
        {
            if (settings.ShowRelativeStart)
            {
                if (eventTypes.Count == 0)
                {
                    return;
                }

                var sums = new Dictionary<long, double>();
                var sqSums = new Dictionary<long, double>();
                var count = new Dictionary<long, long>();
                foreach (var caseItem in eventLog.Cases)
                {
                    // A missing start or end time is treated as DateTime.MinValue.
                    var dur = (caseItem.Value.EndTime ?? DateTime.MinValue).Subtract(caseItem.Value.StartTime ?? DateTime.MinValue).TotalDays;
                    // Cases of near-zero length are skipped, since the case length is the divisor
                    // below.
                    if (Math.Abs(dur) < 0.00000001)
                    {
                        continue;
                    }

                    foreach (var eventItem in eventTypes)
                    {
                        var eventsWithItem = caseItem.Value.Events.Where(evt => (long)evt[3] == eventItem.Id).ToList();
                        if (eventsWithItem.Count == 0)
                        {
                            continue;
                        }

                        // This is the mean position of the type's events within the case. For a
                        // 10-day case, events on day 2 and day 3 give (0.2 + 0.3) / 2 = 0.25.
                        var value = eventsWithItem.Select(ev => (DateTime)ev[4])
                            .Select(eventTime => ((eventTime - (caseItem.Value.StartTime ?? DateTime.MinValue)).TotalDays) / dur)
                            .Sum() / eventsWithItem.Count;
                        // The count is of cases that contain the type, not of events, so each case
                        // adds one value.
                        if (count.ContainsKey(eventItem.Id))
                        {
                            count[eventItem.Id]++;
                        }
                        else
                        {
                            count[eventItem.Id] = 1;
                        }
                        if (sums.ContainsKey(eventItem.Id))
                        {
                            sums[eventItem.Id] += value;
                        }
                        else
                        {
                            sums[eventItem.Id] = value;
                        }
                        if (sqSums.ContainsKey(eventItem.Id))
                        {
                            sqSums[eventItem.Id] += value * value;
                        }
                        else
                        {
                            sqSums[eventItem.Id] = value * value;
                        }
                    }
                }
                foreach (var item in eventTypes)
                {
                    if (double.IsNaN(sums[item.Id]))
                    {
                        continue;
                    }
                    var avg = sums[item.Id] / count[item.Id];
                    item.RelativeStart = avg;
                    if (count[item.Id] > 1)
                    {
                        // Sample standard deviation from running sums, (sqSum - sum² / n) / (n -
                        // 1). For case values 0.2 and 0.4 this is (0.2 - 0.36 / 2) / 1 = 0.02, and
                        // the square root is about 0.141.
                        var stddev = Math.Sqrt((sqSums[item.Id] - sums[item.Id] * sums[item.Id] / count[item.Id]) / (count[item.Id] - 1));
                        item.StdDeviationRelativeStart = stddev;
                    }
                    else
                    {
                        item.StdDeviationRelativeStart = 0;
                    }
                }
            }
        }

        private static List<object> AddEventType(EventType eventType)
        {
            // This order sets the column layout of each table row.
            return new List<object>()
            {
                eventType.Name,
                eventType.Id,
                eventType.Count,
                eventType.UniqueCount,
                eventType.EventCost,
                eventType.UniqueEventCost,
                eventType.CaseCost,
                eventType.UniqueCaseCost,
                eventType.RelativeStart,
                eventType.StdDeviationRelativeStart
            };
        }

    }
}
