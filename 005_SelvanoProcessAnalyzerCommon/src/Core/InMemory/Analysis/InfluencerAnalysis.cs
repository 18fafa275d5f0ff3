/*
 * Computes influencer statistics over an in-memory event log, measuring how strongly each case
 * attribute value is linked either to a selected subset of cases or to long case durations.
 * GetAnalysis parses the parameters and CorrelationAnalysis picks the attributes, then hands off
 * to a case-attribute or a duration pass. Each pass splits the cases into segments and gives every
 * segment its own TaskResult subclass instance, which fills per-attribute dictionaries keyed by
 * attribute value. The instances are then folded into the first one with MergeFrom, and
 * ProcessAttributes turns the merged dictionaries into sorted result rows followed by a "Total"
 * row. Counts can optionally be weighted by a per-case cost attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis
{
    public class InfluencerAnalysis
    {
        /// <summary>
        /// Threshold for treating a double sum as zero before dividing by it, for example a total
        /// weight or cost that comes out as 0.0.
        /// </summary>
        private const double Tolerance = 1e-07;
        /// <summary>
        /// Durations are divided by this to give the per-day figures reported in the result rows.
        /// </summary>
        private const double SecondsInDay = 86400d;

        /// <summary>
        /// Builds the result object from the parameters, then parses an optional JSON array of case
        /// attribute names. A null or empty parameter leaves caseAttributes null, which makes
        /// CorrelationAnalysis fall back to the selected attribute type id. An empty array "[]"
        /// yields an empty list, which produces a result with null contents.
        /// </summary>
        internal static GenericAnalysis GetAnalysis(
            InMemoryCore core,
            SqlDatabaseOperation operation,
            EventLog eventLog,
            IDictionary<string, string> parameters)
        {
            var settings = new InfluencerAnalysisSettings(parameters);
            var result = new Common.Analysis.InfluencerAnalysis(core, settings.AnalysisType, true, Translator.GetTranslator(parameters), eventLog.ObjectCounts, parameters);
            result.InitializeDataTypes(result.Contents);
            List<string> caseAttributes = null;
            if (!string.IsNullOrEmpty(settings.CaseAttributeTypes))
            {
                try
                {
                    caseAttributes = JArray.Parse(settings.CaseAttributeTypes).Select(item => item.ToString()).ToList();
                }
                catch (Exception ex)
                {
                    // Any JSON parse failure is rethrown as an UnsupportedOperation that carries
                    // both the raw parameter value and the parser message.
                    throw UnsupportedOperation.Make(
                        $"Error in parsing 'CaseAttributeTypes' parameter having value '{settings.CaseAttributeTypes}': {ex.Message}");
                }
            }

            return CorrelationAnalysis(core, operation, eventLog, settings, caseAttributes, parameters, result);
        }

        /// <summary>
        /// Base accumulator for one segment of cases, holding per-attribute dictionaries keyed by
        /// attribute value. Every array is index-aligned with Attributes and Indexes, so results
        /// can only be merged if they were built from the same attribute array.
        /// </summary>
        private class TaskResult
        {
            /// <summary>
            /// Sum of case weights per attribute value. It stays null unless WeightedByCost is set.
            /// </summary>
            public readonly Dictionary<object, double>[] AttributeCountsWeighted;
            /// <summary>
            /// Number of cases per attribute value, with one dictionary per attribute.
            /// </summary>
            public readonly Dictionary<object, long>[] AttributeCasesCounts;
            protected readonly AttributeType[] Attributes;
            protected readonly bool WeightedByCost;
            /// <summary>
            /// Position of each attribute inside a case's attribute value array, parallel to
            /// Attributes.
            /// </summary>
            protected readonly int[] Indexes;
            /// <summary>
            /// Position of the cost value inside a case's attribute value array. When weighting is
            /// on and this is null, every case weighs 0.
            /// </summary>
            protected readonly long? CostAttributeIndex;

            /// <summary>
            /// Always allocates the case-count dictionaries. The weighted dictionaries are
            /// allocated only when weighting is on, and MergeFrom reads them under the same
            /// condition.
            /// </summary>
            protected TaskResult(bool weightedByCost, long? costAttributeIndex, int[] indexes, AttributeType[] attributes)
            {
                WeightedByCost = weightedByCost;
                CostAttributeIndex = costAttributeIndex;
                Indexes = indexes;
                Attributes = attributes;
                var size = attributes.Length;
                AttributeCasesCounts = new Dictionary<object, long>[size];
                for (var i = 0; i < size; i++) AttributeCasesCounts[i] = new Dictionary<object, long>();
                if (WeightedByCost)
                {
                    AttributeCountsWeighted = new Dictionary<object, double>[size];
                    for (var i = 0; i < size; i++) AttributeCountsWeighted[i] = new Dictionary<object, double>();
                }
            }

            /// <summary>
            /// Adds another result's per-value totals into this one key by key, starting missing
            /// keys at zero. For example, {A:2} merged with {A:3, B:1} becomes {A:5, B:1}.
            /// </summary>
            internal virtual void MergeFrom(TaskResult other)
            {
                if (WeightedByCost)
                    other.AttributeCountsWeighted.Each((otherValues, index) =>
                    {
                        var myValues = AttributeCountsWeighted[index];
                        otherValues.Each(val =>
                        {
                            if (!myValues.TryGetValue(val.Key, out var current)) current = 0;
                            myValues[val.Key] = current + val.Value;
                        });
                    });
                other.AttributeCasesCounts.Each((otherValues, index) =>
                {
                    var myValues = AttributeCasesCounts[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var current)) current = 0;
                        myValues[val.Key] = current + val.Value;
                    });
                });
            }

            /// <summary>
            /// Appends the rows produced by process for each attribute to the existing content
            /// rows. It then sorts them by the given numeric column in descending order, breaking
            /// ties by attribute name (column 0) and then by the value's string form (column 3).
            /// The row limit from the settings is applied next. The header row from createHeader is
            /// added only after sorting and limiting, so it is neither reordered nor cut.
            /// </summary>
            internal void ProcessAttributes(ref Common.Analysis.InfluencerAnalysis result, int orderColumnIndex, InfluencerAnalysisSettings settings,
                Func<AttributeType, int, List<object[]>> process, Func<object[]> createHeader)
            {
                var rows = result.Contents.Rows;
                Attributes.Each((attribute, index) =>
                {
                    foreach (var row in process(attribute, index)) rows.Add(row);
                });
                result.Contents.Rows = rows.OrderByDescending(row => Convert.ToDouble(row[orderColumnIndex])).ThenBy(row => (string) row[0])
                    .ThenBy(row => row[3] ?? "").ToList();
                result.LimitResultRows(settings);
                var header = createHeader();
                result.Contents.AddRow(header);
            }
        }

        /// <summary>
        /// Case-attribute accumulator. Each instance works either on selection cases, counting into
        /// the Selected dictionaries and TotalSelCost, or on comparison cases, counting into the
        /// inherited weighted dictionaries and TotalCmpCost. In both modes every case also
        /// increments AttributeCasesCounts, so after merging that dictionary holds the selected
        /// plus the compared cases per value.
        /// </summary>
        private class TaskResultCaseAttribute : TaskResult
        {
            public readonly Dictionary<object, long>[] SelectedAttributeCounts;
            public readonly Dictionary<object, double>[] SelectedAttributeCountsWeighted;
            public double TotalSelCost;
            public double TotalCmpCost;
            /// <summary>
            /// Ids of the selected cases. Comparison instances skip these ids, so a case that is in
            /// both logs is counted only once.
            /// </summary>
            private readonly HashSet<long> _selectedCases;
            private readonly bool _isSelection;

            /// <summary>
            /// Unlike the base class, this allocates the selected weighted dictionaries even when
            /// weighting is off. In that case they simply stay empty.
            /// </summary>
            public TaskResultCaseAttribute(bool weightedByCost, long? costAttributeIndex, int[] indexes, AttributeType[] attributes, HashSet<long> selectedCases = null,
                bool isSelection = false) : base(weightedByCost, costAttributeIndex, indexes, attributes)
            {
                _selectedCases = selectedCases;
                _isSelection = isSelection;
                var size = attributes.Length;
                SelectedAttributeCounts = new Dictionary<object, long>[size];
                SelectedAttributeCountsWeighted = new Dictionary<object, double>[size];
                for (var i = 0; i < size; i++)
                {
                    SelectedAttributeCounts[i] = new Dictionary<object, long>();
                    SelectedAttributeCountsWeighted[i] = new Dictionary<object, double>();
                }
            }

            internal void ProcessSegment(IEnumerable<KeyValuePair<long, object[]>> segment)
            {
                // Records one case under every attribute and returns its weight. The weight is 1
                // when unweighted, and otherwise the case's cost, or 0 when no cost index is
                // given. The collection argument decides which weighted dictionary receives the
                // weight, which lets the same lambda serve both selection and comparison cases.
                Func<object[], Dictionary<object, double>[], bool, double> addAttributes = (caseValues, collection, selection) =>
                {
                    var weight = WeightedByCost ? CostAttributeIndex.HasValue ? Convert.ToDouble(caseValues[CostAttributeIndex.Value]) : 0 : 1;
                    Attributes.Each((attribute, index) =>
                    {
                        // Null attribute values are grouped under the key "(blank)", so they share
                        // a bucket with any real value spelled the same way.
                        var value = caseValues[Indexes[index]] ?? "(blank)";
                        if (selection)
                        {
                            var selectedCounts = SelectedAttributeCounts[index];
                            selectedCounts[value] = selectedCounts.TryGetValue(value, out var count) ? count + 1 : 1;
                        }

                        var casesCounts = AttributeCasesCounts[index];
                        casesCounts[value] = casesCounts.TryGetValue(value, out var casesCount) ? casesCount + 1 : 1;
                        if (WeightedByCost)
                        {
                            var countsWeighted = collection[index];
                            countsWeighted[value] = countsWeighted.TryGetValue(value, out var costCount) ? costCount + weight : weight;
                        }
                    });
                    return weight;
                };
                // Selection instances add every case in the segment. Comparison instances drop
                // cases whose id is in the selected set before adding the rest.
                if (_isSelection)
                    segment.Each(data => TotalSelCost += addAttributes(data.Value, SelectedAttributeCountsWeighted, true));
                else
                    segment.Each(data =>
                    {
                        if (_selectedCases.Contains(data.Key)) return;
                        TotalCmpCost += addAttributes(data.Value, AttributeCountsWeighted, false);
                    });
            }

            /// <summary>
            /// The cast assumes that every merged result is a TaskResultCaseAttribute, which holds
            /// for the list built in GetAnalysisInfluencerCaseAttribute. The selected counts and
            /// the two cost totals are summed in the same way as the base dictionaries.
            /// </summary>
            internal override void MergeFrom(TaskResult otherTr)
            {
                base.MergeFrom(otherTr);
                var other = (TaskResultCaseAttribute) otherTr;
                other.SelectedAttributeCounts.Each((otherValues, index) =>
                {
                    var myValues = SelectedAttributeCounts[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var current)) current = 0;
                        myValues[val.Key] = current + val.Value;
                    });
                });
                other.SelectedAttributeCountsWeighted.Each((otherValues, index) =>
                {
                    var myValues = SelectedAttributeCountsWeighted[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var current)) current = 0;
                        myValues[val.Key] = current + val.Value;
                    });
                });
                TotalCmpCost += other.TotalCmpCost;
                TotalSelCost += other.TotalSelCost;
            }
        }

        /// <summary>
        /// Pairs a case's duration with that case's attribute value array, so that the duration
        /// pass can segment both together.
        /// </summary>
        private class CaseAttributesWithDurationResult
        {
            public readonly double Duration;
            public readonly object[] CaseAttributes;

            public CaseAttributesWithDurationResult(double duration, object[] caseAttributes)
            {
                Duration = duration;
                CaseAttributes = caseAttributes;
            }
        }

        /// <summary>
        /// Duration accumulator for one segment. Per attribute value it sums the weighted
        /// durations, case counts and, when weighting is on, the weights and the signed weighted
        /// deviation from the overall weighted average. TotalOverTimeSum, however, keeps only
        /// positive deviations.
        /// </summary>
        private class TaskResultDuration : TaskResult
        {
            public readonly Dictionary<object, double>[] AttributeCasesDurationSum;
            public readonly Dictionary<object, double>[] AttributeCasesDurationOverTime;
            public double TotalCost;
            public double TotalDurationSum;
            /// <summary>
            /// Overall weighted mean duration computed before segmentation. Every segment receives
            /// the same value, so the deviations stay comparable across segments.
            /// </summary>
            private readonly double _averageWeightedDuration;
            public double TotalOverTimeSum;

            /// <summary>
            /// The duration and deviation dictionaries are always allocated. The base class
            /// allocates the weighted counts only when weighting is on.
            /// </summary>
            public TaskResultDuration(bool weightedByCost, long? costAttributeIndex, int[] indexes, AttributeType[] attributes, double averageWeightedDuration = 0)
                : base(weightedByCost, costAttributeIndex, indexes, attributes)
            {
                var count = attributes.Length;
                AttributeCasesDurationSum = new Dictionary<object, double>[count];
                AttributeCasesDurationOverTime = new Dictionary<object, double>[count];
                _averageWeightedDuration = averageWeightedDuration;
                for (var i = 0; i < count; i++)
                {
                    AttributeCasesDurationSum[i] = new Dictionary<object, double>();
                    AttributeCasesDurationOverTime[i] = new Dictionary<object, double>();
                }
            }

            internal void ProcessSegment(IEnumerable<KeyValuePair<long, CaseAttributesWithDurationResult>> segment)
            {
                // For each attribute this adds 1 to the case count and duration*weight to the
                // duration sum. When weighting is on it also adds the weight and (duration -
                // average)*weight for the value. For example, with an average of 250 s, a 300 s
                // case of cost 3 adds 900 to the duration sum and 150 to the over-time sum.
                Func<CaseAttributesWithDurationResult, Dictionary<object, double>[], double> addAttributes = (caseValues, collection) =>
                {
                    var weight = WeightedByCost ? CostAttributeIndex.HasValue ? Convert.ToDouble(caseValues.CaseAttributes[CostAttributeIndex.Value]) : 0 : 1;
                    Attributes.Each((attribute, index) =>
                    {
                        var value = caseValues.CaseAttributes[Indexes[index]] ?? "(blank)";
                        var casesCounts = AttributeCasesCounts[index];
                        casesCounts[value] = casesCounts.TryGetValue(value, out var casesCount) ? casesCount + 1 : 1;
                        var casesDuration = AttributeCasesDurationSum[index];
                        var duration = Convert.ToDouble(caseValues.Duration);
                        var sumDuration = duration * weight;
                        casesDuration[value] = casesDuration.TryGetValue(value, out var durationSum) ? durationSum + sumDuration : sumDuration;
                        if (WeightedByCost)
                        {
                            var countsWeighted = collection[index];
                            if (countsWeighted == null) countsWeighted = collection[index] = new Dictionary<object, double>();
                            countsWeighted[value] = countsWeighted.TryGetValue(value, out var costCount) ? costCount + weight : weight;
                            var overTimes = AttributeCasesDurationOverTime[index];
                            var overTime = (duration - _averageWeightedDuration) * weight;
                            overTimes[value] = overTimes.TryGetValue(value, out var times) ? times + overTime : overTime;
                        }
                    });
                    return weight;
                };

                // Totals are updated once per case, outside the per-attribute loop, so a case
                // counts once no matter how many attributes are analysed.
                segment.Each(c =>
                {
                    var weight = addAttributes(c.Value, AttributeCountsWeighted);
                    TotalCost += weight;
                    var duration = Convert.ToDouble(c.Value.Duration);
                    TotalDurationSum += weight * duration;
                    // Only positive deviations feed the total over time. Per value, negative
                    // deviations are kept and can offset positive ones.
                    var overTimeMax = (duration - _averageWeightedDuration) * weight;
                    if (overTimeMax > 0) TotalOverTimeSum += overTimeMax;
                });
            }

            /// <summary>
            /// Same key-by-key summing as the base class, applied to the duration and over-time
            /// dictionaries, with the three running totals added directly.
            /// </summary>
            internal override void MergeFrom(TaskResult otherTr)
            {
                base.MergeFrom(otherTr);
                var other = (TaskResultDuration) otherTr;
                other.AttributeCasesDurationSum.Each((otherValues, index) =>
                {
                    var myValues = AttributeCasesDurationSum[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var current)) current = 0;
                        myValues[val.Key] = current + val.Value;
                    });
                });
                other.AttributeCasesDurationOverTime.Each((otherValues, index) =>
                {
                    var myValues = AttributeCasesDurationOverTime[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var current)) current = 0;
                        myValues[val.Key] = current + val.Value;
                    });
                });
                TotalDurationSum += other.TotalDurationSum;
                TotalOverTimeSum += other.TotalOverTimeSum;
                TotalCost += other.TotalCost;
            }
        }

        /// <summary>
        /// Chooses which case attribute types to analyse, maps them to array indexes, checks that a
        /// cost attribute exists when weighting is requested, and then dispatches on the analysis
        /// type. An empty name list or a selected attribute type id of 0 returns the result with
        /// null contents before any other work.
        /// </summary>
        private static Common.Analysis.InfluencerAnalysis CorrelationAnalysis(InMemoryCore core, SqlDatabaseOperation operation, EventLog eventLog,
            InfluencerAnalysisSettings settings, List<string> caseAttributes, IDictionary<string, string> parameters, Common.Analysis.InfluencerAnalysis result)
        {
            AttributeType[] attributes;
            using (var t = new DebugTimer("", true, $"{nameof(CorrelationAnalysis)}"))
            {
                if (caseAttributes != null)
                {
                    if (!caseAttributes.Any())
                    {
                        result.Contents = null;
                        return result;
                    }

                    // Keeps event-log attributes whose names appear in the requested list,
                    // removing each match from that list. Whatever names remain were not found and
                    // are reported in an error. A name given twice leaves one copy behind and is
                    // therefore reported too.
                    attributes = eventLog.CaseAttributeTypes.Where(item =>
                    {
                        var ret = caseAttributes.Contains(item.Name);
                        if (ret) caseAttributes.Remove(item.Name);
                        return ret;
                    }).ToArray();
                    if (caseAttributes.Any())
                    {
                        var names = string.Join(", ", caseAttributes.Select(ca => $"'{ca}'"));
                        throw UnsupportedOperation.Make($"Not existing case attributes in the model '{eventLog.ModelInformation.Name}' (Id: {eventLog.ModelInformation.Id}): {names}");
                    }
                }
                else
                {
                    var selectedAttributeTypeId = settings.SelectedAttributeTypeId;
                    if (selectedAttributeTypeId == 0)
                    {
                        ProgressHelper.AddMessage("Selected attribute id zero, result is null");
                        result.Contents = null;
                        return result;
                    }

                    // An id of -1 selects every case attribute type. Any other id keeps only the
                    // matching type, which may leave the array empty so that only the "Total" row
                    // is produced.
                    attributes = selectedAttributeTypeId == -1
                        ? eventLog.CaseAttributeTypes.ToArray()
                        : eventLog.CaseAttributeTypes.Where(item => item.Id == selectedAttributeTypeId).ToArray();
                }

                ProgressHelper.AddMessage($"In-memory: Initializing attribute values {t.GetElapsedTimeString()}.");
            }

            // Attributes without an array index are read from position 0.
            var indexes = attributes.Select(attribute => eventLog.GetArrayIndexOfCaseAttribute(attribute.Id) ?? 0).ToArray();
            var weightedByCost = settings.WeightedByCost;
            // This checks the cost index of the log as passed in. The comparison and selection
            // logs used later supply their own cost indexes.
            if (weightedByCost && !eventLog.CaseCostArrayIndex.HasValue)
                throw UnsupportedOperation.Make("Weighted by Cost analysis requires a case attribute named 'Cost'. Please create the attribute and run the analysis again.", "Case costs are missing");
            switch (settings.AnalysisType)
            {
                case AnalysisType.Influencers:
                {
                    GetAnalysisInfluencerCaseAttribute(core, operation, eventLog, parameters, settings, attributes, indexes, weightedByCost,
                        ref result);
                    break;
                }
                case AnalysisType.DurationInfluence:
                {
                    GetAnalysisInfluencerDuration(eventLog, settings, attributes, indexes, weightedByCost, ref result);
                    break;
                }
                default:
                    throw new NotImplementedException($"Invalid Analysis type: {settings.AnalysisType}");
            }

            return result;
        }

        /// <summary>
        /// Compares a selection of cases against the comparison log. Both sets of cases are counted
        /// per attribute value in parallel segments and merged. For each value, the share of
        /// selected cases (or selected cost) is then set against the overall selected share.
        /// </summary>
        private static void GetAnalysisInfluencerCaseAttribute(
            InMemoryCore core,
            SqlDatabaseOperation operation,
            EventLog eventLog,
            IDictionary<string, string> parameters,
            InfluencerAnalysisSettings settings,
            AttributeType[] attributes,
            int[] indexes,
            bool weightedByCost,
            ref Common.Analysis.InfluencerAnalysis result)
        {
            using (new DebugTimer("", true, $"{nameof(GetAnalysisInfluencerCaseAttribute)}"))
            {
                // eventLog is replaced by the comparison log, and selectedEventLog receives the
                // selection. All later counts refer to these two logs.
                eventLog = eventLog.GetEventLogsForComparison(core, operation, parameters, out var selectedEventLog);
                // Each visible case id is mapped to its attribute value array, and the map is
                // split into segments whose size comes from the case count and the configured
                // parallel task size.
                var fullSegments = eventLog.VisibleCaseIds.ToDictionary(key => key, val => eventLog.CaseAttributeValueDictionary[val])
                    .CreateSegments(Functions.GetParallelTaskSize(eventLog.VisibleCaseIds.Count, Properties.Settings.Default.ParallelTaskSize));
                var selectionSegments = selectedEventLog.VisibleCaseIds.ToDictionary(key => key, val => selectedEventLog.CaseAttributeValueDictionary[val])
                    .CreateSegments(Functions.GetParallelTaskSize(selectedEventLog.VisibleCaseIds.Count, Properties.Settings.Default.ParallelTaskSize));
                var taskResults = new List<TaskResultCaseAttribute>();
                using (var t = new DebugTimer("parallel", true, $"{nameof(GetAnalysisInfluencerCaseAttribute)}"))
                {
                    // Each segment gets a fresh accumulator, so no dictionary is shared between
                    // segments. Only the shared list is locked while results are added.
                    selectionSegments.ParallelForEach(segment =>
                    {
                        var tr = new TaskResultCaseAttribute(weightedByCost, selectedEventLog.CaseCostArrayIndex, indexes, attributes,
                            selectedEventLog.VisibleCaseIds, true);
                        tr.ProcessSegment(segment);
                        lock (taskResults)
                            taskResults.Add(tr);
                    });
                    fullSegments.ParallelForEach(segment =>
                    {
                        var tr = new TaskResultCaseAttribute(weightedByCost, eventLog.CaseCostArrayIndex, indexes, attributes,
                            selectedEventLog.VisibleCaseIds, false);
                        tr.ProcessSegment(segment);
                        lock (taskResults)
                            taskResults.Add(tr);
                    });
                    ProgressHelper.AddMessage($"In-memory: Influence analysis parallel processing completed {t.GetElapsedTimeString()}.");
                }

                // With no segments at all, the method returns without adding rows or a "Total"
                // row.
                if (!taskResults.Any())
                {
                    return;
                }

                // Results are folded into the first one, which then holds the totals of both
                // selection and comparison segments.
                var main = taskResults[0];
                for (var i = 1; i < taskResults.Count; i++) main.MergeFrom(taskResults[i]);
                var totalSelCost = main.TotalSelCost;
                var totalCmpCost = main.TotalCmpCost;
                var totalCost = totalSelCost + totalCmpCost;
                var nSelCases = selectedEventLog.VisibleCaseIds.Count;
                var nTotalCasesInFilter = eventLog.VisibleCaseIds.Count;
                // This is the share of selected cases among the comparison log's visible cases.
                // For example, 20 selected cases out of 100 give 0.2, and an empty comparison log
                // gives 0.
                var pSelCasesInFilter = nTotalCasesInFilter != 0 ? (double) nSelCases / nTotalCasesInFilter : 0;
                var pSelCaseCostInFilter = totalCost == 0 ? 0 : totalSelCost / totalCost;
                var emptyDictionary = new Dictionary<object, long>();
                // Sorts on column 11, which is impact in weighted rows and overall impact in
                // unweighted rows. Overall impact is impact divided by a constant, so the order is
                // the same either way.
                main.ProcessAttributes(ref result, 11, settings, (attribute2, index) =>
                {
                    var rows = new List<object[]>();
                    var selectedCounts = main.SelectedAttributeCounts[index] ?? emptyDictionary;
                    var selectedCountsWeighted = main.SelectedAttributeCountsWeighted[index] ?? new Dictionary<object, double>();
                    var casesCounts = main.AttributeCasesCounts[index] ?? emptyDictionary;
                    // Every value that has a case count yields at most one row. Values only seen
                    // in the selection are included as well, because selection cases also
                    // increment AttributeCasesCounts.
                    casesCounts.Keys.Each(value =>
                    {
                        object[] data;
                        if (weightedByCost)
                        {
                            if (!selectedCountsWeighted.TryGetValue(value, out double selectedCost)) selectedCost = 0;
                            if (!(main.AttributeCountsWeighted[index] ?? new Dictionary<object, double>()).TryGetValue(value, out double compareCost)) compareCost = 0;
                            if (!casesCounts.TryGetValue(value, out var totalCasesCount)) totalCasesCount = 0;
                            var totalCaseCost = selectedCost + compareCost;
                            // Values whose selected and compared costs sum to zero are left out,
                            // which avoids dividing by zero.
                            if (totalCaseCost == 0) return;
                            // Example: selected cost 30 and compared cost 70 give a probability of
                            // 0.3. Against an overall selected cost share of 0.25 that is a
                            // frequency of 0.05, so impact = 100 * 0.05 = 5, and with a total
                            // selected cost of 50 the overall impact is 0.1.
                            var probability = selectedCost / totalCaseCost;
                            var frequency = probability - pSelCaseCostInFilter;
                            var impact = totalCaseCost * frequency;
                            // When there is no selected cost at all, overall impact is set to 0
                            // instead of dividing by zero.
                            var overallImpact = totalSelCost == 0 ? 0 : impact / totalSelCost;
                            data = new object[]
                            {
                                attribute2.Name, attribute2.Id, value, Utils.AttributeValueToString(value), 0L, totalCasesCount, totalCaseCost, selectedCost,
                                compareCost, probability, frequency, impact, overallImpact
                            };
                        }
                        else
                        {
                            // Example: a value with 10 cases, 4 of them selected, gives a
                            // probability of 0.4. Against pSelCasesInFilter = 0.2 the frequency is
                            // 0.2, impact = 10 * 0.2 = 2, and with 20 selected cases the overall
                            // impact is 0.1. totalCasesCount is at least 1 here because each key
                            // was added with a count.
                            if (!casesCounts.TryGetValue(value, out var totalCasesCount)) totalCasesCount = 0;
                            if (!selectedCounts.TryGetValue(value, out var selectedCount)) selectedCount = 0;
                            var compareCount = totalCasesCount - selectedCount;
                            var probability = (double) selectedCount / totalCasesCount;
                            var frequency = probability - pSelCasesInFilter;
                            var impact = totalCasesCount * frequency;
                            var overallImpact = nSelCases != 0 ? impact / nSelCases : 0;
                            data = new object[]
                            {
                                attribute2.Name, attribute2.Id, value, Utils.AttributeValueToString(value), 0L, totalCasesCount, selectedCount, compareCount,
                                probability, frequency, impact, overallImpact
                            };
                        }
                        rows.Add(data);
                    });
                    return rows;
                }, () => weightedByCost
                    ? new object[] {"Total", null, "", "", null, (long) nTotalCasesInFilter, totalCost, totalSelCost, totalCmpCost, pSelCaseCostInFilter, null, null, null}
                    : new object[] {"Total", null, "", "", null, (long) nTotalCasesInFilter, nSelCases, nTotalCasesInFilter - nSelCases, pSelCasesInFilter, null, null, null});
            }
        }

        /// <summary>
        /// Measures how attribute values relate to case duration. It collects each case's duration
        /// while summing the weighted durations to get the overall weighted mean. Segments then
        /// accumulate per-value duration and deviation from that mean, and the merged sums are
        /// turned into per-day averages and shares of the total over time.
        /// </summary>
        private static void GetAnalysisInfluencerDuration(
            EventLog eventLog,
            InfluencerAnalysisSettings settings,
            AttributeType[] attributes,
            int[] indexes,
            bool weightedByCost,
            ref Common.Analysis.InfluencerAnalysis result)
        {
            using (new DebugTimer("", true, $"{nameof(GetAnalysisInfluencerDuration)}"))
            {
                var collectWeightedDurationSum = 0.0;
                var collectTotalWeight = 0.0;
                Dictionary<long, CaseAttributesWithDurationResult> collection = null;
                // The callbacks build a map from case id to duration and attribute values. One
                // resets the map, one adds a case and throws on a duplicate id because it uses
                // Dictionary.Add, and one adds a case only if its id is new. One transition
                // callback does nothing and the other throws. The last two fill the map from all
                // visible cases, with duration 0 or with each case's own duration. Every add also
                // updates the two running sums through ref.
                EventLog.FocusFlowProcess(eventLog, result.Settings,
                    () => collection = new Dictionary<long, CaseAttributesWithDurationResult>(),
                    (caseId, duration) => { collection.Add(caseId, GetCaseAttributeValuesWithDuration(eventLog, caseId, duration, weightedByCost,
                        ref collectWeightedDurationSum, ref collectTotalWeight)); },
                    (caseId, duration) =>
                    {
                        if (!collection.ContainsKey(caseId))
                            collection.Add(caseId, GetCaseAttributeValuesWithDuration(eventLog, caseId, duration, weightedByCost,
                                ref collectWeightedDurationSum, ref collectTotalWeight));
                    },
                    (fromId, toId) =>
                    {
                        // NOP
                    },
                    (fromId, toId) =>
                    {
                        throw new InvalidOperationException($"Invalid transitionId from '{fromId}' to '{toId}'");
                    },
                    () => collection =
                        eventLog.VisibleCaseIds.ToDictionary(key => key, val => GetCaseAttributeValuesWithDuration(eventLog, val, 0, weightedByCost,
                            ref collectWeightedDurationSum, ref collectTotalWeight)),
                    () => collection =
                        eventLog.VisibleCaseIds.ToDictionary(key => key, val => GetCaseAttributeValuesWithDuration(eventLog, val,
                            eventLog.Cases[val].Duration, weightedByCost, ref collectWeightedDurationSum, ref collectTotalWeight)));
                // Example: a 100 s case of cost 1 and a 300 s case of cost 3 give (100 + 900) / 4
                // = 250 s. A total weight near zero gives an average of 0.
                var hasNoDuration = Math.Abs(collectTotalWeight) < Tolerance;
                var averageWeightedDuration = (hasNoDuration) ? 0 : collectWeightedDurationSum / collectTotalWeight;
                // Segments are taken from the collected map, so only cases added by the callbacks
                // are analysed, while totalCasesInFilter below counts all visible cases.
                var fullSegments = collection.CreateSegments(Functions.GetParallelTaskSize(collection.Count, Properties.Settings.Default.ParallelTaskSize));
                var taskResults = new List<TaskResultDuration>();
                using (var t = new DebugTimer("parallel", true, $"{nameof(GetAnalysisInfluencerDuration)}"))
                {
                    fullSegments.ParallelForEach(segment =>
                    {
                        var tr = new TaskResultDuration(weightedByCost, eventLog.CaseCostArrayIndex, indexes, attributes, averageWeightedDuration);
                        tr.ProcessSegment(segment);
                        lock (taskResults)
                            taskResults.Add(tr);
                    });
                    ProgressHelper.AddMessage($"In-memory: Influence analysis parallel processing completed {t.GetElapsedTimeString()}.");
                }

                var totalCasesInFilter = eventLog.VisibleCaseIds.Count;
                // With nothing to process, a single "Total" row of zeros is added, shaped for the
                // weighted layout (10 columns) or the unweighted layout (9 columns).
                if (!taskResults.Any() || totalCasesInFilter == 0)
                {
                    ProgressHelper.AddMessage($"No cases to process");
                    var data = weightedByCost
                        ? new object[] {"Total", null, "", "", 0, 0, 0, null, 0, null}
                        : new object[] {"Total", null, "", "", 0, 0, null, 0, null};
                    result.Contents.AddRow(data);
                    return;
                }

                var mainResult = taskResults[0];
                for (var i = 1; i < taskResults.Count; i++) mainResult.MergeFrom(taskResults[i]);
                var totalCost = mainResult.TotalCost;
                // Mean cost per visible case. It rescales weighted over-time sums into days of an
                // average-cost case.
                var totalAverageCost = totalCost / totalCasesInFilter;
                var noCost = Math.Abs(totalCost) < Tolerance;
                // Weighted example: positive deviations totaling 172800 cost-seconds with an
                // average cost of 2 give 172800 / (2 * 86400) = 1 day. Unweighted, the positive
                // seconds are just divided by 86400.
                var totalOverTime = weightedByCost
                    ? (noCost ? 0 : mainResult.TotalOverTimeSum / (totalAverageCost * SecondsInDay))
                    : mainResult.TotalOverTimeSum / SecondsInDay;
                var emptyDictionary = new Dictionary<object, long>();
                var overTimeExist = Math.Abs(totalOverTime) > Tolerance;
                // Weighted, this is the cost-weighted mean duration in days. Unweighted, it is the
                // plain mean over all visible cases in days.
                var totalAverageDurationInDays = weightedByCost
                    ? (noCost ? 0 : mainResult.TotalDurationSum / totalCost) / SecondsInDay
                    : mainResult.TotalDurationSum / totalCasesInFilter / SecondsInDay;
                // Sorts on column 8, which is the per-value over time in days for weighted rows
                // and the over-time effect for unweighted rows.
                mainResult.ProcessAttributes(ref result, 8, settings, (attribute, index) =>
                {
                    var rows = new List<object[]>();
                    var casesCounts = mainResult.AttributeCasesCounts[index] ?? emptyDictionary;
                    var casesDurations = mainResult.AttributeCasesDurationSum[index] ?? new Dictionary<object, double>();
                    var keys = casesCounts.Keys;
                    Dictionary<object, double> overTimes = null;
                    Dictionary<object, double> counts = null;
                    if (weightedByCost)
                    {
                        overTimes = mainResult.AttributeCasesDurationOverTime[index] ?? new Dictionary<object, double>();
                        counts = mainResult.AttributeCountsWeighted[index] ?? new Dictionary<object, double>();
                    }

                    keys.Each(value =>
                    {
                        var casesCount = casesCounts[value];
                        var empty = casesCount == 0;
                        if (empty) return;
                        if (!casesDurations.TryGetValue(value, out var duration)) duration = 0;
                        var durationInDays = duration / SecondsInDay;
                        object[] data;
                        if (weightedByCost)
                        {
                            // Weighted counts and case counts are filled in the same step, so a
                            // value that has cases but no weighted total stops the analysis with
                            // an error.
                            if (!counts.TryGetValue(value, out var totalCost2))
                            {
                                var msg = $"Count not found for attribute value '{value}'";
                                throw UnsupportedOperation.Make(msg, msg);
                            }

                            var totalCost2IsZero = Math.Abs(totalCost2) < Tolerance;
                            // Values whose cases carry zero total cost are left out of the rows.
                            if (totalCost2IsZero) return;
                            // durationInDays already holds duration*cost, so dividing by the
                            // value's total cost gives its cost-weighted mean duration in days.
                            var averageWeightedDuration = totalCost2IsZero ? 0 : durationInDays / totalCost2;
                            var averageDurationDiff = averageWeightedDuration - totalAverageDurationInDays;
                            if (!overTimes.TryGetValue(value, out var overTimeSum)) overTimeSum = 0;
                            var durationOverTimeInDays = 0.0;
                            var averageDurationOverTimeEffect = 0.0;
                            // When there is no positive over time overall, the over-time columns
                            // stay 0 instead of dividing by a zero total.
                            if (overTimeExist)
                            {
                                durationOverTimeInDays = overTimeSum / (totalAverageCost * SecondsInDay);
                                averageDurationOverTimeEffect = totalCost2 > 0 ? durationOverTimeInDays / totalOverTime : 0;
                            }

                            data = new object[]
                            {
                                attribute.Name, attribute.Id, value, Utils.AttributeValueToString(value), casesCount, totalCost2, averageWeightedDuration, averageDurationDiff,
                                durationOverTimeInDays, averageDurationOverTimeEffect
                            };
                        }
                        else
                        {
                            // Example: a value with 2 cases totaling 4 days averages 2 days.
                            // Against an overall mean of 1.5 days the difference is 0.5, the
                            // summed difference is 1, and with a total over time of 4 days the
                            // effect is 0.25.
                            var durationAverage = empty ? 0 : durationInDays / casesCount;
                            var averageDurationDiff = durationAverage - totalAverageDurationInDays;
                            var durationSumDiff = casesCount * averageDurationDiff;
                            var averageDurationOverTimeEffect = casesCount > 0 && overTimeExist ? durationSumDiff / totalOverTime : 0;
                            data = new object[]
                            {
                                attribute.Name, attribute.Id, value, Utils.AttributeValueToString(value), casesCount, durationAverage, averageDurationDiff,
                                durationSumDiff, averageDurationOverTimeEffect
                            };
                        }

                        rows.Add(data);
                    });
                    return rows;
                }, () => weightedByCost
                    ? new object[] {"Total", null, "", "", (long) totalCasesInFilter, totalCost, totalAverageDurationInDays, null, totalOverTime, null}
                    : new object[] {"Total", null, "", "", (long) totalCasesInFilter, totalAverageDurationInDays, null, totalOverTime, null});
            }
        }

        /// <summary>
        /// Looks up the case's attribute values and adds duration*cost and cost to the caller's
        /// running sums. Cost is the value at the cost index (position 0 when there is none), a
        /// null cost counts as 0, and cost is 1 when unweighted. The returned pair stores the
        /// unweighted duration, because the segments apply the weight themselves.
        /// </summary>
        private static CaseAttributesWithDurationResult GetCaseAttributeValuesWithDuration(
            EventLog eventLog,
            long caseId,
            double duration,
            bool weightedByCost,
            ref double weightedDurationSum,
            ref double weight)
        {
            var caseAttributes = eventLog.CaseAttributeValueDictionary[caseId];
            var currentCost =
                weightedByCost
                    ? Convert.ToDouble(caseAttributes[eventLog.CaseCostArrayIndex ?? 0] ?? 0)
                    : 1;
            weightedDurationSum = weightedDurationSum + duration * currentCost;
            weight = weight + currentCost;

            return new CaseAttributesWithDurationResult(duration, caseAttributes);
        }
    }
}
