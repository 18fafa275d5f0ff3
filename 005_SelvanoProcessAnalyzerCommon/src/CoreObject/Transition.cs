using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
	/// <summary>
	/// A transition between two activities of a flowchart; a null From is the start of the cases,
	/// a null To their end. Counts, costs and durations (in days) come in a total and a unique (once
	/// per case) flavour, and comparisons hold one value per compared case set.
	/// </summary>
	[DataContract(Namespace = "http://www.vendor.example/ns/")]
	public class Transition : IFilterableRowDataObject
	{
		[Flags]
		public enum FlagsType
		{
			None = 0,
			/// <summary>
			/// Collapsed into another transition; not shown.
			/// </summary>
			Hidden = 0x01,
			/// <summary>
			/// Stands for the collapsed transitions of a node.
			/// </summary>
			FlowCollaspedTransition = 0x02,
			/// <summary>
			/// Only a stub of the transition is drawn.
			/// </summary>
			DrawStubOnly = 0x04
		}

		[DataMember] public int IntFlags { get; set; }
		public FlagsType Flags { get => (FlagsType)IntFlags; set => IntFlags = (int)value; }

		public Activity From { get; protected set; }
		public Activity To { get; protected set; }

		private long _fromId;
		private long _toId;

		/// <summary>
		/// Id of the From activity; 0 for the start.
		/// </summary>
		[DataMember] public long FromId { get => From?.Id ?? _fromId; set => _fromId = value; }
		/// <summary>
		/// Id of the To activity; 0 for the end.
		/// </summary>
		[DataMember] public long ToId { get => To?.Id ?? _toId; set => _toId = value; }

		public long Key => Flow.GetKey(FromId, ToId);
		public long Id => Key;
		public object Order => Key;
		public string Name => $"{From?.Name ?? "START"} -> {To?.Name ?? "END"}";

		[DataMember] public int TotalCount { get; set; }
		[DataMember] public int UniqueCount { get; set; }
		[DataMember] public double? TotalCost { get; set; }
		[DataMember] public double? UniqueCost { get; set; }
		[DataMember] public double CaseCost { get; set; }
		[DataMember] public double EventCost { get; set; }
		[DataMember] public double FromEventCost { get; set; }
		[DataMember] public double ToEventCost { get; set; }
		/// <summary>
		/// The occurrence (0 = first pass of a case) the transition stands for, when occurrences are kept apart.
		/// </summary>
		[DataMember] public int Occurrence { get; set; }
		/// <summary>
		/// Count of the node the transition leads to (To, or the visible cases for the end).
		/// </summary>
		[DataMember] public int FromTotalCount { get; set; }
		/// <summary>
		/// Count of the node the transition leaves (From, or the visible cases for the start).
		/// </summary>
		[DataMember] public int ToTotalCount { get; set; }

		/// <summary>
		/// Average duration in days.
		/// </summary>
		[DataMember] public double Duration { get; set; }
		[DataMember] public double UniqueDuration { get; set; }
		[DataMember] public double MedianDuration { get; set; }
		[DataMember] public double UniqueMedianDuration { get; set; }
		[DataMember] public double DurationStdDeviation { get; set; }
		/// <summary>
		/// Average duration weighted by the cost of each pass.
		/// </summary>
		[DataMember] public double WeightedDuration { get; set; }
		[DataMember] public double UniqueWeightedDuration { get; set; }

		public double AverageDuration => Duration;
		public double UniqueAverageDuration => UniqueDuration;

		/// <summary>
		/// Share of the passes through From that continue to To.
		/// </summary>
		public double SuccessorProbability => ToTotalCount == 0 ? 0 : (double)TotalCount / ToTotalCount;
		/// <summary>
		/// Share of the passes through To that come from From.
		/// </summary>
		public double PredecessorProbability => FromTotalCount == 0 ? 0 : (double)TotalCount / FromTotalCount;

		[DataMember] public Tuple<int, int> ComparisonTotalCount { get; set; }
		[DataMember] public Tuple<int, int> ComparisonUniqueCount { get; set; }
		[DataMember] public Tuple<double, double> ComparisonTotalCountPercentage { get; set; }
		[DataMember] public Tuple<double, double> ComparisonUniqueCountPercentage { get; set; }
		[DataMember] public Tuple<double, double> ComparisonTotalCost { get; set; }
		[DataMember] public Tuple<double, double> ComparisonUniqueCost { get; set; }
		[DataMember] public Tuple<double, double> ComparisonAverageDuration { get; set; }
		[DataMember] public Tuple<double, double> ComparisonUniqueAverageDuration { get; set; }
		[DataMember] public Tuple<double, double> ComparisonMedianDuration { get; set; }
		[DataMember] public Tuple<double, double> ComparisonUniqueMedianDuration { get; set; }
		[DataMember] public Tuple<double, double> ComparisonWeightedDuration { get; set; }
		[DataMember] public Tuple<double, double> ComparisonUniqueWeightedDuration { get; set; }

		public Tuple<double, double> ComparisonTotalAverageCost => AverageOf(ComparisonTotalCost, ComparisonTotalCount);
		public Tuple<double, double> ComparisonUniqueAverageCost => AverageOf(ComparisonUniqueCost, ComparisonUniqueCount);

		private static Tuple<double, double> AverageOf(Tuple<double, double> cost, Tuple<int, int> count)
		{
			return cost == null || count == null
				? null
				: new Tuple<double, double>(count.Item1 == 0 ? 0 : cost.Item1 / count.Item1, count.Item2 == 0 ? 0 : cost.Item2 / count.Item2);
		}

		public Transition()
		{
		}

		/// <summary>
		/// Joins the transition to its activities: each activity lists it among its transitions.
		/// </summary>
		public Transition(Activity from, Activity to)
		{
			SetFrom(from);
			SetTo(to);
		}

		protected void SetFrom(Activity from)
		{
			From = from;
			from?.AddTransition(this);
		}

		/// <summary>
		/// A null target turns the transition into one that ends the path at From.
		/// </summary>
		public void SetTo(Activity to)
		{
			To = to;
			to?.AddTransition(this);
		}

		/// <summary>
		/// A transition between two nodes of a path tree, passed by the given number of cases.
		/// </summary>
		public static Transition CreateTransitionCore(Activity near, Activity far, long caseCount)
		{
			return new Transition(near, far)
			{
				TotalCount = (int)caseCount,
				UniqueCount = (int)caseCount
			};
		}

		/// <summary>
		/// Identifies the transition among the shapes of a drawing: "f=from;t=to", where a node is
		/// its path string or id (0 for start and end); right to left swaps the ends.
		/// </summary>
		public string GetFullPathIdentifier(bool rightToLeft)
		{
			string NodeId(Activity activity, long id) => activity == null ? id.ToString(CultureInfo.InvariantCulture) : string.IsNullOrEmpty(activity.PathString) ? activity.Id.ToString(CultureInfo.InvariantCulture) : activity.PathString;
			var from = NodeId(From, FromId);
			var to = NodeId(To, ToId);
			return rightToLeft ? $"f={to};t={from}" : $"f={from};t={to}";
		}

		public static Transition CreateFromServiceObject(Service.Client.ServiceReference.Transition transition, IDictionary<long, Activity> activities)
		{
			Activity from = null, to = null;
			activities?.TryGetValue(transition.FromId, out from);
			activities?.TryGetValue(transition.ToId, out to);
			return new Transition(from, to)
			{
				FromId = transition.FromId,
				ToId = transition.ToId,
				IntFlags = transition.IntFlags,
				TotalCount = transition.TotalCount,
				UniqueCount = transition.UniqueCount,
				TotalCost = transition.TotalCost,
				UniqueCost = transition.UniqueCost,
				CaseCost = transition.CaseCost,
				EventCost = transition.EventCost,
				FromEventCost = transition.FromEventCost,
				ToEventCost = transition.ToEventCost,
				Occurrence = transition.Occurrence,
				FromTotalCount = transition.FromTotalCount,
				ToTotalCount = transition.ToTotalCount,
				Duration = transition.Duration,
				UniqueDuration = transition.UniqueDuration,
				MedianDuration = transition.MedianDuration,
				UniqueMedianDuration = transition.UniqueMedianDuration,
				DurationStdDeviation = transition.DurationStdDeviation,
				WeightedDuration = transition.WeightedDuration,
				UniqueWeightedDuration = transition.UniqueWeightedDuration,
				ComparisonTotalCount = transition.ComparisonTotalCount,
				ComparisonUniqueCount = transition.ComparisonUniqueCount,
				ComparisonTotalCountPercentage = transition.ComparisonTotalCountPercentage,
				ComparisonUniqueCountPercentage = transition.ComparisonUniqueCountPercentage,
				ComparisonTotalCost = transition.ComparisonTotalCost,
				ComparisonUniqueCost = transition.ComparisonUniqueCost,
				ComparisonAverageDuration = transition.ComparisonDuration,
				ComparisonUniqueAverageDuration = transition.ComparisonUniqueDuration,
				ComparisonMedianDuration = transition.ComparisonMedianDuration,
				ComparisonUniqueMedianDuration = transition.ComparisonUniqueMedianDuration,
				ComparisonWeightedDuration = transition.ComparisonWeightedDuration,
				ComparisonUniqueWeightedDuration = transition.ComparisonUniqueWeightedDuration
			};
		}

		/// <summary>
		/// Reads one row of the transition query (columns by name: TRA_FROM, TRA_TO, TRA_ORDER,
		/// TRA_COUNT, TRA_UNIQUE_COUNT, TRA_DURATION (seconds, summed), TRA_UNIQUE_DURATION and the
		/// optional median, weighted duration, cost and neighbour count columns). Returns null when
		/// no row is left. Ends not found among the activities stay null (start and end).
		/// </summary>
		public static IFilterableRowDataObject CreateFromDatabase(SqlDataStackReader reader, SqlQueryContext context, IDictionary<long, Activity> activities,
			IDictionary<string, string> parameters, bool attachToActivities)
		{
			if (!reader.Read()) return null;
			var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			for (var i = 0; i < reader.FieldCount; i++) columns.Add(reader.GetName(i));
			double? Number(string name) => columns.Contains(name) && reader[name] != DBNull.Value ? Convert.ToDouble(reader[name], CultureInfo.InvariantCulture) : (double?)null;

			long fromId = (long)(Number("TRA_FROM") ?? 0), toId = (long)(Number("TRA_TO") ?? 0);
			Activity from = null, to = null;
			activities?.TryGetValue(fromId, out from);
			activities?.TryGetValue(toId, out to);
			var transition = attachToActivities ? new Transition(from, to) : new Transition { From = from, To = to };
			transition.FromId = fromId;
			transition.ToId = toId;
			transition.Occurrence = (int)(Number("TRA_ORDER") ?? 1) - 1;
			transition.TotalCount = (int)(Number("TRA_COUNT") ?? 0);
			transition.UniqueCount = (int)(Number("TRA_UNIQUE_COUNT") ?? transition.TotalCount);
			transition.Duration = transition.TotalCount == 0 ? 0 : (Number("TRA_DURATION") ?? 0) / transition.TotalCount / 86400d;
			transition.UniqueDuration = transition.UniqueCount == 0 ? 0 : (Number("TRA_UNIQUE_DURATION") ?? 0) / transition.UniqueCount / 86400d;
			transition.MedianDuration = (Number("TRA_DURATION_MEDIAN") ?? 0) / 86400d;
			transition.UniqueMedianDuration = (Number("TRA_UNIQUE_DURATION_MEDIAN") ?? 0) / 86400d;
			transition.DurationStdDeviation = (Number("TRA_DURATION_STANDARD_DEVIATION") ?? 0) / 86400d;
			transition.WeightedDuration = (Number("TRA_WEIGHTED_DURATION") ?? 0) / 86400d;
			transition.UniqueWeightedDuration = (Number("TRA_UNIQUE_WEIGHTED_DURATION") ?? 0) / 86400d;
			transition.TotalCost = Number("TRA_COST");
			transition.UniqueCost = Number("TRA_UNIQUE_COST");
			transition.CaseCost = Number("TRA_CASE_COST") ?? 0;
			transition.EventCost = Number("TRA_EVENT_COST") ?? 0;
			transition.FromEventCost = Number("TRA_FROM_EVENT_COST") ?? 0;
			transition.ToEventCost = Number("TRA_TO_EVENT_COST") ?? 0;
			transition.FromTotalCount = (int)(Number("TRA_PREDECESSOR_TOTAL_COUNT") ?? to?.Count ?? 0);
			transition.ToTotalCount = (int)(Number("TRA_SUCCESSOR_TOTAL_COUNT") ?? from?.Count ?? 0);
			return transition;
		}

		/// <summary>
		/// The cells follow the columns of the flow table (FlowAnalysis): start, end, id, view,
		/// occurrence, the three benchmark values, count, successor and predecessor probability,
		/// median, average and deviation of the duration, weighted duration and the four costs.
		/// </summary>
		public void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
		{
			var settings = analysis.Settings;
			contents.AddRow(new object[]
			{
				From?.Name ?? "START",
				To?.Name ?? "END",
				$"m={settings?.ModelId ?? 0};v={settings?.ViewId ?? 0};{GetFullPathIdentifier(false)}",
				"",
				Occurrence + 1,
				"",
				"",
				"",
				TotalCount,
				SuccessorProbability,
				PredecessorProbability,
				MedianDuration,
				AverageDuration,
				DurationStdDeviation,
				WeightedDuration,
				EventCost,
				FromEventCost,
				ToEventCost,
				CaseCost
			});
		}
	}
}
