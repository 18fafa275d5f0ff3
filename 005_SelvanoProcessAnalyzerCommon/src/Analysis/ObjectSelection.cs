/*
 * Holds a selection of event log objects (event types, cases, variations, transitions, duration
 * slots, paths, path lengths, attribute values, trends and expression values) and converts it
 * between several forms: a string dictionary (CopyTo and the dictionary constructor), compact id
 * strings (AddIdStrings), JSON selection items resolved by name against an EventLog, and data
 * contract members. GetMatchingVariations, IsMatchingVariation and the trend tests decide whether
 * a variation, transition or timestamped value falls in the selection. The trend tests use lookup
 * dictionaries that are built lazily and then cached. CreateFilterRules turns the selection into
 * FilterRule trees, and its simple path consumes this object by calling ExtractAtomicSelection
 * until IsEmptyAsSimpleSelection holds. The Num*, Has* and HasOnly* properties treat a null
 * collection as empty, which matters because some constructors leave unused collections null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.Utils;
using Functions = Selvano.Utils.Functions;
using Selvano.Utils.Calc;
using static Selvano.Utils.TimeGroup;
using System.Globalization;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// The elements to be selected in event log
    /// </summary>
    [DataContract(Namespace="http://www.selvano.example/ns/")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by WCF")]
    public class ObjectSelection
    {
        #region Static fields

        /// <summary>
        /// Id stored in place of a name that cannot be resolved against the event log when the
        /// lookup is not forced to throw. FlowItem, the private SelectionItem constructor and
        /// ConvertVariationPathStringsToVariations use it.
        /// </summary>
        private static long ObjectNotFoundId = 0;

        /// <summary>
        /// Primary dictionary keys that IsValidKey accepts whatever its flags are. RemoveSelection
        /// uses the same test to decide which settings to delete.
        /// </summary>
        private static HashSet<string> ValidKeys = new HashSet<string>()
        {
            "SelectedActivities",
            "SelectedCases",
            "SelectedVariations",
            "SelectedTransitions",
            "DurationTimeSlots",
            "SelectedActivityPaths",
            "SelectedCounts",
            "SelectedEventTypeTrends",
            "SelectedCaseAttributeTrends",
            "SelectedEventAttributeTrends",
            "Filter"
        };

        /// <summary>
        /// Keys that qualify a selection rather than list its items. IsValidKey accepts them only
        /// when acceptMetadata is true, so RemoveSelection with keepMetadata leaves them in place.
        /// </summary>
        private static HashSet<string> ValidMetadataKeys = new HashSet<string>()
        {
            "Granularity",
            "MaximumDuration",
            "Direction",
            "AbsolutePath",
            "RootEventType",
            "CombinePaths",
            "SelectedEventTypeTrendPeriodLevel",
            "SelectedEventTypeTrendStartDate",
            "SelectedTrendPeriodLevel",
            "SelectedTrendStartDate",

            "SelectedCaseAttributeTrendStartDate",
            "SelectedCaseAttributeTrendPeriodLevel",
            "SelectedCaseAttributeTrendAttributeType",
            "SelectedCaseAttributeTrendCaseTimeStampType",
            "SelectedCaseAttributeTrendTimeStampAttribute",
            "SelectedCaseAttributeTrendTimeStampEventType",

            "SelectedEventAttributeTrendStartDate",
            "SelectedEventAttributeTrendPeriodLevel",
            "SelectedEventAttributeTrendAttributeType"
        };
        #endregion

        #region Object items as simple values for data transfer (WCF)
        /// <summary>
        /// Selected event type ids. The value may be a lazy LINQ query, because the dictionary
        /// constructor and AddActivity assign unmaterialized sequences, so Count() and Any() re-run
        /// the query on every call.
        /// </summary>
        [DataMember]
        public IEnumerable<long> Activities { get; set; }
        [DataMember]
        public IEnumerable<long> Cases { get; set; }
        [DataMember]
        public IEnumerable<long> Variations { get; set; }
        /// <summary>
        /// Each array is [from, to] or [from, to, occurrence]. A 0 in the from or to slot stands
        /// for an open start or end, which FocusTransition turns into null and ToPrettyDictionary
        /// shows as START or END.
        /// </summary>
        [DataMember]
        public IEnumerable<long[]> Transitions { get; set; }
        /// <summary>
        /// Duration slot numbers, read together with DurationGranularity and DurationMaximum.
        /// CopyTo writes those two settings only when this list is non-empty.
        /// </summary>
        [DataMember]
        public IEnumerable<long> Durations { get; set; }

        /// <summary>
        /// String form of ExpressionValuesConfiguration used for serialization. The getter
        /// serializes the configuration to JSON and the setter parses it. A null or empty value
        /// clears the configuration and with it HasExpressionValues.
        /// </summary>
        [DataMember]
        public string ExpressionValues
        {
            get { return ExpressionValuesConfiguration.ToJsonString(); }
            set { ExpressionValuesConfiguration = String.IsNullOrEmpty(value) ? null : Selvano.Utils.Calc.SelectionConfiguration.Parse(value); }
        }
        /// <summary>
        /// The private setter means it is changed only through ExpressionValues, the SelectionItem
        /// constructor and ExtractAtomicSelection.
        /// </summary>
        public Selvano.Utils.Calc.SelectionConfiguration ExpressionValuesConfiguration { get; private set; }

        /// <summary>
        /// Rebuilt on every read from the three attribute value strings, keyed by the short codes
        /// AddIdStrings reads (avc, ave, avee). Unset strings give no entry, so the result holds 0
        /// to 3 entries, and NumAttributeValues counts those entries.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> AttributeValues
        {
            get
            {
                var result = new Dictionary<string, string>();
                if (CaseAttributeValues != null) result["avc"] = CaseAttributeValues;
                if (EventAttributeValues != null) result["ave"] = EventAttributeValues;
                if (EndEventAttributeValues != null) result["avee"] = EndEventAttributeValues;
                return result;
            }
            private set
            {
                // Writes are rejected. The three backing strings are set through their own
                // properties, AddIdStrings or SetAttributeFilter.
                throw new NotSupportedException("AttributeValues should never set");
            }
        }
        /// <summary>
        /// Each string holds an attribute type id followed by comma-separated values, e.g. "12,a,b"
        /// from SetAttributeFilter. A bare id without a comma does not count as a selection in
        /// IsEmptyAsSimpleSelection.
        /// </summary>
        public string CaseAttributeValues { get; set; }
        public string EventAttributeValues { get; set; }
        public string EndEventAttributeValues { get; set; }

        /// <summary>
        /// Path strings of event type ids that may carry the "#." start and ".#" end markers, which
        /// GetProcessedActivityPaths and ApplyIdMapping check.
        /// </summary>
        [DataMember]
        public IEnumerable<string> ActivityPaths { get; set; }
        /// <summary>
        /// Path length expressions such as "5", "&gt;3" or "&lt;10", evaluated by MatchCount.
        /// </summary>
        [DataMember]
        public IEnumerable<string> Counts { get; set; }
        /// <summary>
        /// Set from the v entry of id strings. CopyTo writes it under the key FilterId.
        /// </summary>
        [DataMember]
        public long? ViewId { get; set; }
        [DataMember]
        public long? ModelId { get; set; }

        /// <summary>
        /// Path matching settings. ReversedPaths matches predecessor paths from the end of a
        /// variation. AbsolutePaths ties a path to the variation's start, or its end when reversed.
        /// A non-zero RootEventType makes relative paths start at that event type; see
        /// IsMatchingVariation.
        /// </summary>
        [DataMember]
        public bool ReversedPaths { get; set; }
        [DataMember]
        public bool AbsolutePaths { get; set; }
        [DataMember]
        public long RootEventType { get; set; }

        /// <summary>
        /// Parses each path string into event type ids. It is null rather than empty when there are
        /// no paths, and ApplyIdMapping relies on that to decide whether to remap paths.
        /// </summary>
        private IEnumerable<IList<long>> NumericActivityPaths
        {
            get { return ActivityPaths != null && ActivityPaths.Any() ? ActivityPaths.Select(item => VariationCore.GetActivitiesFromPath(item).ToArray()).ToArray() : null; }
        }

        /// <summary>
        /// The dictionary constructor reads it from CombinePaths, which defaults to true, and there
        /// it lets expandVariationIdFunc widen the variation ids. The other constructors set it
        /// false. ExtractAtomicSelection hands it to the first extracted part and then clears it
        /// here.
        /// </summary>
        public bool CombinedVariations { get; private set; }

        [DataMember]
        public TrendPeriodLevel EventTypeTrendPeriodLevel { get; set; }
        [DataMember]
        public DateTime EventTypeTrendStartDate { get; set; }
        /// <summary>
        /// Each tuple pairs an event type id with period offsets counted from
        /// EventTypeTrendStartDate at EventTypeTrendPeriodLevel. EventTypeTrendsDictionary indexes
        /// these rows for IsMatchingEventTypeTrendValue.
        /// </summary>
        [DataMember]
        public ICollection<Tuple<long, IEnumerable<long>>> EventTypeTrends { get; set; }

        [DataMember]
        public TrendPeriodLevel CaseAttributeTrendPeriodLevel { get; set; }
        [DataMember]
        public DateTime CaseAttributeTrendStartDate { get; set; }
        [DataMember]
        public long CaseAttributeTrendAttributeType { get; set; }
        [DataMember]
        public TrendTimeStampType CaseAttributeTrendCaseTimeStampType { get; set; }
        [DataMember]
        public long CaseAttributeTrendTimeStampAttribute { get; set; }
        [DataMember]
        public long CaseAttributeTrendTimeStampEventType { get; set; }
        /// <summary>
        /// Each tuple pairs an attribute value label with period offsets. TestTrendAttributeValue
        /// compares the labels as text and, when the tested value is a date or number, also as a
        /// parsed date or double.
        /// </summary>
        [DataMember]
        public ICollection<Tuple<string, IEnumerable<long>>> CaseAttributeTrends { get; set; }

        [DataMember]
        public TrendPeriodLevel EventAttributeTrendPeriodLevel { get; set; }
        [DataMember]
        public DateTime EventAttributeTrendStartDate { get; set; }
        [DataMember]
        public long EventAttributeTrendAttributeType { get; set; }
        [DataMember]
        public ICollection<Tuple<string, IEnumerable<long>>> EventAttributeTrends { get; set; }

        /// <summary>
        /// Variation path strings not yet resolved to ids, filled by the Variation selection item.
        /// ConvertVariationPathStringsToVariations replaces them with ids from an event log, and
        /// NumVariations counts them together with Variations.
        /// </summary>
        [DataMember]
        private IEnumerable<string> VariationPathStrings { get; set; }
        /// <summary>
        /// JSON of a nested SelectionConfiguration. When it is non-empty, CreateFilterRules builds
        /// rules from its operations in addition to the simple parts.
        /// </summary>
        [DataMember]
        public string SelectionJson { get; set; }


        /// <summary>
        /// Count() enumerates the sequence, so with a lazy Activities query every call parses or
        /// concatenates the source again.
        /// </summary>
        public int NumActivities
        {
            get { return Activities != null ? Activities.Count() : 0; }
        }

        /// <summary>
        /// Each HasOnly* property needs its own category non-empty and the other categories empty.
        /// SelectionType tests them in a fixed order to classify the selection.
        /// </summary>
        public bool HasOnlyActivities
        {
            get { return NumActivities > 0 && NumCases == 0 && NumVariations == 0 && NumTransitions == 0 && NumDurations == 0
                && NumAttributeValues == 0 && NumActivityPaths == 0 && NumCounts == 0 && !HasEventTypeTrends && !HasCaseAttributeTrends && !HasEventAttributeTrends
                && !HasExpressionValues; }
        }

        public int NumCases
        {
            get { return Cases != null ? Cases.Count() : 0; }
        }

        public bool HasOnlyCases
        {
            get { return NumActivities == 0 && NumCases > 0 && NumVariations == 0 && NumTransitions == 0 && NumDurations == 0
                && NumAttributeValues == 0 && NumActivityPaths == 0 && NumCounts == 0 && !HasEventTypeTrends && !HasCaseAttributeTrends && !HasEventAttributeTrends
                && !HasExpressionValues; }
        }

        public int NumVariations
        {
            get 
            {
                // Resolved ids and unresolved path strings are added together, so a selection
                // holding only path strings still reports variations.
                var numVariationIds = Variations != null ? Variations.Count() : 0;
                var numPathStrings = VariationPathStrings != null ? VariationPathStrings.Count() : 0;
                return numVariationIds + numPathStrings;
            }
        }

        public bool HasOnlyVariations
        {
            get { return NumActivities == 0 && NumCases == 0 && NumVariations > 0 && NumTransitions == 0 && NumDurations == 0
                && NumAttributeValues == 0 && NumActivityPaths == 0 && NumCounts == 0 && !HasEventTypeTrends && !HasCaseAttributeTrends && !HasEventAttributeTrends
                && !HasExpressionValues; }
        }

        public int NumTransitions
        {
            get { return Transitions != null ? Transitions.Count() : 0; }
        }

        public bool HasOnlyTransitions
        {
            get { return NumActivities == 0 && NumCases == 0 && NumVariations == 0 && NumTransitions > 0 && NumDurations == 0
                && NumAttributeValues == 0 && NumActivityPaths == 0 && NumCounts == 0 && !HasEventTypeTrends && !HasCaseAttributeTrends && !HasEventAttributeTrends
                && !HasExpressionValues; }
        }

        public int NumDurations
        {
            get { return Durations != null ? Durations.Count() : 0; }
        }

        public bool HasOnlyDurations
        {
            // Allows zero or one transition beside the durations, matching the single focus
            // transition that a Duration selection item may carry. With 3 durations and 2
            // transitions it is false.
            get { return NumActivities == 0 && NumCases == 0 && NumVariations == 0 && NumTransitions >= 0 && NumTransitions <= 1 && NumDurations > 0
                && NumAttributeValues == 0 && NumActivityPaths == 0 && NumCounts == 0 && !HasEventTypeTrends && !HasExpressionValues; }
        }

        /// <summary>
        /// Counts how many of the three attribute value strings are set (0 to 3), not how many
        /// values they list.
        /// </summary>
        public int NumAttributeValues
        {
            get { return AttributeValues != null ? AttributeValues.Count() : 0; }
        }

        public bool HasOnlyAttributeValues
        {
            get
            {
                return NumActivities == 0 && NumCases == 0 && NumVariations == 0 && NumTransitions == 0 && NumDurations == 0
                    && NumAttributeValues > 0 && NumActivityPaths == 0 && NumCounts == 0 && !HasEventTypeTrends && !HasCaseAttributeTrends && !HasEventAttributeTrends
                    && !HasExpressionValues;
            }
        }

        public int NumActivityPaths
        {
            get { return ActivityPaths != null ? ActivityPaths.Count() : 0; }
        }

        public bool HasOnlyActivityPaths
        {
            // Transitions are not tested here, so paths combined with transitions still count as
            // paths only. ExtractAtomicSelection likewise moves transitions together with paths.
            get { return NumActivities == 0 && NumCases == 0 && NumVariations == 0 && NumDurations == 0
                && NumAttributeValues == 0 && NumActivityPaths > 0 && NumCounts == 0 && !HasEventTypeTrends && !HasCaseAttributeTrends && !HasEventAttributeTrends
                && !HasExpressionValues; }
        }

        public int NumCounts
        {
            get { return Counts != null ? Counts.Count() : 0; }
        }

        public bool HasOnlyCounts
        {
            get
            {
                return NumActivities == 0 && NumCases == 0 && NumVariations == 0 && NumTransitions == 0 && NumDurations == 0
                        && NumAttributeValues == 0 && NumActivityPaths == 0 && NumCounts > 0 && !HasEventTypeTrends && !HasCaseAttributeTrends && !HasEventAttributeTrends
                        && !HasExpressionValues;
            }
        }

        public bool HasEventTypeTrends
        {
            // A null list and an empty list both count as no trends, and the two attribute trend
            // checks below follow the same rule.
            get { return EventTypeTrends != null && EventTypeTrends.Any(); }
        }

        public bool HasOnlyEventTypeTrends
        {
            get
            {
                return NumActivities == 0 && NumCases == 0 && NumVariations == 0 && NumTransitions == 0 && NumDurations == 0
                        && NumAttributeValues == 0 && NumActivityPaths == 0 && NumCounts == 0 && HasEventTypeTrends && !HasCaseAttributeTrends && !HasEventAttributeTrends
                        && !HasExpressionValues;
            }
        }

        public bool HasCaseAttributeTrends
        {
            get { return CaseAttributeTrends != null && CaseAttributeTrends.Any(); }
        }

        public bool HasEventAttributeTrends
        {
            get { return EventAttributeTrends != null && EventAttributeTrends.Any(); }
        }

        public bool HasOnlyCaseAttributeTrends
        {
            get
            {
                return NumActivities == 0 && NumCases == 0 && NumVariations == 0 && NumTransitions == 0 && NumDurations == 0
                        && NumAttributeValues == 0 && NumActivityPaths == 0 && NumCounts == 0 && !HasEventTypeTrends && HasCaseAttributeTrends && !HasEventAttributeTrends
                        && !HasExpressionValues;
            }
        }

        public bool HasOnlyEventAttributeTrends
        {
            get
            {
                return NumActivities == 0 && NumCases == 0 && NumVariations == 0 && NumTransitions == 0 && NumDurations == 0
                        && NumAttributeValues == 0 && NumActivityPaths == 0 && NumCounts == 0 && !HasEventTypeTrends && !HasCaseAttributeTrends
                        && !HasExpressionValues && HasEventAttributeTrends;
            }
        }

        public bool HasExpressionValues
        {
            // Only the parsed configuration object matters here; the string form is not consulted.
            get { return ExpressionValuesConfiguration != null; }
        }

        public bool HasOnlyExpressionValues
        {
            get
            {
                return NumActivities == 0 && NumCases == 0 && NumVariations == 0 && NumTransitions == 0 && NumDurations == 0
                        && NumAttributeValues == 0 && NumActivityPaths == 0 && NumCounts == 0 && !HasEventTypeTrends && !HasCaseAttributeTrends && HasExpressionValues
                        && !HasEventAttributeTrends;
            }
        }

        public bool HasNonEmptyComplexSelection
        {
            // Looks only at SelectionJson; whether the JSON describes any operations is not
            // checked.
            get { return !String.IsNullOrEmpty(SelectionJson); }
        }

        public Tuple<long?, long?, long?> FocusTransition
        {
            get
            {
                // Only defined when exactly one transition is present.
                if (!HasFocusTransition)
                {
                    return null;
                }
                // Needs the array to have at least two elements. A 0 from or to becomes null, and
                // the occurrence exists only for three-element arrays. For example, [0, 7] gives
                // (null, 7, null) and [4, 7, 2] gives (4, 7, 2).
                var tr = Transitions.First().ToArray();
                var from = tr[0] != 0 ? (long?)tr[0] : null;
                var to = tr[1] != 0 ? (long?)tr[1] : null;
                var occurrence = tr.Length > 2 ? (long?)tr[2] : null;
                return new Tuple<long?, long?, long?>(from, to, occurrence);
            }
        }

        public bool HasFocusTransition
        {
            get
            {
                return NumTransitions == 1;
            }
        }

        public bool HasTransitionsWithOccurrences
        {
            get
            {
                // Needs Transitions to be non-null. True when any transition carries a third,
                // occurrence element.
                return Transitions.Any(item => item.Length > 2);
            }
        }

        /// <summary>
        /// Defaults to 3600 * 24 in the public constructors and when ExtractAtomicSelection resets
        /// it. TimeGroup.GetGroupByType turns it into the grouping label shown by
        /// ToPrettyDictionary.
        /// </summary>
        [DataMember]
        public int DurationGranularity { get; set; }

        [DataMember]
        public long DurationMaximum { get; set; }

        /// <summary>
        /// long.MaxValue in DurationMaximum marks that there is no maximum, and ToPrettyDictionary
        /// then omits the Maximum Duration entry.
        /// </summary>
        public bool IsMaximumDurationDisabled { get { return DurationMaximum == long.MaxValue; } }

        public SelectionType SelectionType
        {
            get
            {
                // Branches are tested in order, so earlier ones win. For example, 2 activities
                // plus 1 transition fail HasOnlyActivities and HasOnlyTransitions and give
                // ActivitiesAndTransitions. With 0 activities, 1 transition and 3 durations,
                // HasOnlyDurations holds and the result is Durations.
                if (HasOnlyActivities)
                {
                    return NumActivities == 1 ? SelectionType.Activity : SelectionType.Activities;
                }
                else if (HasOnlyCases)
                {
                    return NumCases == 1 ? SelectionType.Case : SelectionType.Cases;
                }
                else if (HasOnlyVariations)
                {
                    return NumVariations == 1 ? SelectionType.Variation : SelectionType.Variations;
                }
                else if (HasOnlyTransitions)
                {
                    return NumTransitions == 1 ? SelectionType.Transition : SelectionType.Transitions;
                }
                else if (NumActivities > 0 && NumTransitions > 0)
                {
                    return SelectionType.ActivitiesAndTransitions;
                }
                else if (HasOnlyDurations)
                {
                    return NumDurations == 1 ? SelectionType.Duration : SelectionType.Durations;
                }
                else if (HasOnlyAttributeValues)
                {
                    return NumAttributeValues == 1 ? SelectionType.AttributeValue : SelectionType.AttributeValues;
                }
                else if (HasOnlyCounts)
                {
                    return NumCounts == 1 ? SelectionType.Count : SelectionType.Counts;
                }
                else if (HasOnlyActivityPaths)
                {
                    return NumActivityPaths == 1 ? SelectionType.ActivityPath : SelectionType.ActivityPaths;
                }
                else if (HasOnlyEventTypeTrends)
                {
                    return SelectionType.EventTypeTrends;
                }
                else if (HasOnlyCaseAttributeTrends)
                {
                    return SelectionType.CaseAttributeTrends;
                }
                else if (HasOnlyEventAttributeTrends)
                {
                    return SelectionType.EventAttributeTrends;
                }
                else if (HasOnlyExpressionValues)
                {
                    return SelectionType.ExpressionValues;
                }
                // Mixed is what makes CreateFilterRulesForOneOperation rewrite exclusions into a
                // negated inclusion.
                return !IsEmptyAsSimpleSelection() ? SelectionType.Mixed : SelectionType.Empty;
            }
        }
        #endregion

        #region Private variables to translate strings to ids
        /// <summary>
        /// Event log used to resolve names in AddAttributeSelectionToParameters and
        /// CreateFilterRulesForComplexSelection. CreateFilterRules sets it only when given a log;
        /// otherwise the earlier value stays.
        /// </summary>
        private EventLog _eventLog;
        #endregion

        #region Type definitions for deserialization which has to contain event log item names as string
        /// <summary>
        /// A transition named by event type names, as read from a JSON selection. ExtractFlowArray
        /// resolves it to the numeric array form used by Transitions.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by object selection from javascript")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "This class is only used internally and never shown to user")]
        public class FlowItem
        {
            public string From, To;
            public int? Occurrence;
            public long[] ExtractFlowArray(EventLog eventLog)
            {
                // An empty or null name stands for the open start or end and becomes 0. A name the
                // log does not know is not an error here, since forceThrow is false, and it yields
                // ObjectNotFoundId.
                long? from = string.IsNullOrEmpty(From) ? (long?)0 : PerformNullCheckForSelectionItem(eventLog.GetEventTypeByName(From)?.Id, "flow (from)", From, false) ?? ObjectNotFoundId;
                long? to = string.IsNullOrEmpty(To) ? (long?)0 : PerformNullCheckForSelectionItem(eventLog.GetEventTypeByName(To)?.Id, "flow (to)", To, false) ?? ObjectNotFoundId;
                // The occurrence is appended only when given, so the array has two or three
                // elements. For example, From "A" with id 4, an empty To and Occurrence 1 give [4,
                // 0, 1].
                return !Occurrence.HasValue ? new[] { from.Value, to.Value } : new[] { from.Value, to.Value, Occurrence.Value };
            }
        }

        /// <summary>
        /// One trend row from JSON: a label, which is an event type name or an attribute value, and
        /// the period offsets selected for it.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by object selection from json string")]
        public class TrendRow
        {
            public string Value;
            public long[] Offsets;
        }


        /// <summary>
        /// One item of a JSON selection. Type picks which of the other fields the private
        /// ObjectSelection(SelectionItem, EventLog) constructor reads.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by object selection from javascript")]
        public class SelectionItem
        {
            /// <summary>
            /// Each member has its own branch in the private constructor, whose default branch
            /// throws for any other value.
            /// </summary>
            public enum ConfigurationSelectionType
            {
                EventType,
                Flow,
                Case,
                Variation,
                ProcessPath,
                Duration,
                PathLength,
                CaseAttributeValue,
                EventAttributeValue,
                EndEventAttributeValue,
                EventAttributeTrend,
                CaseAttributeTrend,
                EventTypeTrend,
                ExpressionValue,
            }

            public ConfigurationSelectionType Type;
            public List<object> Values;
            public List<long> Durations;
            public List<FlowItem> Flows;
            public int? Granularity;
            public long? MaximumDuration;
            public FlowItem FocusFlow;
            public string Attribute;
            public Selvano.Utils.Calc.SelectionConfiguration Configuration;
            public TrendPeriodLevel? PeriodLevel;
            public DateTime? StartDate;
            public TrendTimeStampType? TimeStampType; 
            public string TimeStampCaseAttribute;
            public List<List<string>> Paths;
            public List<TrendRow> Trends;
            public bool? Predecessors;
            public bool? AbsolutePaths;
            public string RootEventType;
        }

        /// <summary>
        /// One operation of a JSON selection. Union, Intersection, Negate and ClearFilters are
        /// built directly in CreateFilterRuleForOneComplexSelection. The include and exclude types
        /// are mapped through AsViewFilterType and built from Items or Attributes.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by object selection from json string")]
        public class SelectionOperation
        {
            public enum ConfigurationExpressionType
            {
                IncludeEventTypes,
                ExcludeEventTypes,
                IncludeCases,
                ExcludeCases,
                Union,
                Intersection,
                ClearFilters,
                Negate,
                IncludeCaseAttributes,
                ExcludeCaseAttributes,
                IncludeEventAttributes,
                ExcludeEventAttributes
            }

            public enum FilterTargetObjectType
            {
                EventType,
                Case
            }

            public ConfigurationExpressionType Type;
            public List<SelectionItem> Items;
            /// <summary>
            /// Nested configurations for Union and Intersection; each one becomes a group of rules.
            /// </summary>
            public List<SelectionConfiguration> ChildItems;
            public List<string> Attributes;
            /// <summary>
            /// ClearFilters and Negate need it and throw when it is null.
            /// </summary>
            public FilterTargetObjectType? TargetObjectType;

            /// <summary>
            /// Maps the eight include and exclude operations one to one onto view filter types. The
            /// set operations have no mapping and throw UnsupportedOperation, so they must be
            /// handled before this property is read.
            /// </summary>
            public ViewFilterType? AsViewFilterType
            {
                get
                {
                    switch (Type)
                    {
                        case ConfigurationExpressionType.IncludeEventTypes:
                            return ViewFilterType.IncludeOnlySelectedEventTypes;
                        case ConfigurationExpressionType.ExcludeEventTypes:
                            return ViewFilterType.ExcludeSelectedEventTypes;
                        case ConfigurationExpressionType.IncludeCases:
                            return ViewFilterType.IncludeOnlySelectedCases;
                        case ConfigurationExpressionType.ExcludeCases:
                            return ViewFilterType.ExcludeSelectedCases;
                        case ConfigurationExpressionType.IncludeCaseAttributes:
                            return ViewFilterType.IncludeOnlySelectedCaseAttributes;
                        case ConfigurationExpressionType.ExcludeCaseAttributes:
                            return ViewFilterType.ExcludeSelectedCaseAttributes;
                        case ConfigurationExpressionType.IncludeEventAttributes:
                            return ViewFilterType.IncludeOnlySelectedEventAttributes;
                        case ConfigurationExpressionType.ExcludeEventAttributes:
                            return ViewFilterType.ExcludeSelectedEventAttributes;
                        default:
                            throw UnsupportedOperation.Make(
                                string.Format("Unable to convert {0} into view filter type.", Type),
                                "Unsupported operation.");
                    }
                }
            }
        }

        /// <summary>
        /// Root of the JSON in SelectionJson, deserialized with Newtonsoft.Json in
        /// CreateFilterRules and processed item by item in order. Inside ObjectSelection this
        /// nested type hides Selvano.Utils.Calc.SelectionConfiguration, so references to that type
        /// must be fully qualified, as they are above.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instantiated by object selection from json string")]
        public class SelectionConfiguration
        {
            public List<SelectionOperation> Items;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public ObjectSelection()
        {

            // Every collection starts as an empty list, so the Num* properties and
            // ExtractAtomicSelection work without null checks. The attribute value strings stay
            // null.
            Activities = new List<long>();
            Cases = new List<long>();
            Variations = new List<long>();
            Transitions = new List<long[]>();
            Durations = new List<long>();
            ActivityPaths = new List<string>();
            Counts = new List<string>();
            EventTypeTrends = new List<Tuple<long, IEnumerable<long>>>();
            CaseAttributeTrends = new List<Tuple<string, IEnumerable<long>>>();
            EventAttributeTrends = new List<Tuple<string, IEnumerable<long>>>();

            CombinedVariations = false;
            DurationGranularity = 3600 * 24;
            DurationMaximum = 100;
        }

        /// <summary>
        /// Copy constructor: "deep copy" other to create separate copy
        /// </summary>
        /// <param name="other"></param>
        public ObjectSelection(ObjectSelection other)
            : this(other.ToDictionary())
        {
        }

        /// <summary>
        /// Reads a selection from the key/value form that CopyTo writes, which is also how the copy
        /// constructor makes a deep copy. Only data that survives this round trip is copied.
        /// Comma-separated numbers are parsed with long.Parse, so malformed input throws
        /// FormatException.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
                         Justification = "EscapedStringSplitter does not contain disposable instance variables after it has been constructed")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
        public ObjectSelection(IDictionary<string, string> from, Func<long, IEnumerable<long>> expandVariationIdFunc = null)
        {
            Activities = new List<long>();
            Cases = new List<long>();
            Variations = new List<long>();
            Transitions = new List<long[]>();
            Durations = new List<long>();
            ActivityPaths = new List<string>();
            Counts = new List<string>();
            EventTypeTrends = new List<Tuple<long, IEnumerable<long>>>();
            CaseAttributeTrends = new List<Tuple<string, IEnumerable<long>>>();
            EventAttributeTrends = new List<Tuple<string, IEnumerable<long>>>();
            if (from == null)
            {
                // A null dictionary leaves only the empty lists. Unlike the parameterless
                // constructor, the duration settings stay 0 and CombinedVariations stays false.
                return;
            }
            string str;
            if (from.TryGetValue("SelectedActivities", out str) && !String.IsNullOrEmpty(str))
            {
                // Select is lazy, so the split strings are parsed each time Activities is
                // enumerated, and a malformed number throws on first use rather than here. Cases,
                // Variations and Durations below behave the same way.
                Activities = str.Split(',').Select(long.Parse);
            }
            if (from.TryGetValue("SelectedCases", out str) && !String.IsNullOrEmpty(str))
            {
                Cases = str.Split(',').Select(long.Parse);
            }
            if (from.TryGetValue("SelectedVariations", out str) &&
                !String.IsNullOrEmpty(str))
            {
                Variations = str.Split(',').Select(long.Parse);
            }
            if (from.TryGetValue("SelectedVariationPathStrings", out str) &&
                !String.IsNullOrEmpty(str))
            {
                VariationPathStrings = str.Split(',');
            }
            if (from.TryGetValue("SelectedTransitions", out str) &&
                !String.IsNullOrEmpty(str))
            {
                // Transitions are parsed eagerly because of ToList. For example, "4:7,0:9:2" gives
                // [4, 7] and [0, 9, 2].
                Transitions = str.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray()).ToList();
            }
            if (from.TryGetValue("DurationTimeSlots", out str) && !String.IsNullOrEmpty(str))
            {
                Durations = str.Split(',').Select(long.Parse);
            }
            if (from.TryGetValue("SelectedCaseAttributeValues", out str) && !String.IsNullOrEmpty(str))
            {
                CaseAttributeValues = str;
            }
            if (from.TryGetValue("SelectedEventAttributeValues", out str) && !String.IsNullOrEmpty(str))
            {
                EventAttributeValues = str;
            }
            if (from.TryGetValue("SelectedEndEventAttributeValues", out str) && !String.IsNullOrEmpty(str))
            {
                EndEventAttributeValues = str;
            }
            if (from.TryGetValue("SelectedActivityPaths", out str) &&
                !String.IsNullOrEmpty(str))
            {
                ActivityPaths = str.Split(',');
            }
            if (from.TryGetValue("SelectedCounts", out str) && !String.IsNullOrEmpty(str))
            {
                Counts = str.Split(',');
            }
            if (from.TryGetValue("SelectedEventTypeTrends", out str) && !String.IsNullOrEmpty(str))
            {
                // The string holds comma-separated entries, each a label followed by dot-separated
                // offsets, as CopyTo writes them. For example, "5.0.3,8.1" describes (5, [0, 3])
                // and (8, [1]).
                EventTypeTrends = ParseTrendsFromString(str, Convert.ToInt64);
            }
            // When the specific keys are absent, the event type trend start date and period level
            // fall back to the generic SelectedTrendStartDate and SelectedTrendPeriodLevel keys.
            if (from.TryGetValue("SelectedEventTypeTrendStartDate", out str) && !String.IsNullOrEmpty(str))
            {
                EventTypeTrendStartDate = Convert.ToDateTime(str);
            } 
            else if (from.TryGetValue("SelectedTrendStartDate", out str) && !String.IsNullOrEmpty(str))
            {
                EventTypeTrendStartDate = Convert.ToDateTime(str);
            }
            EventTypeTrendPeriodLevel = (TrendPeriodLevel)from.GetParameterValue(from.ContainsKey("SelectedEventTypeTrendPeriodLevel") ? "SelectedEventTypeTrendPeriodLevel" : "SelectedTrendPeriodLevel", (int)TrendPeriodLevel.Day, true);

            if (from.TryGetValue("SelectedCaseAttributeTrends", out str) && !String.IsNullOrEmpty(str))
            {
                CaseAttributeTrends = ParseTrendsFromString(str, s => s);
            }
            if (from.TryGetValue("SelectedCaseAttributeTrendStartDate", out str) && !String.IsNullOrEmpty(str))
            {
                CaseAttributeTrendStartDate = Convert.ToDateTime(str);
            }
            CaseAttributeTrendAttributeType = from.GetParameterValue("SelectedCaseAttributeTrendAttributeType", 0L, true);
            CaseAttributeTrendTimeStampEventType = from.GetParameterValue("SelectedCaseAttributeTrendTimeStampEventType", 0L, true);
            CaseAttributeTrendTimeStampAttribute = from.GetParameterValue("SelectedCaseAttributeTrendTimeStampAttribute", 0L, true);
            CaseAttributeTrendPeriodLevel = (TrendPeriodLevel)from.GetParameterValue("SelectedCaseAttributeTrendPeriodLevel", (int)TrendPeriodLevel.Day, true);
            CaseAttributeTrendCaseTimeStampType = (TrendTimeStampType)from.GetParameterValue("SelectedCaseAttributeTrendCaseTimeStampType", (int)TrendTimeStampType.Start, true);

            if (from.TryGetValue("SelectedEventAttributeTrends", out str) && !String.IsNullOrEmpty(str))
            {
                EventAttributeTrends = ParseTrendsFromString(str, s => s);
            }
            if (from.TryGetValue("SelectedEventAttributeTrendStartDate", out str) && !String.IsNullOrEmpty(str))
            {
                EventAttributeTrendStartDate = Convert.ToDateTime(str);
            }
            if (from.TryGetValue("SelectedEventAttributeTrendAttributeType", out str) && !String.IsNullOrEmpty(str))
            {
                EventAttributeTrendAttributeType = Convert.ToInt64(str);
            }
            EventAttributeTrendPeriodLevel = (TrendPeriodLevel)from.GetParameterValue("SelectedEventAttributeTrendPeriodLevel", (int)TrendPeriodLevel.Day, true);

            // Direction is compared with PathDirection.Predecessors. Any other value, including
            // the default Successors, leaves ReversedPaths false.
            ReversedPaths = Functions.GetParameterValue(from, "Direction", (int)VariationCore.PathDirection.Successors, true) == (int)VariationCore.PathDirection.Predecessors;
            AbsolutePaths = Functions.GetParameterValue(from, "AbsolutePath", false, true);
            RootEventType = from.GetParameterValueAs64bit("RootEventType", 0);
            CombinedVariations = Functions.GetParameterValue(from, "CombinePaths", true, true);
            // Runs only when CombinePaths is true, which is its default, and an expansion function
            // is given. Each variation id is then replaced by the ids the function returns; a
            // function mapping 3 to [3, 7] turns [3] into [3, 7]. ToList forces the lazy
            // Variations query here.
            if (CombinedVariations && expandVariationIdFunc != null)
            {
                Variations = Variations.SelectMany(expandVariationIdFunc).ToList();
            }

            DurationGranularity = Functions.GetParameterValue(from, "Granularity", 3600 * 24, true);
            DurationMaximum = Functions.GetParameterValue(from, "MaximumDuration", (long)100, true);

            // Assigning ExpressionValues parses the string, and the empty default leaves the
            // configuration null.
            ExpressionValues = Functions.GetParameterValue(from, "SelectedExpressionValues", "", true);
            SelectionJson = Functions.GetParameterValue(from, "Filter", "", true);
        }

        /// <summary>
        /// Returns obj unchanged. It throws UnsupportedOperation only when obj is null and
        /// forceThrow is true, with a message naming the descriptor, the type and, if given, the
        /// name.
        /// </summary>
        private static T PerformNullCheckForSelectionItem<T>(T obj, string descriptor, string name = null, bool forceThrow = false)
        {
            if (null == obj && forceThrow)
            {
                if (null == name)
                {
                    throw UnsupportedOperation.Make("Selection failed: Unknown " + descriptor + " for object of type "+ typeof(T).Name , "Unsupported operation.");
                }
                throw UnsupportedOperation.Make("Selection failed: Unknown " + descriptor + " for object of type " + typeof(T).Name + ": " + name, "Unsupported operation.");
            }
            return obj;
        }

        /// <summary>
        /// Builds a one-category selection from a JSON item, resolving names through eventLog.
        /// Collections it does not assign stay null and the duration settings stay 0; the Num* and
        /// Has* properties treat the nulls as empty. Items that resolve to nothing usable come out
        /// empty, and CreateFilterRulesForComplexSelection skips them.
        /// </summary>
        private ObjectSelection(SelectionItem selectionItem, EventLog eventLog)
        {
            var type = selectionItem.Type;
            switch (type)
            {
                case SelectionItem.ConfigurationSelectionType.EventType:
                    if (selectionItem.Values != null)
                    {
                        // Unknown event type names do not throw; they become ObjectNotFoundId.
                        Activities = selectionItem.Values.Select(item => PerformNullCheckForSelectionItem(eventLog.GetEventTypeByName(item.ToString()), "name", item.ToString(), false)).Select(item => item?.Id ?? ObjectNotFoundId).ToArray();
                        return;
                    }
                    break;
                case SelectionItem.ConfigurationSelectionType.Flow:
                    if (selectionItem.Flows != null)
                    {
                        Transitions = selectionItem.Flows.Select(item => item.ExtractFlowArray(eventLog)).ToArray();
                        return;
                    }
                    break;
                case SelectionItem.ConfigurationSelectionType.Case:
                    // Case names are resolved in one batch call, and entries that do not resolve
                    // become ObjectNotFoundId.
                    Cases = eventLog.GetCasesByName(selectionItem.Values.Select(item => item.ToString())).Select(item => PerformNullCheckForSelectionItem(item, "value", forceThrow: false)).Select(item => item?.Id ?? ObjectNotFoundId).ToArray();
                    return;
                case SelectionItem.ConfigurationSelectionType.Variation:
                    if (selectionItem.Paths != null)
                    {
                        // Variation paths only become path strings here.
                        // ConvertVariationPathStringsToVariations must later resolve them to
                        // variation ids against a log.
                        VariationPathStrings = selectionItem.Paths.Select(path => VariationCore.BuildPathString(path.Select(item => PerformNullCheckForSelectionItem(eventLog.GetEventTypeByName(item), "name", item)).ToArray().Select(item => item?.Id ?? ObjectNotFoundId), true, true)).ToArray();
                        return;
                    }
                    break;
                case SelectionItem.ConfigurationSelectionType.ProcessPath:
                    // An unknown or empty root name gives 0, which IsMatchingVariation treats as
                    // no root. When Predecessors or AbsolutePaths is unset, the current value is
                    // kept, and in this constructor that value is false.
                    RootEventType = eventLog.GetEventTypeByName(selectionItem.RootEventType)?.Id ?? 0;
                    AbsolutePaths = selectionItem.AbsolutePaths ?? AbsolutePaths;
                    ReversedPaths = selectionItem.Predecessors ?? ReversedPaths;
                    if (selectionItem.Paths != null)
                    {
                        const bool onlyNames = false;
                        const bool viewOnly = false;
                        // Paths for which BuildPathString returns null are dropped.
                        ActivityPaths = selectionItem.Paths.Select(path => VariationCore.BuildPathString(path.Select(
                            item => PerformNullCheckForSelectionItem(eventLog.GetEventTypeByName(item), "name", item)).ToArray().Select(item => item?.Id ?? ObjectNotFoundId), onlyNames, viewOnly)).Where(item => item != null).ToArray();
                        return;
                    }
                    break;
                case SelectionItem.ConfigurationSelectionType.Duration:
                    // Granularity and maximum fall back to 3600 * 24 and 100, as in the public
                    // constructors. An optional FocusFlow becomes the single transition that
                    // HasOnlyDurations allows.
                    Durations = selectionItem.Durations;
                    DurationGranularity = selectionItem.Granularity ?? 3600 * 24;
                    DurationMaximum = selectionItem.MaximumDuration ?? 100;
                    if (selectionItem.FocusFlow != null)
                    {
                        Transitions = new List<long[]> { selectionItem.FocusFlow.ExtractFlowArray(eventLog) };
                    }
                    break;
                case SelectionItem.ConfigurationSelectionType.PathLength:
                    // Path length values are stored as invariant-culture strings for MatchCount,
                    // so 5 becomes "5".
                    Counts = selectionItem.Values.Select(item => Convert.ToString(item, CultureInfo.InvariantCulture));
                    return;
                case SelectionItem.ConfigurationSelectionType.CaseAttributeValue:
                    {
                        // Unlike event type names, an unknown attribute name throws here, because
                        // forceThrow is true.
                        var attributeType = PerformNullCheckForSelectionItem(eventLog.ModelInformation.GetCaseAttributeByName(selectionItem.Attribute), "case attribute", "name", true);
                        var values = selectionItem.Values.Select(ConvertAttributeObjectToString);
                        // The attribute id comes first, then the values, joined on commas by
                        // ToStringWithEncodedContent. For example, id 12 with the values "x", true
                        // and null gives 12 followed by x, (true) and (blank).
                        CaseAttributeValues = new[] { attributeType.Id.ToString(CultureInfo.InvariantCulture) }.Concat(values).ToArray().ToStringWithEncodedContent(',');
                        return;
                    }
                case SelectionItem.ConfigurationSelectionType.EventAttributeValue:
                    {
                        var attributeType = PerformNullCheckForSelectionItem(eventLog.ModelInformation.GetEventAttributeByName(selectionItem.Attribute), "event attribute", "name", true);
                        var values = selectionItem.Values.Select(ConvertAttributeObjectToString);
                        EventAttributeValues = new[] { attributeType.Id.ToString(CultureInfo.InvariantCulture) }.Concat(values).ToArray().ToStringWithEncodedContent(',');
                        return;
                    }
                case SelectionItem.ConfigurationSelectionType.EndEventAttributeValue:
                    {
                        var attributeType = PerformNullCheckForSelectionItem(eventLog.ModelInformation.GetEventAttributeByName(selectionItem.Attribute), "end event attribute", "name", true);
                        var values = selectionItem.Values.Select(ConvertAttributeObjectToString);
                        EndEventAttributeValues = new[] { attributeType.Id.ToString(CultureInfo.InvariantCulture) }.Concat(values).ToArray().ToStringWithEncodedContent(',');
                        return;
                    }
                case SelectionItem.ConfigurationSelectionType.CaseAttributeTrend:
                    {
                        var attributeType = PerformNullCheckForSelectionItem(eventLog.ModelInformation.GetCaseAttributeByName(selectionItem.Attribute), "case attribute", "name", true);
                        var timeStampAttribute = eventLog.ModelInformation.GetCaseAttributeByName(selectionItem.TimeStampCaseAttribute);
                        // With a Custom timestamp type but no matching timestamp attribute, the
                        // item is left empty. It is then counted as ignored later instead of
                        // producing a rule.
                        if (timeStampAttribute == null && selectionItem.TimeStampType == TrendTimeStampType.Custom)
                        {
                            return;
                        }
                        CaseAttributeTrendAttributeType = attributeType.Id;
                        CaseAttributeTrendCaseTimeStampType = (selectionItem.TimeStampType ?? TrendTimeStampType.Start);
                        // A missing period level falls back to the enum's default value, and a
                        // missing start date falls back to DateTime.Now.
                        CaseAttributeTrendPeriodLevel = selectionItem.PeriodLevel.GetValueOrDefault();
                        CaseAttributeTrendStartDate = (selectionItem.StartDate ?? DateTime.Now);
                        CaseAttributeTrendTimeStampAttribute = timeStampAttribute?.Id ?? 0;
                        // Needs Trends to be present in the item; each row becomes one (label,
                        // offsets) tuple.
                        CaseAttributeTrends = (from row in selectionItem.Trends
                                               select new Tuple<string, IEnumerable<long>>(row.Value, row.Offsets)).ToArray();
                        return;
                    }
                case SelectionItem.ConfigurationSelectionType.EventAttributeTrend:
                    {
                        var attributeType = PerformNullCheckForSelectionItem(eventLog.ModelInformation.GetEventAttributeByName(selectionItem.Attribute), "event attribute", "name", true);
                        EventAttributeTrendAttributeType = attributeType.Id;
                        EventAttributeTrendPeriodLevel = selectionItem.PeriodLevel.GetValueOrDefault();
                        EventAttributeTrendStartDate = (selectionItem.StartDate ?? DateTime.Now);
                        EventAttributeTrends = (from row in selectionItem.Trends
                                                select new Tuple<string, IEnumerable<long>>(row.Value, row.Offsets)).ToArray();
                        break;
                    }
                case SelectionItem.ConfigurationSelectionType.EventTypeTrend:
                    EventTypeTrendStartDate = (selectionItem.StartDate ?? DateTime.Now);
                    EventTypeTrendPeriodLevel = selectionItem.PeriodLevel.GetValueOrDefault();
                    // An unknown event type name in a trend row throws here, unlike the names in
                    // plain EventType items.
                    EventTypeTrends = (from row in selectionItem.Trends
                                       select new Tuple<long, IEnumerable<long>>(PerformNullCheckForSelectionItem(eventLog.GetEventTypeByName(row.Value), "event type", "name", true).Id, row.Offsets)).ToArray();
                    break;
                case SelectionItem.ConfigurationSelectionType.ExpressionValue:
                    // The configuration object is taken as is, and HasExpressionValues becomes
                    // true whenever it is non-null.
                    ExpressionValuesConfiguration = selectionItem.Configuration;
                    break;
                default:
                    throw UnsupportedOperation.Make(string.Format("Unsupported selection type: {0}", type), "Unsupported operation.");
            }
        }

        public void ConvertVariationPathStringsToVariations(EventLog eventLog)
        {
            // Does nothing when there are no path strings.
            if (null == VariationPathStrings)
            {
                return;
            }
            // Replaces Variations with the ids of the named variations, discarding any ids already
            // there. Names the log does not know become ObjectNotFoundId.
            Variations = (from item in eventLog.GetVariationsByName(VariationPathStrings).Select(item => PerformNullCheckForSelectionItem(item, "path string", forceThrow: false))
                          select item?.Id ?? ObjectNotFoundId).ToArray();
            // Clearing the path strings keeps NumVariations from counting the same variations
            // twice.
            VariationPathStrings = null;
        }

        /// <summary>
        /// Turns a JSON value into the text used in attribute value strings. Null becomes (blank)
        /// and booleans become (true) or (false). Other values use ToString, which for numbers and
        /// dates follows the current culture.
        /// </summary>
        private string ConvertAttributeObjectToString(object o)
        {
            if (o == null)
            {
                return "(blank)";
            }
            return o is bool == false ? o.ToString() : ((bool)o ? "(true)" : "(false)");
        }

        /// <summary>
        /// Reads comma-separated entries, each an encoded label followed by dot-separated offsets,
        /// and converts each label with convert. An empty or blank string gives an empty
        /// collection.
        /// </summary>
        private ICollection<Tuple<T, IEnumerable<long>>> ParseTrendsFromString<T>(string str, Func<string, T> convert)
        {
            var col = new List<Tuple<T, IEnumerable<long>>>();
            str = str.Trim();
            while (!string.IsNullOrEmpty(str))
            {
                string label;
                // After the label is extracted, Substring(1) drops the single character that
                // follows it, the dot, so the offsets start the remaining text.
                str = str.ExtractEncodedString(out label, ".").Substring(1);
                var idx = str.IndexOf(",");
                string offsetsStr;
                // The offsets run up to the next comma. In the last entry, with no comma, they run
                // to the end and the loop stops.
                if (idx >= 0)
                {
                    offsetsStr = str.Substring(0, idx);
                    str = str.Substring(idx + 1);
                }
                else
                {
                    offsetsStr = str;
                    str = "";
                }
                // Offsets are parsed with Convert.ToInt64, so a non-numeric offset throws
                // FormatException.
                col.Add(new Tuple<T, IEnumerable<long>>(convert(label), offsetsStr.Split('.').Select(item => Convert.ToInt64(item)).ToList()));
            }
            return col;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="activities">Selected activities</param>
        /// <param name="transitions">Selected transitions</param>
        /// <param name="activityPaths">Selected activity paths</param>
        public ObjectSelection(IEnumerable<long> activities, IEnumerable<long[]> transitions, IEnumerable<string> activityPaths)
        {
            // The given sequences are stored by reference, not copied. The case, variation,
            // duration and count lists start empty, and the attribute value strings stay null.
            Activities = activities;
            Cases = new List<long>();
            Variations = new List<long>();
            Transitions = transitions;
            Durations = new List<long>();
            Counts = new List<string>();
            EventTypeTrends = new List<Tuple<long, IEnumerable<long>>>();
            CaseAttributeTrends = new List<Tuple<string, IEnumerable<long>>>();
            EventAttributeTrends = new List<Tuple<string, IEnumerable<long>>>();
            ActivityPaths = activityPaths;

            CombinedVariations = false;
            DurationGranularity = 3600 * 24;
            DurationMaximum = 100;
        }

        /// <summary>
        /// Constructor based on id-strings, can accept view- and model-id's in idStrings
        /// </summary>
        /// <param name="idStrings"></param>
        /// <param name="attributeValueSimpleEscaped"></param>
        public ObjectSelection(IEnumerable<string> idStrings, bool attributeValueSimpleEscaped = false)
        {
            // The five lists AddIdStrings appends to are created before it runs. The trend
            // collections are not created in this constructor and stay null.
            Activities = new List<long>();
            Cases = new List<long>();
            Variations = new List<long>();
            Transitions = new List<long[]>();            
            ActivityPaths = new List<string>();

            AddIdStrings(idStrings);

            Durations = new List<long>();
            Counts = new List<string>();

            CombinedVariations = false;
            DurationGranularity = 3600 * 24;
            DurationMaximum = 100;
        }

        /// <summary>
        /// Parses id strings such as "a=5;v=2" or "t=4.7;m=3". Each string is split on unescaped
        /// semicolons into key=value parts. The keys add cases (c), event types (a), paths (p),
        /// dot-separated transitions (t) and variations (var), and set the attribute value strings
        /// (avc, ave, avee), the view (v) and the model (m). Items are gathered first and appended
        /// at the end.
        /// </summary>
        private void AddIdStrings(IEnumerable<string> idStrings)
        {
            var paths = new List<string>();
            var activities = new List<long>();
            var transitions = new List<long[]>();
            var casess = new List<long>();
            var variations = new List<long>();

            foreach (var idString in idStrings)
            {
                Dictionary<string, string> items;
                string item;
                // A key repeated within one id string makes ToDictionary throw. Across strings,
                // later avc, ave and avee values replace earlier ones.
                items = new EscapedStringSplitter(";", "\\\\").Split(idString).Select(part => SplitFirstSeparatorOccurence(part, '=')).ToDictionary(x => x[0], x => x[1]);
                if (items.TryGetValue("c", out item))
                {
                    casess.Add(long.Parse(item));
                }
                if (items.TryGetValue("a", out item))
                {
                    activities.Add(long.Parse(item));
                }
                if (items.TryGetValue("p", out item))
                {
                    paths.Add(item);
                }
                if (items.TryGetValue("t", out item))
                {
                    var transition = item.Split('.').Select(long.Parse);
                    transitions.Add(transition.ToArray());
                }
                if (items.TryGetValue("avc", out item))
                {
                    CaseAttributeValues = item;
                }
                if (items.TryGetValue("ave", out item))
                {
                    EventAttributeValues = item;
                }
                if (items.TryGetValue("avee", out item))
                {
                    EndEventAttributeValues = item;
                }
                if (items.TryGetValue("var", out item))
                {
                    variations.Add(long.Parse(item));
                }
                if (items.TryGetValue("v", out item))
                {
                    // An empty v clears ViewId. A non-empty view id that differs from the current
                    // one throws, while a current value of null or 0 accepts any id.
                    if (string.IsNullOrEmpty(item))
                    {
                        ViewId = null;
                    }
                    else
                    {
                        var viewId = long.Parse(item);
                        if (ViewId != null && ViewId != 0 && ViewId != viewId)
                        {
                            throw UnsupportedOperation.Make(Translator.DefaultTranslate("Selecting objects from multiple different views is not supported!"), "Unsupported operation.");
                        }
                        ViewId = viewId;
                    }
                }
                if (items.TryGetValue("m", out item))
                {
                    // Works like the view check, except that a current ModelId of 0 is not treated
                    // as unset.
                    if (string.IsNullOrEmpty(item))
                    {
                        ModelId = null;
                    }
                    else
                    {
                        var modelId = long.Parse(item);
                        if (ModelId != null && ModelId != modelId)
                        {
                            throw UnsupportedOperation.Make(Translator.DefaultTranslate("Selecting objects from multiple different models is not supported!"), "Unsupported operation.");
                        }
                        ModelId = modelId;
                    }
                }
            }
            // The existing items are copied into new List instances before appending. Lazy or
            // read-only sequences are therefore materialized, and sequences shared with callers
            // are not changed. The current collections must be non-null.
            Activities = new List<long>(Activities);
            ((List<long>)Activities).AddRange(activities);

            Cases = new List<long>(Cases);
            ((List<long>)Cases).AddRange(casess);

            Variations = new List<long>(Variations);
            ((List<long>)Variations).AddRange(variations);

            Transitions = new List<long[]>(Transitions);
            ((List<long[]>)Transitions).AddRange(transitions);

            ActivityPaths = new List<string>(ActivityPaths);
            ((List<string>)ActivityPaths).AddRange(paths);
            
        }

        /// <summary>
        /// Splits at the first separator only, so "p=a=b" gives ["p", "a=b"], and a part without a
        /// separator gives [part, ""].
        /// </summary>
        private static string[] SplitFirstSeparatorOccurence(string str, char separator)
        {
            var index = str.IndexOf(separator);
            var result = new string[] { "", "" };
            if (index >= 0)
            {
                result[0] = str.Substring(0, index);
                result[1] = str.Substring(index + 1);
            }
            else
            {
                result[0] = str;
                result[1] = "";
            }
            return result;
        }

        internal bool MatchVariationLength(int length)
        {
            // True when any count expression matches length, and false for null or empty Counts.
            // For example, Counts [">3"] matches length 5 but not length 3.
            return Counts?.Any(item => MatchCount(item, length)) ?? false;
        }
        #endregion

        #region Methods

        public bool IsEmptyAsSimpleSelection()
        {
            // Ignores SelectionJson, which IsEmpty adds. An attribute value string counts only
            // when it contains a comma, that is, when at least one value follows the id: "12"
            // alone is empty, "12,a" is not. CreateFilterRulesForSimpleSelection loops until this
            // is true.
            return NumActivities == 0 &&
                NumCases == 0 &&
                NumVariations == 0 &&
                NumTransitions == 0 &&
                NumDurations == 0 &&
                NumActivityPaths == 0 &&
                NumCounts == 0 &&
                !HasEventTypeTrends &&
                !HasCaseAttributeTrends &&
                !HasEventAttributeTrends &&
                (CaseAttributeValues == null || !CaseAttributeValues.Contains(",")) &&
                (EventAttributeValues == null || !EventAttributeValues.Contains(",")) &&
                (EndEventAttributeValues == null || !EndEventAttributeValues.Contains(",")) &&
                !HasExpressionValues;
        }

        public bool IsEmpty()
        {
            return IsEmptyAsSimpleSelection() && !HasNonEmptyComplexSelection;
        }

        /// <summary>
        /// Moves the first non-empty category, in the fixed order below, into a new selection and
        /// resets it here. Every branch empties the category it tested, so repeated calls end once
        /// IsEmptyAsSimpleSelection holds. On an empty selection it returns an empty one.
        /// </summary>
        public ObjectSelection ExtractAtomicSelection()
        {
            // CombinedVariations goes only into the first part extracted, because it is cleared
            // here at the end of every call.
            var retVal = new ObjectSelection
                {
                    CombinedVariations = CombinedVariations,
                };
            // All three attribute value strings move together, even when only one of them is set.
            if (NumAttributeValues > 0)
            {
                retVal.CaseAttributeValues = CaseAttributeValues;
                retVal.EventAttributeValues = EventAttributeValues;
                retVal.EndEventAttributeValues = EndEventAttributeValues;
                CaseAttributeValues = null;
                EventAttributeValues = null;
                EndEventAttributeValues = null;
            }
            else if (NumCounts > 0)
            {
                retVal.Counts = Counts;
                Counts = new List<string>();
            }
            else if (NumVariations > 0)
            {
                retVal.Variations = Variations;
                retVal.VariationPathStrings = VariationPathStrings;
                Variations = new List<long>();
                VariationPathStrings = null;
            }
            else if (NumActivities > 0)
            {
                retVal.Activities = Activities;
                Activities = new List<long>();
            }
            else if (NumCases > 0)
            {
                retVal.Cases = Cases;
                Cases = new List<long>();
            }
            else if (NumDurations > 0)
            {
                retVal.Durations = Durations;
                // Only a single transition is taken along as the focus transition. With several,
                // they stay here and a later call extracts them as their own part.
                if (HasFocusTransition)
                {
                    retVal.Transitions = Transitions;
                    Transitions = new List<long[]>();
                }
                retVal.DurationGranularity = DurationGranularity;
                retVal.DurationMaximum = DurationMaximum;
                Durations = new List<long>();
                DurationGranularity = 3600 * 24;
                DurationMaximum = 100;
            }
            else if (NumActivityPaths > 0)
            {
                // Transitions and the path settings move with the paths, and here they are reset
                // to empty, false and 0.
                retVal.ActivityPaths = ActivityPaths;
                retVal.Transitions = Transitions;
                retVal.ReversedPaths = ReversedPaths;
                retVal.AbsolutePaths = AbsolutePaths;
                retVal.RootEventType = RootEventType;
                ActivityPaths = new List<string>();
                ReversedPaths = false;
                AbsolutePaths = false;
                Transitions = new List<long[]>();
                RootEventType = 0;
            }
            else if (NumTransitions > 0)
            {
                retVal.Transitions = Transitions;
                Transitions = new List<long[]>();
            }
            else if (HasEventTypeTrends)
            {
                retVal.EventTypeTrends = EventTypeTrends;
                retVal.EventTypeTrendPeriodLevel = EventTypeTrendPeriodLevel;
                retVal.EventTypeTrendStartDate = EventTypeTrendStartDate;
                EventTypeTrends = new List<Tuple<long, IEnumerable<long>>>();
            }
            else if (HasCaseAttributeTrends)
            {
                retVal.CaseAttributeTrends = CaseAttributeTrends;
                retVal.CaseAttributeTrendStartDate = CaseAttributeTrendStartDate;
                retVal.CaseAttributeTrendPeriodLevel = CaseAttributeTrendPeriodLevel;
                retVal.CaseAttributeTrendCaseTimeStampType = CaseAttributeTrendCaseTimeStampType;
                retVal.CaseAttributeTrendAttributeType = CaseAttributeTrendAttributeType;
                retVal.CaseAttributeTrendTimeStampAttribute = CaseAttributeTrendTimeStampAttribute;
                retVal.CaseAttributeTrendTimeStampEventType = CaseAttributeTrendTimeStampEventType;
                // Attribute trend collections are set to null rather than emptied, which the Has*
                // checks treat as empty. The start date and period level stay on this object.
                CaseAttributeTrends = null;
                CaseAttributeTrendAttributeType = 0;
                CaseAttributeTrendTimeStampAttribute = 0;
                CaseAttributeTrendTimeStampEventType = 0;
            }
            else if (HasEventAttributeTrends)
            {
                retVal.EventAttributeTrends = EventAttributeTrends;
                retVal.EventAttributeTrendAttributeType = EventAttributeTrendAttributeType;
                retVal.EventAttributeTrendStartDate = EventAttributeTrendStartDate;
                retVal.EventAttributeTrendPeriodLevel = EventAttributeTrendPeriodLevel;
                EventAttributeTrends = null;
                EventAttributeTrendAttributeType = 0;
            }
            else if (HasExpressionValues)
            {
                retVal.ExpressionValuesConfiguration = ExpressionValuesConfiguration;
                ExpressionValuesConfiguration = null;
            }
            CombinedVariations = false;
            return retVal;
        }

        /// <summary>
        /// Find indices where subarray is found from array
        /// Note if subarray has length 1 (contains only 1 value) this is equal to finding all indices where value exists in array
        /// </summary>
        /// <param name="array"></param>
        /// <param name="subarray"></param>
        /// <returns></returns>
        public static IEnumerable<int> StartingIndex(IList<long> array, IList<long> subarray)
        {
            // Example: for array [5, 7, 5, 7] and subarray [5, 7], the candidates start as 0..2.
            // The first pass keeps 0 and 2, where 5 occurs, and the second keeps both, since 7
            // sits at 1 and 3, giving [0, 2]. When subarray is exactly one element longer than
            // array, the range below is empty.
            if (array.Count + 1 < subarray.Count)
                return Enumerable.Empty<int>();

            // An empty subarray returns every position from 0 to array.Count.
            var candidates = Enumerable.Range(0, array.Count - subarray.Count + 1);
            for (var i = 0; i < subarray.Count; i++)
            {
                // ToArray runs the filter immediately. The lambda captures the shared loop
                // variable i, so a deferred filter would compare with its final value.
                candidates = candidates.Where(n => array[n + i] == subarray[i]).ToArray();
            }
            return candidates;
        }

        /// <summary>
        /// Check if given count value matches given count expression
        /// </summary>
        /// <param name="countExp"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static bool MatchCount(string countExp, long count)
        {
            // A leading > or < makes a strict comparison; anything else must parse as an exact
            // number. So ">3" matches 4, "<3" matches 2 and "3" matches only 3. Spaces after the
            // operator are allowed, and text that does not parse throws FormatException.
            char head = countExp[0];
            if (head == '>')
            {
                long countVal = long.Parse(countExp.Substring(1).TrimStart());
                return (count > countVal);
            }
            else if (head == '<')
            {
                long countVal = long.Parse(countExp.Substring(1).TrimStart());
                return (count < countVal);
            }
            else
            {
                var countVal = long.Parse(countExp);
                return (countVal == count);
            }
        }

        public long[][] GetProcessedActivityPaths()
        {
            // Converts ActivityPaths into id arrays for matching. A path ending in ".#" gets a
            // trailing 0, and with ReversedPaths every array is reversed, which moves that 0 to
            // the front. For example, ids [5, 7] of such a path become [5, 7, 0], or [0, 7, 5]
            // when reversed. Returns null when there are no paths.
            var processedActivityPaths = ActivityPaths != null && ActivityPaths.Any() ? ActivityPaths.Select(item => item.EndsWith(".#")
                ? VariationCore.GetActivitiesFromPath(item).Concat(new long[1]).ToArray() : VariationCore.GetActivitiesFromPath(item).ToArray()).ToArray() : null;
            if (ReversedPaths && ActivityPaths != null && ActivityPaths.Any())
                processedActivityPaths = processedActivityPaths.Select(item => item.Reverse().ToArray()).ToArray();
            return processedActivityPaths;
        }

        public IList<long> GetMatchingVariations(IDictionary<long, long[]> variationPaths)
        {
            // Decides whether one transition array matches a variation's event type sequence. A
            // transition shorter than two elements, or an empty variation, never matches.
            Func<long[], long[], bool> transitionTestFunc = (transition, variation) =>
            {
                if (transition.Length < 2 || variation.Length == 0)
                {
                    return false;
                }
                if (transition.Length == 2 || transition[2] == 0) // 0 == any occurrence: match anywhere when found
                {
                    // A from of 0 matches when the variation starts with the to event type, and a
                    // to of 0 matches when it ends with the from event type. Otherwise the from-to
                    // pair must appear side by side somewhere. While paths are present, the extra
                    // ActivityPaths terms make an open start (forward) or an open end (reversed)
                    // always match.
                    return (transition[0] == 0 && (transition[1] == variation[0] || !ReversedPaths && ActivityPaths != null && ActivityPaths.Any())) ||
                        (transition[1] == 0 && (transition[0] == variation[variation.Length - 1] || ReversedPaths && ActivityPaths != null && ActivityPaths.Any())) ||
                        StartingIndex(variation, transition.Take(2).ToList()).Any();
                }
                if (transition[0] == 0)
                {
                    if (transition[2] > 1)
                    {
                        return false; // first occurrence can be 0 or 1
                    }
                    return transition[1] == variation[0];
                }
                else if (transition[1] == 0)
                {
                    if (transition[2] > 1)
                    {
                        return false; // first occurrence can be 0 or 1
                    }
                    return transition[0] == variation[variation.Length - 1];
                }
                // With a specific occurrence, the number of places where the pair occurs must
                // equal it. For example, variation [1, 2, 1, 2] matches [1, 2, 2] but not [1, 2,
                // 1].
                long occurrence = transition[2];
                transition = transition.Take(2).ToArray();
                return (StartingIndex(variation, transition).Count() == occurrence);
            };

            // A set, so a variation id appears once even when it meets several criteria. The
            // returned list follows the set's enumeration order.
            var ret = new HashSet<long>();
            // Computed once before the loop. When paths exist they alone decide the first test,
            // and Variations, Activities and Transitions are not consulted.
            var processedActivityPaths = GetProcessedActivityPaths();
            // This operation causes performance leak but there is no other way to do it.
            // Data needs to be extracted from the event log again after number of variations (taken from the event log) is known
            // and if this information is saved when event log is extracted we will have memory leaks
            foreach (var variation in variationPaths)
            {
                if (processedActivityPaths != null && processedActivityPaths.Any())
                {
                    // Filter paths
                    if (processedActivityPaths.Any(path => IsMatchingVariation(variation.Value, path)))
                    {
                        ret.Add(variation.Key);
                        continue;
                    }
                }
                else if ((Variations != null && Variations.Contains(variation.Key)) || 
                    (Activities != null && Activities.Intersect(variation.Value).Any()) || 
                    (Transitions != null && Transitions.Any(transition => transitionTestFunc(transition, variation.Value))))
                {
                    ret.Add(variation.Key);
                    continue;
                }
                // Path length expressions are checked for every variation not added above,
                // whichever branch ran.
                if (MatchVariationLength(variation.Value.Length))
                {
                    ret.Add(variation.Key);
                    continue;
                }
            }
            return ret.ToList();
        }

        public bool IsMatchingVariation(IList<long> variation, IList<long> path)
        {
            // For variation matching purpose postpone/increment in/by 1 if activity path does include in/post 0 entry
            // For example,
            // path "A.B" with RootEventType "B" should match with variation #.A.B.D.A.B.#
            // path "D.A.B.#" with RootEventType "B" should match with variation #.A.B.D.A.B.#
            if (ReversedPaths && path[0] == 0)
            {
                // new long[1] supplies a single 0 element that is placed in front of the
                // variation.
                variation = new long[1].Select(item => item).Concat(variation).ToList();
            }
            else if (!ReversedPaths && path[path.Count - 1] == 0)
            {
                variation = variation.Select(item => item).Concat(new long[1]).ToList();
            }
            // Absolute paths must occur at position 0, or, when reversed, must end exactly at the
            // last element, which is index Count - path.Count.
            if (AbsolutePaths)
            {
                return StartingIndex(variation, path).Any(item => item == (ReversedPaths ? variation.Count - path.Count : 0));
            }
            // For relative paths with a non-zero RootEventType, the variation (reversed first when
            // ReversedPaths) is cut so that it starts at the first occurrence of the root. The
            // path must then match at index 0 of the rest. If the root does not occur, the rest is
            // empty and nothing matches.
            var variation2 = ReversedPaths ? variation.Reverse().SkipWhile(item => item != RootEventType && RootEventType != 0).ToList() :
                variation.SkipWhile(item => item != RootEventType && RootEventType != 0).ToList();
            var pathToSearch = !ReversedPaths ? path : path.Reverse().ToList();
            // Forward example: variation [1, 2, 4, 1, 2] with path [2, 4]. With root 0 the only
            // match is at index 1, so it fails. With root 2 the rest is [2, 4, 1, 2], and it
            // matches at index 0.
            return StartingIndex(variation2, pathToSearch).ToList().Any(item => item == 0);
        }

        /// <summary>
        /// Lookups from trend labels to sets of period offsets. Each is built on first use and
        /// never rebuilt, so trends changed after the first match query are not seen through these
        /// caches.
        /// </summary>
        private IDictionary<long, HashSet<long>> _eventTypeTrendsDictionary;
        private Dictionary<string, HashSet<long>> _caseAttributeTrendsDictionaryAsString;
        private Dictionary<DateTime, HashSet<long>> _caseAttributeTrendsDictionaryAsDateTime;
        private Dictionary<double, HashSet<long>> _caseAttributeTrendsDictionaryAsDouble;
        private Dictionary<string, HashSet<long>> _eventAttributeTrendsDictionaryAsString;
        private Dictionary<DateTime, HashSet<long>> _eventAttributeTrendsDictionaryAsDateTime;
        private Dictionary<double, HashSet<long>> _eventAttributeTrendsDictionaryAsDouble;

        public IDictionary<long, HashSet<long>> EventTypeTrendsDictionary
        {
            get
            {
                // Built from EventTypeTrends on first access. Duplicate event type ids among the
                // rows make ToDictionary throw.
                return _eventTypeTrendsDictionary ?? (_eventTypeTrendsDictionary = EventTypeTrends.ToDictionary(key => key.Item1, val => new HashSet<long>(val.Item2)));
            }
        }

        public bool IsMathingTransition(long? fromId, long? toId, long? occurrence = null)
        {
            // With an occurrence, only three-element transitions whose from, to and occurrence all
            // match are accepted. Without one, from and to alone decide, whatever the array
            // length. A null id never equals a stored id, and a null Transitions gives false.
            return Transitions?.Any(item => occurrence != null && item.Length > 2 && item[0] == fromId && item[1] == toId && item[2] == occurrence
                || occurrence == null && item[0] == fromId && item[1] == toId) ?? false;
        }

        private bool IsMatchingTrendValue(TrendPeriodLevel periodLevel, DateTime dt, DateTime startDt, Func<HashSet<long>> testFunc)
        {
            // Converts dt into a period index relative to startDt through TimeGroup.DateDiff and
            // checks it against the offsets from testFunc. A null set, meaning no row for the
            // value, gives false. For example, offsets {0, 2} match a dt whose index is 2.
            var periodNumber = TimeGroup.DateDiff(periodLevel, startDt, dt);
            var set = testFunc();
            return set != null ? set.Contains(periodNumber) : false;
        }

        private HashSet<long> TestTrendAttributeValue(object attributeValue, ICollection<Tuple<string, IEnumerable<long>>> selection, 
            ref Dictionary<string, HashSet<long>> trendsDictionaryAsString,             
            ref Dictionary<DateTime, HashSet<long>> trendsDictionaryAsDateTime,             
            ref Dictionary<double, HashSet<long>> trendsDictionaryAsDouble)
        {
            // Looks up the offsets for an attribute value by its ToString text first, then as a
            // DateTime, then as a double. A label "1.50" therefore still matches a numeric 1.5
            // through the double lookup. Returns null when no label matches.
            var isNumber = attributeValue.IsNumber();
            var isDateTime = attributeValue is DateTime;
            // Duplicate labels make ToDictionary throw on first use.
            var stringTrends = trendsDictionaryAsString ?? (trendsDictionaryAsString = selection.ToDictionary(key => key.Item1, val => new HashSet<long>(val.Item2)));
            // The date and number lookups are built only on a call whose value is of that kind,
            // and until then the cached field stays null. Labels that do not parse are skipped,
            // and two labels that parse to the same date or number make ToDictionary throw.
            var dateTimeTrends = trendsDictionaryAsDateTime ?? (trendsDictionaryAsDateTime = !isDateTime ? null : 
                selection.Select(item =>
                                     {
                                         DateTime dt;
                                         // Labels are parsed with the invariant culture,
                                         // surrounding and inner white space is allowed, and text
                                         // without a zone is taken as local time.
                                         if (DateTime.TryParse(item.Item1,
                                                               CultureInfo.InvariantCulture,
                                                               DateTimeStyles.AllowInnerWhite |
                                                               DateTimeStyles.AllowLeadingWhite |
                                                               DateTimeStyles.AllowTrailingWhite |
                                                               DateTimeStyles.AssumeLocal,
                                                               out dt))
                                         {
                                             return new Tuple<DateTime, HashSet<long>>(dt, new HashSet<long>(item.Item2));
                                         }
                                         return null;
                                     }).Where(item => item != null).ToDictionary(key => key.Item1, val => new HashSet<long>(val.Item2)));
            var doubleTrends = trendsDictionaryAsDouble ?? (trendsDictionaryAsDouble = !isNumber ? null :
                selection.Select(item =>
                                     {
                                         double dt;
                                         // NumberStyles.Any with the invariant culture accepts a
                                         // dot as the decimal separator, along with signs,
                                         // exponents and group separators.
                                         if (Double.TryParse(item.Item1,
                                                               NumberStyles.Any,
                                                               CultureInfo.InvariantCulture,
                                                               out dt))
                                         {
                                             return new Tuple<double, HashSet<long>>(dt, new HashSet<long>(item.Item2));
                                         }
                                         return null;
                                     }).Where(item => item != null).ToDictionary(key => key.Item1, val => new HashSet<long>(val.Item2)));
            HashSet<long> res = null;
            if (trendsDictionaryAsString?.TryGetValue(attributeValue.ToString(), out res) ?? false)
            {
                return res;
            }
            if (isDateTime ? trendsDictionaryAsDateTime?.TryGetValue((DateTime)attributeValue, out res) ?? false : false)
            {
                return res;
            }
            if (isNumber && (trendsDictionaryAsDouble?.TryGetValue(Convert.ToDouble(attributeValue), out res) ?? false))
            {
                return res;
            }
            return null;
        }

        internal bool IsMatchingCaseAttributeTrendValue(DateTime dt, object attributeValue)
        {
            // Case attribute trends use their own start date, period level and caches, separate
            // from the event attribute ones below.
            return this.IsMatchingTrendValue(this.CaseAttributeTrendPeriodLevel, 
                             dt, 
                             this.CaseAttributeTrendStartDate,
                             () => this.TestTrendAttributeValue(attributeValue, 
                                                                this.CaseAttributeTrends, 
                                                                ref this._caseAttributeTrendsDictionaryAsString, 
                                                                ref this._caseAttributeTrendsDictionaryAsDateTime, 
                                                                ref this._caseAttributeTrendsDictionaryAsDouble));
        }
        internal bool IsMatchingEventAttributeTrendValue(DateTime dt, object attributeValue)
        {
            return this.IsMatchingTrendValue(this.EventAttributeTrendPeriodLevel,
                             dt,
                             this.EventAttributeTrendStartDate,
                             () => this.TestTrendAttributeValue(attributeValue,
                                                                this.EventAttributeTrends,
                                                                ref this._eventAttributeTrendsDictionaryAsString,
                                                                ref this._eventAttributeTrendsDictionaryAsDateTime,
                                                                ref this._eventAttributeTrendsDictionaryAsDouble));
        }
        internal bool IsMatchingEventTypeTrendValue(DateTime dt, long eventTypeId)
        {
            // Looks up the offsets for eventTypeId in EventTypeTrendsDictionary. An event type
            // that has no trend row yields null and therefore no match.
            return this.IsMatchingTrendValue(this.EventTypeTrendPeriodLevel,
                             dt,
                             this.EventTypeTrendStartDate,
                             () =>
                             {
                                 HashSet<long> result;
                                 if (EventTypeTrendsDictionary.TryGetValue(eventTypeId, out result)) return result;
                                 return (HashSet<long>)null;
                             });
        }

        /// <summary>
        /// Fill dictionary with properties, i.e. simplify
        /// </summary>
        /// <param name="to"></param>
        public void CopyTo(IDictionary<string,string> to)
        {
            // Adds one key for each non-empty category and never removes keys. Values already in
            // the target dictionary for categories that are now empty stay there.
            if (Activities != null && Activities.Any())
                to["SelectedActivities"] = String.Join(",", Activities);
            if (Cases != null && Cases.Any())
                to["SelectedCases"] = String.Join(",", Cases);
            if (Variations != null && Variations.Any())
                to["SelectedVariations"] = String.Join(",", Variations);
            if (VariationPathStrings != null && VariationPathStrings.Any())
                to["SelectedVariationPathStrings"] = String.Join(",", VariationPathStrings);
            if (Transitions != null && Transitions.Any())
                to["SelectedTransitions"] = String.Join(",", Transitions.Select(item => String.Join(":", item)));
            // Granularity and maximum are written only together with durations, and the path
            // settings below only together with paths, so they are absent whenever their category
            // is empty.
            if (Durations != null && Durations.Any())
            {
                to["DurationTimeSlots"] = String.Join(",", Durations);
                to["Granularity"] = DurationGranularity.ToString(CultureInfo.InvariantCulture);
                to["MaximumDuration"] = DurationMaximum.ToString(CultureInfo.InvariantCulture);
            }
            if (CaseAttributeValues != null && CaseAttributeValues.Any())
                to["SelectedCaseAttributeValues"] = CaseAttributeValues;
            if (EventAttributeValues != null && EventAttributeValues.Any())
                to["SelectedEventAttributeValues"] = EventAttributeValues;
            if (EndEventAttributeValues != null && EndEventAttributeValues.Any())
                to["SelectedEndEventAttributeValues"] = EndEventAttributeValues;
            if (ActivityPaths != null && ActivityPaths.Any())
            {
                to["SelectedActivityPaths"] = String.Join(",", ActivityPaths);
                if (ReversedPaths)
                {
                    to["Direction"] = ((int)VariationCore.PathDirection.Predecessors).ToString(CultureInfo.InvariantCulture);
                }
                if (AbsolutePaths)
                {
                    to["AbsolutePath"] = true.ToString(CultureInfo.InvariantCulture);
                }
                // CombinePaths is written only when false, because the dictionary constructor
                // reads a missing key as true.
                if (!CombinedVariations)
                {
                    to["CombinePaths"] = false.ToString(CultureInfo.InvariantCulture);
                }
                if (RootEventType != 0)
                {
                    to["RootEventType"] = RootEventType.ToString(CultureInfo.InvariantCulture);
                }
            }
            if (Counts != null && Counts.Any())
                to["SelectedCounts"] = String.Join(",", Counts);
            // The view id goes under FilterId, the key that IsValidKey accepts when acceptViewId
            // is set.
            if (ViewId != null)
                to["FilterId"] = ViewId.Value.ToString(CultureInfo.InvariantCulture);
            if (ModelId != null)
                to["ModelId"] = ModelId.Value.ToString(CultureInfo.InvariantCulture);
            if (HasEventTypeTrends)
            {
                // Entries look like "5.0.3": the event type id followed by its offsets. The "O"
                // dates are read back by Convert.ToDateTime in the dictionary constructor.
                to["SelectedEventTypeTrends"] = String.Join(",", EventTypeTrends.Select(item => String.Join(".", (new[] { item.Item1 }).Concat(item.Item2))));
                to["SelectedEventTypeTrendPeriodLevel"] = Convert.ToInt32(EventTypeTrendPeriodLevel).ToString(CultureInfo.InvariantCulture);
                to["SelectedEventTypeTrendStartDate"] = EventTypeTrendStartDate.ToString("O");
            }
            if (HasCaseAttributeTrends)
            {
                // Labels are encoded with respect to '.' and ',', so ParseTrendsFromString can
                // tell the separators apart from label text.
                to["SelectedCaseAttributeTrends"] = String.Join(",", CaseAttributeTrends.Select(
                    item => String.Join(".", (new[] { item.Item1.ToStringWithEncodedContent(".,") }).Concat(item.Item2.Select(it => it.ToString(CultureInfo.InvariantCulture))))));
                to["SelectedCaseAttributeTrendPeriodLevel"] = Convert.ToInt32(CaseAttributeTrendPeriodLevel).ToString(CultureInfo.InvariantCulture);
                to["SelectedCaseAttributeTrendStartDate"] = CaseAttributeTrendStartDate.ToString("O");
                to["SelectedCaseAttributeTrendAttributeType"] = CaseAttributeTrendAttributeType.ToString(CultureInfo.InvariantCulture);
                to["SelectedCaseAttributeTrendCaseTimeStampType"] = Convert.ToInt32(CaseAttributeTrendCaseTimeStampType).ToString(CultureInfo.InvariantCulture);
                // A timestamp attribute or event type of 0 counts as unset and is omitted, and the
                // dictionary constructor defaults both to 0.
                if (CaseAttributeTrendTimeStampAttribute != 0)
                {
                    to["SelectedCaseAttributeTrendTimeStampAttribute"] = CaseAttributeTrendTimeStampAttribute.ToString(CultureInfo.InvariantCulture);
                }
                if (CaseAttributeTrendTimeStampEventType != 0)
                {
                    to["SelectedCaseAttributeTrendTimeStampEventType"] = CaseAttributeTrendTimeStampEventType.ToString(CultureInfo.InvariantCulture);
                }
            }
            if (HasEventAttributeTrends)
            {
                to["SelectedEventAttributeTrends"] = String.Join(",", EventAttributeTrends.Select(
                    item => String.Join(".", (new[] { item.Item1.ToStringWithEncodedContent(".,") }).Concat(item.Item2.Select(it => it.ToString(CultureInfo.InvariantCulture))))));
                to["SelectedEventAttributeTrendPeriodLevel"] = Convert.ToInt32(EventAttributeTrendPeriodLevel).ToString(CultureInfo.InvariantCulture);
                to["SelectedEventAttributeTrendStartDate"] = EventAttributeTrendStartDate.ToString("O");
                to["SelectedEventAttributeTrendAttributeType"] = EventAttributeTrendAttributeType.ToString(CultureInfo.InvariantCulture);
            }
            // Serializes the configuration through the ExpressionValues getter.
            if (ExpressionValuesConfiguration != null)
            {
                to["SelectedExpressionValues"] = ExpressionValues;
            }
            if (!string.IsNullOrEmpty(SelectionJson))
            {
                to["Filter"] = SelectionJson;
            }
        }

        /// <summary>
        /// Get all selected activities (that are included in the Transitions)
        /// </summary>
        /// <remarks>
        /// No means for detecting if Duration items limit transitions
        /// </remarks>
        public IEnumerable<long> GetAllActivities()
        {
            // The set union removes duplicates, so an id listed both as an activity and in a
            // transition appears once.
            var result = new HashSet<long>();
            if (Activities != null) result.UnionWith(Activities);
            // The from and to elements of each transition array are added, including the 0
            // markers; the optional occurrence number is not an activity.
            if (Transitions != null) result.UnionWith(Transitions.SelectMany(transition => transition.Take(2)).Distinct());
            return result;
        }

        /// <summary>
        /// Check if given key is one of valid keys to represent object selection as dictionary
        /// + attribute values
        /// </summary>
        /// <param name="key"></param>
        /// <param name="acceptAttributeValues"></param>
        /// <param name="acceptMetadata"></param>
        /// <param name="acceptViewId"></param>
        /// <returns></returns>
        public static bool IsValidKey(string key, bool acceptAttributeValues = true, bool acceptViewId = false, bool acceptMetadata = true)
        {
            // Base keys always qualify. Metadata keys, the three attribute value keys and FilterId
            // each depend on their own flag. Keys outside these lists, such as
            // SelectedVariationPathStrings, never qualify.
            return ValidKeys.Contains(key)
                || (acceptMetadata && ValidMetadataKeys.Contains(key))
                || (acceptAttributeValues && key.Equals("SelectedCaseAttributeValues"))
                || (acceptAttributeValues && key.Equals("SelectedEventAttributeValues"))
                || (acceptAttributeValues && key.Equals("SelectedEndEventAttributeValues"))
                || (acceptViewId && key.Equals("FilterId"));
        }

        /// <summary>
        /// Remove object selection specific key-value pairs from dictionary
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="keepAttributeValues"></param>
        /// <param name="keepViewId"></param>
        /// <param name="keepMetadata"></param>
        public static void RemoveSelection(IDictionary<string, string> settings, bool keepAttributeValues = false, bool keepViewId = false, bool keepMetadata = false)
        {
            // Remove old values
            foreach (var key in settings.Where(item => IsValidKey(item.Key, !keepAttributeValues, !keepViewId, !keepMetadata)).Select(item => item.Key).ToList())
            {
                // The keys were copied into a list first, so removing them does not disturb the
                // enumeration. The keep flags are inverted into IsValidKey's accept flags, so by
                // default every recognised key, including attribute values, metadata and FilterId,
                // is removed.
                settings.Remove(key);
            }
        }

        /// <summary>
        /// Factory method for "single attribute filter"
        /// </summary>
        /// <param name="filterTypeAttribute"></param>
        /// <param name="attributeTypeId"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static ObjectSelection CreateForAttributeFilter(AttributeValueParameter filterTypeAttribute, long attributeTypeId, string value)
        {
            return CreateForAttributeFilter(filterTypeAttribute, attributeTypeId, new string[] { value });
        }

        /// <summary>
        /// Factory method for "single attribute filter"
        /// </summary>
        /// <param name="filterTypeAttribute"></param>
        /// <param name="attributeTypeId"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static ObjectSelection CreateForAttributeFilter(AttributeValueParameter filterTypeAttribute, long attributeTypeId, IEnumerable<string> values)
        {
            // Starts from the parameterless constructor, so the lists that AddIdStrings appends to
            // exist.
            var ret = new ObjectSelection();
            ret.SetAttributeFilter(filterTypeAttribute, attributeTypeId, values);
            return ret;
        }

        /// <summary>
        /// Set as "single attribute filter"
        /// </summary>
        /// <param name="filterTypeAttribute"></param>
        /// <param name="attributeTypeId"></param>
        /// <param name="value"></param>
        public void SetAttributeFilter(AttributeValueParameter filterTypeAttribute, long attributeTypeId, string value)
        {
            SetAttributeFilter(filterTypeAttribute, attributeTypeId, new string[] { value });
        }
        /// <summary>
        /// Set as "single attribute filter"
        /// </summary>
        /// <param name="filterTypeAttribute"></param>
        /// <param name="attributeTypeId"></param>
        /// <param name="values"></param>
        public void SetAttributeFilter(AttributeValueParameter filterTypeAttribute, long attributeTypeId, IEnumerable<string> values)
        {
            // Builds an id string like "avc=12,a,b" (Case, id 12, values a and b) and passes it to
            // AddIdStrings. That stores "12,a,b" in CaseAttributeValues and replaces any earlier
            // value. An AttributeValueParameter outside the three cases leaves the key empty,
            // which AddIdStrings does not recognise, so nothing is set.
            var attrKeyName = "";
            switch (filterTypeAttribute)
            {
                case AttributeValueParameter.Case:                
                    attrKeyName = "avc";
                    break;
                case AttributeValueParameter.Event:                
                    attrKeyName = "ave";
                    break;
                case AttributeValueParameter.EndEvent:                
                    attrKeyName = "avee";
                    break;
            }
            var filterString = string.Format("{0}{1}{2}{3}{4}", attrKeyName, '=' , attributeTypeId , ',' , string.Join(",", values));
            AddIdStrings(new string[] { filterString });
        }

        /// <summary>
        /// Export selection to dictionary
        /// </summary>
        /// <returns></returns>
        public IDictionary<string,string> ToDictionary()
        {
            // Unlike CopyTo into an existing dictionary, the new dictionary holds only keys from
            // the current state.
            var ret = new Dictionary<string, string>();
            CopyTo(ret);
            return ret;
        }

        public IDictionary<string, string> ValueFiltersToDictionary()
        {
            // Writes the same keys and values as CopyTo for the three attribute value strings, and
            // nothing for the other categories.
            var ret = new Dictionary<string, string>();
            if (CaseAttributeValues != null && CaseAttributeValues.Any())
                ret["SelectedCaseAttributeValues"] = CaseAttributeValues;
            if (EventAttributeValues != null && EventAttributeValues.Any())
                ret["SelectedEventAttributeValues"] = EventAttributeValues;
            if (EndEventAttributeValues != null && EndEventAttributeValues.Any())
                ret["SelectedEndEventAttributeValues"] = EndEventAttributeValues;
            return ret;
        }

        /// <summary>
        /// Update ids in ObjectSelection according to given IdMapper
        /// Return false if selection no longer will match given part of event log
        /// </summary>
        /// <param name="idMapper"></param>
        /// <returns></returns>
        public bool ApplyIdMapping(IdMapper idMapper)
        {
            // Returns false only when the selection was empty before mapping. Otherwise it maps in
            // place and returns true, even if every id was dropped.
            if (IsEmpty())
            {
                return false;
            }
            // Event types, cases and variations without a target id are dropped from their lists.
            Activities = Activities.Select(item => idMapper.GetTargetEventType(item) ?? 0).Where(item => item != 0).ToArray();
            Cases = Cases.Select(item => idMapper.GetTargetCase(item) ?? 0).Where(item => item != 0).ToArray();

            // Map variation ids, note that if all variations have been maped the result is same (it may not always be maped!)
            Variations = Variations.Select(item => idMapper.GetTargetVariation(item) ?? 0).Where(item => item != 0).ToArray();

            ViewId = idMapper.GetTargetView(ViewId);
            // ModelId is cleared rather than mapped.
            ModelId = null;
            // Only the from and to elements are passed to the mapper, and an unmapped one becomes
            // 0. A third, occurrence element is copied unchanged.
            Transitions = Transitions.Select(item => item.Select((et, index) => index < 2 ? (idMapper.GetTargetEventType(et) ?? 0) : et).ToArray()).ToArray();

            if (CaseAttributeValues != null)
            {
                // Only the leading attribute type id is mapped. The values after it are split on
                // plain commas and joined back unchanged.
                var stringToSplit = CaseAttributeValues.Split(',').ToList();
                stringToSplit[0] = idMapper.GetTargetCaseAttributes(long.Parse(stringToSplit.First())).ToString();
                CaseAttributeValues = string.Join(",", stringToSplit);
            }
            if (EventAttributeValues != null)
            {
                var stringToSplit = EventAttributeValues.Split(',').ToList();
                stringToSplit[0] = idMapper.GetTargetEventAttributes(long.Parse(stringToSplit.First())).ToString();
                EventAttributeValues = string.Join(",", stringToSplit);
            }
            if (EndEventAttributeValues != null)
            {
                var stringToSplit = EndEventAttributeValues.Split(',').ToList();
                stringToSplit[0] = idMapper.GetTargetEventAttributes(long.Parse(stringToSplit.First())).ToString();
                EndEventAttributeValues = string.Join(",", stringToSplit);
            }

            if (NumericActivityPaths != null)
            {
                // Each path is rebuilt from mapped ids and keeps its leading "#." and trailing
                // ".#" markers. Event types without a target become 0.
                ActivityPaths = ActivityPaths.Select(path => VariationCore.VariationArrayToPathString(
                    VariationCore.GetActivitiesFromPath(path).Select(et => idMapper.GetTargetEventType(et) ?? 0), 
                    path.StartsWith("#."), 
                    path.EndsWith(".#"))).ToArray();
            }

            if (RootEventType != 0)
            {
                RootEventType = idMapper.GetTargetEventType(RootEventType) ?? 0;
            }

            if (HasEventTypeTrends)
            {
                // Trend rows keep their offsets, and an unmapped event type becomes 0.
                EventTypeTrends = EventTypeTrends.Select(item => new Tuple<long, IEnumerable<long>>(idMapper.GetTargetEventType(item.Item1) ?? 0, item.Item2)).ToList();
            }

            if (HasCaseAttributeTrends)
            {
                CaseAttributeTrendAttributeType = idMapper.GetTargetCaseAttributes(CaseAttributeTrendAttributeType) ?? 0;
            }
            // The case attribute trend timestamp attribute and event type are mapped whenever they
            // are non-zero, even when there are no trends.
            if (CaseAttributeTrendTimeStampAttribute != 0)
            {
                CaseAttributeTrendTimeStampAttribute = idMapper.GetTargetCaseAttributes(CaseAttributeTrendTimeStampAttribute) ?? 0;
            }
            if (CaseAttributeTrendTimeStampEventType != 0)
            {
                CaseAttributeTrendTimeStampEventType = idMapper.GetTargetEventType(CaseAttributeTrendTimeStampEventType) ?? 0;
            }

            if (HasEventAttributeTrends)
            {
                EventAttributeTrendAttributeType = idMapper.GetTargetEventAttributes(EventAttributeTrendAttributeType) ?? 0;
            }
            return true;
        }

        /// <summary>
        /// Convert selection to dictionary with pretty values
        /// - Use given translator
        /// - Use id-converter
        /// - Add verbose listing with data charts
        /// </summary>
        /// <param name="translator"></param>
        /// <param name="moreTemplate"></param>
        /// <param name="idConverterFunc"></param>
        /// <param name="addAllParameters"></param>
        /// <returns></returns>
        public Dictionary<string, string> AttributeValuesToPrettyDictionary(Translator translator, string moreTemplate, 
            Func<Type, long, string> idConverterFunc = null, bool addAllParameters = false)
        {
            // Produces one display entry per attribute value string.
            var ret = new Dictionary<string, string>();
            if (AttributeValues == null)
            {
                return ret;
            }
            // For "12,a,b" the id is 12, and the values a and b are split on unescaped commas. A
            // string without a comma is read as a bare id and shown with the value <All>, and
            // long.Parse throws if it is not a number. An id before the comma that fails to parse
            // is logged and shown as <corrupted>.
            foreach (var item in AttributeValues)
            {
                var splitterIndex = item.Value.IndexOf(',');
                bool isFilter = splitterIndex >= 0;
                bool isCorrupted = false;
                long attributeId;
                if (isFilter)
                {
                    if (!long.TryParse(item.Value.Substring(0, splitterIndex), out attributeId))
                    {
                        Log.WriteLogEntry($"Error parsing attribute type from object selection: key={item.Key}, value=\"{item.Value}\"", ErrorCode.SELVANO_SouldNotBeCalled_Internal);
                        isCorrupted = true;
                    }
                }
                else
                {
                    attributeId = long.Parse(item.Value);
                }
                var valueRaw = isFilter ? item.Value.Substring(splitterIndex + 1) : "<All>";
                var values = new EscapedStringSplitter(",", "\\\\").Split(valueRaw).ToList();
                if (!values.Any())
                {
                    continue;
                }
                // Without idConverterFunc the attribute appears as its numeric id in invariant
                // format.
                var attributeName = isCorrupted ? "<corrupted>" : idConverterFunc != null ? idConverterFunc(typeof(AttributeType), attributeId) : attributeId.ToString(CultureInfo.InvariantCulture);
                var mapped = values.Select(value => value).ToList();
                var valueString = mapped.ToPrettyString(moreTemplate, 0, addAllParameters ? mapped.Count() : 0, "\"");
                // Each of avc, ave and avee gets its own translated label containing the attribute
                // name.
                switch (item.Key)
                {
                    case "avc":
                        ret[string.Format(translator.Translate("Case Attribute \"{0}\""), attributeName)] = valueString;
                        break;
                    case "ave":
                        ret[string.Format(translator.Translate("Event Attribute \"{0}\""), attributeName)] = valueString;
                        break;
                    case "avee":
                        ret[string.Format(translator.Translate("End Event Attribute \"{0}\""), attributeName)] = valueString;
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Convert selection to dictionary with pretty values
        /// - Use given translator
        /// - Use id-converter
        /// - Add verbose listing with data charts
        /// </summary>
        /// <param name="translator"></param>
        /// <param name="idConverterFunc"></param>
        /// <param name="addAllParameters"></param>
        /// <returns></returns>
        public Dictionary<string, string> ToPrettyDictionary(Translator translator,
            Func<Type, long, string> idConverterFunc = null, bool addAllParameters = false)
        {
            // Builds translated, human-readable entries for each non-empty category. Ids go
            // through idConverterFunc, which by default prints the number. With addAllParameters
            // the list formatters receive the full item count, otherwise 0.
            var moreTemplate = translator.Translate("...({0} more)");
            var ret = new Dictionary<string, string>();
            if (idConverterFunc == null)
            {
                idConverterFunc = (objectType, id) => id.ToString(CultureInfo.InvariantCulture);
            }
            if (Activities != null && Activities.Any())
            {
                ret[translator.Translate("Event Types")] = Functions.IdListToString(typeof(Activity), Activities, moreTemplate, idConverterFunc, addAllParameters ? Activities.Count() : 0);
            }
            if (Cases != null && Cases.Any())
            {
                ret[translator.Translate("Cases")] = Functions.IdListToString(typeof(EventLog.Case), Cases, moreTemplate, idConverterFunc, addAllParameters ? Cases.Count() : 0);
            }
            if (Variations != null && Variations.Any())
            {
                ret[translator.Translate("Variations")] = Functions.IdListToString(typeof(VariationCore), Variations, moreTemplate, idConverterFunc, addAllParameters ? Variations.Count() : 0);
            }
            if (Counts != null && Counts.Any())
            {
                ret[translator.Translate("Counts")] = Counts.ToPrettyString(moreTemplate, 0, addAllParameters ? Counts.Count() : 0);
            }
            if (ActivityPaths != null && ActivityPaths.Any())
            {
                // Paths are rendered again from their parsed ids as "#." plus the ids joined with
                // ".." plus ".#", whatever markers the stored string had.
                var paths = NumericActivityPaths.Select(path => $"#.{string.Join("..", path.Select(item => idConverterFunc(typeof(Activity), item)))}.#");
                ret[translator.Translate("Event Type Paths")] = paths.ToPrettyString(moreTemplate, ActivityPaths.Count(), addAllParameters ? ActivityPaths.Count() : 0);
                if (ReversedPaths)
                {
                    ret[translator.Translate("Predecessor Paths")] = ReversedPaths.ToString(CultureInfo.InvariantCulture);
                }
                if (AbsolutePaths)
                {
                    ret[translator.Translate("Absolute Paths")] = AbsolutePaths.ToString(CultureInfo.InvariantCulture);
                }
                if (RootEventType != 0)
                {
                    // A RootEventType of -1 is shown as <All>; other non-zero values go through
                    // the converter.
                    ret[translator.Translate("Root Event Type")] = RootEventType == -1 ? "<All>" : idConverterFunc(typeof(Activity), RootEventType);
                }
            }
            if (AttributeValues != null && AttributeValues.Any())
            {
                ret.AddRange(AttributeValuesToPrettyDictionary(translator, moreTemplate, idConverterFunc, addAllParameters));
            }
            if (Transitions != null && Transitions.Any())
            {
                // A 0 from shows as START, and a 0 or missing to shows as END. A third element
                // adds the occurrence, so [0, 7, 2] becomes START->7 (Occurrence: 2) with the
                // default converter.
                var transitions = Transitions.Select(item => $"{(item[0] == 0 ? "START" : idConverterFunc(typeof(Activity), item[0]))}->{(item.Length < 2 || item[1] == 0 ? "END" : idConverterFunc(typeof(Activity), item[1]))}{(item.Length > 2 ? string.Format(translator.Translate(" (Occurrence: {0})"), item[2].ToString(CultureInfo.InvariantCulture)) : "")}");
                ret[translator.Translate("Transitions")] = transitions.ToPrettyString(moreTemplate, Transitions.Count(), addAllParameters ? Transitions.Count() : 0);
            }
            if (Durations != null && Durations.Any())
            {
                // The key embeds the grouping derived from DurationGranularity, so different
                // granularities give different keys.
                ret[string.Format(translator.Translate("Durations (Group by {0})"), TimeGroup.GetGroupByType(DurationGranularity))] = Durations.ToPrettyString(moreTemplate, 0, addAllParameters ? Durations.Count() : 0);
                if (!IsMaximumDurationDisabled)
                {
                    ret[translator.Translate("Maximum Duration")] = DurationMaximum.ToString(CultureInfo.InvariantCulture);
                }
            }
            if (HasEventTypeTrends)
            {
                // Each row shows the event type name and its offsets as period names counted from
                // the start date. With addAllParameters the formatters get Int32.MaxValue - 1
                // instead of 0.
                ret[string.Format(translator.Translate("EventType Trends({0})"), EventTypeTrendPeriodLevel)] =
                    string.Join(", ", EventTypeTrends.Select(row => string.Format("{0} [{1}]", idConverterFunc(typeof(Activity), row.Item1),
                                                                string.Join(", ", row.Item2.Select(col => StartEndTimes.GetPeriodName(EventTypeTrendStartDate, EventTypeTrendPeriodLevel, (int)col)).ToPrettyString(moreTemplate, 0, addAllParameters ? Int32.MaxValue - 1 : 0)))).ToPrettyString(moreTemplate, 0, addAllParameters ? Int32.MaxValue - 1 : 0));
            }
            if (HasCaseAttributeTrends)
            {
                ret[string.Format(translator.Translate("Case Attribute Trends({0})"), CaseAttributeTrendPeriodLevel)] =
                    string.Join(", ", CaseAttributeTrends.Select(row => string.Format("{0} [{1}]", row.Item1, 
                        string.Join(", ", row.Item2.Select(col => StartEndTimes.GetPeriodName(CaseAttributeTrendStartDate, CaseAttributeTrendPeriodLevel, (int)col)).ToPrettyString(moreTemplate, 0, addAllParameters ? Int32.MaxValue - 1 : 0)))).ToPrettyString(moreTemplate, 0, addAllParameters ? Int32.MaxValue - 1 : 0));
            }
            if (HasEventAttributeTrends)
            {
                ret[string.Format(translator.Translate("Event Attribute Trends({0})"), EventAttributeTrendPeriodLevel)] =
                    string.Join(", ", EventAttributeTrends.Select(row => string.Format("{0} [{1}]", row.Item1,
                        string.Join(", ", row.Item2.Select(col => StartEndTimes.GetPeriodName(EventAttributeTrendStartDate, EventAttributeTrendPeriodLevel, (int)col)).ToPrettyString(moreTemplate, 0, addAllParameters ? Int32.MaxValue - 1 : 0)))).ToPrettyString(moreTemplate, 0, addAllParameters ? Int32.MaxValue - 1 : 0));
            }
            return ret;
        }

        public void AddActivity(long activityId)
        {
            // Concat builds a new lazy sequence over the old one without modifying it. Each call
            // adds one more layer to enumerate.
            Activities = Activities.Concat(new[] { activityId });
        }

        internal List<FilterRule> CreateFilterRules(ViewFilterType filterType, int userId, ModelViewId ids, IDictionary<string, string> parameters = null, EventLog eventLog = null)
        {
            // Builds the filter rules for this selection. With SelectionJson, the deserialized
            // operations are added in order, followed by rules for the simple parts. Otherwise the
            // whole selection is one operation of filterType. ExtractAtomicSelection consumes the
            // simple parts, so this object loses them.
            _eventLog = eventLog ?? _eventLog;
            var filterRules = new List<FilterRule>();
            if (HasNonEmptyComplexSelection)
            {
                var cfg = Newtonsoft.Json.JsonConvert.DeserializeObject<SelectionConfiguration>(SelectionJson);
                if (null == cfg)
                {
                    throw UnsupportedOperation.Make("Configuration needs to be defined for expression based selection", "Unsupported operation.");
                }
                foreach (var item in cfg.Items)
                {
                    // For ExcludeSelectedCases, each top-level operation gets a case-selection
                    // negation appended after its rules. Recursive calls for nested operations do
                    // not pass this flag.
                    CreateFilterRuleForOneComplexSelection(userId, ids, parameters, item, filterRules, filterType == ViewFilterType.ExcludeSelectedCases);
                }
                CreateFilterRulesForSimpleSelection(filterType, userId, ids, parameters, filterRules);
            }
            else
            {
                CreateFilterRulesForOneOperation(filterType, userId, ids, parameters, filterRules);
            }
            return filterRules;
        }

        private void CreateFilterRuleForOneComplexSelection(int userId, ModelViewId ids, IDictionary<string, string> parameters, SelectionOperation selection, List<FilterRule> filterRules, bool negatedCases = false)
        {
            // Set operations build expression nodes directly. Every other type goes through
            // AsViewFilterType and CreateFilterRulesForOneOperation.
            switch (selection.Type)
            {
                case SelectionOperation.ConfigurationExpressionType.ClearFilters:
                    if (null == selection.TargetObjectType)
                    {
                        throw UnsupportedOperation.Make("TargetObjectType must be defined when using ClearFilters selection", "Unsupported operation.");
                    }
                    // TargetObjectType EventType, the first enum member with value 0, selects the
                    // event type table name, and Case selects the case table name.
                    filterRules.Add(FilterRule.CreateNewFilterExpressionForClearFilters(userId, ids, (int)selection.TargetObjectType.Value == 0 ? "Event Type Analysis - Table" : "Case Table", null));
                    break;
                case SelectionOperation.ConfigurationExpressionType.Negate:
                    if (null == selection.TargetObjectType)
                    {
                        throw UnsupportedOperation.Make("TargetObjectType must be defined when using Negate selection", "Unsupported operation.");
                    }
                    // The created expression is cast to NegationExpression. It targets cases and
                    // variations for a Case target and event types for an EventType target.
                    var root = (NegationExpression)FilterRule.CreateExpression(1, 10, null, ids, null, null, 0, DateTime.Now, userId, null, null, null);
                    root.TargetToCases = root.TargetToVariations = selection.TargetObjectType.Value == SelectionOperation.FilterTargetObjectType.Case;
                    root.TargetToEventTypes = selection.TargetObjectType.Value == SelectionOperation.FilterTargetObjectType.EventType;
                    filterRules.Add(root);
                    break;
                case SelectionOperation.ConfigurationExpressionType.Union:
                {
                    // Each ChildItems group becomes its own child expression under the union, and
                    // the rules built recursively from that group's operations are attached to it.
                    // Only the union root is added to filterRules.
                    var retVal = (UnionExpression)FilterRule.CreateExpression(1, 7, null, ids, null, null, 0, DateTime.Now, userId, null, null, null);
                    foreach (var pair in selection.ChildItems)
                    {
                        var child = FilterRule.CreateExpression(1, 8, null, ids, null, null, 0, DateTime.Now, userId, null, null, null);
                        retVal.AddChild(child);
                        var childList = new List<FilterRule>();
                        foreach (var item in pair.Items)
                        {
                            CreateFilterRuleForOneComplexSelection(userId, ids, parameters, item, childList);
                        }
                        foreach (var item in childList)
                        {
                            child.AddChild(item);
                        }
                    }
                    filterRules.Add(retVal);
                }
                    break;
                case SelectionOperation.ConfigurationExpressionType.Intersection:
                    // Unlike Union, each group's expression is added straight to filterRules,
                    // without a common root.
                    foreach (var pair in selection.ChildItems)
                    {
                        var intersection = FilterRule.CreateExpression(1, 8, null, ids, null, null, 0, DateTime.Now, userId, null, null, null);
                        var childList = new List<FilterRule>();
                        foreach (var item in pair.Items)
                        {
                            CreateFilterRuleForOneComplexSelection(userId, ids, parameters, item, childList);
                        }
                        foreach (var item in childList)
                        {
                            intersection.AddChild(item);
                        }
                        filterRules.Add(intersection);
                    }
                    break;
                default:
                    var viewFilterType = selection.AsViewFilterType;
                    if (null != viewFilterType)
                    {
                        CreateFilterRulesForOneOperation(viewFilterType.Value, userId, ids, parameters, filterRules, selection);
                    }
                    break;
            }
            // Runs after every branch, appending one negation per call.
            if (negatedCases)
            {
                var root = NegationExpression.CreateCaseSelectionNegationExpression(userId, ids);
                filterRules.Add(root);
            }
        }

        private void CreateFilterRulesForOneOperation(ViewFilterType filterType, int userId, ModelViewId ids, IDictionary<string, string> parameters, List<FilterRule> filterRules, SelectionOperation selection = null)
        {
            var negateSelection = false;
        
            // Example: a Mixed selection with ExcludeSelectedCases is built as
            // IncludeOnlySelectedCases rules and then wrapped with a negation below, and the
            // default filter type becomes IncludeOnlySelected. SelectionType reads this object's
            // simple fields even when a JSON operation is given.
            if (SelectionType == SelectionType.Mixed &&
                (filterType == ViewFilterType.ExcludeSelectedEventTypes || filterType == ViewFilterType.ExcludeSelectedCases || filterType == default(ViewFilterType)))
            {
                // allow mixed types by negating the corresponding inclusion
                negateSelection = true;
                filterType = (filterType == ViewFilterType.ExcludeSelectedEventTypes ? ViewFilterType.IncludeOnlySelectedEventTypes : (filterType == ViewFilterType.ExcludeSelectedCases ? ViewFilterType.IncludeOnlySelectedCases : ViewFilterType.IncludeOnlySelected));
            }

            // Evaluated before any rules are built, because building the simple rules empties this
            // object.
            var additionalItemsFollow = !IsEmpty();

            // Attribute type filters produce a single rule with an empty selection. The chosen
            // attribute type ids travel in the parameters instead, and no item rules follow.
            if (filterType == ViewFilterType.IncludeOnlySelectedCaseAttributes ||
                filterType == ViewFilterType.IncludeOnlySelectedEventAttributes ||
                filterType == ViewFilterType.ExcludeSelectedCaseAttributes ||
                filterType == ViewFilterType.ExcludeSelectedEventAttributes)
            {
                if (selection != null)
                {
                    parameters = AddAttributeSelectionToParameters(parameters, selection.Attributes, filterType == ViewFilterType.IncludeOnlySelectedEventAttributes || filterType == ViewFilterType.ExcludeSelectedEventAttributes);
                }
                var attributeTypeRule = FilterRule.CreateNewFilterExpression(userId, ids, filterType, new ObjectSelection(), parameters);
                filterRules.Add(attributeTypeRule);
                additionalItemsFollow = false;
            }

            if (additionalItemsFollow)
            {
                if (selection != null)
                {
                    CreateFilterRulesForComplexSelection(filterType, userId, ids, parameters, filterRules, selection);
                }
                else
                {
                    CreateFilterRulesForSimpleSelection(filterType, userId, ids, parameters, filterRules);
                }
            }

            if (negateSelection)
            {
                // The root receives every rule now in filterRules, including rules from earlier
                // operations that share the list, plus a negation over cases and variations. The
                // list is then replaced by that single root.
                var root = FilterRule.CreateExpression(1, 8, null, ids, null, null, 0, DateTime.Now, userId, null, null, null);
                filterRules.ForEach(child => root.AddChild(child));

                var negationExpression = (NegationExpression)FilterRule.CreateExpression(1, 10, null, ids, null, null, 0, DateTime.Now, userId, null, null, null);
                negationExpression.TargetToCases = negationExpression.TargetToVariations = true;
                negationExpression.TargetToEventTypes = false;
                filterRules.Add(negationExpression);

                root.AddChild(negationExpression);
                filterRules.Clear();
                filterRules.Add(root);
            }
        }

        private IDictionary<string, string> AddAttributeSelectionToParameters(IDictionary<string, string> parameters, IEnumerable<string> attributeNames, bool eventAttribute)
        {
            // Resolves attribute names through _eventLog, which CreateFilterRules must have set,
            // into ids stored comma-separated under SelectedEventAttributeTypes or
            // SelectedCaseAttributeTypes. An unknown name throws. With no names, it returns what
            // GetSafeParameters produced.
            var ret = Functions.GetSafeParameters(parameters);

            if (attributeNames == null)
            {
                return ret;
            }
            var attributes = new List<long>();
            foreach (var name in attributeNames)
            {
                var type = eventAttribute ? _eventLog.ModelInformation.GetEventAttributeByName(name) : _eventLog.ModelInformation.GetCaseAttributeByName(name);
                if (null == type)
                {
                    throw UnsupportedOperation.Make("Selection failed: Unknown attribute name: " + name, "Unsupported operation.");
                }
                attributes.Add(type.Id);
            }
            ret[eventAttribute ? "SelectedEventAttributeTypes" : "SelectedCaseAttributeTypes"] = string.Join(",", attributes);

            return ret;
        }

        private void CreateFilterRulesForSimpleSelection(ViewFilterType filterType, int userId, ModelViewId ids, IDictionary<string, string> parameters, List<FilterRule> filterRules)
        {
            // Emits one rule per atomic part and empties this selection's simple categories as it
            // goes. SelectionJson is not touched.
            while (!IsEmptyAsSimpleSelection())
            {
                var obj = ExtractAtomicSelection();
                filterRules.Add(FilterRule.CreateNewFilterExpression(userId, ids, filterType, obj, parameters));
            }
        }

        private void CreateFilterRulesForComplexSelection(ViewFilterType filterType, int userId, ModelViewId ids, IDictionary<string, string> parameters, List<FilterRule> filterRules, SelectionOperation selection)
        {
            int ignoredItemCount = 0;
            // Each JSON item becomes its own selection and rule. Items that resolve to nothing,
            // e.g. a case attribute trend with a Custom timestamp but no timestamp attribute, are
            // counted and reported in a single progress message.
            foreach (var item in selection.Items)
            {
                var obj = new ObjectSelection(item, _eventLog);
                if (obj.IsEmpty())
                {
                    // if empty => errors in filters that make no sense
                    ++ignoredItemCount;
                    continue;
                }
                filterRules.Add(FilterRule.CreateNewFilterExpression(userId, ids, filterType, obj, parameters));
            }
            if (ignoredItemCount > 0)
            {
                ProgressHelper.AddMessage(string.Format("Ignored {0} selection items due to them having no effect in the resulting event log.", ignoredItemCount), ErrorCode.SELVANO_Message);
            }
        }

        public IEnumerable<long> GetFilteredEventTypes(EventLog eventLog)
        {
            // Returns the selected event type ids plus, when a log and expression values are
            // present, the ids the log reports for those expression values. The two sequences are
            // concatenated, so an id can appear twice.
            var foundEventtypes = Activities ?? Enumerable.Empty<long>();
            if (eventLog != null && ExpressionValuesConfiguration != null)
            {
                var foundFromAttributeValues = eventLog.GetEventTypeIdsHavingExpressionValues(this);
                return foundEventtypes.Concat(foundFromAttributeValues);
            }
            return foundEventtypes;
        }
        #endregion
    }
}
