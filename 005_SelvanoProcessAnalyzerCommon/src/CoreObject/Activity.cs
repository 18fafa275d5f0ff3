/*
 * Models one event type of a process model together with its counts, costs, relative start
 * statistics, comparison pairs and the transitions that touch it. Instances come from database
 * rows, service objects, REST JSON or a path, and any constructor given a core registers the name
 * in the core's object cache. Transitions are collected through AddTransition or
 * QuickAddTransition, then Initialize reorders them by TotalCount; the inbound and outbound views
 * filter that one shared collection by reference. The predecessor checks and GetStart use these
 * values for event type analyses, and WriteRow turns an activity into a table row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
	[DataContract(Namespace = "http://www.vendor.example/ns/")]
	public class Activity : BaseObject, IFilterableRowDataObject
	{
		/// <summary>
		/// Count of one attribute value on this activity; Count alone stays assignable inside the
		/// assembly after construction.
		/// </summary>
		[DataContract(Name = "AttributeValueStatistics", Namespace = "http://www.vendor.example/ns/")]
		public class AttributeValueStatistics
		{
			[DataMember]
			public int AttributeType { get; private set; }
			
			[DataMember]
			public long AttributeTypeId { get; private set; }
			
			[DataMember]
			public string StringValue { get; private set; }

			[DataMember]
			public long Count { get; internal set; }

			public AttributeValueStatistics(Service.Client.ServiceReference.AttributeValueStatistics item)
			{
				AttributeType = item.AttributeType;
				AttributeTypeId = item.AttributeTypeId;
				StringValue = item.StringValue;
				Count = item.Count;
			}

			/// <summary>
			/// Stores the enum as its int value, the same form the service-reference constructor
			/// copies.
			/// </summary>
			public AttributeValueStatistics(ExtraAttributeType attributeType, long attributeId, string valStr, long count = 0)
			{
				AttributeTypeId = attributeId;
				AttributeType = (int)attributeType;
				StringValue = valStr;
				Count = count;
			}
		}

		[DataMember]
		public ICollection<AttributeValueStatistics> AttributeStatistics;

		/// <summary>
		/// Holds every transition added to this activity in either direction; null until the first
		/// add, a HashSet while collecting and a List after Initialize.
		/// </summary>
		protected ICollection<Transition> transitions;

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string PathString { get; private set; }

		public object Order { get { return Name; } }

		[DataMember]
		public double RelativeStart { get; set; }

		[DataMember]
		public double StdDeviationRelativeStart { get; set; }

		/// <summary>
		/// Builds "a=&lt;last path segment&gt;;p=&lt;full path&gt;", or "a=&lt;Id&gt;" without a
		/// path: PathString "1.5.7" gives "a=7;p=1.5.7" and "7" gives "a=7;p=7". The setter
		/// discards values, so the identifier always follows PathString and Id.
		/// </summary>
		[DataMember]
		public string PathIdentifier
		{ 
			get
			{
				if (string.IsNullOrEmpty(PathString))
				{
					return string.Format("{0}{1}{2}", "a", '=', Id);
				}
				var index = PathString.LastIndexOf('.');
				string subpath, path;
				if (index != -1)
				{
					subpath = PathString.Substring(index + 1);
					path = PathString;
				}
				else
				{
					subpath = PathString;
					path = subpath; 
				}
				return string.Format("{0}{1}{2}{3}{4}{1}{5}", "a", '=', subpath, ';', "p", path);
			}
			set
			{
				// Ignore
			}
		}

		/// <summary>
		/// Last dot-separated segment of PathString as a number ("1.5.7" gives 7), or -1 without a
		/// path; a non-numeric segment makes long.Parse throw.
		/// </summary>
		public long PathId
		{
			get
			{
				if (string.IsNullOrEmpty(PathString)) return -1;
				var index = PathString.LastIndexOf('.');
				return long.Parse((index != -1 ?PathString.Substring(index + 1) : PathString));
			}
		}

		[DataMember]
		public int Count { get; set; }
		
		[DataMember]
		public int UniqueCount { get; set; }
		
		[DataMember]
		public int StartCount { get; set; }

		public ICollection<Transition> Transitions { get { return transitions; } }

		/// <summary>
		/// A fresh list on every call of the transitions whose From is this same instance, compared
		/// by reference; empty when nothing was added.
		/// </summary>
		public ICollection<Transition> TransitionsOutbound
		{
			get
			{
				return transitions == null
					? new List<Transition>()
					: transitions.Where(transition => transition.From == this).ToList();
			}
		}

		/// <summary>
		/// Same as TransitionsOutbound but matching To, so a transition from this activity to
		/// itself appears in both views.
		/// </summary>
		public ICollection<Transition> TransitionsInbound
		{
			get
			{
				return transitions == null
					? new List<Transition>()
					: transitions.Where(transition => transition.To == this).ToList();
			}
		}

		/// <summary>
		/// Sums the event and case parts; UniqueCost does the same for the unique figures.
		/// </summary>
		public double Cost => EventCost + CaseCost;

		public double UniqueCost => UniqueEventCost + UniqueCaseCost;

		[DataMember]
		public double EventCost { get; set; }
		
		[DataMember]
		public double UniqueEventCost { get; set; }
		
		[DataMember]
		public double CaseCost{ get; set; }

		[DataMember]
		public double UniqueCaseCost { get; set; }

		[DataMember]
		public Tuple<int, int> ComparisonCount { get; set; }
		
		[DataMember]
		public Tuple<int, int> ComparisonUniqueCount { get; set; }

		[DataMember]
		public Tuple<double, double> ComparisonCountPercentage { get; set; }

		[DataMember]
		public Tuple<double, double> ComparisonUniqueCountPercentage { get; set; }

		[DataMember]
		public Tuple<double, double> ComparisonCost { get; set; }

		[DataMember]
		public Tuple<double, double> ComparisonUniqueCost { get; set; }

		/// <summary>
		/// Per-side average of ComparisonCost over ComparisonCount, with 0 for a side whose count
		/// is 0: counts (4, 0) and costs (10, 3) give (2.5, 0). Null when ComparisonCount is null.
		/// </summary>
		public Tuple<double, double> ComparisonAverageCost
		{
			get
			{
				return ComparisonCount == null
					? null
					: new Tuple<double,double>(
						ComparisonCount.Item1 == 0 ? 0 : ComparisonCost.Item1 / ComparisonCount.Item1,
						ComparisonCount.Item2 == 0 ? 0 : ComparisonCost.Item2 / ComparisonCount.Item2);
			}
		}

		public Tuple<double, double> ComparisonUniqueAverageCost
		{
			get
			{
				return ComparisonUniqueCount == null
					? null
					: new Tuple<double,double>(
						ComparisonUniqueCount.Item1 == 0 ? 0 : ComparisonUniqueCost.Item1 / ComparisonUniqueCount.Item1,
						ComparisonUniqueCount.Item2 == 0 ? 0 : ComparisonUniqueCost.Item2 / ComparisonUniqueCount.Item2);
			}
		}

		/// <summary>
		/// When core is given, modelId must have a value, because its Value is read to register the
		/// name in the object cache.
		/// </summary>
		public Activity(ICoreInterface core, long? modelId, long id, string name)
			: base(modelId, id)
		{
			Name = name;
			if (core != null)
			{
				core.ObjectCache.AddObjectName(modelId.Value, typeof(Activity), id, name);
			}
		}

		/// <summary>
		/// Full constructor, as CreateFromServiceObject uses it; transitions starts null, so the
		/// transition views are empty until one is added.
		/// </summary>
		public Activity(ICoreInterface core, long? modelId, long id, string name, double eventCost, double caseCost,
			double uniqueEventCost, double uniqueCaseCost, int count, int uniqueCount, double relativeStart, double stdDeviationRelativeStart)
			: base(modelId, id)
		{
			Name = name;
			EventCost = eventCost;
			UniqueEventCost = uniqueEventCost;
			CaseCost = caseCost;
			UniqueCaseCost = uniqueCaseCost;
			Count = count;
			UniqueCount = uniqueCount;
			RelativeStart = relativeStart;
			StdDeviationRelativeStart = stdDeviationRelativeStart;
			transitions = null;
			if (core != null)
			{
				core.ObjectCache.AddObjectName(modelId.Value, typeof(Activity), id, name);
			}
		}

		/// <summary>
		/// The next activity row of the event type query (ACT_MODEL_ID, ACT_ID, ACT_NAME, then the
		/// cost, count and relative start columns the query includes); null after the last row.
		/// </summary>
		public static Activity CreateFromDatabase(ICoreInterface core, SqlDataStackReader reader, AnalysisType analysisType, bool includeNotSelected)
		{
			// The first three columns are read by position and must come in the order the summary
			// lists; each later column is matched by name, and unknown ones are skipped so the
			// reader stays aligned.
			if (!reader.Read()) return null;
			var result = new Activity(core, reader.GetInt64Def(), reader.GetInt64(), reader.GetNullableString());
			while (reader.HasUnreadFields)
			{
				switch (reader.GetName())
				{
					case "ACT_EVENT_COST": result.EventCost = reader.GetDoubleDef(); break;
					case "ACT_CASE_COST": result.CaseCost = reader.GetDoubleDef(); break;
					case "ACT_UNIQUE_EVENT_COST": result.UniqueEventCost = reader.GetDoubleDef(); break;
					case "ACT_UNIQUE_CASE_COST": result.UniqueCaseCost = reader.GetDoubleDef(); break;
					case "ACT_COUNT": result.Count = reader.GetInt32Def(); break;
					case "ACT_UNIQUE_COUNT": result.UniqueCount = reader.GetInt32Def(); break;
					case "ACT_AVG_RELATIVE_START": result.RelativeStart = reader.GetDoubleDef(); break;
					case "ACT_STDEV_RELATIVE_START": result.StdDeviationRelativeStart = reader.GetDoubleDef(); break;
					default: reader.Skip(); break;
				}
			}
			return result;
		}

		public static Activity CreateActivityCore(ICoreInterface core, long id, long caseCount, string path)
		{
			// A path-based activity with model id 0 and no name; the case count fills both Count
			// and UniqueCount, and the path feeds PathIdentifier and PathId.
			var activity = new Activity(core, 0, id, null)
			{
				UniqueCount = (int)caseCount,
				Count = (int)caseCount,
				PathString = path
			};
			return activity;
		}

		/// <summary>
		/// From an event type of the REST service's expression result (WebApiCore.GetActivities): id and name.
		/// </summary>
		public static Activity CreateFromJson(Newtonsoft.Json.Linq.JToken json, long modelId)
			=> new Activity(null, modelId, (long)json["id"], (string)json["name"]);

		public static Activity CreateFromServiceObject(ICoreInterface core, Service.Client.ServiceReference.Activity activity)
		{
			var result = new Activity(core, activity.ModelId, activity.Id, activity.Name, activity.EventCost, activity.CaseCost, activity.UniqueEventCost, activity.UniqueCaseCost, activity.Count, activity.UniqueCount, activity.RelativeStart,activity.StdDeviationRelativeStart)
			{
				PathString = activity.PathString,
				ComparisonCount = activity.ComparisonCount,
				ComparisonUniqueCount = activity.ComparisonUniqueCount,
				ComparisonCountPercentage = activity.ComparisonCountPercentage,
				ComparisonUniqueCountPercentage = activity.ComparisonUniqueCountPercentage,
				ComparisonCost = activity.ComparisonCost,
				ComparisonUniqueCost = activity.ComparisonUniqueCost
			};
			// A null statistics collection on the service object leaves AttributeStatistics null
			// rather than empty.
			var initAttrStatistics = activity.AttributeStatistics;
			if (initAttrStatistics != null)
			{
				var attrStats = new List<AttributeValueStatistics>();
				foreach (var item in initAttrStatistics)
				{
					attrStats.Add(new AttributeValueStatistics(item));
				}
				result.AttributeStatistics = attrStats;
			}
			return result;
		}

		/// <summary>
		/// A repeat is ignored unless forceAdd is set, and the first call needs no check since the
		/// new set is empty. A transition with no From marks a process start, so its TotalCount is
		/// added to StartCount; with forceAdd a transition already present passes through and
		/// counts toward StartCount again.
		/// </summary>
		internal void AddTransition(Transition transition, bool forceAdd = false)
		{
			if (transitions == null)
			{
				transitions = new HashSet<Transition>();
			}
			else if (!forceAdd && transitions.Contains(transition))
			{
				return;
			}
			transitions.Add(transition);
			if (transition.From == null)
			{
				StartCount += transition.TotalCount;
			}
		}

		/// <summary>
		/// Like AddTransition but without the repeat check and without touching StartCount.
		/// </summary>
		internal void QuickAddTransition(Transition transition)
		{
			if (transitions == null)
			{
				transitions = new HashSet<Transition>();
			}
			transitions.Add(transition);
		}

		/// <summary>
		/// Replaces the collection with a list ordered by TotalCount, highest first, so Transitions
		/// and both views come out busiest first; after this, adds go to a List, which keeps
		/// duplicates.
		/// </summary>
		public void Initialize()
		{
			if (transitions != null)
			{
				transitions = transitions.OrderByDescending(item => item.TotalCount).ToList();
			}
		}

		/// <summary>
		/// Orders the targets of outbound transitions by Count, not StartCount, highest first; a
		/// null target counts as 0, and a target reached by several transitions appears once per
		/// transition.
		/// </summary>
		public IEnumerable<Activity> GetChildActivitiesSortedByStartCount()
		{
			var list = TransitionsOutbound.Select(transition => transition.To).ToList();
			list.Sort((activity1, activity2) =>
			{
				var c1 = activity1 != null ? activity1.Count : 0;
				var c2 = activity2 != null ? activity2.Count : 0;
				return c2 - c1;
			});
			return list;
		}

		public void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
		{
			// Event type analyses write name, id, both counts and the four costs, plus relative
			// start and its deviation when ShowRelativeStart is on, giving 10 or 8 columns.
			if (analysis.Settings.AnalysisType == AnalysisType.EventTypes)
			{
				contents.AddRow(((EventTypeAnalysisSettings)analysis.Settings).ShowRelativeStart ? new object[]
				{
					Name,
					Id,
					Count,
					UniqueCount,
					EventCost,
					UniqueEventCost,
					CaseCost,
					UniqueCaseCost,
					RelativeStart,
					StdDeviationRelativeStart
				} : new object[]
				{
					Name,
					Id,
					Count,
					UniqueCount,
					EventCost,
					UniqueEventCost,
					CaseCost,
					UniqueCaseCost
				});
			}
			else
			{
				// Other analyses use the chart layout: a confidence percentage missing from
				// ConfidenceTable falls back to the multiplier stored for 50, and the row carries
				// name, start, confidence and id.
				var confidencePercentage = ((EventTypeAnalysisSettings)analysis.Settings).ConfidencePercentage;
				double confidenceMultiplier;
				confidenceMultiplier = EventTypeChartAnalysis.ConfidenceTable.TryGetValue(confidencePercentage, out confidenceMultiplier) ? confidenceMultiplier : EventTypeChartAnalysis.ConfidenceTable[50];
				double actualConfidence;
				var start = GetStart(confidenceMultiplier, out actualConfidence);
				contents.AddRow(new object[]
				{
					Name,
					start,
					actualConfidence,
					Id
				});
			}
		}

		/// <summary>
		/// Leaves StartCount unchanged even when the transition had no From.
		/// </summary>
		public void RemoveTransition(Transition transition)
		{
			transitions.Remove(transition);
		}

		internal void AddAttributeStatistics(AttributeValueStatistics statistics)
		{
			if (AttributeStatistics == null)
			{
				AttributeStatistics = new List<AttributeValueStatistics>();
			}
			AttributeStatistics.Add(statistics);
		}

		/// <summary>
		/// Walks backwards from inbound transitions sorted by UniqueCount descending, looking for a
		/// chain whose every transition has a UniqueCount above count and that reaches a start
		/// transition (From null). The sort lets the loop stop at the first transition not above
		/// count. Each visited parent joins the shared excludedEventTypes, so cycles end and no
		/// activity is searched twice.
		/// </summary>
		private bool CheckIfOtherIncomingFound(IEnumerable<Transition> sortedParentTransitions, int count, HashSet<long> excludedEventTypes)
		{
			foreach (var transition in sortedParentTransitions)
			{
				if (transition.UniqueCount <= count) return false;
				var parentActivity = transition.From;
				if (parentActivity == null) return true;
				excludedEventTypes.Add(parentActivity.Id);
				var sortedParentTransitionsPrime = parentActivity.TransitionsInbound
					.Where(item => (item.From == null || !excludedEventTypes.Contains(item.FromId)) && count < item.UniqueCount)
					.OrderByDescending(item => item.UniqueCount).ToList();
				if (CheckIfOtherIncomingFound(sortedParentTransitionsPrime, count, excludedEventTypes)) return true;
			}
			return false;
		}

		/// <summary>
		/// Keeps inbound transitions from the start or from activities not excluded whose
		/// UniqueCount exceeds uniqueCount. With none left, or with eventTypeId the source of one
		/// tied for the highest UniqueCount, the result is true; otherwise it is true only when no
		/// chain of such transitions leads back to the start. Example: uniqueCount 5, inbound from
		/// A with 8 and from B with 6, eventTypeId B: A holds the maximum, so the result is false
		/// as soon as A's or B's ancestry reaches the start through transitions above 5.
		/// </summary>
		public bool IsMostCommonPredecessor(long eventTypeId, int uniqueCount, HashSet<long> excludedEventTypes)
		{
			var sortedParentTransitions = TransitionsInbound
				.Where(item => (item.From == null || !excludedEventTypes.Contains(item.FromId)) && uniqueCount < item.UniqueCount)
				.OrderByDescending(item => item.UniqueCount).ToList();
			if (!sortedParentTransitions.Any()) return true;
			var maxUniqueCount = sortedParentTransitions.Max(item => item.UniqueCount);
			if (sortedParentTransitions.Where(item1 => item1.UniqueCount == maxUniqueCount).Select(item => item.From)
				.ToList().Any(item => item != null && item.Id == eventTypeId))
			{
				//item is among more common predecessors
				return true;
			}
			// The search gets a new set that also excludes this activity, so the caller's set is
			// not modified.
			return !CheckIfOtherIncomingFound(sortedParentTransitions, uniqueCount,
				new HashSet<long>(excludedEventTypes.Concat(new[] { Id })));
		}

		/// <summary>
		/// The band starts at RelativeStart minus deviation times multiplier, clamped to 0..0.995;
		/// its width is twice deviation times multiplier, at least 0.005 and never past 1. Example:
		/// RelativeStart 0.4, deviation 0.1, multiplier 2 give start 0.2 and confidence 0.4;
		/// RelativeStart 0.1 clamps start to 0 with the same 0.4.
		/// </summary>
		public double GetStart(double confidenceMultiplier, out double confidence)
		{
			var start = Math.Min(0.995, Math.Max(0, RelativeStart - (StdDeviationRelativeStart * confidenceMultiplier)));
			var possibleConfidence = Math.Max(0.005, (StdDeviationRelativeStart * confidenceMultiplier) * 2);
			confidence = Math.Min(1 - start, possibleConfidence);
			return start;
		}

		
	}
}
