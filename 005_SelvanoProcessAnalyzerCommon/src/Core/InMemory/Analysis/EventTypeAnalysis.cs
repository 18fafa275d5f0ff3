/*
 * Produces one row of statistics per event type. Any analysis type other than EventTypes returns
 * null. Types are ordered by descending count and then by name, and may be cut to a maximum count.
 * When relative start is requested, CalculateRelativeStart scans every case and writes the mean
 * and standard deviation into the same EventType objects that AddEventType reads afterwards, so it
 * must run before rows are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis
{
    class EventTypeAnalysis
    {
        internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, AnalysisType analysisType,
            IDictionary<string, string> parameters)
        {
            if (analysisType != AnalysisType.EventTypes)
                return null;

            var settings = new EventTypeAnalysisSettings(parameters, false);

            var analysis = new Common.Analysis.EventTypeAnalysis(core, true, Translator.GetTranslator(parameters), eventLog.ObjectCounts, parameters);

            var eventTypes = GetEventTypes(eventLog, settings);

            foreach (var eventType in eventTypes)
            {
                var rowList = AddEventType(eventType);

                analysis.Contents.AddRow(rowList.ToArray());
            }
            if (Functions.GetParameterValue<int>(analysis.Parameters, "ForceAnalysisResultType", 0) != 0)
                return analysis;

            return analysis.ConvertToTabularResult();
        }
        private static List<EventType> GetEventTypes(EventLog eventLog, EventTypeAnalysisSettings settings)
        {
            var eventTypes = GetAllEventTypes(eventLog, settings);

            CalculateRelativeStart(eventLog, eventTypes, settings);

            return eventTypes;
        }

        /// <summary>
        /// A log with no event types yields an empty list; a positive MaximumCount below the type
        /// count keeps only the most frequent types, ties broken by name.
        /// </summary>
        private static List<EventType> GetAllEventTypes(EventLog eventLog, EventTypeAnalysisSettings settings)
        {
            if (eventLog.EventTypes == null)
                return new List<EventType>();

            return
                settings.MaximumCount > 0 && settings.MaximumCount < eventLog.EventTypes.Count
                    ? eventLog.EventTypes.Values.OrderByDescending(item => item.Count).ThenBy(item => item.Name)
                        .Take(settings.MaximumCount).ToList()
                    : eventLog.EventTypes.Values.OrderByDescending(item => item.Count).ThenBy(item => item.Name).ToList();
        }

        /// <summary>
        /// An event's relative start is (event time minus case start) divided by case duration, in
        /// days, so 0 is the case start and 1 its end. Each case contributes the average for that
        /// type, and types are summarised across cases; in a 10-day case, events on days 2 and 6
        /// give (0.2+0.6)/2 = 0.4.
        /// </summary>
        private static void CalculateRelativeStart(EventLog eventLog, List<EventType> eventTypes, EventTypeAnalysisSettings settings)
        {
            if (settings.ShowRelativeStart)
            {
                if (eventTypes.Count == 0)
                    return;
                var relativeStartSum = new Dictionary<long, double>();
                var relativeStartSumSquare = new Dictionary<long, double>();
                var relativeStartCount = new Dictionary<long, long>();

                foreach (var caseItem in eventLog.Cases)
                {
                    // A missing start or end time falls back to DateTime.MinValue.
                    var dur = ((caseItem.Value.EndTime ?? DateTime.MinValue) - (caseItem.Value.StartTime ?? DateTime.MinValue)).TotalDays;
                    // Zero-length cases are skipped, since they would divide by zero.
                    if (Math.Abs(dur) < 0.00000001)
                        continue;

                    foreach (var eventItem in eventTypes)
                    {
                        var eventsWithTypeItem =
                            caseItem.Value.Events.Where(evt => (long)evt[3] == eventItem.Id).ToList();
                        if (!eventsWithTypeItem.Any())
                            continue;

                        var rStart = eventsWithTypeItem.Select(ev => (DateTime)ev[4])
                            .Select(eventTime => (eventTime - (caseItem.Value.StartTime ?? DateTime.MinValue)).TotalDays/dur).Sum()/eventsWithTypeItem.Count;

                        if (relativeStartCount.ContainsKey(eventItem.Id))
                            relativeStartCount[eventItem.Id]++;
                        else
                            relativeStartCount[eventItem.Id] = 1L;

                        if (relativeStartSum.ContainsKey(eventItem.Id))
                            relativeStartSum[eventItem.Id] += rStart;
                        else
                            relativeStartSum[eventItem.Id] = rStart;

                        if (relativeStartSumSquare.ContainsKey(eventItem.Id))
                            relativeStartSumSquare[eventItem.Id] += rStart*rStart;
                        else
                            relativeStartSumSquare[eventItem.Id] = rStart*rStart;
                    }
                }

                foreach (var eventItem in eventTypes)
                {
                    // A NaN sum leaves the type's relative start fields unchanged.
                    if (!double.IsNaN(relativeStartSum[eventItem.Id]))
                    {
                        var avg = relativeStartSum[eventItem.Id]/relativeStartCount[eventItem.Id];
                        eventItem.RelativeStart = avg;

                        // The standard deviation is computed only when the sample count exceeds 1 and
                        // is 0 otherwise. The divisor uses the sample count.
                        if (relativeStartCount[eventItem.Id] > 1)
                        {
                            // This is (sum of squares minus squared sum over n) divided by n minus
                            // 1; per-case values 0.2 and 0.6 give (0.40 - 0.32)/1 = 0.08, so about
                            // 0.283.
                            var stdDev = Math.Sqrt(
                                ((relativeStartSumSquare[eventItem.Id] -
                                  (relativeStartSum[eventItem.Id]*relativeStartSum[eventItem.Id])/
                                  relativeStartCount[eventItem.Id])/(relativeStartCount[eventItem.Id] - 1)));
                            eventItem.StdDeviationRelativeStart = stdDev;
                        }
                        else
                            eventItem.StdDeviationRelativeStart = 0;
                    }
                }
            }
        }

        /// <summary>
        /// The relative start fields hold whatever CalculateRelativeStart set, or their prior
        /// values when it was not enabled.
        /// </summary>
        private static List<object> AddEventType(EventType eventType)
        {
            return new List<object>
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
