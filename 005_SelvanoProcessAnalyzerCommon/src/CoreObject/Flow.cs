using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Analysis;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
	/// <summary>
	/// A transition of an in-memory event log between two event types (null for the start and the
	/// end of the cases), gathered while the log is pre-processed: the cases passing it, its
	/// occurrences and the durations (seconds) of the passes, from which the statistics are made.
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class Flow : Transition, Core.InMemory.Calc.ICalcObject
	{
		/// <summary>
		/// One pass of a case through the flow: its two events (rows of the event data, null for the
		/// start or the end) and the number of earlier passes of the case (0 for the first).
		/// </summary>
		public class FlowOccurrence : Core.InMemory.Calc.ICalcObject
		{
			public Flow Flow { get; }
			public object[] From { get; }
			public object[] To { get; }
			public int Occurrence { get; }
			public long CaseId { get; }

			public string CalcId => $"FlowOccurrence:{Flow.Key}.{Occurrence}.{CaseId}";
			public EventLog EventLogInstance => Flow.EventLogInstance;

			public FlowOccurrence(Flow flow, object[] from, object[] to, int occurrence, long caseId)
			{
				Flow = flow;
				From = from;
				To = to;
				Occurrence = occurrence;
				CaseId = caseId;
			}

			public int CompareTo(object obj)
			{
				if (!(obj is global::Selvano.Utils.ICalcObject other)) return -1;
				return string.Compare(CalcId, other.CalcId, StringComparison.InvariantCulture);
			}
		}

		private double _weightedDurationSum;

		public string CalcId => $"Flow:{Key}";
		public EventLog EventLogInstance { get; }

		/// <summary>
		/// The cases passing the flow, while it is being built; CaseIds is the same set until the
		/// results are merged, then a list.
		/// </summary>
		public HashSet<long> CaseIdsHash { get; private set; }
		public ICollection<long> CaseIds { get; set; }

		public List<FlowOccurrence> Occurrences { get; private set; } = new List<FlowOccurrence>();

		/// <summary>
		/// Durations in seconds of every pass and of the first pass of each case.
		/// </summary>
		public List<double> PreProcessDurations { get; private set; } = new List<double>();
		public List<double> PreProcessUniqueDurations { get; private set; } = new List<double>();

		/// <summary>
		/// The key of the flow between two event types; null and 0 both stand for the start or the end.
		/// </summary>
		public static long GetKey(long? fromId, long? toId)
		{
			return unchecked((fromId ?? 0) * 1099511628211L ^ (toId ?? 0));
		}

		public Flow(EventLog eventLog, HashSet<long> caseIds)
		{
			EventLogInstance = eventLog;
			CaseIdsHash = caseIds ?? new HashSet<long>();
			CaseIds = CaseIdsHash;
		}

		/// <summary>
		/// A copy for another event log whose event types are given; the cases, occurrences and
		/// durations are shared with the source.
		/// </summary>
		public Flow(Flow from, EventLog eventLog, IDictionary<long, EventType> eventTypes)
		{
			EventLogInstance = eventLog;
			CopyFrom(from);
			From = from.From == null ? null : eventTypes[from.FromId];
			To = from.To == null ? null : eventTypes[from.ToId];
		}

		private void CopyFrom(Flow from)
		{
			IntFlags = from.IntFlags;
			FromId = from.FromId;
			ToId = from.ToId;
			TotalCount = from.TotalCount;
			UniqueCount = from.UniqueCount;
			TotalCost = from.TotalCost;
			UniqueCost = from.UniqueCost;
			CaseCost = from.CaseCost;
			EventCost = from.EventCost;
			FromEventCost = from.FromEventCost;
			ToEventCost = from.ToEventCost;
			Occurrence = from.Occurrence;
			FromTotalCount = from.FromTotalCount;
			ToTotalCount = from.ToTotalCount;
			Duration = from.Duration;
			UniqueDuration = from.UniqueDuration;
			MedianDuration = from.MedianDuration;
			UniqueMedianDuration = from.UniqueMedianDuration;
			DurationStdDeviation = from.DurationStdDeviation;
			WeightedDuration = from.WeightedDuration;
			UniqueWeightedDuration = from.UniqueWeightedDuration;
			CaseIdsHash = from.CaseIdsHash;
			CaseIds = from.CaseIds;
			Occurrences = from.Occurrences;
			PreProcessDurations = from.PreProcessDurations;
			PreProcessUniqueDurations = from.PreProcessUniqueDurations;
			_weightedDurationSum = from._weightedDurationSum;
		}

		/// <summary>
		/// Sets the event types of a new flow; each lists the flow among its transitions (a loop
		/// once). The start counts are left to the analyses, which see the final counts.
		/// </summary>
		public void SetFromTo(Activity from, Activity to)
		{
			SetDetachedFromTo(from, to, true);
		}

		/// <summary>
		/// Points the flow at other event types without listing it there (attach = false), or lists
		/// it there without counting the start again (attach = true).
		/// </summary>
		public void SetDetachedFromTo(Activity from, Activity to, bool attach)
		{
			From = from;
			To = to;
			if (!attach) return;
			from?.QuickAddTransition(this);
			if (to != from) to?.QuickAddTransition(this);
		}

		/// <summary>
		/// A copy holding its own case list, pointing at the given (copied) event types and listed
		/// by none of them.
		/// </summary>
		public Flow MakeDetachedCopy(IDictionary<long, EventType> eventTypes)
		{
			var copy = new Flow(null, null);
			copy.CopyFrom(this);
			copy.CaseIdsHash = null;
			copy.CaseIds = CaseIds.ToList();
			copy.SetDetachedFromTo(From == null ? null : eventTypes[FromId], To == null ? null : eventTypes[ToId], false);
			return copy;
		}

		public IEnumerable<FlowOccurrence> GetOccurrences(long? caseId = null)
		{
			return caseId == null ? Occurrences : Occurrences.Where(item => item.CaseId == caseId.Value);
		}

		public void AddWeightedDurationSum(double value)
		{
			_weightedDurationSum += value;
		}

		public double GetWeightedDurationSum() => _weightedDurationSum;

		/// <summary>
		/// The cost weighted average duration in days; without cost it is the plain average.
		/// </summary>
		public void InitializeWeightedDurations()
		{
			var cost = TotalCost.GetValueOrDefault();
			WeightedDuration = Math.Abs(cost) > 0.0000001 ? _weightedDurationSum / cost / 86400d : Duration;
			UniqueWeightedDuration = Math.Abs(cost) > 0.0000001 && TotalCount > 0 ? WeightedDuration * UniqueCount / TotalCount : UniqueDuration;
		}

		/// <summary>
		/// Adds the results of another segment of the same flow for the steps this pre-processing
		/// round adds (types that were not done before, origTypes).
		/// </summary>
		internal void Merge(Flow other, PreProcessTypes origTypes, PreProcessTypes types)
		{
			if (!origTypes.HasFlag(PreProcessTypes.FlowchartCosts) && types.HasFlag(PreProcessTypes.FlowchartCosts))
			{
				TotalCost = TotalCost.GetValueOrDefault() + other.TotalCost.GetValueOrDefault();
				UniqueCost = UniqueCost.GetValueOrDefault() + other.UniqueCost.GetValueOrDefault();
				CaseCost += other.CaseCost;
				EventCost += other.EventCost;
				FromEventCost += other.FromEventCost;
				ToEventCost += other.ToEventCost;
				_weightedDurationSum += other._weightedDurationSum;
			}

			if (!origTypes.HasFlag(PreProcessTypes.FlowsAndEventTypes) && types.HasFlag(PreProcessTypes.FlowsAndEventTypes))
			{
				TotalCount += other.TotalCount;
				UniqueCount += other.UniqueCount;
				foreach (var caseId in other.CaseIds) CaseIds.Add(caseId);
				PreProcessDurations.AddRange(other.PreProcessDurations);
				PreProcessUniqueDurations.AddRange(other.PreProcessUniqueDurations);
			}

			if (!origTypes.HasFlag(PreProcessTypes.FlowOccurrences) && types.HasFlag(PreProcessTypes.FlowOccurrences))
				Occurrences.AddRange(other.Occurrences);
		}

		/// <summary>
		/// Adds one pass to a flow of a flow table: to the unique figures when occurrences are
		/// kept apart, to the totals otherwise.
		/// </summary>
		internal void Merge(Flow flow, bool showAllOccurence, double duration, double caseCost, double evtCost, double fromCost, double toCost)
		{
			CaseCost += caseCost;
			EventCost += evtCost;
			FromEventCost += fromCost;
			ToEventCost += toCost;
			if (showAllOccurence)
			{
				++UniqueCount;
				UniqueCost = UniqueCost.GetValueOrDefault() + evtCost + caseCost;
				PreProcessUniqueDurations.Add(duration);
			}
			else
			{
				++TotalCount;
				TotalCost = TotalCost.GetValueOrDefault() + evtCost + caseCost;
				PreProcessDurations.Add(duration);
			}
			if (Math.Abs(evtCost + caseCost) > 0.0000001)
				AddWeightedDurationSum(duration * (evtCost + caseCost));
		}

		/// <summary>
		/// Clears what a segment gathered for steps that were not asked for.
		/// </summary>
		internal Flow RemoveRedundantPreprocessing(PreProcessTypes types)
		{
			if (!types.HasFlag(PreProcessTypes.FlowchartCosts))
			{
				TotalCost = 0;
				UniqueCost = 0;
				CaseCost = 0;
				EventCost = 0;
				FromEventCost = 0;
				ToEventCost = 0;
				_weightedDurationSum = 0;
			}

			if (!types.HasFlag(PreProcessTypes.FlowsAndEventTypes))
			{
				TotalCount = 0;
				UniqueCount = 0;
				CaseIdsHash = new HashSet<long>();
				CaseIds = CaseIdsHash;
				PreProcessDurations = new List<double>();
				PreProcessUniqueDurations = new List<double>();
			}

			if (!types.HasFlag(PreProcessTypes.FlowOccurrences))
				Occurrences = new List<FlowOccurrence>();

			return this;
		}

		/// <summary>
		/// Frees what only the building needed: the case set becomes a list and the lists are trimmed.
		/// </summary>
		public void OptimizeObjectMemoryUsage()
		{
			if (CaseIdsHash != null)
			{
				CaseIds = CaseIdsHash.ToList();
				CaseIdsHash = null;
			}
			(CaseIds as List<long>)?.TrimExcess();
			Occurrences.TrimExcess();
		}

		public int CompareTo(object obj)
		{
			if (!(obj is global::Selvano.Utils.ICalcObject other)) return -1;
			return string.Compare(CalcId, other.CalcId, StringComparison.InvariantCulture);
		}

		public override string ToString() => CalcId + " " + Name;
	}
}
