/*
 * Builds and reshapes the rows of a KPI analysis result held in a SimpleDataTable.
 * InitializeAnalysisColumns lays out the columns: visible dimensions first, then values, with
 * Pivot and Dynamic values widening to one column per value dimension. It records each column
 * index on its dimension or value. CreateAnalysisResultRows then fills one row per dimension root,
 * each in its own child context. Delayed values stay null until the delayed passes find each row's
 * root through a dictionary keyed by the row array and write the cells at the recorded indexes.
 * Pivot keys are gathered from all roots under a lock and can be sorted. Other methods filter rows
 * by criteria, cut them to a window with an optional aggregated others row, reorder columns by
 * name and drop hidden columns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Accord.Statistics;
using LazyCache;
using log4net;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Context
{
    public abstract partial class BaseContext : IEvaluator, DistributedSqlConnection.IUserContext
    {
        /// <summary>
        /// Returns the same table untouched when Criteria is null, empty or whitespace. Otherwise
        /// it evaluates the criteria against the result table and returns the table that
        /// DataFrameCalculationContext.FilterRows builds.
        /// </summary>
        private SimpleDataTable FilterAnalysisRows(AnalysisConfiguration configuration, SimpleDataTable result)
        {
            if (string.IsNullOrWhiteSpace(configuration.Criteria))
            {
                return result;
            }
            ProgressHelper.AddMessage($"Filtering {result.Rows.Count} KPI result rows", ErrorCode.Notification,
                nameof(FilterAnalysisRows));
            // The child context has the result table as its root object, so the criteria
            // expression is evaluated against the table rather than against this context's root.
            var context = CreateChildContextForPrimitiveObject(result);
            // The new visitor is attached before CreateExpression is called with it, so both
            // parsing and filtering go through the child context.
            context.Visitor = new EvaluationVisitor(context, true);
            var criteriaExpression = CreateExpression(configuration.Criteria, context.Visitor);
            return DataFrameCalculationContext.FilterRows(context, criteriaExpression.ParsedExpression.Root);
        }

        /// <summary>
        /// Replaces Rows with a window of rows and does nothing when FirstRow and MaximumRowCount
        /// are both null. Example: with 10 rows, FirstRow 2 and MaximumRowCount 5, skipping leaves
        /// 8 rows and the first 5 of them are kept. With AggregateOthers the first 4 are kept and a
        /// fifth row aggregates the remaining 4.
        /// </summary>
        private void TruncateResultRows(AnalysisConfiguration configuration, SimpleDataTable result)
        {
            if (configuration.FirstRow != null || configuration.MaximumRowCount != null)
            {
                // This is a lifted nullable comparison: a null FirstRow compares as false, so only
                // a set negative value throws.
                if (configuration.FirstRow < 0)
                {
                    throw new CalculationException(
                        $"FirstRow cannot be negative: {configuration.FirstRow}", ExceptionCodes.CalculationException);
                }
                ProgressHelper.AddMessage(
                    $"Applying first row {configuration.FirstRow?.ToString() ?? "<undefined>"} and maximum row count {configuration.MaximumRowCount?.ToString() ?? "<undefined>"} to KPI result",
                    ErrorCode.Notification, nameof(TruncateResultRows));
                var restRows = configuration.FirstRow == null
                    ? result.Rows
                    : result.Rows.Skip(configuration.FirstRow.Value);
                // The sequence is materialized only when it is not already an object[][].
                // Array.Copy below needs an array.
                var rowsArray = restRows as object[][] ?? restRows.ToArray();
                if (configuration.MaximumRowCount != null)
                {
                    var max = configuration.MaximumRowCount.Value;
                    // A row count at or below the maximum leaves the rows as they are, and no
                    // others row is added.
                    if (rowsArray.Length > max)
                    {
                        List<object> othersRow = null;
                        if (configuration.AggregateOthers == true)
                        {
                            // One slot is kept back for the others row. All rows from index max
                            // onwards, including the one that no longer fits, are aggregated into
                            // it.
                            max--;
                            var restRows2 = new object[rowsArray.Length - max][];
                            Array.Copy(rowsArray, max, restRows2, 0, restRows2.Length);
                            othersRow = new List<object>();
                            var counter = 0;
                            // The counter walks the columns in the same order
                            // InitializeAnalysisColumns creates them, so every aggregation
                            // expression reads its own column. A Pivot or Dynamic value covers as
                            // many columns as it has value dimensions.
                            configuration.Dimensions?.Where(item => !item.IsHidden).Each(dim =>
                            {
                                AddOthersValue(dim.AggregationExpression, restRows2, counter, othersRow);
                                counter++;
                            });
                            configuration.Values?.Each(dim =>
                            {
                                var width = dim.Type == ValueType.Pivot || dim.Type == ValueType.Dynamic
                                    ? dim.ValueDimensions.Count()
                                    : 1;
                                for (var i = 0; i < width; i++)
                                {
                                    AddOthersValue(dim.AggregationExpression, restRows2, counter, othersRow);
                                    counter++;
                                }
                            });
                        }

                        // The array is one longer than max only when an others row was built, and
                        // that row goes in the last slot.
                        var newRows = new object[max + (othersRow == null ? 0 : 1)][];
                        Array.Copy(rowsArray, 0, newRows, 0, max);
                        if (othersRow != null)
                        {
                            newRows[newRows.Length - 1] = othersRow.ToArray();
                        }

                        rowsArray = newRows;
                    }
                }

                // Rows is assigned even when no trimming happened, so after this call it holds an
                // array.
                result.Rows = rowsArray;
            }
        }

        /// <summary>
        /// Evaluates the aggregation expression with the column of remaining rows as the root
        /// object. A blank expression adds a null cell, so the others row still gets one entry per
        /// column and stays aligned.
        /// </summary>
        private void AddOthersValue(string expression, object[][] restRows, int columnId,
            List<object> othersRow)
        {
            var val = (object) null;
            if (!string.IsNullOrWhiteSpace(expression))
            {
                var column = GetColumn(restRows, columnId);
                var columnContext = CreateChildContextForPrimitiveObject(column);
                val = columnContext.EvaluateExpression(expression);
            }

            othersRow.Add(val);
        }

        /// <summary>
        /// Rows that are too short to have the wanted column leave the default value in that slot
        /// instead of throwing. Example: rows [a, b] and [c] with column 1 give [b, null].
        /// </summary>
        private static T[] GetColumn<T>(T[][] jaggedArray, int wantedColumn)
        {
            var result = new T[jaggedArray.Length];
            for (var rowNum = 0; rowNum < jaggedArray.Length; rowNum++)
            {
                var thisRow = jaggedArray[rowNum];
                if (wantedColumn < thisRow.Length)
                {
                    result[rowNum] = thisRow[wantedColumn];
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the table with only the named columns, in the listed order. A name that
        /// GetColumnIndex resolves to null produces a column of null cells.
        /// </summary>
        private static void ApplyColumnOrdering(AnalysisConfiguration configuration, SimpleDataTable result)
        {
            if (configuration.ColumnOrdering == null)
                return;
            // The old rows are captured first because Rows is replaced next and the new rows are
            // built from the old ones.
            var rows = result.Rows;
            var colIndexes = configuration.ColumnOrdering
                .Select(colName => result.GetColumnIndex(colName)).ToArray();
            result.Rows = new List<object[]>(rows.Count);
            result.Columns = new SimpleDataTable.ColumnCollection();
            // Columns are re-added with sort mode None and false flags, so settings on the
            // previous columns are not carried over.
            configuration.ColumnOrdering.Each(colName => result.AddColumn(colName, ColumnSortMode.None, false, false, false));
            rows.Each(origRow =>
            {
                var row = colIndexes.Select(colIndex => colIndex != null ? origRow[colIndex.Value] : null).ToArray();
                result.Rows.Add(row);
            });
        }

        /// <summary>
        /// Keeps only columns whose HiddenColumn flag is unset, and leaves the table untouched when
        /// no column is hidden. Example: with columns A, B (hidden) and C, the kept indexes are [0,
        /// 2], so row [1, 2, 3] becomes [1, 3].
        /// </summary>
        private static void RemoveHiddenColumns(SimpleDataTable result)
        {
            var nonHiddenIndexes = result.Columns.Select((col, index) =>
            {
                if (col.HiddenColumn)
                {
                    return (int?) null;
                }
                else
                {
                    return index;
                }
            }).Where(x => x != null).Select(x => x.Value).ToArray();
            if (nonHiddenIndexes.Length != result.Columns.Count)
            {
                var rows = new List<object[]>(result.Rows.Count);
                var newCols = new SimpleDataTable.ColumnCollection();
                newCols.AddRange(result.Columns.Where(x => !x.HiddenColumn));
                result.Columns = newCols;
                foreach (var row in result.Rows)
                {
                    var newRow = new object[nonHiddenIndexes.Length];
                    for (var j = 0; j < nonHiddenIndexes.Length; j++)
                    {
                        newRow[j] = row[nonHiddenIndexes[j]];
                    }

                    rows.Add(newRow);
                }

                result.Rows = rows;
            }
        }

        /// <summary>
        /// Fills one row per dimension root. Each worker writes to the slot given by its index, so
        /// row order follows the order of dimensionForRoots no matter which worker finishes first.
        /// </summary>
        private void CreateAnalysisResultRows(
            ICollection<KeyValuePair<object, ObjectsInDimensions>> dimensionForRoots,
            BaseContext dimensionRootContext, SimpleDataTable result, AnalysisConfiguration configuration)
        {
            ProgressHelper.AddMessage(
                $"{MethodBase.GetCurrentMethod().GetMethodNameForLogging()}",
                $"Creating {dimensionForRoots.Count} KPI result rows with {result.Columns.Count} columns.",
                ErrorCode.Notification, true);
            // The row init expression is parsed once and stored through the setter into
            // ParsedRowInitExpression. It is then evaluated in every row context for its effects,
            // and its result is discarded.
            var rowInitExpression = string.IsNullOrEmpty(configuration.RowInitExpression)
                ? null
                : dimensionRootContext.GetParsedExpression(configuration.RowInitExpression,
                    configuration.ParsedRowInitExpression,
                    expr => configuration.ParsedRowInitExpression = expr, new EvaluationVisitor(dimensionRootContext, true));
            var rows = new object[dimensionForRoots.Count][];
            ParallelForEach(dimensionForRoots, (dim, index) =>
            {
                var dimensionContext = CreateDimensionContextForCalculation(dimensionRootContext, configuration, dim);
                if (rowInitExpression != null)
                {
                    dimensionContext.EvaluateExpression(rowInitExpression);
                }

                // Hidden dimensions are skipped so the row cells line up with the visible
                // dimension columns created by InitializeAnalysisColumns.
                var dimensions = dim.Value.Dimensions?.Where(d => !d.DimensionConfiguration.IsHidden)
                    .ToArray();
                // When a dimension has an OrderingValue, the cell holds the whole dimension object
                // instead of only its Value, so that object stays available to later steps.
                var dimensionColumns = dimensions == null
                    ? null
                    : dimensions.Select(item =>
                        item.OrderingValue != null
                            ? (object) item
                            : item.Value).ToArray();
                var items = dimensionColumns == null
                    ? GenerateValueColumns(configuration, dimensionContext, dim).ToArray()
                    : dimensionColumns.Concat(GenerateValueColumns(configuration, dimensionContext, dim)).ToArray();
                rows[index] = items;
            });
            result.Rows = rows;
        }

        /// <summary>
        /// Without configured dimensions, the context is rooted at the first object of the group.
        /// With dimensions, it is rooted at an array of all objects in the group, and the boolean
        /// arguments differ between the two cases.
        /// </summary>
        private static BaseContext CreateDimensionContextForCalculation(BaseContext dimensionRootContext,
            AnalysisConfiguration configuration, KeyValuePair<object, ObjectsInDimensions> dim)
        {
            return configuration.Dimensions == null
                ? dimensionRootContext.CreateChildContextForParallelExecution(dim.Value.Value.First(), null, true, true)
                : dimensionRootContext.CreateChildContextForParallelExecution(dim.Value.Value.ToArray(), null, false, true);
        }

        /// <summary>
        /// Fills the cells of dimensions marked for delayed evaluation, writing each value at the
        /// ColumnIndex recorded when the columns were laid out. Arrays use reference equality as
        /// dictionary keys, so only row arrays that are themselves keys in rowToRoot are updated,
        /// and any other row is skipped.
        /// </summary>
        private void DelayedCalculateColumns(SimpleDataTable result,
            Dictionary<object[], KeyValuePair<object, ObjectsInDimensions>> rowToRoot, BaseContext dimensionRootContext,
            AnalysisConfiguration configuration)
        {
            ProgressHelper.AddMessage($"Delayed calculating dimension values for {result.Rows.Count} KPI result rows",
                ErrorCode.Notification, nameof(DelayedCalculateColumns));
            ParallelForEach(result.Rows, row =>
            {
                if (!rowToRoot.TryGetValue(row, out var dim))
                    return;
                var dimensionContext = CreateDimensionContextForCalculation(dimensionRootContext, configuration, dim);
                // All delayed dimensions of a row are evaluated in the same context, one after
                // another.
                foreach (var dimension in configuration.DimensionsWithDelayedEvaluation)
                {
                    var val = dimensionContext.EvaluateExpression(dimensionContext.GetParsedExpression(
                        dimension.ValueExpression, dimension.ParsedValueExpression,
                        expr => dimension.ParsedExpression = expr));
                    row[dimension.ColumnIndex] = val;
                }
            });
        }

        /// <summary>
        /// Fills the cells of values marked for delayed evaluation that were left null when the
        /// rows were built. Rows are matched to their roots through rowToRoot by reference, just as
        /// in DelayedCalculateColumns.
        /// </summary>
        private void DelayedCalculateValues(SimpleDataTable result,
            Dictionary<object[], KeyValuePair<object, ObjectsInDimensions>> rowToRoot, BaseContext dimensionRootContext,
            AnalysisConfiguration configuration)
        {
            ProgressHelper.AddMessage($"Delayed calculating values for {result.Rows.Count} KPI result rows",
                ErrorCode.Notification, nameof(DelayedCalculateValues));
            ParallelForEach(result.Rows, row =>
            {
                if (!rowToRoot.TryGetValue(row, out var dim))
                    return;
                var dimensionContext = CreateDimensionContextForCalculation(dimensionRootContext, configuration, dim);
                foreach (var value in configuration.ValuesWithDelayedEvaluation)
                {
                    // Only the first element GenerateColumnValue yields is stored, so each delayed
                    // value fills exactly one cell at its ColumnIndex.
                    row[value.ColumnIndex] = GenerateColumnValue(dimensionContext, dim, value).FirstOrDefault();
                }
            });
        }

        /// <summary>
        /// Concatenates the cells of all values in configuration order. A delayed value adds a
        /// single null placeholder, and a null Values list gives an empty sequence.
        /// </summary>
        private static IEnumerable<object> GenerateValueColumns(AnalysisConfiguration configuration,
            BaseContext dimensionContext, KeyValuePair<object, ObjectsInDimensions> dim)
        {
            return configuration.Values?.SelectMany(value => value.DelayEvaluation
                    ? ExtensionMethods.Yield<object>(null)
                    : GenerateColumnValue(dimensionContext, dim, value)) ??
                   Enumerable.Empty<object>();
        }

        /// <summary>
        /// Returns the cells for one value in one row context. Any exception is wrapped together
        /// with a description that names the value.
        /// </summary>
        private static IEnumerable<object> GenerateColumnValue(BaseContext dimensionContext,
            KeyValuePair<object, ObjectsInDimensions> dim, Value value)
        {
            return CalculationException.WrapException<IEnumerable<object>>(() =>
            {
                switch (value.Type)
                {
                    // A value type without its own case gives a single false cell.
                    default:
                        return new object[] {false};
                    case ValueType.Single:
                    case ValueType.FirstRootObject:
                        // Single and FirstRootObject give one cell. The parsed expression is
                        // stored on the value by the setter, so later rows can reuse it.
                        var result = dimensionContext.EvaluateExpression(dimensionContext.GetParsedExpression(value.Expression,
                            value.ParsedExpression,
                            expr => value.ParsedExpression = expr));
                        return new[] {result};
                    case ValueType.Pivot:
                        var results = new List<object>();
                        // The value dimension expression is evaluated with the current
                        // ValueDimensions array as root. Its result replaces ValueDimensions, and
                        // a result that is not an array becomes an empty array.
                        if (value.ValueDimensionExpression != null)
                        {
                            var dimensionsContext = dimensionContext.CreateChildContext(typeof(GenericCalculationContext), true);
                            dimensionsContext.Root = value.ValueDimensions.ToArray();
                            dimensionsContext.Visitor = new EvaluationVisitor(dimensionsContext, true);
                            var valueDimensionsFromExpression =
                                dimensionsContext.EvaluateExpression(
                                    dimensionContext.GetParsedExpression(value.ValueDimensionExpression,
                                        value.ParsedValueDimensionExpression,
                                        expr => value.ParsedValueDimensionExpression = expr));
                            var valueDimensionsArrayFromExpression = Selvano.Utils.Calc.Functions.GetContextArray(valueDimensionsFromExpression);
                            value.ValueDimensions = valueDimensionsArrayFromExpression ?? new object[0];
                        }

                        // Each value dimension yields one null cell, matching the width that
                        // InitializeAnalysisColumns gave this Pivot value.
                        foreach (var valueDimension in value.ValueDimensions)
                        {
                            var nameExpression = dimensionContext.GetParsedExpression(value.NameExpression, value.ParsedNameExpression,
                                expr => value.ParsedNameExpression = expr);
                            string name;
                            if (string.IsNullOrEmpty(value.NameExpression))
                            {
                                // Without a name expression, the dimension is formatted with the
                                // invariant culture, so 2.5 becomes "2.5" whatever the current
                                // culture is.
                                name = Convert.ToString(valueDimension, CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                var nameContext = dimensionContext.CreateChildContextForPrimitiveObject(valueDimension);
                                nameContext.Root = valueDimension;
                                name = nameContext.EvaluateExpression(nameExpression).ToString();
                            }
                            results.Add(null);
                        }

                        return results;
                    case ValueType.Dynamic:
                        ProgressHelper.AddMessage(MethodBase.GetCurrentMethod().GetMethodNameForLogging(),
                            "Initializing columns for value " + value.Name,
                            ErrorCode.Notification, true);
                        var valueDimensions = dimensionContext.EvaluateExpression(
                            dimensionContext.GetParsedExpression(value.ValueDimensionExpression, value.ParsedValueDimensionExpression,
                                expr => value.ParsedValueDimensionExpression = expr));
                        var expressionForName = dimensionContext.GetParsedExpression(value.NameExpression,
                            value.ParsedNameExpression,
                            expr => value.ParsedNameExpression = expr);

                        var results2 = new List<object>();
                        // Each dimension in the evaluated result adds one null cell to this row.
                        foreach (var dimension in Selvano.Utils.Calc.Functions.ConvertToArray(valueDimensions, false, false))
                        {
                            // The shared ValueDimensions list only receives dimensions it does not
                            // hold yet, under a lock, because rows are evaluated in parallel.
                            lock (value.ValueDimensions)
                            {
                                if (!value.ValueDimensions.Contains(dimension))
                                    value.ValueDimensions.Add(dimension);
                            }
                            results2.Add(null);
                        }

                        return results2;
                }
            }, () => $"column value for value named \"{value.Name}\"");
        }

        /// <summary>
        /// Creates the result table and its columns, and records each dimension's and value's
        /// ColumnIndex. These indexes are what the delayed calculations later use to write their
        /// cells.
        /// </summary>
        private SimpleDataTable InitializeAnalysisColumns(AnalysisConfiguration configuration,
            BaseContext dimensionContext)
        {
            var functionName = MethodBase.GetCurrentMethod().GetMethodNameForLogging();
            ProgressHelper.AddMessage(functionName, "Initializing result columns", ErrorCode.Notification,
                true);
            var tbl = new SimpleDataTable(configuration.Name ?? "KPI Analysis");
            // The column order is: visible dimensions first, then value columns in configuration
            // order. Row building and aggregation of the others row depend on this order.
            // Each column's index is kept on its dimension or value, where the delayed
            // calculations write their cells.
            configuration.Dimensions?.Where(item => !item.IsHidden).Each(dim => { dim.ColumnIndex = tbl.Columns.Count; tbl.AddColumn(dim.Name); });

            if (configuration.Values != null)
                foreach (var value in configuration.Values)
                {
                    // The index is recorded before any column is added, so it points at the
                    // value's first column. A type that adds no columns leaves the next value with
                    // the same index.
                    value.ColumnIndex = tbl.Columns.Count;
                    CalculationException.WrapException(() =>
                        {
                            switch (value.Type)
                            {
                                default:
                                    break;
                                case ValueType.Single:
                                case ValueType.FirstRootObject:
                                    tbl.AddColumn(value.Name, ColumnSortMode.None, false, value.IsHidden);
                                    break;
                                case ValueType.Pivot:
                                    // As in GenerateColumnValue, the value dimension expression is
                                    // evaluated with the current ValueDimensions array as root. A
                                    // result that is not an array leaves an empty list, and then
                                    // no column is added.
                                    if (value.ValueDimensionExpression != null)
                                    {
                                        var dimensionsContext = dimensionContext.CreateChildContext(typeof(GenericCalculationContext), true);
                                        dimensionsContext.Root = value.ValueDimensions.ToArray();
                                        var valueDimensionsFromExpression =
                                            dimensionsContext.EvaluateExpression(
                                                GetParsedExpression(value.ValueDimensionExpression,
                                                    value.ParsedValueDimensionExpression,
                                                    expr => value.ParsedValueDimensionExpression = expr));
                                        var valueDimensionsArrayFromExpression =
                                            Selvano.Utils.Calc.Functions.GetContextArray(valueDimensionsFromExpression);
                                        value.ValueDimensions = valueDimensionsArrayFromExpression ?? new object[0];

                                    }

                                    foreach (var valueDimension in value.ValueDimensions)
                                    {
                                        var nameExpression = GetParsedExpression(value.NameExpression,
                                            value.ParsedNameExpression,
                                            expr => value.ParsedNameExpression = expr);
                                        string name;
                                        // A column name comes either from the invariant-culture
                                        // text of the dimension or from the name expression
                                        // evaluated with that dimension as root. Example:
                                        // dimension 2.5 with no NameExpression becomes a column
                                        // named "2.5".
                                        if (string.IsNullOrEmpty(value.NameExpression))
                                        {
                                            name = Convert.ToString(valueDimension, CultureInfo.InvariantCulture);
                                        }
                                        else
                                        {
                                            var nameContext = dimensionContext.CreateChildContextForPrimitiveObject(valueDimension);
                                            nameContext.Root = valueDimension;
                                            name = nameContext.EvaluateExpression(nameExpression).ToString();
                                        }
                                        tbl.AddColumn(name, ColumnSortMode.None, false, value.IsHidden);
                                    }

                                    break;
                                case ValueType.Dynamic:
                                    ProgressHelper.AddMessage(functionName,
                                        "Initializing columns for value " + value.Name,
                                        ErrorCode.Notification, true);
                                    // Here the value dimension expression is evaluated in this
                                    // context itself. Every dimension it yields is appended to
                                    // ValueDimensions and gets one column.
                                    var valueDimensions = EvaluateExpression(GetParsedExpression(
                                        value.ValueDimensionExpression, value.ParsedValueDimensionExpression,
                                        expr => value.ParsedValueDimensionExpression = expr));
                                    var expressionForName = GetParsedExpression(value.NameExpression,
                                        value.ParsedNameExpression,
                                        expr => value.ParsedNameExpression = expr);
                                    foreach (var dimension in Selvano.Utils.Calc.Functions.ConvertToArray(valueDimensions, false, false))
                                    {
                                        value.ValueDimensions.Add(dimension);
                                        string name;
                                        if (string.IsNullOrEmpty(value.NameExpression))
                                        {
                                            name = Convert.ToString(dimension, CultureInfo.InvariantCulture);
                                        }
                                        else
                                        {
                                            var nameContext = CreateChildContextForPrimitiveObject(dimension);
                                            nameContext.Root = dimension;
                                            name = nameContext.EvaluateExpression(expressionForName).ToString();
                                        }
                                        tbl.AddColumn(name, ColumnSortMode.None, false, value.IsHidden);
                                    }

                                    break;
                            }
                        }, () => $"columns for value named \"{value.Name}\"");
                }

            return tbl;
        }

        /// <summary>
        /// Values with more than one pivot key get their ValueDimensions replaced by the ordered
        /// keys. Values with zero or one key keep their ValueDimensions unchanged.
        /// </summary>
        private void SortPivotedValueDimensions(AnalysisConfiguration configuration)
        {
            if (configuration.Values == null)
                return;
            foreach (var val in configuration.Values)
            {
                if (val.PivotDimensions.Count <= 1)
                    continue;
                CalculationException.WrapException(() =>
                {
                    ProgressHelper.AddMessage($"Sorting pivot dimensions for dimension {val.Name}",
                        ErrorCode.Notification, nameof(SortPivotedValueDimensions));
                    var arr = val.PivotDimensions.Keys.ToArray();
                    var context = CreateChildContextForPrimitiveObject(arr);
                    // When no DimensionOrderExpression is set, "OrderByValue(_)" is evaluated over
                    // the array of pivot keys, which is the root of the child context.
                    var expressionName = string.IsNullOrEmpty(val.DimensionOrderExpression)
                        ? "OrderByValue(_)"
                        : val.DimensionOrderExpression;

                    var evaluation = context.EvaluateExpression(expressionName);
                    var array = Selvano.Utils.Calc.Functions.GetContextArray(evaluation);
                    val.ValueDimensions = array;
                }, () => $"pivoted dimension sorting for dimension named \"{val.Name}\"");
            }
        }

        /// <summary>
        /// For each Pivot value, evaluates its expression once per dimension root and collects the
        /// results into PivotDimensions, mapping each pivot key to the root keys that hold it and
        /// their value dimensions.
        /// </summary>
        private void InitializePivotedDimensionCounts(AnalysisConfiguration configuration,
            ICollection<KeyValuePair<object, ObjectsInDimensions>> dimensionForRoots,
            BaseContext dimensionRootContext)
        {
            if (configuration.Values == null)
                return;
            foreach (var value in configuration.Values)
            {
                if (value.Type != ValueType.Pivot)
                    continue;
                CalculationException.WrapException(() =>
                {
                    ProgressHelper.AddMessage($"Initializing pivot dimensions for dimension {value.Name ?? "<unnamed>"}",
                        ErrorCode.Notification, nameof(InitializePivotedDimensionCounts));
                    // The expression is parsed once, before the parallel loop, and the same parsed
                    // expression is reused for every root.
                    var valueExpression =
                        dimensionRootContext.GetParsedExpression(value.Expression, value.ParsedExpression,
                            expr => value.ParsedExpression = expr, new EvaluationVisitor(dimensionRootContext, true));
                    ParallelForEach(dimensionForRoots, dim =>
                    {
                        var dimensionContext = dimensionRootContext.CreateChildContextForParallelExecution(
                            configuration.Dimensions == null
                                ? dim.Value.Value.First()
                                : dim.Value.Value.ToArray(), null, configuration.Dimensions == null, false);
                        var parDims =
                            Selvano.Utils.Calc.Functions.GetContextArray(dimensionContext.EvaluateExpression(
                                valueExpression));
                        // PivotDimensions and its inner lists are shared by all parallel workers,
                        // so every update is made while holding the lock on dimensionForRoots.
                        lock (dimensionForRoots)
                        {
                            parDims.Each(pDim =>
                            {
                                var parDimArray = Selvano.Utils.Calc.Functions.GetContextArray(pDim);
                                object valueDimension;
                                // A result element that is an array counts as [key, value]: with
                                // one element, the value is the key itself. If GetContextArray
                                // gives null or an empty array, the element is the key and the
                                // root entry becomes the value. Example: [Q1, 10] for root R
                                // appends 10 to PivotDimensions[Q1][R].
                                if (parDimArray != null && parDimArray.Any())
                                {
                                    pDim = parDimArray[0];
                                    valueDimension = parDimArray.Length > 1
                                        ? parDimArray[1]
                                        : pDim;
                                }
                                else
                                {
                                    valueDimension = dim;
                                }
                                if (!value.PivotDimensions.TryGetValue(pDim, out var dict))
                                {
                                    dict = new Dictionary<object, ICollection<object>>();
                                    value.PivotDimensions[pDim] = dict;
                                }

                                // The same key under the same root appends to one list, so
                                // repeated results are all kept.
                                if (!dict.TryGetValue(dim.Key, out var c))
                                    dict[dim.Key] = c = new List<object>();
                                c.Add(valueDimension);
                            });
                        }
                    });
                }, () => $"pivoted dimension expression for dimension named \"{value.Name}\"");
            }
        }

        /// <summary>
        /// Passes the element count to the shared helper with a fixed second argument. Because the
        /// method is virtual, a derived context can override it and return another task size.
        /// </summary>
        public virtual int GetParallelTaskSize(int totalNumElements)
        {
            return Selvano.Utils.Functions.GetParallelTaskSize(totalNumElements, 1000000);
        }
    }
}
