using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// A variation (the sequence of event types its cases pass) as an analysis result, and the
    /// path string helpers. A path string joins the event type ids (or names) with ".."; "#." in
    /// front marks the start of the cases and ".#" at the end their end: "#.3..5..7.#".
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class VariationCore : BaseObject, IFilterableRowDataObject
    {
        public enum PathDirection
        {
            Successors = 0,
            Predecessors = 1
        }

        private const string StartMarker = "#.";
        private const string EndMarker = ".#";
        private const string Separator = "..";

        [DataMember] public long CaseCount { get; set; }
        [DataMember] public long[] EventTypeIds { get; set; }
        [DataMember] public string[] EventTypes { get; set; }
        [DataMember] public string PathString { get; set; }

        /// <summary>
        /// True once the entry stands for the variations left over after the shown ones.
        /// </summary>
        public bool IsOthersGroup { get; private set; }

        public object Order => PathString;

        protected VariationCore(long? modelId, long id) : base(modelId, id)
        {
        }

        public static string BuildPathString<T>(IEnumerable<T> items, bool withStart, bool withEnd)
        {
            return (withStart ? StartMarker : "") + string.Join(Separator, items.Select(item => Convert.ToString(item, CultureInfo.InvariantCulture))) + (withEnd ? EndMarker : "");
        }

        /// <summary>
        /// The ids of a path string, with or without the start and end markers.
        /// </summary>
        public static IEnumerable<long> GetActivitiesFromPath(string path)
        {
            var inner = (path ?? "").Trim();
            if (inner.StartsWith(StartMarker, StringComparison.Ordinal)) inner = inner.Substring(StartMarker.Length);
            if (inner.EndsWith(EndMarker, StringComparison.Ordinal)) inner = inner.Substring(0, inner.Length - EndMarker.Length);
            inner = inner.Trim('.');
            return inner.Length == 0 ? Enumerable.Empty<long>() : inner.Split(new[] { Separator }, StringSplitOptions.None).Select(item => long.Parse(item, CultureInfo.InvariantCulture));
        }

        public static long[] VariationPathStringToArray(string path) => GetActivitiesFromPath(path).ToArray();

        public static string VariationArrayToPathString(IEnumerable<long> ids) => BuildPathString(ids, true, true);

        public static string VariationArrayToPathString(IEnumerable<long> ids, bool startMarker, bool endMarker) => BuildPathString(ids, startMarker, endMarker);

        /// <summary>
        /// The path string without the hidden event types.
        /// </summary>
        public static string ApplyHiddenIdsToPathString(string path, IEnumerable<long> hiddenIds)
        {
            var hidden = hiddenIds == null ? new HashSet<long>() : new HashSet<long>(hiddenIds);
            return VariationArrayToPathString(GetActivitiesFromPath(path).Where(item => !hidden.Contains(item)));
        }

        /// <summary>
        /// The paths without the hidden event types.
        /// </summary>
        public static IDictionary<long, long[]> ApplyHiddenEventTypes(IDictionary<long, long[]> variationPaths, ICollection<long> hiddenEventTypes)
        {
            return variationPaths.ToDictionary(item => item.Key, item => hiddenEventTypes == null || hiddenEventTypes.Count == 0 ? item.Value : item.Value.Where(id => !hiddenEventTypes.Contains(id)).ToArray());
        }

        public static VariationCore CreateFromServiceObject(Service.Client.ServiceReference.VariationCore variation)
        {
            var result = variation is Service.Client.ServiceReference.Variation full
                ? new Variation(full.ModelId, full.Id)
                {
                    ActivityCount = full.ActivityCount,
                    UniqueActivityCount = full.UniqueActivityCount,
                    CasePercentage = full.CasePercentage
                }
                : (VariationCore)new Variation(variation.ModelId, variation.Id);
            result.CaseCount = variation.CaseCount;
            result.EventTypeIds = variation.EventTypeIds;
            result.EventTypes = variation.EventTypes;
            result.PathString = variation.PathString;
            return result;
        }

        /// <summary>
        /// A variation of the event log for the variation chart, with the names of its event types
        /// (none to keep the result short).
        /// </summary>
        public static Variation CreateForChart(IVariation variation, EventLog eventLog, IEnumerable<string> eventTypeNames)
        {
            var ids = variation.EventTypeIds.ToArray();
            var visibleCases = eventLog.VisibleNumberOfCases;
            return new Variation(eventLog.ModelId, variation.Id)
            {
                CaseCount = variation.CaseCount,
                EventTypeIds = ids,
                EventTypes = eventTypeNames?.ToArray(),
                PathString = variation.PathString,
                ActivityCount = ids.Length,
                UniqueActivityCount = ids.Distinct().Count(),
                CasePercentage = visibleCases > 0 ? (double)variation.CaseCount / visibleCases : 0
            };
        }

        /// <summary>
        /// Turns this entry into the group of the variations not shown: the order string lists
        /// what was merged, the case count is theirs.
        /// </summary>
        public void ConvertToOthersGroup(string orderString, long caseCount)
        {
            IsOthersGroup = true;
            PathString = orderString;
            CaseCount = caseCount;
            EventTypeIds = null;
            EventTypes = null;
        }

        /// <summary>
        /// Fills the event type names from the ids of the path.
        /// </summary>
        public void ConvertPathStringToActivityString(Func<IEnumerable<long>, IEnumerable<string>> getNames)
        {
            if (IsOthersGroup) return;
            EventTypeIds ??= VariationPathStringToArray(PathString);
            EventTypes = getNames(EventTypeIds)?.ToArray();
        }

        public virtual void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
        {
            var percentage = GetCasePercentage(analysis);
            var text = IsOthersGroup ? analysis.Translate("(others)") : EventTypes != null ? BuildPathString(EventTypes, true, true) : PathString;
            contents.AddRow(text, CaseCount, percentage, IsOthersGroup ? PathString : Id.ToString(CultureInfo.InvariantCulture));
        }

        protected double GetCasePercentage(AnalysisRowData analysis)
        {
            var visibleCases = analysis.ObjectCounts?.NVisibleCases ?? 0;
            return visibleCases > 0 ? (double)CaseCount / visibleCases : 0;
        }
    }

    /// <summary>
    /// A variation with its activity counts and its share of the cases.
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class Variation : VariationCore
    {
        [DataMember] public int ActivityCount { get; set; }
        [DataMember] public int UniqueActivityCount { get; set; }
        [DataMember] public double CasePercentage { get; set; }

        public Variation(long? modelId, long id) : base(modelId, id)
        {
        }

        /// <summary>
        /// An entry of the chart grouped by event count: the cases of the variations having the
        /// given number of events.
        /// </summary>
        public static Variation CreateForCount(long variationId, int activityCount, int uniqueActivityCount, long caseCount, long? visibleCases)
        {
            return new Variation(null, variationId)
            {
                ActivityCount = activityCount,
                UniqueActivityCount = uniqueActivityCount,
                CaseCount = caseCount,
                CasePercentage = visibleCases > 0 ? (double)caseCount / visibleCases.Value : 0,
                PathString = activityCount.ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Grouped by event count the first cell is the event count, otherwise the event type string.
        /// </summary>
        public override void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
        {
            if ((analysis.Settings as VariationAnalysisSettings)?.GroupBy == VariationAnalysisSettings.GroupByType.EventCount)
                contents.AddRow(IsOthersGroup ? (object)analysis.Translate("(others)") : ActivityCount, CaseCount, GetCasePercentage(analysis), IsOthersGroup ? PathString : Id.ToString(CultureInfo.InvariantCulture));
            else
                base.WriteRow(analysis, contents);
        }
    }
}
