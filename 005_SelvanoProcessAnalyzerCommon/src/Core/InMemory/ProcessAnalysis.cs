/*
 * Builds process analyses in memory from an event log. GetAnalysis copies the event types and
 * attaches the most frequent case and event attribute values to each copy. It then keeps only
 * flows with enough volume, optionally the top ones by count, and wraps everything in one
 * ProcessAnalysis. GetAnalysisComparison splits the log into a before and an after log, builds an
 * analysis for each and combines them in a benchmark analysis. Both methods return the analysis
 * object itself when the ForceAnalysisResultType parameter is nonzero, and its tabular conversion
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Security;

using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Activity;
using Activity = Selvano.ProcessAnalyzer.Common.CoreObject.Activity;
using EventLog = Selvano.ProcessAnalyzer.Common.Analysis.EventLog;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
	public class ProcessAnalysis
	{
		#region GetSingleAnalysis, GetAnalysisComparison (InMemory)

		// Generate analysis for one dataset with process analysis logic implemented in C#
		internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters)
		{
			var settings = new ProcessAnalysisSettings(parameters);
			var result = new Common.Analysis.ProcessAnalysis(core, Translator.GetDefaultTranslator(), parameters);

			// Attribute statistics are added to these copies, not to eventLog.EventTypes, and the
			// flows are later copied using this same dictionary.
			var eventTypes = eventLog.EventTypes.ToDictionary(key => key.Key, val => val.Value.MakeDetachedCopy());

			// In unique mode each case adds 1 to a case attribute value, and flows are filtered
			// and ranked by UniqueCount instead of TotalCount.
			var uniqueOnly = settings.TransitionType == GraphAnalysisSettings.TransitionTypeType.UniqueTransitions;
			settings.ShownCaseAttributes?.Each(shownCaseAttributeId =>
			{
				var attributeIndex = eventLog.GetArrayIndexOfCaseAttribute(shownCaseAttributeId);
				// A shown case attribute that the log has no column for is skipped without error.
				if (attributeIndex.HasValue)
				{
					eventTypes.Values.Each(eventType =>
					{
						var statistics = new Dictionary<string, AttributeValueStatistics>();
						eventLog.EventTypes[eventType.Id].CaseIds.Each(caseId =>
						{
							// The invariant culture keeps the grouping keys the same on every
							// machine locale.
							var strVal = Convert.ToString(eventLog.CaseAttributeValueDictionary[caseId][attributeIndex.Value], CultureInfo.InvariantCulture);
							if (!statistics.TryGetValue(strVal, out AttributeValueStatistics stat))
							{
								statistics[strVal] = stat = new AttributeValueStatistics(Selvano.Utils.ExtraAttributeType.CaseAttribute, shownCaseAttributeId, strVal, 0);
							}
							// For example, a case holding this event type three times adds 3 in
							// total mode but only 1 in unique mode.
							var n = uniqueOnly ? 1 : eventLog.GetCountOfEventTypesWithinCase(caseId, eventType.Id);
							stat.Count += n;
						});

						// Only the ShowAttributeMaxRowCount most frequent values are kept, with
						// ties ordered by their string value.
						statistics.Values
							.OrderByDescending(stat => stat.Count).ThenBy(stat => stat.StringValue)
							.Take(settings.ShowAttributeMaxRowCount).Each(eventType.AddAttributeStatistics);
					});
				}
			});

			settings.ShownEventAttributes?.Each(shownEventAttributeId =>
			{
				var eaVals = eventLog.GetEventAttributeValuesAsObjects(shownEventAttributeId);

				eventTypes.Values.Each(eventType =>
				{
					eaVals
						.SelectMany(eav =>
						{
							// Counts the events with this attribute value whose event type, found
							// at column 3 of the event data, matches this event type. Values with
							// a zero count are dropped.
							var n = eav.Value.Count(ed => (long)eventLog.EventIdToEventData[(int)ed][3] == eventType.Id);
							return n == 0 ? Enumerable.Empty<AttributeValueStatistics>() : new AttributeValueStatistics[] { new AttributeValueStatistics(ExtraAttributeType.EventAttribute, shownEventAttributeId, Convert.ToString(eav.Key, CultureInfo.InvariantCulture), n) };
						})
						.OrderByDescending(stat => stat.Count).ThenBy(stat => stat.StringValue)
						.Take(settings.ShowAttributeMaxRowCount).Each(eventType.AddAttributeStatistics);
				});
			});
			IEnumerable<Flow> flows;
			// For example, a MinTransitionPercentage of 0.05 with 200 visible cases gives 10, so
			// flows counted fewer than 10 times are dropped.
			var minFlowVolume = settings.MinTransitionPercentage * objectCounts.NVisibleCases;
			flows = uniqueOnly ? eventLog.Flows.Values.Where(flow => flow.UniqueCount >= minFlowVolume)
							   : eventLog.Flows.Values.Where(flow => flow.TotalCount >= minFlowVolume);
			// A MaximumCount of zero or less means no cap on the number of flows.
			if (settings.MaximumCount > 0)
			{
				flows = flows.OrderByDescending(flow => uniqueOnly ? flow.UniqueCount : flow.TotalCount).Take(settings.MaximumCount);
			}
			// ToArray runs the lazy filter and sort once, before the flows are handed to
			// Initialize.
			flows = flows.Select(item => item.MakeDetachedCopy(eventTypes)).ToArray();

			// Counts every event type, even those left without flows by the filter above.
			objectCounts.NVisibleActivities = (long)eventTypes.Count;
			result.Initialize(objectCounts, eventTypes.ToDictionary(key => key.Key, val => (Activity)val.Value), flows);
			result.AverageDuration = eventLog.AverageDuration;
			result.MedianDuration = eventLog.MedianDuration;
			result.DurationStdDeviation = eventLog.DurationStdDeviation;
			if (settings.IncludeLayout) { result.GenerateLayout(); }
			return Functions.GetParameterValue(result.Parameters, "ForceAnalysisResultType", 0, true) != 0 ? result : result.ConvertToTabularResult();
		}

		internal static GenericAnalysis GetAnalysisComparison(InMemoryCore core, SqlDatabaseOperation operation, EventLog eventLog, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, Common.Analysis.EventAnalysis.PreProcessTypes minimumPreProcessTypes = Common.Analysis.EventAnalysis.PreProcessTypes.ModelLoaded)
		{
			var settings = new ProcessAnalysisSettings(parameters);

			// Keeps a snapshot of the incoming counts; it becomes the result's ObjectCounts at the
			// end.
			var objectCountsInputBefore = new ObjectCounts(objectCounts);

			var activitiesBefore = new Dictionary<long, Activity>();
			var activitiesAfter = new Dictionary<long, Activity>();
			var transitionsBefore = new List<Transition>();
			var transitionsAfter = new List<Transition>();
			// Stays null and is passed only to the before analysis.
			Tuple<double, double, double> caseCountPercentages = null;

			// Returns the after log and gives the before log through the out parameter.
			var eventLogAfter = eventLog.GetEventLogsForComparison(core, operation, parameters, out var eventLogBefore, true, minimumPreProcessTypes);

			foreach (var p in eventLogBefore.EventTypes) { activitiesBefore.Add(p.Value.Id, p.Value); }
			foreach (var p in eventLogBefore.Flows) { transitionsBefore.Add(p.Value); }
			foreach (var p in eventLogAfter.EventTypes) { activitiesAfter.Add(p.Value.Id, p.Value); }
			foreach (var p in eventLogAfter.Flows) { transitionsAfter.Add(p.Value); }

			var analysisBefore = new Common.Analysis.ProcessAnalysis(core, Translator.GetDefaultTranslator(), eventLogBefore.ObjectCounts, activitiesBefore, transitionsBefore, caseCountPercentages, parameters);
			// The after analysis receives fresh counts holding only the visible case count, where
			// a missing count becomes 0.
			var analysisAfter = new Common.Analysis.ProcessAnalysis(core, Translator.GetDefaultTranslator(),
										  new ObjectCounts { NVisibleCases = eventLogAfter.ObjectCounts.NVisibleCases.GetValueOrDefault() }, activitiesAfter, transitionsAfter, null, parameters);

			if (settings.IncludeLayout)
			{
				ProgressHelper.AddMessage("Generating flowchart layouts", ErrorCode.UndefinedStep);

				analysisBefore.GenerateLayout();
				analysisAfter.GenerateLayout();
			}

			// The after analysis comes first in this list and the before analysis second.
			var result = settings.CreateBenchmarkAnalysis(core, new List<GenericAnalysis> { analysisAfter, analysisBefore });

			// Unlike the list above, this pair holds the before count first and the after count
			// second.
			result.ComparedCaseCounts = new Tuple<long, long>(eventLogBefore.ObjectCounts.NVisibleCases.GetValueOrDefault(), eventLogAfter.ObjectCounts.NVisibleCases.GetValueOrDefault());

			result.ObjectCounts = objectCountsInputBefore;

			var forceAnalysisResultType = Functions.GetParameterValue(result.Parameters, "ForceAnalysisResultType", 0, true) != 0;
			return forceAnalysisResultType ? result : result.ConvertToTabularResult();
		}
		#endregion
	}
}
