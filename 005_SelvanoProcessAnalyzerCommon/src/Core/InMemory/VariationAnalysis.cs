/*
 * Produces variation analyses from the event log, where a variation is a distinct sequence of
 * event types shared by a set of cases. GetTabularAnalysis builds one row per variation, with
 * fixed summary columns followed by one count column per event type. GetAnalysis builds chart
 * entries, either one per variation or one per event count. It then applies the maximum count,
 * copies in the object counts, and may convert the result to tabular form.
 */
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
	public class VariationAnalysis
	{
		static internal GenericAnalysis GetTabularAnalysis(InMemoryCore core, EventLog eventLog, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters)
		{
			// Sorting event types by name fixes the column order, and the index map built below
			// uses the same positions.
			var allEventTypes = eventLog.EventTypeNames.OrderBy(item => item.Value).ToArray();
			var result = new Common.Analysis.VariationAnalysis(core, translator, objectCounts, parameters, null);
			var activityCounts = allEventTypes.Select(item => new ActivityCount(item.Key, 0)).ToList();
			var eventTypeNames = new List<string>();
			foreach (var activityCount in activityCounts)
			{
				// Names are fetched one id at a time so that each column header lines up with the
				// counter at the same index.
				eventTypeNames.Add(eventLog.GetEventTypeNamesByIds(new[] { activityCount.ActivityId }).First());
			}

			result.Contents = result.InitializeDataTable(result, eventTypeNames);
			result.InitializeDataTypes(result.Contents);

			// A single counter array is shared by every row. It is zeroed at the start of each row
			// and copied into that row's own array before the next row reuses it.
			var eventTypeCounts = new int[allEventTypes.Count()];
			var eventTypeIndexes = new Dictionary<long, int>();
			allEventTypes.Each((item, index) => eventTypeIndexes[item.Key] = index);

			// The rows are finally sorted by column 3, which is the variation's path string.
			var dataRows = eventLog.VariationIdToCaseIds.Select(
				variationIdCase =>
				{
					for (var i = 0; i < eventTypeCounts.Length; i++)
					{
						eventTypeCounts[i] = 0;
					}
					var variation = eventLog.Variations[variationIdCase.Key];
					variation.EventTypeIds.Each(item =>
					{
						// Every event type id in a variation must be a key of eventTypeIndexes, or
						// the lookup throws.
						var index = eventTypeIndexes[item];
						eventTypeCounts[index]++;
					});
					// Row layout is: case count, variation id, percentage of visible cases, path,
					// event-type string, event count, distinct event types, then the per-type
					// counts. For example, 25 cases out of 200 visible gives 12.5.
					return new object[] {variationIdCase.Value.Count, variationIdCase.Key, (100.0 * variationIdCase.Value.Count) / eventLog.VisibleNumberOfCases, variation.PathString, variation.GetEventTypeString(eventLog), variation.EventTypeIds.Count, variation.EventTypeIds.Distinct().Count()}.Concat(eventTypeCounts.Cast<object>()).ToArray();
				}).OrderBy(item => item[3]).ToArray();

			result.Contents.AddRows(dataRows);

			result.ObjectCounts.OverrideWithValuesFrom(objectCounts);
			return result;
		}

		internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters)
		{
			var variationAnalysisSettings = new VariationAnalysisSettings(parameters);
			var analysis = new VariationChartAnalysis(core, variationAnalysisSettings.AnalysisType, translator, objectCounts, parameters, null);
			var groupByEventCount = variationAnalysisSettings.GroupBy == VariationAnalysisSettings.GroupByType.EventCount;

			if (variationAnalysisSettings.GroupBy == VariationAnalysisSettings.GroupByType.EventCount)
			{
				// Keys are event counts. The first variation seen for each count supplies the
				// group's VariationId, and later variations with the same count only add their
				// cases. For example, two 3-event variations with 10 and 4 cases give one entry of
				// 14.
				var counts = new Dictionary<int, CaseCount>();

				eventLog.Variations.Values.OrderBy(item => item.EventTypeIds.Count).Each(variation =>
				{
					var eventCount = variation.EventTypeIds.Count;
					var count = eventLog.GetCaseCountFromVariation(variation.Id);

					CaseCount existingCounter;
					if (counts.TryGetValue(eventCount, out existingCounter))
					{
						// CaseCount is a class, so incrementing it here updates the entry stored
						// in the dictionary.
						existingCounter.Count += count;
					}
					else
					{
						counts[eventCount] = new CaseCount(variation.Id, count);
					}
				});

				analysis.Variations =
					counts.Select(count => Variation.CreateForCount(count.Value.VariationId, count.Key, 0, count.Value.Count, eventLog.VisibleNumberOfCases))
						.OrderByDescending(item => item.CaseCount)
						.ThenBy(item => item.Order)
						.Cast<VariationCore>()
						.ToList();
			}
			else
			{
				// The parameter is removed from the dictionary once read. When it is true, event
				// names are passed as null to keep the result shorter.
				var optimizeContentLength = Functions.GetParameterValue(parameters, "OptimizeResultLength", defaultValue: false, removeAfterClaimed: true);

				// Variations are sorted by path first. Because the later descending sort by case
				// count is stable, variations with equal case counts stay in path order.
				analysis.Variations = eventLog.VariationIdToCaseIds
					.OrderBy(variationIdCase => eventLog.Variations[variationIdCase.Key].PathString)
					.Select(variationIdCase =>
					{
						var variation = eventLog.Variations[variationIdCase.Key];
						var es = eventLog.GetEventTypeNamesByIds(variation.EventTypeIds);
						return VariationCore.CreateForChart(variation, eventLog, optimizeContentLength ? null : es);
					})
					.OrderByDescending(item => item.CaseCount)
					.ToList<VariationCore>();
			}

			// ApplyMaximumCount is told whether the entries are event-count groups or individual
			// variations.
			analysis.ApplyMaximumCount(groupByEventCount);

			analysis.ObjectCounts.OverrideWithValuesFrom(objectCounts);

			if (analysis.Settings.ForceAnalysisResultType == AnalysisResultType.Tabular)
			{
				return analysis.ConvertToTabularResult();
			}

			return analysis;
		}

		/// <summary>
		/// A mutable holder for one event-count group: the representative variation id and the
		/// running total of cases.
		/// </summary>
		class CaseCount
		{
			public readonly long VariationId;
			public int Count;

			public CaseCount(long variationId, int count)
			{
				VariationId = variationId;
				Count = count;
			}
		}
	}
}
