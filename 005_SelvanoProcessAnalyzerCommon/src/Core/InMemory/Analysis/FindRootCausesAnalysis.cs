/*
 * Ranks case attribute values by how much they explain the difference between a selected set of
 * cases and the rest of the filtered event log. FindRootCauses reads the parameters into row-limit
 * and comparison settings and defines the result columns. The outer CorrelationAnalysis resolves
 * the requested attribute types to positions in each case's value array. The inner
 * CorrelationAnalysis optionally appends a computed weight to each case, then tallies attribute
 * values in parallel with one TaskResultCaseAttribute per segment. Selected cases are tallied in
 * one pass and the other accepted cases in a second pass, and the partial tallies are merged into
 * the first. ProcessAttributes turns the merged tallies into rows, sorts them by contribution
 * percentage and trims the middle through LimitResultRows.
 */
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Core.InMemory;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.Utils;
using Selvano.Utils.Calc;
using BaseContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis
{
    /// <summary>
    /// Holds the result column and parameter names and the static entry point; the nested tally
    /// classes are used only by the inner analysis.
    /// </summary>
    public class FindRootCausesAnalysis
    {
        /// <summary>
        /// Result column names. FindRootCauses adds the columns in exactly this order, and rows are
        /// built as positional object arrays in the same order, so reordering the AddColumn calls
        /// would misplace every value. The last three columns exist only when a weighting
        /// expression is given.
        /// </summary>
        public const string COLUMN_TYPE = "Type";
        public const string COLUMN_NAME = "Name";
        public const string COLUMN_VALUE = "Value";
        public const string COLUMN_TOTAL = "Total";
        public const string COLUMN_SELECTED = "Selected";
        public const string COLUMN_COMPARED = "Compared";
        public const string COLUMN_CONTRIBUTION = "Contribution";
        public const string COLUMN_CONTRIBUTION_PERCENTAGE = "ContributionPercentage";
        public const string COLUMN_DIFFERENCE_PERCENTAGE = "DifferencePercentage";
        public const string COLUMN_SELECTED_PERCENTAGE = "SelectedPercentage";
        public const string COLUMN_WBC_SELECTED = "SelectedWeight";
        public const string COLUMN_WBC_COMPARED = "ComparedWeight";
        public const string COLUMN_WBC_TOTAL_WEIGHT = "TotalWeight";

        /// <summary>
        /// Keys looked up in the parameter dictionary given to FindRootCauses; a missing key or a
        /// null value leaves the matching default in place.
        /// </summary>
        private const string PARAMETER_CASE_ATTRIBUTE_TYPES = "CaseAttributeTypes";
        private const string PARAMETER_MAXIMUM_ROW_COUNT = "MaximumRowCount";
        private const string PARAMETER_WEIGHTING_EXPRESSION = "WeightingExpression";
        private const string PARAMETER_SELECTION = "Selection";
        private const string PARAMETER_FILTER = "Filter";

        /// <summary>
        /// Keeps only the first and the last MaximumCount rows when ShowAll is off and there are
        /// more than twice that many rows, so it is meant to run on rows that are already sorted.
        /// Example: with MaximumCount 100 and 250 rows, middleSize is 50, start is rows 0 to 99,
        /// and end skips 150 rows to take rows 150 to 249, so the 50 middle rows are dropped. With
        /// MaximumCount 0, any non-empty table ends up with no rows.
        /// </summary>
        public static void LimitResultRows(SimpleDataTable contents, AnalysisSettings settings)
        {
            var count = settings.MaximumCount;
            if (!settings.ShowAll && contents.Rows.Count > count * 2)
            {
                var middleSize = contents.Rows.Count - count * 2;
                var start = contents.Rows.Take(count);
                // Skipping count plus middleSize is the same as skipping all but the last count
                // rows.
                var end = contents.Rows.Skip(count + middleSize).Take(count);
                contents.Rows = start.Concat(end).ToList();
            }
        }

        /// <summary>
        /// Turns the loosely typed parameter dictionary into settings and builds the empty result
        /// table with its columns. It then hands both to CorrelationAnalysis, which fills in the
        /// rows.
        /// </summary>
        public static SimpleDataTable FindRootCauses(EventLogCalculationContext context, IDictionary<string, object> parameters)
        {
            // Carries the Selection and Filter as JSON and is passed on as the parameters argument
            // used to derive the compared event logs.
            AnalysisSettings settings = new AnalysisSettings();
            List<string> caseAttributes = null;
            // Carries only the row limit, which defaults to 100 rows kept at each end of the
            // sorted result; it reaches LimitResultRows through ProcessAttributes.
            var settings2 = new AnalysisSettings { MaximumCount = 100, ShowAll = false };

            // A missing or null parameter leaves caseAttributes null, which makes the analysis
            // cover every case attribute of the event log. An empty collection gives an empty
            // list, and then an empty result.
            if (parameters.TryGetValue(PARAMETER_CASE_ATTRIBUTE_TYPES, out var caseAttributesObj) && caseAttributesObj != null)
            {
                var caseAttributesArr = caseAttributesObj.ConvertToArray(true);
                caseAttributes = new List<string>();
                foreach (var caseAttribute in caseAttributesArr)
                {
                    string caseAttributeName;
                    // Entries may be AttributeType objects, which contribute their Name, or any
                    // other value, which contributes its ToString text.
                    if (caseAttribute is AttributeType ct)
                    {
                        caseAttributeName = ct.Name;
                    }
                    else
                    {
                        caseAttributeName = caseAttribute.ToString();
                    }
                    caseAttributes.Add(caseAttributeName);
                }
            }

            if (parameters.TryGetValue(PARAMETER_MAXIMUM_ROW_COUNT, out var maximumRowCount) && maximumRowCount != null)
            {
                // A value that Convert.ToInt32 cannot convert throws here.
                settings2.MaximumCount = Convert.ToInt32(maximumRowCount);
            }

            string weightingExpression = null;
            // An empty string counts as no weighting, so the analysis then counts cases instead of
            // summing weights.
            if (parameters.TryGetValue(PARAMETER_WEIGHTING_EXPRESSION, out var weightingExpressionObject) && weightingExpressionObject != null && !string.IsNullOrEmpty(weightingExpressionObject.ToString()))
            {
                weightingExpression = weightingExpressionObject.ToString();
            }

            if (parameters.TryGetValue(PARAMETER_SELECTION, out var comp) && comp != null)
            {
                // Serialized as compact JSON, with camel casing and rounding switched off.
                settings.Comparison =
                    comp.ToJson(formatting: Formatting.None,
                        camelCase: false, rounding: false);
            }

            if (parameters.TryGetValue(PARAMETER_FILTER, out var filter) && filter != null)
            {
                settings.Filter =
                    filter.ToJson(formatting: Formatting.None,
                        camelCase: false, rounding: false);
            }

            // Column types depend on weighting: weighted sums need Decimal, while plain counts use
            // NonDecimalNumeric.
            var result = new SimpleDataTable("RootCauses");
            result.AddColumn(COLUMN_TYPE, ColumnDataType.Text);
            result.AddColumn(COLUMN_NAME, ColumnDataType.Text);
            // Uses the enum's default type, because this one column holds values of every analysed
            // attribute.
            result.AddColumn(COLUMN_VALUE, default(ColumnDataType));
            result.AddColumn(COLUMN_TOTAL, ColumnDataType.NonDecimalNumeric);
            result.AddColumn(COLUMN_SELECTED, weightingExpression != null ?
                ColumnDataType.Decimal : ColumnDataType.NonDecimalNumeric);
            result.AddColumn(COLUMN_COMPARED, weightingExpression != null ?
                ColumnDataType.Decimal : ColumnDataType.NonDecimalNumeric);
            result.AddColumn(COLUMN_CONTRIBUTION, weightingExpression != null ?
                ColumnDataType.Decimal : ColumnDataType.NonDecimalNumeric, order: ColumnSortMode.Descending);
            // Percentages are stored as fractions, such as 0.2, and flagged as percentages with no
            // fraction digits.
            result.AddColumn(COLUMN_CONTRIBUTION_PERCENTAGE, ColumnDataType.Decimal, fractionDigits: 0, isPercentage: true);
            result.AddColumn(COLUMN_DIFFERENCE_PERCENTAGE, ColumnDataType.Decimal, fractionDigits: 0, isPercentage: true);
            result.AddColumn(COLUMN_SELECTED_PERCENTAGE, ColumnDataType.Decimal, fractionDigits: 0, isPercentage: true);
            // These columns pair with the three extra entries that only weighted rows have;
            // unweighted rows carry ten entries.
            if (weightingExpression != null)
            {
                result.AddColumn(COLUMN_WBC_SELECTED, ColumnDataType.Decimal);
                result.AddColumn(COLUMN_WBC_COMPARED, ColumnDataType.Decimal);
                result.AddColumn(COLUMN_WBC_TOTAL_WEIGHT, ColumnDataType.Decimal);
            }
            return CorrelationAnalysis(context, settings2, caseAttributes, weightingExpression, settings,
                result);
        }

        /// <summary>
        /// Resolves the requested names to the event log's attribute types and to their positions
        /// in each case's value array, then runs the inner analysis on the result table.
        /// </summary>
        private static SimpleDataTable CorrelationAnalysis(
            EventLogCalculationContext context,
            AnalysisSettings settings,
            List<string> caseAttributes,
            string weightingExpression,
            IDictionary<string, string> parameters,
            SimpleDataTable result)
        {

            var eventLog = context.EventLog;
            AttributeType[] caseAttributeTypes;
            using (var debugTimer = new DebugTimer(ctxt: nameof(CorrelationAnalysis)))
            {
                if (caseAttributes != null)
                {
                    //parameter was given, check if exists
                    //Remove all found attribute names, so if after
                    //this operation there exist attribute names, they were not found -> error
                    if (!caseAttributes.Any())
                    {
                        // An empty list of requested attributes returns the table with its columns
                        // but no rows.
                        return result;
                    }
                    // Matching names are removed from caseAttributes as they are found, so
                    // afterwards the list holds only unknown names. Only the first attribute type
                    // with a given name is taken. A name listed twice leaves one copy behind, and
                    // that copy is then reported as not existing.
                    caseAttributeTypes = eventLog.CaseAttributeTypes
                        .Where(item =>
                        {
                            bool b = caseAttributes.Contains(item.Name);
                            if (b)
                            {
                                caseAttributes.Remove(item.Name);
                            }
                            return b;
                        }).ToArray();
                    if (caseAttributes.Any())
                    {
                        // Unknown names are quoted and comma separated, for example 'A', 'B',
                        // after the model's name and id.
                        string nonExistingAttributeNames = string.Join(", ", caseAttributes.Select(ca => "'" + ca + "'"));
                        throw UnsupportedOperation.Make("Not existing case attributes in the model " +
                            $"'{eventLog.ModelInformation.Name}' (Id: {eventLog.ModelInformation.Id}): " +
                            nonExistingAttributeNames);
                    }
                }
                else
                {
                    //create parameter of all
                    caseAttributeTypes = eventLog.CaseAttributeTypes.ToArray();
                }
                // Logs the elapsed time at timer-message level before the timer is disposed.
                ProgressHelper.AddMessage(level: ErrorCodes.TimerMessages, message:
                    $"In-memory: Initializing attribute values {debugTimer.GetElapsedTimeString()}.");
            }

            // Positions stay aligned with caseAttributeTypes by index. A type whose lookup yields
            // null maps to position 0 through GetValueOrDefault.
            var caseAttributeIndexes = caseAttributeTypes.Select(attribute =>
                eventLog.GetArrayIndexOfCaseAttribute(attribute.Id).GetValueOrDefault()).ToArray();

            // The inner method never replaces the table reference; it only adds rows to the table
            // and reorders them.
            CorrelationAnalysis(context, parameters, settings, caseAttributeTypes, caseAttributeIndexes,
                weightingExpression, ref result);

            return result;
        }

        /// <summary>
        /// Derives the compared event logs and optionally attaches a weight to each case. It then
        /// tallies attribute values in parallel and turns the merged tallies into rows of the
        /// result.
        /// </summary>
        private static void CorrelationAnalysis(
            EventLogCalculationContext context,
            IDictionary<string, string> parameters,
            AnalysisSettings settings,
            AttributeType[] attributes,
            int[] indexes,
            string weightingExpression,
            ref SimpleDataTable result)
        {
            using(var debugTimer = new DebugTimer(ctxt: nameof(CorrelationAnalysis)))
            {
                var eventLog = context.EventLog;
                var isWeightedByValue = weightingExpression != null;
                // Prepares the case data before the comparison event logs are derived from this
                // log.
                eventLog.PreProcess(EventLog.PreProcessTypes.Cases);

                // eventLog becomes the filtered log of all cases to analyse, and eventLog2 the log
                // whose visible cases are treated as selected. Both are derived using the
                // Selection and Filter JSON carried in parameters.
                eventLog = eventLog.GetEventLogsForComparison(context.Core,
                    parameters,
                out EventLog eventLog2,
                forceSpecialHandling: false,
                EventLog.PreProcessTypes.FilterEventLog);
                //We are going to filter cases, so we might as well simply get rid of unnecessary cases already here
                var acceptedCases = eventLog.VisibleCaseIds;
                // Both sets act as case filters below. acceptedCases2 is also the selected-case
                // set that the comparison pass skips.
                var acceptedCases2 = eventLog2.VisibleCaseIds;
                IDictionary<long, object[]> caseAttributeValueDictionary;
                int weightedValueIndex;
                if (isWeightedByValue)
                {
                    var wAttEx = new CalculatedAttributeConfiguration { Expression = weightingExpression };
                    var preProcTypeForWeightingAttExpression = EventLog.PreProcessTypes.None;
                    // Collects the preprocessing that the weighting expression needs, so the new
                    // context prepares the log for it; the lambda supplies the text that names the
                    // expression.
                    preProcTypeForWeightingAttExpression |= BaseContext.GetPreProcessTypesForExpression(wAttEx.Expression,
                                    () => $"attribute expression of WeightingExpression: '{weightingExpression}'");
                    var cntx = BaseContext.Create(eventLog, typeof(EventLogCalculationContext),
                        null, context);
                    // Makes the calculation context apply the preprocessing gathered above.
                    cntx.DefaultPreProcessTypes = preProcTypeForWeightingAttExpression;

                    // weightedValues is indexed like eventLog.Cases.Keys, and the loop below
                    // relies on this to pair each weight with its case id.
                    var weightedValues = cntx.CalculateCaseAttribute(wAttEx);
                    //Extend the 2d array with the weighed values
                    var caseIds = eventLog.Cases.Keys.ToList();
                    // Builds a new dictionary rather than changing the event log's own arrays:
                    // each kept case gets a new array that holds its values with the weight
                    // appended.
                    caseAttributeValueDictionary = new Dictionary<long, object[]>();
                    for (int i = 0; i < caseIds.Count; i++)
                    {
                        var key = caseIds[i];
                        var wVal = weightedValues[i];
                        // A case whose weight is null is left out of the dictionary and dropped
                        // from both accepted sets. It then counts neither as selected nor as
                        // compared, and it lowers nCases and nSelCases.
                        if (wVal != null)
                        {
                            caseAttributeValueDictionary[key] = eventLog.CaseAttributeValueDictionary[key].Concat(
                                new object[] { Convert.ToDouble(wVal) }).ToArray();
                        }
                        else
                        {
                            //The weighting expression returned null, skip this case
                            acceptedCases.Remove(key);
                            acceptedCases2.Remove(key);
                        }
                    }
                    // The appended weight sits at the old array length. This index therefore
                    // expects each stored array to hold two entries more than there are case
                    // attribute types.
                    weightedValueIndex = eventLog.CaseAttributeTypes.Count() + 2;
                }
                else
                {
                    //No weighting expression
                    caseAttributeValueDictionary = eventLog.CaseAttributeValueDictionary;
                    // -1 marks that there is no weight entry. It is not read, because MergeAndLoop
                    // uses a weight of 1 per case when unweighted.
                    weightedValueIndex = -1;
                }

                // Both counts are taken after null-weight cases have been removed.
                var nCases = acceptedCases.Count;
                var nSelCases = acceptedCases2.Count;

                // Each segment is a slice of case-id and value-array pairs taken from the accepted
                // cases. The segment size argument comes from GetParallelTaskSize, using the case
                // count and the configured ParallelTaskSize.
                var parallelSegments = Selvano.Utils.Functions.CreateSegments(acceptedCases.ToDictionary(key => key, val => caseAttributeValueDictionary[val]), Selvano.Utils.Functions.GetParallelTaskSize(nCases, Settings.Default.ParallelTaskSize));
                var parallelSegmentsSelected = Selvano.Utils.Functions.CreateSegments(acceptedCases2.ToDictionary(key => key, val => caseAttributeValueDictionary[val]), Selvano.Utils.Functions.GetParallelTaskSize(nSelCases, Settings.Default.ParallelTaskSize));

                // Shared by the parallel workers below, so every Add happens under a lock on the
                // list.
                var taskResults = new List<TaskResultCaseAttribute>();

                using (var debugTimer2 = new DebugTimer("parallel", true, ctxt: nameof(CorrelationAnalysis)))
                {
                    // Selection pass. Each segment gets its own tally object, so the per-case
                    // updates need no locking. Selected cases add to the selected counts, the
                    // total counts and the selected weights.
                    parallelSegmentsSelected.ParallelForEach((segment) =>
                    {
                        var trl = new TaskResultCaseAttribute(isWeightedByValue, weightedValueIndex, indexes, attributes, acceptedCases2, true);
                        trl.ProcessSegment(segment);
                        lock (taskResults)
                        {
                            taskResults.Add(trl);
                        }
                    });

                    // Comparison pass over all accepted cases. Cases in acceptedCases2 are skipped
                    // inside ProcessSegment so they are not counted twice; the rest add to the
                    // total counts and the compared weights.
                    parallelSegments.ParallelForEach((segment) =>
                    {
                        var trl2 = new TaskResultCaseAttribute(isWeightedByValue, weightedValueIndex, indexes, attributes, acceptedCases2, false);
                        trl2.ProcessSegment(segment);
                        lock (taskResults)
                        {
                            taskResults.Add(trl2);
                        }
                    });
                    ProgressHelper.AddMessage(level: ErrorCodes.TimerMessages, message:
                        $"In-memory: FindRootCauses analysis parallel processing completed {debugTimer2.GetElapsedTimeString()}.");
                }

                // When no segment was processed at all, the table keeps its columns but gets no
                // rows.
                if (!taskResults.Any())
                {
                    return;
                }

                // Folds every partial tally into the first one, which then holds the sums over all
                // segments of both passes.
                var taskResult = taskResults[0];
                for (var taskIndex = 1; taskIndex < taskResults.Count; taskIndex++)
                {
                    taskResult.MergeFrom(taskResults[taskIndex]);
                }

                // When unweighted, each case adds 1, so these totals are the numbers of selected
                // cases and of compared cases.
                var totalSelWeight = taskResult.TotalSelWeight;
                var totalCmp = taskResult.TotalCmpWeight;
                var totalWeight = totalSelWeight + totalCmp;

                //for comparison's sake
                var pSelCasesInFilter = nCases == 0 ? 0 : (double)nSelCases / nCases;
                // Baseline shares over the whole filter: nSelCases over nCases for counts, and
                // selected weight over all weight when weighted. Each share falls back to 0 when
                // its divisor is 0.
                var pSelCaseWeightInFilter = totalWeight == 0 ? 0 : totalSelWeight / totalWeight;

                // Shared read-only fallback for per-attribute count tallies that are missing.
                var emptyDictionary = new Dictionary<object, long>();
                // Rows are sorted on this column; FindRootCauses always adds it, so the lookup has
                // a value.
                var orderColumnIndex = result.GetColumnIndex(COLUMN_CONTRIBUTION_PERCENTAGE).Value;

                // Called once per analysed attribute, together with its position. It returns one
                // row per distinct value seen, and null values form their own "(blank)" row.
                taskResult.ProcessAttributes(ref result, orderColumnIndex, settings, (attribute2, index) =>
                {
                    var rows = new List<object[]>();
                    var selCountRow = taskResult.SelectedAttributeCounts[index] ?? emptyDictionary;
                    var selWeightRow = taskResult.SelectedAttributeCountsWeighted[index] ?? new Dictionary<object, double>();
                    var caseCountRow = taskResult.AttributeCasesCounts[index] ?? emptyDictionary;
                    // Iterates the values seen in any tallied case, so a value found only among
                    // selected cases still gets a row.
                    caseCountRow.Keys.Each(value =>
                    {
                        if (isWeightedByValue)
                        {
                            if (!selWeightRow.TryGetValue(value, out var sWeight))
                            {
                                sWeight = 0;
                            }

                            // AttributeCountsWeighted holds only compared (non-selected) weight,
                            // so adding sWeight to it gives the value's total weight.
                            if (!(taskResult.AttributeCountsWeighted[index] ?? new Dictionary<object, double>())
                                .TryGetValue(value, out var cmpWeight))
                            {
                                cmpWeight = 0;
                            }
                            if (!(taskResult.AttributeCasesCounts[index] ?? emptyDictionary)
                                .TryGetValue(value, out var countRow))
                            {
                                countRow = 0;
                            }
                            if (!(taskResult.SelectedAttributeCounts[index] ?? emptyDictionary)
                                .TryGetValue(value, out var selCountRow2))
                            {
                                selCountRow2 = 0;
                            }

                            // countRow includes the selected cases, so the difference is the
                            // number of compared cases that have this value.
                            var countDiff = countRow - selCountRow2;
                            var totalWeight2 = sWeight + cmpWeight;
                            double pSelCaseWeightInGroup;
                            double wSelCaseWeightDiff;
                            // A value whose cases all weigh 0 gets zero shares, instead of causing
                            // a division by zero.
                            if (totalWeight2 == 0)
                            {
                                pSelCaseWeightInGroup = 0;
                                wSelCaseWeightDiff = 0;
                            }
                            else
                            {
                                pSelCaseWeightInGroup = sWeight / totalWeight2;
                                wSelCaseWeightDiff = pSelCaseWeightInGroup - pSelCaseWeightInFilter;
                            }
                            // Example: a selected weight of 300 and a compared weight of 700 give
                            // a baseline of 0.3. A value with sWeight 60 and cmpWeight 40 then has
                            // a total of 100, a group share of 0.6 and a difference of 0.3. Its
                            // contribution is 100 × 0.3 = 30, and its percentage is 30 / 300 =
                            // 0.1. A negative value means the value carries less selected weight
                            // than the baseline predicts.
                            var contribution = totalWeight2 * wSelCaseWeightDiff;
                            var contributionPercentage = totalSelWeight == 0 ? 0 : contribution / totalSelWeight;
                            // Thirteen entries, one per column in the order FindRootCauses added
                            // them. Selected and Compared hold case counts here, and the weights
                            // go to the last three columns.
                            rows.Add(
                            new object[]{
                                /* "Type" */ "CaseAttributeValue",
                                /* "Name" */ attribute2.Name,
                                /* "Value" */ value,
                                /* "Total" */ countRow,
                                /* "Selected" */ selCountRow2,
                                /* "Compared" */ countDiff,
                                /* "Contribution" */ contribution,
                                /* "ContributionPercentage" */ contributionPercentage,
                                /* "DifferencePercentage" */ wSelCaseWeightDiff,
                                /* "SelectedPercentage" */ pSelCaseWeightInGroup,
                                /* "SelectedWeight" */ sWeight,
                                /* "ComparedWeight" */ cmpWeight,
                                /* "TotalWeight" */ totalWeight2

                                });
                        }
                        else
                        {
                            if (!caseCountRow.TryGetValue(value, out var casesCount))
                            {
                                casesCount = 0;
                            }
                            if (!selCountRow.TryGetValue(value, out var selCount))
                            {
                                selCount = 0;
                            }
                            // Number of compared cases with this value, as the total count
                            // includes the selected ones.
                            var cmpCount = casesCount - selCount;

                            // casesCount is at least 1 for every key iterated, so this divisor is
                            // never zero.
                            var pSelCasesInGroup = (double)selCount / casesCount;
                            var pSelCaseDiffInGroup = pSelCasesInGroup - pSelCasesInFilter;
                            // Example: 200 accepted cases with 50 selected give a baseline of
                            // 0.25. A value found in 40 cases, 20 of them selected, has a share of
                            // 0.5 and a difference of 0.25. Its contribution is 40 × 0.25 = 10,
                            // meaning ten more selected cases than the baseline predicts, and its
                            // percentage is 10 / 50 = 0.2.
                            var contribution = casesCount * pSelCaseDiffInGroup;
                            var contributionPercentage = nSelCases == 0 ? 0 : contribution / nSelCases;
                            // Ten entries, matching the columns of the unweighted table.
                            rows.Add(new object[]{
                                /* "Type" */ "CaseAttributeValue",
                                /* "Name" */ attribute2.Name,
                                /* "Value" */ value,
                                /* "Total" */ casesCount,
                                /* "Selected" */ selCount,
                                /* "Compared" */ cmpCount,
                                /* "Contribution" */ contribution,
                                /* "ContributionPercentage" */ contributionPercentage,
                                /* "DifferencePercentage" */ pSelCaseDiffInGroup,
                                /* "SelectedPercentage" */ pSelCasesInGroup
                            });
                        }
                    });
                    return rows;
                });
            }
        }

        /// <summary>
        ///     Calculates the contribution to the result of comparing the selected cases with all cases, by
        ///     case attribute values.
        ///     A case attribute must have already been defined for the event log before using this method.
        /// </summary>
        private class TaskResult
        {
            /// <summary>
            ///     The weighted amount of cases having some amount of one case attribute type
            /// </summary>
            public readonly Dictionary<object, double>[] AttributeCountsWeighted;

            /// <summary>
            ///     The number of cases having some amount of one case attribute type.
            /// </summary>
            public readonly Dictionary<object, long>[] AttributeCasesCounts;

            /// <summary>
            ///     The case attributes from which a root cause search is made
            /// </summary>
            protected readonly AttributeType[] Attributes;

            /// <summary>
            ///     Is weighted by value rather than by the number of cases
            /// </summary>
            protected readonly bool IsWeightedByValue;

            /// <summary>
            ///     The indexes of <see cref="Attributes"/> in the attribute value arrays
            /// </summary>
            protected readonly int[] Indexes;

            /// <summary>
            ///     Index of the casevalue, which is used to determine the weight of a case (may be
            ///     interactively defined)
            /// </summary>
            protected readonly long? WeightedValueAttributeIndex;

            /// <summary>
            ///     Constructor
            /// </summary>
            /// <param name="weightedValueAttributeIndex">
            ///     Index of the casevalue, which is used to determine the weight of a case (may be
            ///     interactively defined)
            /// </param>
            protected TaskResult(bool isWeightedByValue, long? weightedValueAttributeIndex,
                int[] indexes, AttributeType[] attributes)
            {
                // Creates one dictionary per analysed attribute, keyed by attribute value.
                // Compared weights are created only in weighted mode and stay null otherwise,
                // which is why every use of them checks IsWeightedByValue.
                IsWeightedByValue = isWeightedByValue;
                WeightedValueAttributeIndex = weightedValueAttributeIndex;
                Indexes = indexes;
                Attributes = attributes;

                var nAttributes = attributes.Length;
                AttributeCasesCounts = new Dictionary<object, long>[nAttributes];
                for (int index = 0; index < nAttributes; index++)
                {
                    AttributeCasesCounts[index] = new Dictionary<object, long>();
                }

                if(IsWeightedByValue)
                {
                    AttributeCountsWeighted = new Dictionary<object, double>[nAttributes];
                    for (int index = 0; index < nAttributes; index++)
                    {
                        AttributeCountsWeighted[index] = new Dictionary<object, double>();
                    }
                }
            }

            /// <summary>
            ///     Merge task results
            /// </summary>
            internal virtual void MergeFrom(TaskResult other)
            {
                // Adds the other tally into this one key by key. Positions are matched by index,
                // so both tallies must be built for the same attribute list.
                if(IsWeightedByValue)
                {
                    other.AttributeCountsWeighted.Each((otherValues, index) =>
                    {
                        var myValues = AttributeCountsWeighted[index];
                        otherValues.Each(val =>
                        {
                            if (!myValues.TryGetValue(val.Key, out var current))
                            {
                                current = 0;
                            }
                            myValues[val.Key] = current + val.Value;
                        });
                    });
                }

                other.AttributeCasesCounts.Each((otherValues, index) =>
                {
                    var myValues = AttributeCasesCounts[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var current))
                        {
                            current = 0;
                        }
                        myValues[val.Key] = current + val.Value;
                    });
                });
            }

            /// <summary>
            /// Appends the callback's rows for every attribute, in the order of Attributes, to any
            /// rows already in the table. It then sorts all rows by the order column, descending,
            /// and breaks ties by attribute name and then by the value's text, with null values
            /// sorting as empty text. Finally it trims the rows.
            /// </summary>
            internal void ProcessAttributes(ref SimpleDataTable result, int orderColumnIndex,
                AnalysisSettings settings,
                /*attribute2, index, rows*/ Func<AttributeType, int, List<object[]>> process)
            {
                var rows = result.Rows;
                Attributes.Each((attribute, index) =>
                {
                    foreach (var row in process(attribute, index))
                    {
                        rows.Add(row);
                    }
                });

                var nameColumnIndex = result.GetColumnIndex(COLUMN_NAME).Value;
                var valueColumnIndex = result.GetColumnIndex(COLUMN_VALUE).Value;

                result.Rows = result.Rows
                    .OrderByDescending(row => Convert.ToDouble(row[orderColumnIndex]))
                    .ThenBy(row => (string)row[nameColumnIndex])
                    .ThenBy(row => row[valueColumnIndex]?.ToString() ?? "")
                    .ToList();

                // Trimming after sorting keeps the values with the highest and the lowest
                // contribution.
                LimitResultRows(result, settings);
            }
        }

        /// <summary>
        ///     Calculates the contribution to the result of comparing the selected cases with all cases, by
        ///     case attribute values.
        ///     A case attribute must have already been defined for the event log before using this method.
        /// </summary>
        private class TaskResultCaseAttribute : TaskResult
        {
            /// <summary>
            ///     The number of selected cases having some amount of one case attribute type.
            /// </summary>
            public readonly Dictionary<object, long>[] SelectedAttributeCounts;

            /// <summary>
            ///     The weighted amount of selected cases having some amount of one case attribute type
            /// </summary>
            public readonly Dictionary<object, double>[] SelectedAttributeCountsWeighted;

            /// <summary>
            ///     Weighted total amount of selected cases
            /// </summary>
            public double TotalSelWeight;

            /// <summary>
            ///     Weighted total amount of compared cases
            /// </summary>
            public double TotalCmpWeight;

            /// <summary>
            /// Cases counted as selected; the comparison pass skips them.
            /// </summary>
            private readonly HashSet<long> _selectedCases;

            /// <summary>
            /// True for tallies from the selection pass, false for tallies from the comparison
            /// pass.
            /// </summary>
            private readonly bool _isSelection;

            /// <summary>
            ///     Constructor
            /// </summary>
            /// <param name="weightedValueAttributeIndex">
            ///     Index of the casevalue, which is used to determine the weight of a case (may be
            ///     interactively defined)
            /// </param>
            /// <param name="selectedCases">
            ///     the selected cases
            /// </param>
            public TaskResultCaseAttribute(bool isWeightedByValue,
                long? weightedValueAttributeIndex, int[] indexes, AttributeType[] attributes,
                HashSet<long> selectedCases = null,
                bool isSelection = false) : base(isWeightedByValue, weightedValueAttributeIndex, indexes, attributes)
            {
                _selectedCases = selectedCases;
                _isSelection = isSelection;

                // Selected tallies are created for every attribute in both modes, so tallies from
                // both passes can be merged into each other.
                var nAttributes = attributes.Length;
                SelectedAttributeCounts = new Dictionary<object, long>[nAttributes];
                SelectedAttributeCountsWeighted = new Dictionary<object, double>[nAttributes];
                for (int index = 0; index < nAttributes; index++)
                {
                    SelectedAttributeCounts[index] = new Dictionary<object, long>();
                    SelectedAttributeCountsWeighted[index] = new Dictionary<object, double>();
                }
            }

            /// <summary>
            /// Feeds each case of one segment into the tallies and adds its weight to the matching
            /// total. Each instance is used by a single worker, so the plain += on the totals is
            /// not shared between threads.
            /// </summary>
            internal void ProcessSegment(IEnumerable<KeyValuePair<long, object[]>> segment)
            {
                if (_isSelection)
                {
                    segment.Each(c =>
                    {
                        TotalSelWeight += MergeAndLoop(c.Value, SelectedAttributeCountsWeighted, true);
                    });
                }
                else
                {
                    segment.Each(c =>
                    {
                        // The comparison pass needs _selectedCases to be set, since Contains is
                        // called on it.
                        if (_selectedCases.Contains(c.Key))
                        {
                            //Skip selected cases since we are comparing these to all cases
                            return;
                        }
                        TotalCmpWeight += MergeAndLoop(c.Value, AttributeCountsWeighted, false);
                    });
                }
            }

            /// <summary>
            /// Merges the base tallies, the selected tallies and both totals. The cast throws for
            /// any other TaskResult type, so only instances of this class can be merged.
            /// </summary>
            internal override void MergeFrom(TaskResult otherTr)
            {
                base.MergeFrom(otherTr);
                var other = (TaskResultCaseAttribute)otherTr;

                other.SelectedAttributeCounts.Each((otherValues, index) =>
                {
                    var myValues = SelectedAttributeCounts[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var current))
                        {
                            current = 0;
                        }
                        myValues[val.Key] = current + val.Value;
                    });
                });

                other.SelectedAttributeCountsWeighted.Each((otherValues, index) =>
                {
                    var myValues = SelectedAttributeCountsWeighted[index];
                    otherValues.Each(val =>
                    {
                        if (!myValues.TryGetValue(val.Key, out var current))
                        {
                            current = 0;
                        }
                        myValues[val.Key] = current + val.Value;
                    });
                });

                TotalCmpWeight += other.TotalCmpWeight;
                TotalSelWeight += other.TotalSelWeight;
            }

            /// <summary>
            /// Records one case. For each attribute it counts the case's value in the total tally,
            /// and also in the selected tally when selection is true. When weighted, it adds the
            /// case weight to that value in the given collection, which holds either selected or
            /// compared weights. It returns the weight, or 1 when unweighted, so the caller's
            /// running total becomes a case count.
            /// </summary>
            private double MergeAndLoop(object[] caseValues,
                    Dictionary<object, double>[] collection,
                    bool selection)
            {
                //Get weight
                var weight = IsWeightedByValue ?
                    (double)caseValues[WeightedValueAttributeIndex.Value] :
                    1;
                // Null attribute values are tallied under the text "(blank)", so they appear as a
                // value of their own.
                Attributes.Each((attribute, index) =>
                {
                    //Get the value of the case attribute
                    var attributeValue = caseValues[Indexes[index]] ?? "(blank)";

                    //Save into selected, if so desired
                    if (selection)
                    {
                        var selCol = SelectedAttributeCounts[index];
                        selCol[attributeValue] = selCol.TryGetValue(attributeValue, out var cnt) ?
                            cnt + 1 :
                            1;
                    }

                    //Save into total
                    var fullCol = AttributeCasesCounts[index];
                    fullCol[attributeValue] = fullCol.TryGetValue(attributeValue, out var cnt2) ?
                        cnt2 + 1 :
                        1;

                    // The collection is read only in weighted mode, because the compared-weight
                    // tallies are null otherwise.
                    if (IsWeightedByValue)
                    {
                        var fullCol2 = collection[index];
                        fullCol2[attributeValue] = fullCol2.TryGetValue(attributeValue, out var cnt3) ?
                            cnt3 + weight :
                            weight;
                    }
                });
                return weight;
            }
        }
    }
}
