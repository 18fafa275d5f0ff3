/*
 * Builds a per-case table from an in-memory event log. GetAnalysis picks the columns from the
 * settings, chooses which cases to list, and turns each case into one row through AddCase, which
 * uses GetEventCost and GetStartAndEndTime. Column names are assembled as activity counts, then
 * case attributes, then event attributes. AddCase appends its values in that same order at the end
 * of each row, so the helper lists must stay in step. Cases come either from every case attribute
 * row, ordered by case id, or only from cases with events, ordered by start time, with an optional
 * cap on how many are listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis
{
    public class CaseAnalysis
    {
        internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, IDictionary<string, string> parameters)
        {
            var settings = new CaseAnalysisSettings(parameters, false);
            var result = new Common.Analysis.CaseAnalysis(core, Translator.GetTranslator(parameters), eventLog.ObjectCounts, parameters, null);
            List<string> caseAttributeList;
            var selectedCaseAttributeIndexs = GetSelectedCaseAttributeIndexs(eventLog, settings, out caseAttributeList);
            List<string> eventAttributeList;
            var selectedEventAttributeIndexs = EventAnalysis.GetSelectedEventAttributeIndexes(eventLog, settings.SelectedEventAttributes?.ToList(), true, out eventAttributeList);
            List<string> activityCountList;
            var activityCounts = GetActivityCounts(eventLog, settings, out activityCountList);
            // Names are joined as activity counts, then case attributes, then event attributes,
            // matching the order AddCase appends those values after its fixed and optional
            // columns.
            activityCountList.AddRange(caseAttributeList);
            activityCountList.AddRange(eventAttributeList);

            result.Contents = result.InitializeDataTable(result, activityCountList);

            var selection = settings.SelectedObjects;

            if (settings.ShowAllCases)
            {
                // Walks every case attribute row, so cases with no entry in Cases still get a row;
                // for them a placeholder with no start or end time is built, which gives zero
                // events, zero cost and "(blank)" start and end labels.
                GetAllCases(eventLog, settings).Each(itemCase =>
                  {
                      EventLog.Case caseInfo;
                      eventLog.Cases.TryGetValue((long)itemCase[0], out caseInfo);
                      if (caseInfo == null)
                      {
                          caseInfo = new EventLog.Case((long)itemCase[0])
                          {
                              StartTime = null,
                              EndTime = null
                          };
                      }
                      var variables = AddCase(eventLog, caseInfo, settings, selection, selectedCaseAttributeIndexs, selectedEventAttributeIndexs, activityCounts, itemCase);
                      result.Contents.AddRow(variables.ToArray());
                  });
            }
            else
            {
                // Only cases that have events are listed; each one's attribute row is looked up by
                // case id in CaseAttributeValueDictionary.
                GetAllCasesHaveEvent(eventLog, settings).Each(item =>
                {
                    var itemCase = eventLog.CaseAttributeValueDictionary[item.Id];
                    var variables = AddCase(eventLog, item, settings, selection, selectedCaseAttributeIndexs, selectedEventAttributeIndexs, activityCounts, itemCase);
                    result.Contents.AddRow(variables.ToArray());
                });
                
            }

            // The default 0 converts the result to a tabular result; any other value returns the
            // CaseAnalysis object as it is.
            if (Selvano.Utils.Functions.GetParameterValue(result.Parameters, "ForceAnalysisResultType", 0, true) == 0)
            {
                return result.ConvertToTabularResult();
            }

            return result;
        }

        /// <summary>
        /// Orders the case attribute rows by their first element, the case id, and keeps only the
        /// first MaximumCount rows when it is positive and below VisibleNumberOfCases; for example
        /// a cap of 100 with 250 visible cases yields the 100 lowest ids, while a cap of 0 or 300
        /// yields all of them.
        /// </summary>
        private static List<object[]> GetAllCases(EventLog eventLog, CaseAnalysisSettings settings)
        {
            if (settings.MaximumCount > 0 && settings.MaximumCount < eventLog.VisibleNumberOfCases)
            {
                return eventLog.CaseAttributeValues.OrderBy(item => item[0])
                    .Take(settings.MaximumCount).ToList();
            }

            return eventLog.CaseAttributeValues.OrderBy(item => item[0]).ToList();
        }

        /// <summary>
        /// Uses the same cap rule as GetAllCases, but over cases with events ordered by StartTime;
        /// cases with a null start sort ahead of dated ones.
        /// </summary>
        private static List<EventLog.Case> GetAllCasesHaveEvent(EventLog eventLog, CaseAnalysisSettings settings)
        {
            if (settings.MaximumCount > 0 && settings.MaximumCount < eventLog.VisibleNumberOfCases)
            {
                return eventLog.Cases.Values.OrderBy(item => item.StartTime)
                    .Take(settings.MaximumCount).ToList();
            }

            return eventLog.Cases.Values.OrderBy(item => item.StartTime).ToList();
        }

        /// <summary>
        /// Returns array indexes into a case attribute row together with the matching attribute
        /// names, both sorted by name so position i in one list belongs to position i in the other.
        /// A null selection means all case attributes, an empty one means none, otherwise only
        /// types whose Id is selected; an attribute with no array index maps to 0.
        /// </summary>
        private static List<int> GetSelectedCaseAttributeIndexs(EventLog eventLog, CaseAnalysisSettings settings, out List<string> caseAttributeList)
        {
            var caseAttributeTypes = new List<AttributeType>();
            if (settings.SelectedCaseAttributes == null)
            {
                caseAttributeTypes = eventLog.CaseAttributeTypes.ToList();
            }
            else if (settings.SelectedCaseAttributes != null && settings.SelectedCaseAttributes.Any())
            {
                caseAttributeTypes = eventLog.CaseAttributeTypes.Where(item => settings.SelectedCaseAttributes.Contains(item.Id)).ToList();
            }
            caseAttributeList = caseAttributeTypes.OrderBy(item => item.Name).Select(item => item.Name).ToList();

            if (caseAttributeTypes == null)
            {
                return null;
            }

            return caseAttributeTypes.OrderBy(item => item.Name).Select(attribute => eventLog.GetArrayIndexOfCaseAttribute(attribute.Id) ?? 0).ToList();
        }

        /// <summary>
        /// Produces parallel lists of event type ids and their names. With a selection, ids unknown
        /// to EventTypeNames are dropped and the selection's order is kept; without one, every
        /// event type is listed sorted by name.
        /// </summary>
        private static List<long> GetActivityCounts(EventLog eventLog, CaseAnalysisSettings settings, out List<string> activityCountList)
        {
            activityCountList = new List<string>();
            List<long> activityCounts = new List<long>();

            if (settings.SelectedActivityCounts != null)
            {
                foreach (var activityCount in settings.SelectedActivityCounts)
                {
                    string activityCounName;
                    if (eventLog.EventTypeNames.TryGetValue(activityCount, out activityCounName))
                    {
                        activityCountList.Add(activityCounName);
                        activityCounts.Add(activityCount);
                    }
                }
            }
            else
            {
                var activityCountKeyPairValue = eventLog.EventTypeNames.OrderBy(item => item.Value);

                activityCountList = activityCountKeyPairValue.Select(item => item.Value).ToList();
                activityCounts = activityCountKeyPairValue.Select(item => item.Key).ToList();
            }

            return activityCounts;
        }

        /// <summary>
        /// Builds one row: eight fixed values, then the duration, start, end and variation columns
        /// enabled by the settings, then one count per selected activity, the selected case
        /// attributes and the selected event attributes. The attribute index arguments index into
        /// itemCase and into each event row respectively.
        /// </summary>
        private static List<object> AddCase(EventLog eventLog, EventLog.Case caseInfo, CaseAnalysisSettings settings, ObjectSelection selection, List<int> selectedCaseAttributeIds, List<int> selectedEventAttributeIndexs, List<long> selectedActivityCounts, object[] itemCase)
        {
            long variationId;
            // Falls back to variation id 0 when the case id has no mapping; the activity counts
            // below are only computed when this id is a known variation.
            eventLog.CaseIdToVariationIdMap.TryGetValue((long)itemCase[0], out variationId);

            // Element 3 of each event row holds its event type id; a case without events gives
            // null here and 0 for both counts.
            var caseEventTypeIds = caseInfo.Events?.Select(item => (long)item[3]).ToArray();
            var eventsCount = caseEventTypeIds?.Length ?? 0;
            var distinctEventsCount = caseEventTypeIds?.Distinct().Count() ?? 0;
            var eventCost = GetEventCost(eventLog, caseInfo);

            DateTime? endTime;
            var startTime = GetStartAndEndTime(caseInfo, selection, out endTime);
            // The base duration column divides by the day granularity without rounding, so it can
            // be fractional, while the optional duration columns below round up.
            var variables = new List<object>() { itemCase[1], caseInfo.Id, startTime, endTime, caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Day), eventsCount, distinctEventsCount, eventCost };

            // ShowDurations is tested bit by bit, so several units can be shown at once; with
            // Duration and the granularities in the same unit, a 90-minute case yields 90 for
            // minutes and the ceiling of 1.5, that is 2, for hours.
            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Second) != 0)
            {
                variables.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Second)));
            }
            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Minute) != 0)
            {
                variables.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Minute)));
            }
            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Hour) != 0)
            {
                variables.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Hour)));
            }
            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Day) != 0)
            {
                variables.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Day)));
            }
            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Week) != 0)
            {
                variables.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Week)));
            }
            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Month) != 0)
            {
                variables.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Month)));
            }
            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Quarter) != 0)
            {
                variables.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Quarter)));
            }
            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Year) != 0)
            {
                variables.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Year)));
            }
            // These start labels use the case's own StartTime, not the focus-adjusted time above;
            // a missing start gives "(blank)" for the text columns and 0 for the year, and the
            // month label pads the month to two digits.
            var checkStartTimeToAdd = caseInfo.StartTime ?? DateTime.MinValue;
            if ((settings.ShowStarts & CaseAnalysisSettings.ShowStartsType.Weekday) != 0)
            {
                variables.Add(caseInfo.StartTime != null ? checkStartTimeToAdd.DayOfWeek.ToString() : "(blank)");
            }
            if ((settings.ShowStarts & CaseAnalysisSettings.ShowStartsType.Month) != 0)
            {
                variables.Add(caseInfo.StartTime != null ? $"{checkStartTimeToAdd.Year}/{checkStartTimeToAdd.Month:00}" : "(blank)");
            }
            if ((settings.ShowStarts & CaseAnalysisSettings.ShowStartsType.Year) != 0)
            {
                variables.Add(caseInfo.StartTime != null ? checkStartTimeToAdd.Year : 0);
            }

            // End labels follow the same rules, using EndTime.
            var checkEndTimeToAdd = caseInfo.EndTime ?? DateTime.MinValue;
            if ((settings.ShowEnds & CaseAnalysisSettings.ShowEndsType.Weekday) != 0)
            {
                variables.Add(caseInfo.EndTime != null ? checkEndTimeToAdd.DayOfWeek.ToString() : "(blank)");
            }
            if ((settings.ShowEnds & CaseAnalysisSettings.ShowEndsType.Month) != 0)
            {
                variables.Add(caseInfo.EndTime != null ? $"{checkEndTimeToAdd.Year}/{checkEndTimeToAdd.Month:00}" : "(blank)");
            }
            if ((settings.ShowEnds & CaseAnalysisSettings.ShowEndsType.Year) != 0)
            {
                variables.Add(caseInfo.EndTime != null ? checkEndTimeToAdd.Year : 0);
            }
            if (settings.ShowVariationIds)
            {
                variables.Add(caseInfo.VariationId);
            }
            if (settings.ShowVariationPaths)
            {
                // Looks up the variation by the case's own VariationId, which is separate from the
                // variationId read from the map above.
                variables.Add(eventLog.Variations[caseInfo.VariationId].GetEventTypeString(eventLog, null));
            }

            // Counts how many events of the case have each selected type; for example event types
            // 5, 7, 5 with selected types 5 and 9 give 2 and 0.
            if (selectedActivityCounts.Count > 0)
            {
                foreach (var activityCount in selectedActivityCounts)
                {
                    int activityCountOfCase = 0;
                    if (eventLog.Variations.ContainsKey(variationId))
                    {
                        activityCountOfCase = caseEventTypeIds.Count(item => item == activityCount);
                    }
                    variables.Add(activityCountOfCase);
                }
            }

            if (selectedCaseAttributeIds.Count > 0)
            {
                variables.AddRange(selectedCaseAttributeIds.Select(item => itemCase[item]));
            }

            if (selectedEventAttributeIndexs.Count > 0)
            {
                // Each selected event attribute becomes the distinct values across the case's
                // events joined with semicolons, so A, B, A gives "A;B"; a case with no events
                // gives an empty string.
                variables.AddRange(selectedEventAttributeIndexs.Select(index => caseInfo.Events == null ? string.Empty : string.Join(";", caseInfo.Events.Select(item => item[index]).Distinct())));
            }
            return variables;
        }

        /// <summary>
        /// Sums the cost column over the case's events, skipping null and non-numeric values;
        /// returns 0 when the log has no cost column or the case has no events.
        /// </summary>
        private static double GetEventCost(EventLog eventLog, EventLog.Case caseInfo)
        {
            double eventCost = 0;
            if (eventLog.EventCostArrayIndex != null && caseInfo.Events != null)
            {
                int eventCostArrayIndex = eventLog.EventCostArrayIndex.Value;
                foreach (var eventData in caseInfo.Events)
                {
                    if (eventData[eventCostArrayIndex] != null && eventData[eventCostArrayIndex].IsNumber())
                    {
                        eventCost += Convert.ToDouble(eventData[eventCostArrayIndex]);
                    }
                }
            }
            return eventCost;
        }

        /// <summary>
        /// Returns the case's start and end times unless a focus transition is selected. In that
        /// case both times come from the flow found by GetNthFlow, called with the transition's
        /// first two items and its third item minus one. Element 4 of an event row is read as its
        /// time.
        /// </summary>
        private static DateTime? GetStartAndEndTime(EventLog.Case caseInfo, ObjectSelection selection, out DateTime? endTime)
        {
            DateTime? startTime = caseInfo.StartTime;
            endTime = caseInfo.EndTime;
            if (selection.HasFocusTransition)
            {
                var focusTransitions = selection.FocusTransition;
                var nFlow = caseInfo.GetNthFlow(focusTransitions.Item1, focusTransitions.Item2, focusTransitions.Item3 - 1);
                if (nFlow == null)
                {
                    // When no matching flow is found, both times are set to DateTime.MinValue.
                    endTime = startTime = DateTime.MinValue;
                }
                else if (nFlow.Item1 == null)
                {
                    // Only one side of the flow exists, so start and end both take that event's
                    // time.
                    endTime = startTime = (DateTime)nFlow.Item2[4];
                }
                else if (nFlow.Item2 == null)
                {
                    endTime = startTime = (DateTime)nFlow.Item1[4];
                }
                else
                {
                    startTime = (DateTime)nFlow.Item1[4];
                    endTime = (DateTime)nFlow.Item2[4];
                }
            }
            return startTime;
        }
    }
}
