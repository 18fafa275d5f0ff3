/*
 * Computes in-memory influencer analyses over an event log's case attributes. One analysis
 * measures how strongly each attribute value is over- or under-represented among selected cases
 * compared with the filtered cases. The other measures how each attribute value shifts average
 * case duration. GetAnalysis reads the settings, resolves which visible case attributes to use and
 * their array positions, then dispatches by analysis type. Each analysis splits cases into
 * segments, fills one TaskResult subclass per segment in parallel, merges all of them into the
 * first, and turns the merged per-value counters into rows through ProcessAttributes. When results
 * are weighted by cost, each case adds its Cost attribute value instead of a count of one.
 */
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    public class InfluencerAnalysis
    {
        /// <summary>
        /// Entry point for both influencer analyses. It returns the analysis object with Contents
        /// set to null when nothing is selected. Otherwise it fills Contents with rows from the
        /// chosen analysis type. Parameter parsing errors and unknown attribute names are raised as
        /// UnsupportedOperation.
        /// </summary>
        internal static GenericAnalysis GetAnalysis(InMemoryCore core, SqlDatabaseOperation operation, EventLog eventLog,
            Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters)
        {
            var settings = new InfluencerAnalysisSettings(parameters);
            var weightedByCost = settings.WeightedByCost;
            // Cost weighting needs the case cost column. Because this check throws early, later
            // code that reads CaseCostArrayIndex in weighted mode can rely on it having a value.
            if (weightedByCost && !eventLog.CaseCostArrayIndex.HasValue)
            {
                throw UnsupportedOperation.Make(
                    "Weighted by Cost analysis requires a case attribute named 'Cost'. Please create the attribute and run the analysis again.",
                    "Case costs are missing");
            }
            var result = new Common.Analysis.InfluencerAnalysis(core, settings.AnalysisType, true, translator, objectCounts, parameters);
            result.InitializeDataTypes(result.Contents);

            AttributeType[] attributes;
            using (var tmr = new DebugTimer())
            {
                // CaseAttributeTypes takes precedence over SelectedAttributeTypeId. When it is
                // non-empty, it must be a JSON array of attribute names.
                if (!string.IsNullOrEmpty(settings.CaseAttributeTypes))
                {
                    List<string> parseResult;
                    try
                    {
                        // Each JSON array item is turned into its string form. Any parse failure,
                        // for example a bare name that isn't valid JSON, is rethrown with the raw
                        // parameter value in the message.
                        parseResult =
                            JArray.Parse(settings.CaseAttributeTypes).Select(item => item.ToString()).ToList();
                    }
                    catch (Exception e)
                    {
                        throw UnsupportedOperation.Make(
                            $"Error in parsing 'CaseAttributeTypes' parameter having value '{settings.CaseAttributeTypes}': " +
                            e.Message,
                            "Unsupported operation.");
                    }

                    // An empty JSON array selects no attributes, so the analysis returns with null
                    // Contents instead of producing rows.
                    if (!parseResult.Any())
                    {
                        result.Contents = null;
                        return result;
                    }

                    // The predicate removes each matched name from parseResult, so after ToArray
                    // runs it once, parseResult holds only the names no visible attribute matched.
                    // The result keeps the order of VisibleCaseAttributes, not the JSON order. A
                    // name listed twice is removed only once, so its second copy is left over and
                    // reported as non-existing.
                    attributes = eventLog.VisibleCaseAttributes.Where(item =>
                    {
                        var r = parseResult.Contains(item.Name);
                        if (r)
                        {
                            parseResult.Remove(item.Name);
                        }
                        return r;

                    }).ToArray();
                    // Any leftover names did not match a visible case attribute of this model.
                    // They are reported together, each one quoted, for example 'Region', 'Owner'.
                    if (parseResult.Any())
                    {
                        var s = string.Join(", ", parseResult.Select(ca => $"'{ca}'"));
                        throw UnsupportedOperation.Make(
                            $"Not existing case attributes in the model '{eventLog.ModelInformation.Name}' (Id: {eventLog.ModelInformation.Id}): {s}",
                            "Unsupported operation.");
                    }
                }
                else
                {
                    // SelectedAttributeTypeId has two special values. Zero means no attribute and
                    // gives null Contents; -1 means every visible case attribute. Any other id
                    // selects matching attributes only, which can leave an empty array.
                    var selectedAttributeTypeId = settings.SelectedAttributeTypeId;
                    if (selectedAttributeTypeId == 0)
                    {
                        ProgressHelper.AddMessage("Selected attribute id zero, result is null");
                        result.Contents = null;
                        return result;
                    }

                    if (selectedAttributeTypeId == -1)
                    {
                        attributes = eventLog.VisibleCaseAttributes.ToArray();
                    }
                    else
                    {
                        attributes = eventLog.VisibleCaseAttributes.Where(item => item.Id == selectedAttributeTypeId)
                            .ToArray();
                    }
                }
                ProgressHelper.AddMessage(
                    $"In-memory: Initializing attribute values {tmr.GetElapsedTimeString()}.");
            }

            // Maps each chosen attribute to its column in the per-case attribute value arrays.
            // indexes[i] belongs to attributes[i], and an attribute without a known column falls
            // back to column 0.
            var indexes = attributes
                .Select(attribute => eventLog.GetArrayIndexOfCaseAttribute(attribute.Id) ?? 0).ToArray();

            switch (settings.AnalysisType)
            {
                case AnalysisType.Influencers:
                    GetAnalysisInfluencerCaseAttribute(core, operation, eventLog, parameters, settings, attributes,
                        indexes,
                        weightedByCost, ref result);
                    break;
                case AnalysisType.DurationInfluence:
                    GetAnalysisInfluencerDuration(eventLog, settings, attributes,
                        indexes, weightedByCost,
                        ref result);
                    break;
                default:
                    throw new NotImplementedException($"Invalid Analysis type: {settings.AnalysisType}");
            }

            return result;
        }

        /// <summary>
        /// Compares attribute value frequencies, or costs, between the selected cases and the rest
        /// of the filtered cases. Selection segments and comparison segments are counted separately
        /// and then merged into a single TaskResultCaseAttribute. Each attribute value becomes one
        /// row, with its share in the selection, the difference from the overall selection share,
        /// and that difference scaled by the value's size.
        /// </summary>
        private static void GetAnalysisInfluencerCaseAttribute(InMemoryCore core, SqlDatabaseOperation operation,
            EventLog eventLog,
            IDictionary<string, string> parameters, InfluencerAnalysisSettings settings, AttributeType[] attributes,
            int[] indexes, bool weightedByCost,
            ref Common.Analysis.InfluencerAnalysis result)
        {
            using (new DebugTimer())
            {
                // GetEventLogsForComparison returns the filtered log to compare against and hands
                // back the log of selected cases through the out parameter. From here on, eventLog
                // refers to the comparison log.
                EventLog selectedEventLog;
                //Get fake filtered log where non-visible cases do not exist
                eventLog = eventLog.GetEventLogsForComparison(core, operation, parameters, out selectedEventLog);

                var segmentSize = Settings.Default.ParallelTaskSize;
                // Both logs are turned into case id to attribute value array maps and then cut
                // into segments of ParallelTaskSize entries, so each parallel task handles one
                // segment.
                var collection =
                    Functions.CreateSegments(
                        eventLog.VisibleCaseIds.ToDictionary(key => key, val => eventLog.CaseAttributeValueDictionary[val]),
                        segmentSize);
                var selvec =
                    Functions.CreateSegments(
                        selectedEventLog.VisibleCaseIds.ToDictionary(key => key,
                            val => selectedEventLog.CaseAttributeValueDictionary[val]), segmentSize);

                var taskResults = new List<TaskResultCaseAttribute>();
                using (var tmr = new DebugTimer("parallel"))
                {
                    // Selection segments are built with isSelection true. They count every
                    // selected case into the selected counters and the shared per-value counts,
                    // and they add up TotalSelCost.
                    Parallel.ForEach(selvec, segment =>
                    {
                        var t = new TaskResultCaseAttribute(weightedByCost, selectedEventLog.CaseCostArrayIndex, indexes,
                            attributes, selectedEventLog.VisibleCaseIds, true);
                        t.ProcessSegment(segment);
                        // List<T> isn't thread-safe, so each finished per-segment result is added
                        // under a lock on the list.
                        lock (taskResults)
                        {
                            taskResults.Add(t);
                        }
                    });
                    // Comparison segments skip any case whose id is in the selected set, so a
                    // selected case is counted only once. The remaining filtered cases add to the
                    // per-value counts, the comparison weights and TotalCmpCost.
                    Parallel.ForEach(collection, segment =>
                    {
                        var t = new TaskResultCaseAttribute(weightedByCost, eventLog.CaseCostArrayIndex, indexes,
                            attributes, selectedEventLog.VisibleCaseIds);
                        t.ProcessSegment(segment);
                        lock (taskResults)
                        {
                            taskResults.Add(t);
                        }
                    });
                    ProgressHelper.AddMessage(
                        $"In-memory: Influence analysis parallel processing completed {tmr.GetElapsedTimeString()}.");
                }

                // With no segments at all, nothing is merged and no rows or total row are added to
                // Contents.
                if (!taskResults.Any())
                {
                    return;
                }

                // Every counter is a sum, so folding all results into the first gives the same
                // totals in any order. Selection and comparison results combine into one set of
                // counters.
                var tr = taskResults[0];
                for (var i = 1; i < taskResults.Count; i++)
                {
                    tr.MergeFrom(taskResults[i]);
                }

                // Without cost weighting every case has weight one, so TotalSelCost and
                // TotalCmpCost are case counts. In weighted mode they are cost sums.
                var totalSelCost = tr.TotalSelCost;
                var totalCmpCost = tr.TotalCmpCost;
                var totalCost = totalSelCost + totalCmpCost;

                var nSelCases = selectedEventLog.VisibleCaseIds.Count;
                var nTotalCasesInFilter = eventLog.VisibleCaseIds.Count;
                // pSelCasesInFilter is the overall selected share of the filtered cases. For
                // example, 50 selected out of 200 filtered cases gives 0.25; with no filtered
                // cases it is 0. pSelCaseCostInFilter is the same share measured in cost.
                var pSelCasesInFilter = nTotalCasesInFilter != 0 ? (double) nSelCases / nTotalCasesInFilter : 0;
                var pSelCaseCostInFilter = totalCost == 0 ? 0 : totalSelCost / totalCost;

                var emptyDictionary = new Dictionary<object, long>();
                // Column 11 is the sort key. In weighted rows it holds impactSquare, and in
                // unweighted rows it holds influenceOverSelected.
                tr.ProcessAttributes(ref result,
                    11, settings, (attribute, index) =>
                    {
                        var rows = new List<object[]>();
                        var selectedCounts = tr.SelectedAttributeCounts[index] ?? emptyDictionary;
                        var selectedCountsWeighted = tr.SelectedAttributeCountsWeighted[index] ??
                                                     new Dictionary<object, double>();
                        var casesCounts = tr.AttributeCasesCounts[index] ?? emptyDictionary;
                        // totalAttributeCount = calculation-time attributeCount
                        casesCounts.Keys.Each(value =>
                        {
                            // Weighted example: selCost 300 and cmpCost 100 give
                            // totalAttributeCost 400 and pSelCostByAttr 0.75. With totalSelCost
                            // 1000 and totalCmpCost 3000, the overall share is 0.25. That gives
                            // costImpactPm 0.5, impactSquare 200 and influenceOverSelected 0.2.
                            if (weightedByCost)
                            {
                                // selected cost per attribute value
                                if (!selectedCountsWeighted.TryGetValue(value, out var selCost))
                                    selCost = 0;

                                // total attribute cost per attribute value without filtered cost
                                if (!(tr.AttributeCountsWeighted[index] ?? new Dictionary<object, double>()).TryGetValue(
                                    value,
                                    out var cmpCost))
                                    cmpCost = 0;

                                if (!casesCounts.TryGetValue(value, out var totalAttributeCount))
                                    totalAttributeCount = 0;

                                // total attribute cost over analysis
                                var totalAttributeCost = selCost + cmpCost;
                                // A value whose selected and comparison costs add up to zero has
                                // no defined cost share, so it gets no row.
                                if (totalAttributeCost == 0)
                                    return;

                                // relative selected cost on attribute
                                var pSelCostByAttr = selCost / totalAttributeCost;

                                // difference between selected cost proportions on all vs this attribute value
                                var costImpactPm = pSelCostByAttr - pSelCaseCostInFilter;

                                // attribute impact as square
                                var impactSquare = totalAttributeCost * costImpactPm;
                                // influence over total selected cost
                                var influenceOverSelected = totalSelCost == 0
                                    ? 0d
                                    : impactSquare / totalSelCost;
                                rows.Add(new[]
                                {
                                    attribute.Name, attribute.Id, value, Utils.AttributeValueToString(value), 0L,
                                    totalAttributeCount, totalAttributeCost, selCost, cmpCost, pSelCostByAttr, costImpactPm,
                                    impactSquare, influenceOverSelected
                                });
                            }
                            else
                            {
                                // all cases with attribute
                                if (!casesCounts.TryGetValue(value, out var totalAttributeCount))
                                    totalAttributeCount = 0;

                                // total selected cases with attribute
                                if (!selectedCounts.TryGetValue(value, out var selectedAttributeCount))
                                    selectedAttributeCount = 0;

                                // cases is the number of non-selected filtered cases with this
                                // value. totalAttributeCount comes from casesCounts, where every
                                // key was counted at least once, so the division below has a
                                // non-zero divisor.
                                var cases = totalAttributeCount - selectedAttributeCount;
                                // Unweighted example: 20 of 40 cases with this value are selected,
                                // so pCasesAttributes is 0.5. With an overall share of 0.25,
                                // impactPmCases is 0.25, impactSquare is 40 × 0.25 = 10, and with
                                // 50 selected cases influenceOverSelected is 0.2.
                                var pCasesAttributes = (double) selectedAttributeCount / totalAttributeCount;
                                var impactPmCases = pCasesAttributes - pSelCasesInFilter;
                                var impactSquare = totalAttributeCount * impactPmCases;
                                var influenceOverSelected = nSelCases != 0 ? impactSquare / nSelCases : 0d;
                                rows.Add(new[]
                                {
                                    attribute.Name, attribute.Id, value, Utils.AttributeValueToString(value), 0L,
                                    totalAttributeCount, selectedAttributeCount, cases, pCasesAttributes, impactPmCases,
                                    impactSquare, influenceOverSelected
                                });
                            }
                        });
                        // The second delegate builds the Total row. Its columns follow the data
                        // rows where they apply, showing the filtered case count, the selected and
                        // non-selected totals, and the overall selected share.
                        return rows;
                    }, () =>
                        weightedByCost
                            ? new object[]
                            {
                                "Total", null, "", "", null, (long) nTotalCasesInFilter, totalCost, totalSelCost, totalCmpCost,
                                pSelCaseCostInFilter
                            }
                            : new object[]
                            {
                                "Total", null, "", "", null, (long) nTotalCasesInFilter, nSelCases,
                                nTotalCasesInFilter - nSelCases, pSelCasesInFilter
                            }
                    );
            }
        }

        /// <summary>
        /// Per-segment counters shared by both analyses. For each chosen attribute (by position),
        /// it counts cases per attribute value and, only in weighted mode, sums their weights per
        /// value. It also turns merged counters into sorted result rows.
        /// </summary>
        private class TaskResult
        {
            /// <summary>
            /// Allocated only when weighting by cost, otherwise left null. Any code that reads it
            /// has to check WeightedByCost first.
            /// </summary>
            public readonly Dictionary<object, double>[] AttributeCountsWeighted;
            /// <summary>
            /// One dictionary per attribute, aligned with Attributes and Indexes, mapping each
            /// attribute value to the number of cases that have it.
            /// </summary>
            public readonly Dictionary<object, long>[] AttributeCasesCounts;
            protected readonly AttributeType[] Attributes;
            protected readonly bool WeightedByCost;
            protected readonly int[] Indexes;
            protected readonly long? CostAttributeIndex;

            protected TaskResult(bool weightedByCost, long? costAttributeIndex, int[] indexes,
                AttributeType[] attributes)
            {
                WeightedByCost = weightedByCost;
                CostAttributeIndex = costAttributeIndex;
                Indexes = indexes;
                Attributes = attributes;
                var n = attributes.Length;
                AttributeCasesCounts = new Dictionary<object, long>[n];
                for (var i = 0; i < n; i++)
                {
                    AttributeCasesCounts[i] = new Dictionary<object, long>();
                }

                if (WeightedByCost)
                {
                    AttributeCountsWeighted = new Dictionary<object, double>[n];
                    for (var i = 0; i < n; i++)
                    {
                        AttributeCountsWeighted[i] = new Dictionary<object, double>();
                    }
                }
            }

            /// <summary>
            /// Adds the other result's counters into this one value by value, creating missing
            /// keys. The other result must come from the same attribute list, because dictionaries
            /// are matched by array position.
            /// </summary>
            internal virtual void MergeFrom(TaskResult other)
            {
                if (WeightedByCost)
                {
                    other.AttributeCountsWeighted.Each((otherValues, index) =>
                    {
                        var myValues = AttributeCountsWeighted[index];
                        otherValues.Each(val =>
                        {
                            if (!myValues.TryGetValue(val.Key, out var counter))
                                counter = 0;
                            myValues[val.Key] = counter + val.Value;
                        });
                    });
                }

                other.AttributeCasesCounts.Each((otherValues, index) =>
                {
                    var myValues = AttributeCasesCounts[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var counter))
                            counter = 0;
                        myValues[val.Key] = counter + val.Value;
                    });
                });
            }

            /// <summary>
            /// Calls process once for each attribute and appends the returned rows to Contents. It
            /// then sorts them by the numeric column orderColumnIndex in descending order, then by
            /// attribute name, then by the value's display text. The header row from createHeader
            /// is added only after sorting and LimitResultRows, so it is neither reordered nor cut
            /// by the limit.
            /// </summary>
            internal void ProcessAttributes(ref Common.Analysis.InfluencerAnalysis result, int orderColumnIndex,
                InfluencerAnalysisSettings settings,
                Func<AttributeType, int, List<object[]>> process, Func<object[]> createHeader)
            {
                var rows = result.Contents.Rows;
                Attributes.Each((attribute, index) =>
                {
                    foreach (var row in process(attribute, index))
                    {
                        rows.Add(row);
                    }
                });
                result.Contents.Rows = result.Contents.Rows.OrderByDescending(row => Convert.ToDouble(row[orderColumnIndex])).ThenBy(row => (string) row[0])
                    .ThenBy(row => row[3] ?? "").ToList();

                result.LimitResultRows(settings);
                var header = createHeader();
                result.Contents.AddRow(header);
            }
        }

        /// <summary>
        /// Counters for the case-attribute influencer analysis. On top of the base counts, it
        /// tracks per-value counts and weights for selected cases, plus running cost totals for the
        /// selection and the comparison set. One instance processes either a selection segment or a
        /// comparison segment, depending on isSelection.
        /// </summary>
        private class TaskResultCaseAttribute : TaskResult
        {
            public readonly Dictionary<object, long>[] SelectedAttributeCounts;
            public readonly Dictionary<object, double>[] SelectedAttributeCountsWeighted;
            public double TotalSelCost;
            public double TotalCmpCost;
            /// <summary>
            /// Ids of selected cases. A comparison instance uses it to skip cases already counted
            /// by a selection instance. Selection instances never read it.
            /// </summary>
            private readonly HashSet<long> _selectedCases;
            private readonly bool _isSelection;

            public TaskResultCaseAttribute(bool weightedByCost, long? costAttributeIndex, int[] indexes,
                AttributeType[] attributes, HashSet<long> selectedCases = null, bool isSelection = false) : base(
                weightedByCost, costAttributeIndex, indexes, attributes)
            {
                _selectedCases = selectedCases;
                _isSelection = isSelection;
                var n = attributes.Length;
                SelectedAttributeCounts = new Dictionary<object, long>[n];
                SelectedAttributeCountsWeighted = new Dictionary<object, double>[n];
                for (var i = 0; i < n; i++)
                {
                    SelectedAttributeCounts[i] = new Dictionary<object, long>();
                    SelectedAttributeCountsWeighted[i] = new Dictionary<object, double>();
                }
            }

            /// <summary>
            /// Folds each case's attribute values into the counters. It returns nothing; results
            /// stay in the fields until MergeFrom combines instances.
            /// </summary>
            internal void ProcessSegment(IEnumerable<KeyValuePair<long, object[]>> segment)
            {
                Func<object[], Dictionary<object, double>[], bool, double> addAttributes =
                (caseValues, collection, selection) =>
                {
                    var weight = WeightedByCost
                        ? CostAttributeIndex.HasValue ? Convert.ToDouble(caseValues[CostAttributeIndex.Value]) : 0
                        : 1;
                    Attributes.Each((attribute, index) =>
                    {
                        // A null attribute value is counted under the key "(blank)", so cases that
                        // lack a value still appear as their own row.
                        var value = caseValues[Indexes[index]] ?? "(blank)";
                        // Unweighted statistics

                        if (selection)
                        {
                            // Only selection instances increase SelectedAttributeCounts.
                            // AttributeCasesCounts is increased for every processed case in both
                            // kinds of instance.
                            var weightedCounts = SelectedAttributeCounts[index];
                            weightedCounts[value] = weightedCounts.TryGetValue(value, out var counters)
                                ? counters + 1
                                : 1;
                        }

                        var casesCounts = AttributeCasesCounts[index];
                        casesCounts[value] = casesCounts.TryGetValue(value, out var counter) ? counter + 1 : 1;

                        // Weighted statistics
                        // Sum of the weighted count of attributes
                        if (WeightedByCost)
                        {
                            // The weight goes into whichever array the caller passes. That is
                            // SelectedAttributeCountsWeighted for selections and
                            // AttributeCountsWeighted for comparisons, which keeps selected and
                            // comparison costs apart.
                            var weightedCounts = collection[index];
                            weightedCounts[value] =
                                weightedCounts.TryGetValue(value, out var sum) ? sum + weight : weight;
                        }
                    });
                    return weight;
                };

                if (_isSelection)
                {
                    // A selection instance counts every case in its segment and sums the returned
                    // weights into TotalSelCost.
                    segment.Each(c => { TotalSelCost += addAttributes(c.Value, SelectedAttributeCountsWeighted, true); });
                    return;
                }

                segment.Each(c =>
                {
                    // A comparison instance leaves out any case whose id is in the selected set.
                    if (_selectedCases.Contains(c.Key))
                        return;
                    TotalCmpCost += addAttributes(c.Value, AttributeCountsWeighted, false);
                });
            }

            /// <summary>
            /// Merges the base counters first, then the selected counters and both cost totals. The
            /// cast assumes every merged result is a TaskResultCaseAttribute.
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
                        if (!myValues.TryGetValue(val.Key, out var counter))
                            counter = 0;
                        myValues[val.Key] = counter + val.Value;
                    });
                });
                other.SelectedAttributeCountsWeighted.Each((otherValues, index) =>
                {
                    var myValues = SelectedAttributeCountsWeighted[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var counter))
                            counter = 0;
                        myValues[val.Key] = counter + val.Value;
                    });
                });

                TotalCmpCost += other.TotalCmpCost;
                TotalSelCost += other.TotalSelCost;
            }
        }

        /// <summary>
        /// Pairs a case's duration with that case's attribute value array, which is the event log's
        /// own array and not a copy.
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
        /// Counters for the duration influencer analysis. On top of the base counts, it sums
        /// weighted durations per attribute value and, in weighted mode, weighted deviations from
        /// the average weighted duration. It also keeps running totals of weight, weighted duration
        /// and positive over-time.
        /// </summary>
        private class TaskResultDuration : TaskResult
        {
            public readonly Dictionary<object, double>[] AttributeCasesDurationSum;
            public readonly Dictionary<object, double>[] AttributeCasesDurationOverTime;
            public double TotalCost;
            public double TotalDurationSum;
            /// <summary>
            /// The average weighted duration over all collected cases, computed before the parallel
            /// pass. Each case's over-time is measured against this value.
            /// </summary>
            private readonly double _averageWeightedDuration;
            public double TotalOverTimeSum;

            public TaskResultDuration(bool weightedByCost, long? costAttributeIndex, int[] indexes,
                AttributeType[] attributes, double averageWeightedDuration = 0)
                : base(weightedByCost, costAttributeIndex, indexes, attributes)
            {
                var n = attributes.Length;
                AttributeCasesDurationSum = new Dictionary<object, double>[n];
                AttributeCasesDurationOverTime = new Dictionary<object, double>[n];
                _averageWeightedDuration = averageWeightedDuration;

                for (var i = 0; i < n; i++)
                {
                    AttributeCasesDurationSum[i] = new Dictionary<object, double>();
                    AttributeCasesDurationOverTime[i] = new Dictionary<object, double>();
                }
            }

            /// <summary>
            /// Folds each case into the per-value counters and the running totals. The weight rule
            /// is the same as in the case-attribute analysis: cost in weighted mode, one otherwise.
            /// </summary>
            internal void ProcessSegment(IEnumerable<KeyValuePair<long, CaseAttributesWithDurationResult>> segment)
            {
                Func<CaseAttributesWithDurationResult, Dictionary<object, double>[], double> addAttributes =
                (caseValues, collection) =>
                {
                    // weight
                    var weight = WeightedByCost
                        ? CostAttributeIndex.HasValue ? Convert.ToDouble(caseValues.CaseAttributes[CostAttributeIndex.Value]) : 0
                        : 1;
                    Attributes.Each((attribute, index) =>
                    {
                        var value = caseValues.CaseAttributes[Indexes[index]] ?? "(blank)";
                        var casesCounts = AttributeCasesCounts[index];
                        casesCounts[value] = casesCounts.TryGetValue(value, out var counter) ? counter + 1 : 1;

                        var valuesDuration = AttributeCasesDurationSum[index];
                        var duration = Convert.ToDouble(caseValues.Duration);
                        // The per-value duration sum is weighted. Dividing it later by the
                        // per-value weight, or by the count when unweighted, gives a weighted
                        // average duration.
                        var totalCaseDuration = duration * weight;
                        valuesDuration[value] =
                            valuesDuration.TryGetValue(value, out var sum) ? sum + totalCaseDuration : totalCaseDuration;

                        if (WeightedByCost)
                        {
                            // If the weighted dictionary for this attribute is missing, it is
                            // created and stored in the array before use.
                            var weighted = collection[index] ??
                                           (collection[index] = new Dictionary<object, double>());
                            weighted[value] = weighted.TryGetValue(value, out var sum2) ? sum2 + weight : weight;

                            var overTime = AttributeCasesDurationOverTime[index];
                            // Per value, deviations are summed with their sign, so cases shorter
                            // than average offset longer ones. Example: average 100, duration 160,
                            // weight 2 gives 120.
                            var overTimeWeighted = (duration - _averageWeightedDuration) * weight;
                            overTime[value] =
                                overTime.TryGetValue(value, out var sum3) ? sum3 + overTimeWeighted : overTimeWeighted;
                        }
                    });
                    return weight;
                };

                segment.Each(c =>
                {
                    var w = addAttributes(c.Value, AttributeCountsWeighted);
                    TotalCost += w;
                    var dur = Convert.ToDouble(c.Value.Duration);
                    TotalDurationSum += w * dur;

                    // The overall total keeps only positive deviations, so TotalOverTimeSum sums
                    // time beyond the average and is never negative.
                    var overTime = (dur - _averageWeightedDuration) * w;
                    if (overTime > 0)
                    {
                        TotalOverTimeSum += overTime;
                    }
                });
            }

            /// <summary>
            /// Adds the duration sums, over-time sums and running totals of another
            /// TaskResultDuration into this one, after the base counters. The cast assumes the same
            /// result type.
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
                        if (!myValues.TryGetValue(val.Key, out var counter))
                            counter = 0;
                        myValues[val.Key] = counter + val.Value;
                    });
                });
                other.AttributeCasesDurationOverTime.Each((otherValues, index) =>
                {
                    var myValues = AttributeCasesDurationOverTime[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var counter))
                            counter = 0;
                        myValues[val.Key] = counter + val.Value;
                    });
                });

                TotalDurationSum += other.TotalDurationSum;
                TotalOverTimeSum += other.TotalOverTimeSum;
                TotalCost += other.TotalCost;
            }
        }

        /// <summary>
        /// Measures how each attribute value shifts average case duration. Cases and their
        /// durations are collected through FocusFlowProcess, the average weighted duration is
        /// computed, and then per-value sums are built in parallel. Rows hold each value's average
        /// duration in days, its difference from the overall average, and its share of over-time.
        /// </summary>
        private static void GetAnalysisInfluencerDuration(EventLog eventLog,
            InfluencerAnalysisSettings settings,
            AttributeType[] attributes,
            int[] indexes, bool weightedByCost,
            ref Common.Analysis.InfluencerAnalysis result)
        {
            using (new DebugTimer())
            {
                // These two accumulators are passed by ref to every
                // GetCaseAttributeValuesWithDuration call. Together they yield the average
                // weighted duration before any segment is processed.
                double collectWeightedDurationSum = 0;
                double collectTotalWeight = 0;

                Dictionary<long, CaseAttributesWithDurationResult> collection = null;
                // FocusFlowProcess decides which callback fills collection. There are callbacks
                // for per-case durations, for cases with a start time (each added once), and for
                // empty focus or whole-case durations over all visible cases. A transition with a
                // start time throws.
                EventLog.FocusFlowProcess(eventLog, result.Settings,
                    () =>
                    {
                        // pass allocate collection 
                        collection = new Dictionary<long, CaseAttributesWithDurationResult>();
                    }, (caseId, duration) =>
                    {
                        // passCaseWithTotalDuration
                        collection.Add(caseId, GetCaseAttributeValuesWithDuration(eventLog, caseId, duration,
                            weightedByCost, ref collectWeightedDurationSum, ref collectTotalWeight));
                    }, (caseId, duration) =>
                    {
                        // passCaseWithStartTime
                        if (!collection.ContainsKey(caseId))
                        {
                            collection.Add(caseId, GetCaseAttributeValuesWithDuration(eventLog, caseId, duration,
                                weightedByCost, ref collectWeightedDurationSum, ref collectTotalWeight));
                        }
                    }, (fromId, toId) =>
                    {
                        // passTransition
                    }, (fromId, toId) =>
                    {
                        // passTransitionWithStartTime
                        throw new InvalidOperationException($"Invalid transitionId from '{fromId}' to '{toId}'");
                    }, () =>
                    {
                        // passEmpty
                        collection = eventLog.VisibleCaseIds.ToDictionary(key => key,
                            val => GetCaseAttributeValuesWithDuration(eventLog, val, 0,
                                weightedByCost, ref collectWeightedDurationSum, ref collectTotalWeight));
                    }, () =>
                    {
                        // passCaseTotalDuration
                        collection = eventLog.VisibleCaseIds.ToDictionary(key => key,
                            val => GetCaseAttributeValuesWithDuration(eventLog, val, eventLog.Cases[val].Duration,
                                weightedByCost, ref collectWeightedDurationSum, ref collectTotalWeight));
                    });

                // A total weight under 1e-7 counts as zero, and the average is then 0 instead of a
                // division by a near-zero weight.
                var zeroWeight = Math.Abs(collectTotalWeight) < 1e-7;
                var averageWeightedDuration = zeroWeight ? 0 : collectWeightedDurationSum / collectTotalWeight;

                var segmentSize = Settings.Default.ParallelTaskSize;
                var col = Functions.CreateSegments(collection, segmentSize);

                var taskResults = new List<TaskResultDuration>();
                using (var tmr = new DebugTimer("parallel"))
                {
                    
                    Parallel.ForEach(col, segment =>
                    {
                        var t = new TaskResultDuration(weightedByCost, eventLog.CaseCostArrayIndex,
                            indexes,
                            attributes, averageWeightedDuration);
                        t.ProcessSegment(segment);
                        lock (taskResults)
                        {
                            taskResults.Add(t);
                        }
                    });
                    ProgressHelper.AddMessage(
                        $"In-memory: Influence analysis parallel processing completed {tmr.GetElapsedTimeString()}.");
                }

                var totalCasesInFilter = eventLog.VisibleCaseIds.Count;
                // With no segment results or no visible cases, only a Total row of zeros is added,
                // so the output still carries statistics. No attribute rows are produced.
                if (!taskResults.Any() || totalCasesInFilter == 0)
                {
                    ProgressHelper.AddMessage($"No cases to process");
                    // creation of cases failed -> return stats with zero cost instead of zero rows
                    object[] row;
                    if (weightedByCost)
                        row = new object[] {"Total", null, "", "", 0, 0, 0, null, 0};
                    else
                        row = new object[] {"Total", null, "", "", 0, 0, null, 0};

                    result.Contents.AddRow(row);
                    return;
                }

                var tr = taskResults[0];

                for (var i = 1; i < taskResults.Count; i++)
                {
                    tr.MergeFrom(taskResults[i]);
                }

                var totalCost = tr.TotalCost;
                // Reached only with totalCasesInFilter non-zero, so this division is defined. It
                // gives the average weight per filtered case, which is the average cost in
                // weighted mode and 1 otherwise.
                var totalAverageCost = totalCost / totalCasesInFilter;
                double totalOverTime;
                var zeroTotalCost = Math.Abs(totalCost) < 1e-7;
                if (weightedByCost)
                {
                    // Durations are divided by 24 × 3600 to express them in days. Example:
                    // TotalOverTimeSum 8,640,000 with an average cost of 100 gives 8,640,000 /
                    // (100 × 86,400) = 1.
                    totalOverTime = zeroTotalCost ? 0 : tr.TotalOverTimeSum / (totalAverageCost * 24 * 3600);
                }
                else
                {
                    // Without weighting, each case weighs one, so this is total positive over-time
                    // in days. Example: 172,800 gives 2.
                    totalOverTime = tr.TotalOverTimeSum / (24 * 3600);
                }

                var emptyDictionary = new Dictionary<object, long>();
                // When total over-time is effectively zero, later over-time shares are left at 0
                // instead of dividing by it.
                var overTimeExist = Math.Abs(totalOverTime) > 1e-7;
                double totalAverageDurationInDays;
                if (weightedByCost)
                {
                    // In weighted mode, the overall average duration is weighted by cost and is 0
                    // when the total cost is effectively zero. Unweighted, it is the plain mean
                    // over filtered cases.
                    var totalAverageDuration = zeroTotalCost ? 0 : tr.TotalDurationSum / totalCost;
                    totalAverageDurationInDays = totalAverageDuration / (24 * 3600);
                }
                else
                {
                    totalAverageDurationInDays = tr.TotalDurationSum / totalCasesInFilter / (24 * 3600);
                }

                // With ShowZeroValueLines false, which is the default, values with a zero count or
                // an effectively zero weight get no row.
                var showZeroValueLines = Functions.GetParameterValueAsBool(settings, "ShowZeroValueLines", false);
                // Column 8 is the sort key. In weighted rows it holds over-time, and in unweighted
                // rows it holds the over-time share.
                tr.ProcessAttributes(ref result, 8, settings, (attribute, index) =>
                {
                    var rows = new List<object[]>();
                    var casesCounts = tr.AttributeCasesCounts[index] ?? emptyDictionary;
                    var casesDurations = tr.AttributeCasesDurationSum[index] ?? new Dictionary<object, double>();
                    var keys = casesCounts.Keys;

                    Dictionary<object, double> overTimes = null;
                    Dictionary<object, double> counts = null;
                    if (weightedByCost)
                    {
                        overTimes = tr.AttributeCasesDurationOverTime[index] ?? new Dictionary<object, double>();
                        counts = tr.AttributeCountsWeighted[index] ?? new Dictionary<object, double>();
                    }

                    // totalAttributeCount = calculation-time attributeCount
                    keys.Each(value =>
                    {
                        // Keys come from casesCounts, so this lookup always succeeds. The duration
                        // lookup that follows falls back to zero.
                        var totalAttributeCount = casesCounts[value];
                        var zeroCount = totalAttributeCount == 0;

                        if (!showZeroValueLines && zeroCount)
                        {
                            return;
                        }

                        if (!casesDurations.TryGetValue(value, out var durations))
                        {
                            durations = 0;
                        }

                        var totalValueDuration = durations / (24 * 3600);
                        if (weightedByCost)
                        {
                            // In weighted mode, every counted value also receives a weight entry
                            // in ProcessSegment. A value with no weight entry raises
                            // UnsupportedOperation.
                            if (!counts.TryGetValue(value, out var weights))
                            {
                                var errorValue = $"Count not found for attribute value '{value}'";
                                throw UnsupportedOperation.Make(errorValue, errorValue);
                            }


                            // total weighted value for this value count == cost case count
                            var zeroWeight1 = Math.Abs(weights) < 1e-7;
                            if (!showZeroValueLines && zeroWeight1)
                                return;
                            // Weighted example: a per-value weighted duration sum of 8,640,000 is
                            // 100 when divided by 86,400. Divided by weights 50, that gives an
                            // average of 2 days. Against an overall average of 1.5 days,
                            // durationImpactInDays is 0.5.
                            var averageAttributeDurationInDays = zeroWeight1 ? 0 : totalValueDuration / weights;
                            // difference between this attribute value's avg duration and total avg duration
                            var durationImpactInDays = averageAttributeDurationInDays - totalAverageDurationInDays;
                            if (!overTimes.TryGetValue(value, out var overTimeValue))
                            {
                                overTimeValue = 0;
                            }
                            double overTimeInHours = 0;
                            double overTimeInCasesWithValue = 0;
                            if (overTimeExist)
                            {
                                // The value's signed over-time is scaled by the same average-cost
                                // divisor as totalOverTime, then expressed as a share of it. The
                                // share is 0 when weights isn't positive.
                                overTimeInHours = overTimeValue / (totalAverageCost * 24 * 3600);
                                overTimeInCasesWithValue = weights > 0 ? overTimeInHours / totalOverTime : 0;
                            }

                            rows.Add(new[]
                            {
                                attribute.Name, attribute.Id, value,
                                Utils.AttributeValueToString(value),
                                totalAttributeCount, weights, averageAttributeDurationInDays,
                                durationImpactInDays, overTimeInHours, overTimeInCasesWithValue
                            });
                        }
                        else
                        {
                            // how many cases have the attribute value (filtering applied)
                            var averageAttributeDurationInDays = zeroCount ? 0 : totalValueDuration / totalAttributeCount;
                            // Unweighted example: 10 cases with an average of 3 days against an
                            // overall average of 2 give impactPm 1 and impactInDays 10. With a
                            // total over-time of 40, the share is 0.25.
                            var impactPm = averageAttributeDurationInDays - totalAverageDurationInDays;
                            var impactInDays = totalAttributeCount * impactPm;
                            var overTimeCasesWithValue = totalAttributeCount > 0 & overTimeExist
                                ? impactInDays / totalOverTime
                                : 0;
                            rows.Add(new[]
                            {
                                attribute.Name, attribute.Id, value,
                                Utils.AttributeValueToString(value),
                                totalAttributeCount, averageAttributeDurationInDays, impactPm,
                                impactInDays, overTimeCasesWithValue
                            });
                        }
                    });

                    return rows;
                }, () =>
                {
                    // The Total row reports the filtered case count, the total cost when weighted,
                    // the overall average duration in days and the total over-time. It leaves the
                    // impact column empty.
                    if (weightedByCost)
                        return new object[]
                        {
                            "Total", null, "", "",
                            (long) totalCasesInFilter, totalCost, totalAverageDurationInDays, null,
                            totalOverTime
                        };
                    return new object[]
                    {
                        "Total", null, "", "",
                        (long) totalCasesInFilter, totalAverageDurationInDays, null, totalOverTime
                    };
                });
            }
        }

        /// <summary>
        /// Looks up a case's attribute values and returns them with its duration. It also adds the
        /// duration × weight to weightedDurationSum and the weight to weight. With cost weighting,
        /// the weight is the Cost value and a null cost counts as 0; without it the weight is 1.
        /// GetAnalysis has already ensured the cost column exists whenever cost weighting is on.
        /// </summary>
        private static CaseAttributesWithDurationResult GetCaseAttributeValuesWithDuration(EventLog eventLog,
            long caseId, double duration, bool weightedByCost, ref double weightedDurationSum, ref double weight)
        {
            var atts = eventLog.CaseAttributeValueDictionary[caseId];
            var caseWeight = weightedByCost ? Convert.ToDouble(atts[eventLog.CaseCostArrayIndex.GetValueOrDefault()] ?? 0) : 1;
            weightedDurationSum += duration * caseWeight;
            weight += caseWeight;
            return new CaseAttributesWithDurationResult(duration, atts);
        }
    }
}
