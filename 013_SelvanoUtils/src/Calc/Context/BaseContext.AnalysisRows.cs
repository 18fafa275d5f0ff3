/*
 * Provides helpers for BaseContext that deserialize a value as JSON, sort the rows of a
 * SimpleDataTable by a list of orderings, evaluate a value column in a dimension context, and
 * describe a value column for messages. Both sort methods follow the same path. The first ordering
 * goes through AddSortColumn with OrderBy and OrderByDescending builders, each later ordering goes
 * through it with ThenBy builders, and the result is then materialized. Value column evaluation
 * switches on the value's type and caches parsed expressions on the Value through setter
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Selvano.Utils;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Base context for expression evaluation.
    /// </summary>
    public abstract partial class BaseContext : IEvaluator, DistributedSqlConnection.IUserContext
    {
        /// <summary>
        /// Convert the given value into an invariant string and deserialize it as JSON.
        /// </summary>
        private static object DeserializeJsonValue(BaseContext context, object obj)
        {
            var json = Convert.ToString(obj, CultureInfo.InvariantCulture);
            // Returns null without calling the deserializer when the conversion gives no string.
            if (json == null)
                return null;
            // The CustomJsonConverter is passed to the deserializer, so it takes part in building
            // the returned object.
            return JsonConvert.DeserializeObject<object>(json, new JsonConverter[] { new CustomJsonConverter() });
        }

        /// <summary>
        /// Sort the rows of the given table in parallel using the given ordering.
        /// The first ordering column starts the sort and the rest refine it in the same order as defined.
        /// </summary>
        private static object[][] SortRowsInParallel(SimpleDataTable result, IList<Order> ordering, bool[] isDimensionValueLookupArray)
        {
            // Starts as null and is passed by ref. The first call's builders ignore it and start
            // from result.Rows. An empty ordering list fails at ordering[0].
            OrderedParallelQuery<object[]> ordered = null;

            // AddSortColumn receives both the ascending and the descending builder. Each builder
            // sorts a parallel query over the rows by the sort value of the ordering's key.
            ordered = AddSortColumn(result, ordering[0], isDimensionValueLookupArray,
                                    ref ordered,
                                    (r, ordValueFunc) => Functions.AsLimitedParallel<object[]>(result.Rows, true).OrderBy(row => GetSortValue(ordValueFunc.Invoke(row))),
                                    (r, ordValueFunc) => Functions.AsLimitedParallel<object[]>(result.Rows, true).OrderByDescending(row => GetSortValue(ordValueFunc.Invoke(row))));
            // Later orderings extend the accumulated query with ThenBy, so earlier keys take
            // precedence. For example, [A ascending, B descending] sorts by A and breaks ties by B
            // descending.
            foreach (var o in ordering.Skip(1))
            {
                ordered = AddSortColumn(result, o, isDimensionValueLookupArray,
                                        ref ordered,
                                        (r, ordValueFunc) => r.ThenBy(row => GetSortValue(ordValueFunc.Invoke(row))),
                                        (r, ordValueFunc) => r.ThenByDescending(row => GetSortValue(ordValueFunc.Invoke(row))));
            }

            // The query is deferred, so the sort and its key functions only run here.
            return ordered.ToArray();
        }

        /// <summary>
        /// Sort the rows of the given table sequentially using the given ordering.
        /// The first ordering column starts the sort and the rest refine it in the same order as defined.
        /// </summary>
        private static object[][] SortRows(SimpleDataTable result, IList<Order> ordering, bool[] isDimensionValueLookupArray)
        {
            // Sequential counterpart of SortRowsInParallel, built on LINQ to Objects with the same
            // ordering rules.
            IOrderedEnumerable<object[]> ordered = null;

            ordered = AddSortColumn(result, ordering[0], isDimensionValueLookupArray,
                                    ref ordered,
                                    (r, ordValueFunc) => result.Rows.OrderBy(row => GetSortValue(ordValueFunc.Invoke(row))),
                                    (r, ordValueFunc) => result.Rows.OrderByDescending(row => GetSortValue(ordValueFunc.Invoke(row))));
            foreach (var o in ordering.Skip(1))
            {
                ordered = AddSortColumn(result, o, isDimensionValueLookupArray,
                                        ref ordered,
                                        (r, ordValueFunc) => r.ThenBy(row => GetSortValue(ordValueFunc.Invoke(row))),
                                        (r, ordValueFunc) => r.ThenByDescending(row => GetSortValue(ordValueFunc.Invoke(row))));
            }

            return ordered.ToArray();
        }

        /// <summary>
        /// Evaluate the values of a value column in the given dimension context.
        /// </summary>
        private static IEnumerable<object> EvaluateValueColumn(Value value, BaseContext dimensionContext, KeyValuePair<object, ObjectsInDimensions> dim)
        {
            // Prepares rounding on the value before any branch below calls value.Round.
            ColumnDefinition.SetRoundingFunction(value);
            switch (value.Type)
            {
                case ValueType.FirstRootObject:
                    // When Root is a collection, its first element is used, or null if it is
                    // empty. Otherwise Root itself is used.
                    var rootCollection = dimensionContext.Root as ICollection<object>;
                    return ExtensionMethods.Yield<object>(value.Round(rootCollection != null ? rootCollection.FirstOrDefault() : dimensionContext.Root));

                case ValueType.Single:
                    // The setter lambda lets a newly parsed expression be stored on the value, so
                    // GetParsedExpression can use the stored parse later.
                    return ExtensionMethods.Yield<object>(value.Round(dimensionContext.EvaluateExpression(
                        dimensionContext.GetParsedExpression(value.Expression, value.ParsedExpression, expr => value.ParsedExpression = expr, null))));

                case ValueType.Pivot:
                    // Defaults to 0 when no default expression is set. Otherwise the default is
                    // evaluated once per call.
                    var defaultValue = string.IsNullOrEmpty(value.DefaultValueExpression)
                        ? (object)0
                        : dimensionContext.EvaluateExpression(value.DefaultValueExpression, null, null, null, true);
                    // Null when the pivot has no aggregation expression.
                    var pivotAggregationExpression = !string.IsNullOrEmpty(value.PivotAggregationExpression)
                        ? dimensionContext.GetParsedExpression(value.PivotAggregationExpression, value.ParsedPivotAggregationExpression, expr => value.ParsedPivotAggregationExpression = expr, null)
                        : null;
                    var root = dimensionContext.Root;
                    try
                    {
                        // ToList forces every pivot value to be evaluated inside the try. Without
                        // it, the values would be computed lazily after Root had already been
                        // restored.
                        return value.ValueDimensions.Select(valDim => EvaluatePivotValue(value, dimensionContext, dim, valDim, defaultValue, pivotAggregationExpression)).ToList();
                    }
                    finally
                    {
                        // Restores Root after pivot evaluation, which may replace it, even when an
                        // exception is thrown.
                        dimensionContext.Root = root;
                    }

                case ValueType.Dynamic:
                    var selectionExpression = dimensionContext.GetParsedExpression(value.SelectionExpression, value.ParsedSelectionExpression, expr => value.ParsedSelectionExpression = expr, null);
                    var valueExpression = dimensionContext.GetParsedExpression(value.Expression, value.ParsedExpression, expr => value.ParsedExpression = expr, null);
                    // Not materialized. The variables are set on dimensionContext only when the
                    // caller enumerates, one value dimension at a time.
                    return value.ValueDimensions.Select(valDim =>
                    {
                        dimensionContext.CreateVariable("ValueDimension", valDim, false);
                        // Tests the raw selection string rather than the parsed expression.
                        // Selection is only defined when a selection expression exists.
                        if (value.SelectionExpression == null)
                            return value.Round(dimensionContext.EvaluateExpression(valueExpression));
                        var selection = dimensionContext.EvaluateExpression(selectionExpression);
                        dimensionContext.CreateVariable("Selection", selection, false);
                        return value.Round(dimensionContext.EvaluateExpression(valueExpression));
                    });

                default:
                    // Any value type not handled above is rejected.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Describe the given value column for messages.
        /// </summary>
        private static string GetValueColumnDescription(Value value)
        {
            // For a value named Total, this gives: value column named "Total".
            return "value column named \"" + value.Name + "\"";
        }
    }
}
