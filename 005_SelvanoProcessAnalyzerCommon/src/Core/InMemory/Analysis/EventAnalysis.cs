/*
 * Builds an event listing from an in-memory event log, one row per event, and returns it as-is
 * when the ForceAnalysisResultType parameter is non-zero, otherwise converted to a tabular result.
 * GetSelectedEventAttributeIndexes runs first: its name-sorted attribute names become the table's
 * extra columns, and its matching index list tells AddEvent which row positions to copy. While
 * rows are added, the distinct case ids are gathered. They then drive the optional
 * case-to-variation pairs and case attribute value outputs.
 */
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis
{
    class EventAnalysis
    {
        internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, IDictionary<string, string> parameters)
        {
            var settings = new EventAnalysisSettings(parameters, false);

            var analysis = new Common.Analysis.EventAnalysis(core, eventLog.ObjectCounts, parameters);

            // Passing false leaves event cost attributes out of the selectable columns.
            var selectedAttributeIndexesForEvent = GetSelectedEventAttributeIndexes(eventLog, settings.SelectedEventAttributes?.ToList(), false, out var eventAttributeList);

            analysis.Contents = analysis.InitializeDataTable(analysis, eventAttributeList);

            // A MaximumCount of zero or less, or one not below the visible event count, keeps
            // every event; for example 100 with 250 visible keeps the first 100.
            var events = settings.MaximumCount > 0 && settings.MaximumCount < eventLog.VisibleNumberOfEvents
                ? eventLog.Events.Take(settings.MaximumCount).ToList()
                : eventLog.Events.ToList();

            // A set, so a case with many events contributes one entry to the per-case outputs
            // below.
            var caseIds = new HashSet<long>();

            events.Each(item =>
            {
                long caseId = item.CaseId;
                caseIds.Add(caseId);
                var rowList = AddEvent(eventLog, item, settings, selectedAttributeIndexesForEvent);
                analysis.Contents.AddRow(rowList.ToArray());
            });

            // A map the analysis already holds is left as it is.
            if (settings.IncludeCaseVariationRelations && analysis.CaseIdToVariationIdMap == null)
                analysis.CaseIdToVariationIdMap = caseIds.Select(item => new[] {item, eventLog.CaseIdToVariationIdMap[item]});

            if (settings.IncludeCaseAttributeValues)
                analysis.CaseAttributeValues = caseIds.Select(item => eventLog.CaseAttributeValueDictionary[item]).ToArray();

            if (Functions.GetParameterValue(analysis.Parameters, "ForceAnalysisResultType", 0) != 0)
                return analysis;

            return analysis.ConvertToTabularResult();
        }

        /// <summary>
        /// A null id list selects every event attribute type, while an empty list selects none.
        /// Names and indexes are both ordered by name, so position i in one matches position i in
        /// the other. An attribute without an array index maps to 0.
        /// </summary>
        public static List<int> GetSelectedEventAttributeIndexes(EventLog eventLog, List<long> selectedEventAttributeIds, bool includeCost, out List<string> eventAttributeList)
        {
            var selectedEventAttributeTypes = new List<AttributeType>();

            if (selectedEventAttributeIds == null)
                selectedEventAttributeTypes = eventLog.EventAttributeTypes.ToList();
            else if (selectedEventAttributeIds.Any())
                selectedEventAttributeTypes = eventLog.EventAttributeTypes.Where(item => selectedEventAttributeIds.Contains(item.Id)).ToList();

            if (!includeCost)
                selectedEventAttributeTypes = selectedEventAttributeTypes.Where(ea => !ea.IsEventCostAttribute)
                    .ToList();

            eventAttributeList = selectedEventAttributeTypes.OrderBy(item => item.Name).Select(item => item.Name)
                .ToList();

            return selectedEventAttributeTypes.OrderBy(item => item.Name).Select(attribute => eventLog.GetArrayIndexOfEventAttribute(attribute.Id) ?? 0)
                .ToList();
        }

        /// <summary>
        /// Columns are the case name (element 1 of the case's attribute values) unless ids are
        /// used, then the optional event id, then either case id and type id or the type name.
        /// After those come the timestamp, the event cost and the combined cost, and last the
        /// selected attribute values.
        /// </summary>
        private static List<object> AddEvent(EventLog eventLog, EventWrapper evt, EventAnalysisSettings settings, List<int> selectedAttributeIndexesForEvent)
        {
            var list = new List<object>();
            // The event as a row of the event log, which the cost and attribute indexes refer to.
            var row = new object[] { evt.EventArrayIndex, null, evt.CaseId, evt.EventTypeId, evt.TimeStamp }.Concat(evt.AttributeValues).ToArray();

            var caseId = Convert.ToInt64(evt.CaseId);

            if (!settings.UseIdsInsteadOfNames)
                list.Add(eventLog.CaseAttributeValueDictionary[caseId][1]);

            if (settings.IncludeEventIds)
                list.Add(Convert.ToInt64(evt.EventArrayIndex));

            var eventTypeId = Convert.ToInt64(evt.EventTypeId);
            if (settings.UseIdsInsteadOfNames)
            {
                list.Add(caseId);
                list.Add(eventTypeId);
            }
            else
                list.Add(eventLog.EventTypeNames[eventTypeId]);

            if (settings.UseMillisecondsSince1970DateTimeFormatting)
                list.Add(Convert.ToDateTime(evt.TimeStamp).Subtract(DateTime.MinValue.AddYears(1969)).TotalMilliseconds);
            else
                list.Add(Convert.ToDateTime(evt.TimeStamp));

            
            var eventCost = EventLog.GetEventCost(eventLog, row);
            // A missing event cost is written as 0.
            list.Add(eventCost ?? 0);

            var caseCost = EventLog.GetCaseCost(eventLog, caseId);
            // Each missing cost counts as 0, so an event cost of 5 with no case cost gives 5.
            list.Add((eventCost ?? 0) + (caseCost ?? 0));


            if (selectedAttributeIndexesForEvent.Count > 0)
                list.AddRange(selectedAttributeIndexesForEvent.Select(item => row[item]));

            return list;
        }
    }
}
