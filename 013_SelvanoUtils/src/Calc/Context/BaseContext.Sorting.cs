using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Sorting of analysis result rows and copying of calculation values.
    /// </summary>
    public abstract partial class BaseContext
    {
        /// <summary>
        /// A sort key that orders any values: nulls first, numbers of any type by value, other
        /// values by their own comparison.
        /// </summary>
        private sealed class SortValue : IComparable
        {
            private readonly object _value;

            public SortValue(object value)
            {
                _value = value;
            }

            public int CompareTo(object obj)
            {
                var other = ((SortValue)obj)._value;
                if (_value == null || other == null)
                    return (_value == null ? 0 : 1) - (other == null ? 0 : 1);
                return TypeTolerantNumberComparer.Instance.Compare(_value, other);
            }
        }

        private static IComparable GetSortValue(object value) => new SortValue(value is DBNull ? null : value);

        /// <summary>
        /// Arrays become read-only collections and dictionaries read-only dictionaries, at every
        /// level; other values are returned as they are.
        /// </summary>
        private static object ConvertToReadOnlyValueRecursive(object value)
        {
            switch (value)
            {
                case IDictionary<string, object> dictionary:
                    return new ReadOnlyDictionary<string, object>(dictionary.ToDictionary(pair => pair.Key, pair => ConvertToReadOnlyValueRecursive(pair.Value)));
                case object[] array:
                    return new ReadOnlyCollection<object>(array.Select(ConvertToReadOnlyValueRecursive).ToList());
                case HierarchicalArray hierarchicalArray:
                    return new HierarchicalArray(hierarchicalArray.Root, hierarchicalArray.Array.Select(ConvertToReadOnlyValueRecursive).ToArray());
                default:
                    return value;
            }
        }

        /// <summary>
        /// A copy of the value in which arrays, lists, dictionaries and hierarchical arrays are
        /// copied at every level, so changing the copy leaves the original as it was.
        /// </summary>
        private static object DeepCloneCalculationObjectRecursive(object value)
        {
            switch (value)
            {
                case ConcurrentDictionary<string, object> concurrent:
                    return new ConcurrentDictionary<string, object>(concurrent.Select(pair => new KeyValuePair<string, object>(pair.Key, DeepCloneCalculationObjectRecursive(pair.Value))));
                case IDictionary<string, object> dictionary:
                    return dictionary.ToDictionary(pair => pair.Key, pair => DeepCloneCalculationObjectRecursive(pair.Value));
                case IDictionary<object, object> objectDictionary:
                    return objectDictionary.ToDictionary(pair => pair.Key, pair => DeepCloneCalculationObjectRecursive(pair.Value));
                case object[] array:
                    return array.Select(DeepCloneCalculationObjectRecursive).ToArray();
                case List<object> list:
                    return list.Select(DeepCloneCalculationObjectRecursive).ToList();
                case HierarchicalArray hierarchicalArray:
                    return new HierarchicalArray(hierarchicalArray.Root, hierarchicalArray.Array.Select(DeepCloneCalculationObjectRecursive).ToArray());
                default:
                    return value;
            }
        }

        /// <summary>
        /// The value of a pivot cell: the values recorded for the pivot key and the row's
        /// dimension key, folded with the aggregation expression (evaluated with the values as
        /// root) or, without one, the only value or all of them. A cell without values gets
        /// defaultValue.
        /// </summary>
        private static object EvaluatePivotValue(Value value, BaseContext dimensionContext, KeyValuePair<object, ObjectsInDimensions> dim,
            object valueDimension, object defaultValue, Expression pivotAggregationExpression)
        {
            if (!value.PivotDimensions.TryGetValue(valueDimension, out var byDimension) ||
                !byDimension.TryGetValue(dim.Key, out var values) || values.Count == 0)
            {
                return defaultValue;
            }
            if (pivotAggregationExpression == null)
            {
                return value.Round(values.Count == 1 ? values.First() : values.ToArray());
            }
            dimensionContext.Root = values.ToArray();
            return value.Round(dimensionContext.EvaluateExpression(pivotAggregationExpression));
        }
    }
}
