/*
 * Turns event log rows into a table of events, one output row per input row, possibly capped by
 * MaximumCount. GetSelectedEventAttributeIndexes decides which event attribute columns appear, as
 * a name-sorted list of headers plus matching array indexes. AddEvent reads each raw row by
 * position: event id at 1, case id at 2, event type at 3 and timestamp at 4. It builds the output
 * row from those fields, costs and the chosen attribute values. The case ids seen along the way
 * decide which case-to-variation pairs and case attribute values are attached.
 */
using System;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    internal class EventAnalysis
    {
        internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, Translator translator,
            ObjectCounts objectCounts,
            IDictionary<string, string> parameters)
        {
            var settings = new EventAnalysisSettings(parameters, false);
            var result = new Common.Analysis.EventAnalysis(core, translator, objectCounts, parameters);
            var eventAttributeList = new List<string>();

            List<int> selectedEventAttributeIndexs =
                GetSelectedEventAttributeIndexes(eventLog, settings.SelectedEventAttributes?.ToList(), false, out eventAttributeList);
            result.Contents = result.InitializeDataTable(result, eventAttributeList);
                        
            // The cap applies only when MaximumCount is positive and smaller than the visible
            // event count, and it keeps the first rows in table order.
            var contents = (settings.MaximumCount > 0) &&
                (settings.MaximumCount < eventLog.VisibleNumberOfEvents)
                ? eventLog.Contents.Rows.Take(settings.MaximumCount).ToList()
                : eventLog.Contents.Rows.ToList();
            // A set, so a case with many events is listed only once in the variation map and the
            // attribute values.
            HashSet<long> caseIds = new HashSet<long>();
            contents.Each(item =>
            {
                var caseId = (long)item[2];
                caseIds.Add(caseId);
                var newItem = AddEvent(
                    eventLog,
                    item,
                    settings,
                    selectedEventAttributeIndexs
                );
                result.Contents.AddRow(newItem.ToArray());
            });
            // The map is built only if nothing has filled it already.
            if (settings.IncludeCaseVariationRelations && result.CaseIdToVariationIdMap == null)
            {
                result.CaseIdToVariationIdMap = caseIds.Select(item => new long[] {item, eventLog.CaseIdToVariationIdMap[item]});
            }

            if (settings.IncludeCaseAttributeValues)
            {
                result.CaseAttributeValues = caseIds.Select(item => eventLog.CaseAttributeValueDictionary[item]);
            }

            // The parameter defaults to Tabular, so the result is converted unless a caller asks
            // for another type.
            if (result.Parameters.GetParameterValue("ForceAnalysisResultType", (int)AnalysisResultType.Tabular) !=
                (int)AnalysisResultType.Tabular)
            {
                return result;
            }

            return result.ConvertToTabularResult();
        }

        /// <summary>
        /// Picks attributes in three ways. A null id list means every visible event attribute, a
        /// non-empty list means only the listed ids, and an empty list means none. Cost attributes
        /// are then dropped unless includeCost is set. Headers and indexes are both sorted by name,
        /// so the n-th header matches the n-th index. An attribute with no array index yields index
        /// 0.
        /// </summary>
        public static List<int> GetSelectedEventAttributeIndexes(EventLog eventLog,
            List<long> selectedEventAttributeIds, bool includeCost, out List<string> eventAttributeList)
        {
            List<AttributeType> selectedEventAttributes = new List<AttributeType>();
            if (selectedEventAttributeIds == null)
            {
                selectedEventAttributes = eventLog.VisibleEventAttributes.ToList();
            }
            else if (selectedEventAttributeIds.Any())
            {
                selectedEventAttributes = eventLog.VisibleEventAttributes
                    .Where(item => selectedEventAttributeIds.Contains(item.Id))
                    .ToList();
            }
            if (!includeCost)
            {
                selectedEventAttributes = selectedEventAttributes.Where(ea => !ea.IsEventCostAttribute).ToList();
            }
            eventAttributeList = selectedEventAttributes.OrderBy(item => item.Name).Select(item => item.Name).ToList();

            if (selectedEventAttributes == null)
            {
                return null;
            }

            return selectedEventAttributes.OrderBy(item => item.Name)
                .Select(attribute => eventLog.GetArrayIndexOfEventAttribute(attribute.Id).GetValueOrDefault()).ToList();
        }

        /// <summary>
        /// Column order follows the settings. First comes the case name unless ids are used, then
        /// the event id if requested. Next come the case id and event type id when ids are used,
        /// otherwise the event type name. After these come the timestamp, the event cost, the event
        /// cost plus case cost, and the selected attribute values.
        /// </summary>
        private static List<object> AddEvent(
            EventLog eventLog,
            object[] evt,
            EventAnalysisSettings settings,
            List<int> selectedEventAttributeIndexs)
        {
            var result = new List<object>();
            var caseId = Convert.ToInt64(evt[2]);
            if (!settings.UseIdsInsteadOfNames)
            {
                result.Add(eventLog.CaseAttributeValueDictionary[caseId][1]); // We assume that the second case attribute is the case name
            }

            if (settings.IncludeEventIds)
            {
                result.Add((object)Convert.ToInt64(evt[1]));
            }

            var eventTypeId = Convert.ToInt64(evt[3]);
            if (settings.UseIdsInsteadOfNames)
            {
                result.Add(caseId);
                result.Add(eventTypeId);
            }
            else
            {
                result.Add(eventLog.EventTypeNames[eventTypeId]);
            }

            if (settings.UseMillisecondsSince1970DateTimeFormatting)
            {
                // DateTime.MinValue plus 1969 years is 1970-01-01, so this gives milliseconds
                // since then.
                result.Add(Convert.ToDateTime(evt[4]).Subtract(DateTime.MinValue.AddYears(1969))
                    .TotalMilliseconds);
            }
            else
            {
                result.Add(Convert.ToDateTime(evt[4]));
            }

            var eventCost = EventLog.GetEventCost(eventLog, evt);
            // A missing cost counts as 0, both here and in the combined total.
            result.Add(eventCost.GetValueOrDefault());
            var caseCost = EventLog.GetCaseCost(eventLog, caseId);
            result.Add(eventCost.GetValueOrDefault() + caseCost.GetValueOrDefault());

            if (selectedEventAttributeIndexs.Count > 0)
            {
                result.AddRange(
                    selectedEventAttributeIndexs.Select(item => evt[item])
                );
            }
            return result;
        }
    }
}
