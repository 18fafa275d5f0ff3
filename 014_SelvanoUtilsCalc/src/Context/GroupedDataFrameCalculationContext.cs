using Accord.Math;
using SELVANO.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Class for containing the result of a grouping operation.
    /// </summary>
    public class GroupedDataFrame
    {
        /// <summary>
        /// Gets the names of the columns in the original and grouped data frame.
        /// </summary>
        public string[] ColumnLabels { get; }

        /// <summary>
        /// Gets the indexes of the columns for which the grouping operation was applied on.
        /// </summary>
        public int[] GroupByColumnIds { get; }

        /// <summary>
        /// Gets the actual groups created by the grouping operation.
        /// </summary>
        public ILookup<object, object[]> Groups { get; }

        /// <summary>
        /// Gets the original column role mappings (if any)
        /// </summary>
        public Dictionary<ColumnRole, string> ColumnRoleMappings { get; }

        /// <summary>
        /// Constructor for this class.
        /// </summary>
        /// <param name="columnLabels">the name of the columns in the grouped dataframe (and in the original dataframe)</param>
        /// <param name="groupByColumnIds">indexes of the columns which the grouping operation was applied on</param>
        /// <param name="groups">the actual groups created by the grouping operation</param>
        /// <param name="columnRoleMappings">original column role mappings (if any)</param>
        public GroupedDataFrame(string[] columnLabels, int[] groupByColumnIds, ILookup<object, object[]> groups, Dictionary<ColumnRole, string> columnRoleMappings)
        {
            this.ColumnLabels = columnLabels;
            this.Groups = groups;
            this.GroupByColumnIds = groupByColumnIds;
            this.ColumnRoleMappings = columnRoleMappings;
        }

        /// <summary>
        /// A simple override to <c>ToString</c>, so that debugging is easier.
        /// </summary>
        /// <returns>a short debug-friendly description of this instance</returns>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            // Throws IndexOutOfRangeException if any group-by id is not a valid index into
            // ColumnLabels.
            sb.AppendLine($"Grouped by column labels: {String.Join(", ", this.GroupByColumnIds.Select(colId => this.ColumnLabels[colId]))}");
            sb.AppendLine($"All column labels: {String.Join(", ", this.ColumnLabels)}");
            // Largest groups first; Count() is evaluated again for each group when the line is
            // written.
            foreach (var group in this.Groups.OrderByDescending(group => group.Count()))
                sb.Append($"Group {group.Key}: {group.Count()} rows{System.Environment.NewLine}");

            return sb.ToString();
        }
    }

    /// <summary>
    /// DataFrame context for computations.
    /// </summary>
    public class GroupedDataFrameCalculationContext : BaseContext
    {
        #region Registration

        /// <summary>
        /// Registers functions to <see cref="FunctionLibrary"/>.
        /// </summary>
        public static void RegisterToFunctionLibrary()
        {
            FunctionLibrary.Instance.RegisterFunctions(
                new BuiltInFunction(typeof(GroupedDataFrameCalculationContext), "Aggregate",
                    new[]
                    {
                        new FunctionDefinition.ParameterDefinition("columns", true),
                        new FunctionDefinition.ParameterDefinition("aggregationExpressions", true)
                    },
                    (context, args) =>
                    {
                        // The root of this context must be a GroupedDataFrame; any other root
                        // makes the cast throw InvalidCastException.
                        var gdf = GetGroupedDataFrame(context);
                        var columns = context.EvaluateChildExpression(args.Parameters[0]);

                        var orderExpressions = new List<object>();
                        // Fills orderExpressions with the column keys in their given order, so the
                        // aggregation list can be matched to them by position.
                        var cols = columns.ConvertToObjectDictionary(true, true, ref orderExpressions);
                        // The aggregation count must equal the column count, otherwise
                        // GetAggregationConfigurations throws a CalculationException.
                        var aggregationConfigs = GetAggregationConfigurations(
                            context.CreateChildContext().EvaluateWithColumnIdentifierSupport(gdf.ColumnRoleMappings, args.Parameters[1]),
                            orderExpressions.Count);

                        return DoAggregation(cols, orderExpressions, gdf, aggregationConfigs, context);
                    }),
                  new BuiltInFunction(typeof(GroupedDataFrameCalculationContext), "Collect",
                    new FunctionDefinition.ParameterDefinition[0],
                    (context, args) =>
                    {
                        var gdf = GetGroupedDataFrame(context);
                        var cols = new Dictionary<object, object>();
                        var orderExpressions = new List<object>();
                        // With no columns and no aggregations, each result row holds only the
                        // group-by values.
                        var aggregationConfigs = new Tuple<IDictionary<object, object>, string>[0];
                        return DoAggregation(cols, orderExpressions, gdf, aggregationConfigs, context);
                    })
                );
        }
        #endregion

        #region Internal methods

        internal static GroupedDataFrame GetGroupedDataFrame(BaseContext context)
        {
            return (GroupedDataFrame)context.Root;
        }

        private static object DoAggregation(
            IDictionary<object, object> columnsDict,
            List<object> columnsOrderList,
            GroupedDataFrame groups,
            Tuple<IDictionary<object, object>, string>[] aggregationConfigurations,
            BaseContext context)
        {
            // A column entry without a value falls back to its key as the source column label.
            var keys = columnsDict.Select<KeyValuePair<object, object>, string>(item => Convert.ToString(
                item.Value ?? item.Key,
                CultureInfo.InvariantCulture)).ToArray();

            var grouped = groups.Groups;
            var resultRows = new object[grouped.Count][];

            // The output labels are appended after the source labels, so an index lookup can also
            // match an output name.
            var columnLabels = groups.ColumnLabels.Concat(columnsOrderList.Select(item => Convert.ToString(item, CultureInfo.InvariantCulture))).ToArray();
            // Matrix.IndexOf gives -1 for an unknown label; the check against the column count
            // below does not catch it, so reading row[-1] later would fail.
            var indexes =
                keys.Select(item => Matrix.IndexOf(columnLabels, Convert.ToString(item, CultureInfo.InvariantCulture))).ToArray();

            // One entry per aggregation, in the same order; null means that aggregation keeps the
            // group's original row order.
            var orderings = new List<Tuple<int, bool>[]>();
            foreach (var agg in aggregationConfigurations)
            {
                bool orderingAssigned = false;
                IDictionary<object, object> dict = agg.Item1;
                // A configuration given as a bare function name has a null dictionary, so it can
                // carry no ordering.
                if (dict != null && // if p is constant then dict is null
                   dict.TryGetValue("Ordering", out var tmp))
                {
                    var ordering = tmp.ConvertToArray(true, false);
                    if ((ordering?.Count ?? 0) > 0)
                    {
                        orderings.Add(ordering
                            .Select(item =>
                            {
                                item.GetContextArray(out var contextValues, out var arr);
                                var id = arr != null ? Convert.ToString(arr.Root, CultureInfo.InvariantCulture) : Convert.ToString(item, CultureInfo.InvariantCulture);
                                // An ordering entry with no argument array, or an empty one,
                                // defaults to ascending.
                                var asc = arr == null || arr.Array.Length == 0 || Convert.ToBoolean(arr.Array[0], CultureInfo.InvariantCulture);

                                // An unknown ordering column gives index -1, which is passed on to
                                // OrderByColumns unchecked.
                                return new Tuple<int, bool>(Matrix.IndexOf(columnLabels, id), asc);
                            }).ToArray());
                        orderingAssigned = true;
                    }
                }
                if (!orderingAssigned)
                {
                    orderings.Add(null);
                }
            }

            // Each group writes only its own slot of resultRows, so the output keeps the group
            // order without any locking.
            context.ParallelForEach(grouped, (rowGroup, index) =>
            {
                var sdt = new SimpleDataTable(rowGroup.ToArray(), groups.ColumnLabels)
                {
                    ColumnRoleMappings = groups.ColumnRoleMappings
                };
                // All rows in a group share the group-by values, so the first row supplies them.
                var group = groups.GroupByColumnIds.Select(id => sdt.Rows.First()[id]).ToArray();
                // The table is sorted once per aggregation that has an ordering; order-sensitive
                // aggregations, such as taking the first value, depend on this.
                var sdtForExpId = orderings.Select((ordering, expId) =>
                {
                    if (ordering != null)
                    {
                        return sdt.OrderByColumns(ordering.Select(ord => ord.Item1).ToList(), ordering.Select(ord => ord.Item2).ToList());
                    }

                    return sdt;
                }).ToArray();

                resultRows[index] = group
                    .Concat(columnsOrderList.Select((label, ind) =>
                    {
                        var colId = indexes[ind];
                        // An index that points at an output label rather than a source column
                        // falls back to column 0.
                        if (colId >= sdt.Columns.Count)
                        {
                            colId = 0;
                        }

                        var conf = aggregationConfigurations[ind];

                        // Per-aggregation function names override the column key; the name is
                        // lowercased with the current culture.
                        var func = Convert.ToString(conf.Item2 ?? label, CultureInfo.InvariantCulture)
                            ?.ToLower();
                        var groupColumn = sdtForExpId[ind].Rows.Select(row => row[colId]);
                        return DataFrameCalculationContext.EvaluateAggregation(
                            func, groupColumn, conf.Item1);
                    }))
                    .ToArray();
            });

            // The result schema is the group-by columns followed by one column per aggregation
            // key, e.g. [Region, sum_of_sales].
            columnLabels = groups.GroupByColumnIds.Select(id => groups.ColumnLabels[id])
                .Concat(columnsOrderList.Select(label => Convert.ToString(label, CultureInfo.InvariantCulture))).ToArray();

            return new SimpleDataTable(resultRows, columnLabels, true, false)
            {
                ColumnRoleMappings = groups.ColumnRoleMappings
            };
        }

        /// <summary>
        /// Gets the aggregation functions configurations
        /// </summary>
        /// <param name="aggregations">the configuration</param>
        /// <param name="numAggregations">the number of aggregations to return</param>
        /// <returns>name of the aggregation function and the configurations (to call the aggregation with)</returns>
        public static Tuple<IDictionary<object, object>, string>[] GetAggregationConfigurations(object aggregations, int numAggregations)
        {
            // Each item is either a function name string or a dictionary that must contain a
            // "Function" entry; a missing entry throws KeyNotFoundException.
            var result = aggregations.ConvertToArray(false, false).Select((item, index) =>
            {
                var aggNameStr = item as string;
                if (aggNameStr != null)
                {
                    return new Tuple<IDictionary<object, object>, string>(null, aggNameStr);
                }
                var obj = item.ConvertToObjectDictionary(true, true);
                return new Tuple<IDictionary<object, object>, string>(obj, Convert.ToString(
                    obj["Function"], CultureInfo.InvariantCulture));
            }).ToArray();
            // The configurations are matched to the columns by position, so a length mismatch
            // would misalign them.
            if (result.Length != numAggregations)
            {
                throw new CalculationException(
                    $"The number of elements given in aggregation configurations must match with the number of elements in columns: {numAggregations}.",
                    ExceptionCodes.ExecutionTimeError);
            }

            return result;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public GroupedDataFrameCalculationContext(BaseContext parent) : base(parent)
        {
        }

        #endregion

        #region ContextCreation

        /// <summary>
        /// A factory method for creating new contexts. Can be used
        /// to override built-in function implementations (e.g. in subclasses).
        /// </summary>
        /// <param name="parent">parent context, cannot be <c>null</c></param>
        /// <returns>a new context instance</returns>
        public static new BaseContext Create(BaseContext parent)
        {
            // Subclasses can hide this method to supply their own context type.
            return new GroupedDataFrameCalculationContext(parent);
        }

        #endregion
    }
}
