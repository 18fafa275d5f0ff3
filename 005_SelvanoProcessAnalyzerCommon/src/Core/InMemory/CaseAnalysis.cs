/*
 * Builds a case-level table from an in-memory event log, with one row per case and columns for
 * identity, timing, event counts, cost and optional extra observations. GetAnalysis first resolves
 * the selected case attributes, event attributes and activity types into parallel name and index
 * lists. The names extend the table header, and the indexes drive AddCase as it fills each row in
 * the same order. Rows come either from every case attribute row or only from cases that have
 * events, capped by MaximumCount. A focused transition in the selection can replace a case's start
 * and end times with those of one flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    /// <summary>
    /// Static helpers that produce the in-memory case analysis result; the class keeps no state of
    /// its own.
    /// </summary>
    public class CaseAnalysis
    {
        /// <summary>
        /// Returns the filled analysis. It is a tabular result unless the ForceAnalysisResultType
        /// parameter is non-zero, in which case the generic analysis object comes back unchanged.
        /// </summary>
        internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, Translator translator,
            ObjectCounts objectCounts, IDictionary<string, string> parameters)
        {
            var settings = new CaseAnalysisSettings(parameters, false);
            var analysis = new Selvano.ProcessAnalyzer.Common.Analysis.CaseAnalysis(core, translator, objectCounts, parameters, null);

            var selectedCaseAttributeIndexs = GetSelectedCaseAttributeIndexs(eventLog, settings,
                out var caseAttributeList);
            var selectedEventAttributeIndexs = EventAnalysis.GetSelectedEventAttributeIndexes(eventLog,
                settings.SelectedEventAttributes?.ToList(), true, out var eventAttributeList);
            // The activity, case attribute and event attribute name lists are joined in this order
            // because AddCase appends row values in the same order, so the header and row
            // positions line up.
            var activityCounts =
                GetActivityCounts(eventLog, settings, out var activityCountList);
            activityCountList.AddRange(caseAttributeList);
            activityCountList.AddRange(eventAttributeList);

            analysis.Contents = analysis.InitializeDataTable(analysis, activityCountList);
            var selection = settings.SelectedObjects;

            // ShowAllCases lists every case attribute row, including cases with no events.
            // Otherwise only cases present in eventLog.Cases are listed.
            if (settings.ShowAllCases)
            {
                GetAllCases(eventLog, settings).Each(itemCase =>
                {
                    // A case with attribute values but no entry in Cases gets a placeholder with
                    // null times and no events, so its row reports zero events and zero cost.
                    eventLog.Cases.TryGetValue((long) itemCase[0], out var caseInfo);
                    if (caseInfo == null)
                        caseInfo = new EventLog.Case((long) itemCase[0])
                        {
                            StartTime = null,
                            EndTime = null
                        };

                    var caseRow = AddCase(eventLog, translator, caseInfo, settings, selection,
                        selectedCaseAttributeIndexs, selectedEventAttributeIndexs, activityCounts, itemCase);

                    analysis.Contents.AddRow(caseRow.ToArray());
                });
            }
            else
            {
                GetAllCasesHaveEvent(eventLog, settings).Each(item =>
                {
                    // Each case with events needs its attribute row, which AddCase reads for the
                    // name column and for the selected case attribute values.
                    var itemCase = eventLog.CaseAttributeValueDictionary[item.Id];
                    var caseRow = AddCase(eventLog, translator, item, settings, selection,
                        selectedCaseAttributeIndexs, selectedEventAttributeIndexs, activityCounts, itemCase);
                    analysis.Contents.AddRow(caseRow.ToArray());
                });
            }

            //if this analysis executed on async operation of pivot analysis, instead of case analysis, we need to return generic analysis
            return analysis.Parameters.GetParameterValue("ForceAnalysisResultType", 0, true) == 0
                ? analysis.ConvertToTabularResult()
                : analysis;
        }

        /// <summary>
        /// Orders case attribute rows by their first element, which AddCase treats as the case id.
        /// </summary>
        private static List<object[]> GetAllCases(EventLog eventLog, CaseAnalysisSettings settings)
        {
            List<object[]> cases;
            // The cap applies only when MaximumCount is positive and below the visible case count.
            // For example, with a cap of 100 and 250 visible cases, the first 100 rows by id are
            // kept; a cap of 0 keeps all rows.
            if (settings.MaximumCount > 0 && settings.MaximumCount < eventLog.VisibleNumberOfCases)
                cases = eventLog.CaseAttributeValues.OrderBy(item => item[0]).Take(settings.MaximumCount).ToList();
            else
                cases = eventLog.CaseAttributeValues.OrderBy(item => item[0]).ToList();
            return cases;
        }

        /// <summary>
        /// Orders cases by start time. Comparer ordering for a nullable DateTime puts cases without
        /// a start time first.
        /// </summary>
        private static List<EventLog.Case> GetAllCasesHaveEvent(EventLog eventLog, CaseAnalysisSettings settings)
        {
            List<EventLog.Case> cases;
            if (settings.MaximumCount > 0 && settings.MaximumCount < eventLog.VisibleNumberOfCases)
                cases = eventLog.Cases.Values.OrderBy(item => item.StartTime).Take(settings.MaximumCount).ToList();
            else
                cases = eventLog.Cases.Values.OrderBy(item => item.StartTime).ToList();
            return cases;
        }

        /// <summary>
        /// Returns array indexes into a case attribute row, together with the matching attribute
        /// names. Both lists are sorted by name so that position i in one matches position i in the
        /// other.
        /// </summary>
        private static List<int> GetSelectedCaseAttributeIndexs(EventLog eventLog, CaseAnalysisSettings settings,
            out List<string> caseAttributeList)
        {
            var attributes = new List<AttributeType>();
            // A null selection takes every visible case attribute, and a non-empty selection
            // filters them by id. An empty selection leaves the list empty, so no case attribute
            // columns are added.
            if (settings.SelectedCaseAttributes == null)
                attributes = eventLog.VisibleCaseAttributes.ToList();
            else if (settings.SelectedCaseAttributes != null && settings.SelectedCaseAttributes.Any())
                attributes = eventLog.VisibleCaseAttributes.Where(item =>
                    settings.SelectedCaseAttributes.Contains(item.Id)).ToList();

            caseAttributeList = attributes.OrderBy(item => item.Name).Select(item => item.Name).ToList();
            if (attributes == null) return null;

            //index calculated from calculation dictionaries
            var caseAttributeIndex = attributes.OrderBy(item => item.Name)
                .Select(attribute => eventLog.GetArrayIndexOfCaseAttribute(attribute.Id) ?? 0)
                .ToList();
            return caseAttributeIndex;
        }

        /// <summary>
        /// Returns activity type ids parallel to the names in activityCountList; AddCase emits one
        /// count column per id.
        /// </summary>
        private static List<long> GetActivityCounts(EventLog eventLog, CaseAnalysisSettings settings,
            out List<string> activityCountList)
        {
            activityCountList = new List<string>();
            var acitivityCountIds = new List<long>();
            // Requested ids are kept in the order given, and ids with no event type name are
            // skipped without adding a column.
            if (settings.SelectedActivityCounts != null)
            {
                //if activity counts are specified, just process them
                foreach (var activityCount in settings.SelectedActivityCounts)
                    if (eventLog.EventTypeNames.TryGetValue(activityCount, out var eventTypeName))
                    {
                        activityCountList.Add(eventTypeName);
                        acitivityCountIds.Add(activityCount);
                    }
            }
            else
            {
                //if not, initialize all activity counts
                var activityEntries = eventLog.EventTypeNames.OrderBy(item => item.Value);
                // With no selection, every event type is included, ordered by its name.
                activityCountList = activityEntries.Select(item => item.Value).ToList();
                acitivityCountIds = activityEntries.Select(item => item.Key).ToList();
            }

            return acitivityCountIds;
        }

        /// <summary>
        /// Builds one row. The first eight values are fixed, and optional columns follow in the
        /// order their settings are tested here, which must match the header order that
        /// InitializeDataTable builds.
        /// </summary>
        private static List<object> AddCase(EventLog eventLog, Translator translator, EventLog.Case caseInfo,
            CaseAnalysisSettings settings, ObjectSelection selection,
            List<int> selectedCaseAttributeIds, List<int> selectedEventAttributeIndexs, List<long> selectedActivityCounts,
            object[] itemCase)
        {
            // The variation id is looked up by the case id in itemCase[0]. If it is missing, it
            // stays 0 and gates the activity counts below.
            eventLog.CaseIdToVariationIdMap.TryGetValue((long) itemCase[0], out var variationId);

            // Position 3 of each event array holds its event type id. The length and distinct
            // count of these ids become the event count columns.
            var eventTypes = caseInfo.Events?.Select(item => (long) item[3]).ToArray();
            var eventsLength = eventTypes?.Length ?? 0;
            var distinctEventCount = eventTypes?.Distinct().Count() ?? 0;
            var eventCost = GetEventCost(eventLog, caseInfo);


            // Start and end may come from a focused transition rather than from the whole case;
            // see GetStartAndEndTime.
            var startTime = GetStartAndEndTime(caseInfo, selection, out var endTime);
            // The fixed duration column is the raw division by day granularity. The optional
            // duration columns below are rounded up with Math.Ceiling, so a ratio of 1.2 becomes 2
            // and any partial unit counts as a whole one.
            var caseRow = new List<object>
                {itemCase[1], caseInfo.Id, startTime, endTime, caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Day), eventsLength, distinctEventCount, eventCost} ;

            //optional observations

            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Second) != 0)
                caseRow.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Second)));

            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Minute) != 0)
                caseRow.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Minute)));

            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Hour) != 0)
                caseRow.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Hour)));

            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Day) != 0)
                caseRow.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Day)));

            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Week) != 0)
                caseRow.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Week)));

            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Month) != 0)
                caseRow.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Month)));

            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Quarter) != 0)
                caseRow.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Quarter)));

            if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Year) != 0)
                caseRow.Add(Math.Ceiling(caseInfo.Duration / TimeGroup.GetGranularity(TimeGroup.GroupByType.Year)));

            // A case without a start time gets "(blank)" in the weekday and month columns and 0 in
            // the year column; the end time columns follow the same rule.
            if ((settings.ShowStarts & CaseAnalysisSettings.ShowStartsType.Weekday) != 0)
                caseRow.Add(caseInfo.StartTime == null
                    ? "(blank)"
                    : translator.GetWeekdayString(caseInfo.StartTime ?? DateTime.MinValue));

            if ((settings.ShowStarts & CaseAnalysisSettings.ShowStartsType.Month) != 0)
                caseRow.Add(caseInfo.StartTime == null
                    ? "(blank)"
                    : translator.GetMonthString(caseInfo.StartTime ?? DateTime.MinValue));

            if ((settings.ShowStarts & CaseAnalysisSettings.ShowStartsType.Year) != 0)
                caseRow.Add(caseInfo.StartTime == null ? 0 : caseInfo.StartTime.Value.Year);

            if ((settings.ShowEnds & CaseAnalysisSettings.ShowEndsType.Weekday) != 0)
                caseRow.Add(caseInfo.EndTime == null
                    ? "(blank)"
                    : translator.GetWeekdayString(caseInfo.EndTime ?? DateTime.MinValue));

            if ((settings.ShowEnds & CaseAnalysisSettings.ShowEndsType.Month) != 0)
                caseRow.Add(caseInfo.EndTime == null
                    ? "(blank)"
                    : translator.GetMonthString(caseInfo.EndTime ?? DateTime.MinValue));

            if ((settings.ShowEnds & CaseAnalysisSettings.ShowEndsType.Year) != 0)
                caseRow.Add(caseInfo.EndTime == null ? 0 : caseInfo.EndTime.Value.Year);

            // The variation columns use the case's own VariationId, whereas the activity count
            // gate uses the id looked up from CaseIdToVariationIdMap.
            if (settings.ShowVariationIds)
                caseRow.Add(caseInfo.VariationId);

            if (settings.ShowVariationPaths)
                caseRow.Add(eventLog.Variations[caseInfo.VariationId].GetEventTypeString(eventLog, null));

            if (selectedActivityCounts.Count > 0)
            {
                //because these are user selected activity types, they need to be in the order user specified
                foreach (var activityCount in selectedActivityCounts)
                {
                    var count = 0;
                    // Counts how often the activity id occurs among the case's event types, for
                    // example 2 for a case whose events have types 5, 7, 5 when the activity is 5.
                    // If the variation id is not in Variations, the count is 0.
                    if (eventLog.Variations.ContainsKey(variationId))
                        count = eventTypes.Count(item => item == activityCount);

                    caseRow.Add(count);
                }
            }

            // Each index picks a value directly from the case attribute row, in the name-sorted
            // order set by GetSelectedCaseAttributeIndexs.
            if (selectedCaseAttributeIds.Count > 0)
                caseRow.AddRange(selectedCaseAttributeIds.Select(item => itemCase[item]));

            // Distinct values keep their first-seen order, so events valued A, B, A give "A;B". A
            // case without events gets an empty string for each column.
            if (selectedEventAttributeIndexs.Count > 0)
                //selected event attributes are aggregated into one string value seperated by semicolons
                caseRow.AddRange(selectedEventAttributeIndexs.Select(index => caseInfo.Events == null
                    ? string.Empty
                    : string.Join(";", caseInfo.Events.Select(item => item[index]).Distinct())));

            return caseRow;
        }

        /// <summary>
        /// Sums the cost attribute over a case's events. For example, values 10, "x" and 2.5 give
        /// 12.5, because entries that are null or that IsNumber rejects are skipped.
        /// </summary>
        private static double GetEventCost(EventLog eventLog, EventLog.Case caseInfo)
        {
            var eventCost = 0.0;
            // With no cost attribute index in the log, or no events, the cost stays 0.
            if (eventLog.EventCostArrayIndex.HasValue && caseInfo.Events != null)
            {
                //accodring to the current cost dictionary, get the index of the event cost attribute in event array
                var eventCostindex = eventLog.EventCostArrayIndex.Value;
                foreach (var eve in caseInfo.Events)
                    if (eve[eventCostindex] != null && eve[eventCostindex].IsNumber())
                        eventCost += Convert.ToDouble(eve[eventCostindex]);
            }

            return eventCost;
        }

        /// <summary>
        ///     Start and end time calculation
        /// </summary>
        private static DateTime? GetStartAndEndTime(EventLog.Case caseInfo, ObjectSelection selection,
            out DateTime? endTime)
        {
            // Without a focus transition, the case's own start and end times are returned
            // unchanged, and either may be null.
            var startTime = caseInfo.StartTime;
            endTime = caseInfo.EndTime;
            if (selection.HasFocusTransition)
            {
                // Asks the case for the flow matching the focused transition's first two items.
                // The third item, when present, is passed reduced by one.
                var selectFlow =
                    caseInfo.GetNthFlow(selection.FocusTransition.Item1, selection.FocusTransition.Item2,
                        selection.FocusTransition.Item3 == null ? null : selection.FocusTransition.Item3 - 1);

                // When the case has no matching flow, both times become DateTime.MinValue instead
                // of null.
                if (selectFlow == null)
                {
                    startTime = endTime = DateTime.MinValue;
                }
                else if (selectFlow.Item1 == null)
                {
                    // A flow missing one side uses the timestamp at position 4 of the event that
                    // is present for both start and end, giving a zero-length span.
                    startTime = endTime = (DateTime) selectFlow.Item2[4];
                }
                else if (selectFlow.Item2 == null)
                {
                    startTime = endTime = (DateTime) selectFlow.Item1[4];
                }
                else
                {
                    // With both events present, the span runs from the first event's timestamp to
                    // the second's.
                    startTime = (DateTime) selectFlow.Item1[4];
                    endTime = (DateTime) selectFlow.Item2[4];
                }
            }

            return startTime;
        }
    }
}
