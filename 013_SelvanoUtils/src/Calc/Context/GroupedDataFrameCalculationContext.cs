/*
 * Groups table rows and reduces each group to one output row. GroupedDataFrame carries the grouped
 * rows together with the labels, key columns, role mappings and primary key of the source table.
 * The Aggregate and Collect functions read that object from the context root and pass it to
 * DoAggregation. DoAggregation works out column indexes and optional per-aggregation orderings
 * first. It then fills one result row per group, possibly in parallel, and wraps the rows in a
 * SimpleDataTable that keeps the source role mappings and primary key.
 */
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static Selvano.Utils.Calc.Functions;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Holds already-grouped rows; GroupByColumnIds index into ColumnLabels, and each row array is
    /// laid out in the same column order.
    /// </summary>
    public class GroupedDataFrame
    {
        public IList<string> ColumnLabels { get; }
        public int[] GroupByColumnIds { get; }
        public ILookup<object, object[]> Groups { get; }

        public Dictionary<ColumnRole, string> ColumnRoleMappings { get; }
        public ICollection<string> PrimaryKey { get; }

        public GroupedDataFrame(IList<string> columnLabels, int[] groupByColumnIds,
            ILookup<object, object[]> groups,
            Dictionary<ColumnRole, string> columnRoleMappings, ICollection<string> primaryKey)
        {
            ColumnLabels = columnLabels;
            Groups = groups;
            GroupByColumnIds = groupByColumnIds;
            ColumnRoleMappings = columnRoleMappings;
            PrimaryKey = primaryKey;
        }

        /// <summary>
        /// Lists the grouping labels, then all labels, then each group key with its row count,
        /// largest group first.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Grouped by column labels: {string.Join(", ", GroupByColumnIds.Select(colId => ColumnLabels[colId]))}");
            sb.AppendLine($"All column labels: {string.Join(", ", ColumnLabels)}");

            foreach (var group in Groups.OrderByDescending(group => group.Count()))
            {
                sb.Append($"Group {group.Key}: {group.Count()} rows{Environment.NewLine}");
            }
            return sb.ToString();
        }
    }

    public class GroupedDataFrameCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            // Aggregate takes the column references and the matching aggregation expressions;
            // Collect takes no aggregations and yields only the group key columns.
            FunctionLibrary.Instance.RegisterFunctions<GroupedDataFrameCalculationContext>(Function("Aggregate",
                    new FunctionDefinition.ParameterDefinition[]
                    {
                        new FunctionDefinition.ParameterDefinition("columns", true, false, null),
                        new FunctionDefinition.ParameterDefinition("aggregationExpressions", true, false, null)
                    },
                    (context, args) =>
                    {
                        var resDataFrame = GetGroupedDataFrame(context);

                        var colRefs = context.EvaluateChildExpression(args.Parameters[0]);
                        var columns = new List<object>();
                        // Fills columns with the output labels in order, while the returned
                        // dictionary supplies the source column names.
                        var columnsDict = Functions.ConvertToObjectDictionary(colRefs, true, true, ref columns);
                        // Evaluates the aggregation expressions in a child context with column
                        // identifiers enabled, so names resolve through the frame's role mappings.
                        // The count must equal the number of columns.
                        var aggregationConfigurations = GetAggregationConfigurations(context.CreateChildContext().EvaluateWithColumnIdentifierSupport(resDataFrame.ColumnRoleMappings, args.Parameters[1], true), columns.Count);

                        return DoAggregation(columnsDict, columns, resDataFrame, aggregationConfigurations, context);
                    }),
                Function("Collect",
                    new FunctionDefinition.ParameterDefinition[]
                    {
                        new FunctionDefinition.ParameterDefinition("parameters", false, false, null)
                    },
                    (context, args) =>
                    {
                        var resDataFrame = GetGroupedDataFrame(context);

                        var columnsDict = new Dictionary<object, object>();
                        var columnsOrderList = new List<object>();
                        // With an empty configuration array and an empty label list, no
                        // aggregation runs, and each group row holds only its key values.
                        var aggregationConfigurations = new Tuple<IDictionary<object, object>, string>[0];

                        return DoAggregation(columnsDict, columnsOrderList, resDataFrame, aggregationConfigurations, context);
                    })
                );
        }
        /// <summary>
        /// Produces one row per group: the group-by values, followed by one aggregate per entry of
        /// columnsOrderList. Entry ind uses indexes[ind], aggregationConfigurations[ind] and
        /// orderings[ind].
        /// </summary>
        private static object DoAggregation(IDictionary<object, object> columnsDict,
            List<object> columnsOrderList,
            GroupedDataFrame groups,
            Tuple<IDictionary<object, object>, string>[] aggregationConfigurations, BaseContext context)
        {
            // Each source name is the entry's value, or its key when the value is null. It is read
            // by position against columnsOrderList, so both must enumerate in the same order.
            var colNames = columnsDict.Select(item => Convert.ToString(item.Value ?? item.Key, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var dataFrames = groups.Groups;
            // At least one slot is kept so that the no-group, no-key case can still write row 0.
            object[][] resultRows = new object[dataFrames.Count == 0 ? 1 : dataFrames.Count][];
            var columnLabels = groups.ColumnLabels.Concat(columnsOrderList.Select(item => Convert.ToString(item, CultureInfo.InvariantCulture))).ToArray();
            var indexes = colNames.Select(item => Array.IndexOf(columnLabels, Convert.ToString(item, CultureInfo.InvariantCulture))).ToArray();

            var orderings = new List<Tuple<int, bool>[]>();
            for (int colId = 0; colId < aggregationConfigurations.Length; colId++)
            {
                var dic = aggregationConfigurations[colId].Item1;
                // An "Ordering" entry sorts the rows before that single aggregation only, such as
                // a first or last value taken in sort order.
                if (dic != null && dic.TryGetValue("Ordering", out var ordering) && ordering != null)
                {
                    var orderingArray = Functions.ConvertToArray(ordering, true, false);
                    if (orderingArray?.Length > 0)
                    {
                        orderings.Add(orderingArray.Select(item =>
                        {
                            Functions.GetContextArray(item, out var arr, out var cont);
                            // An ordering item is either a plain column name, sorted ascending, or
                            // a context array whose root is the name and whose first element is
                            // the ascending flag.
                            var colName = cont != null ? Convert.ToString(cont.Root, CultureInfo.InvariantCulture) : Convert.ToString(item, CultureInfo.InvariantCulture);
                            var asc = cont == null || cont.Array.Length == 0 || Convert.ToBoolean(cont.Array[0], System.Globalization.CultureInfo.InvariantCulture);
                            return
                               new Tuple<int, bool>(Array.IndexOf(columnLabels, colName), asc);
                        }).ToArray());
                        continue;
                    }
                }
                // A null entry keeps orderings aligned by position with aggregationConfigurations.
                orderings.Add(null);
            }

            if (dataFrames.Count > 0)
            {
                // Each group writes only its own resultRows slot by index, and the orderings and
                // indexes are only read, so the parallel passes share no writes.
                context.ParallelForEach<IGrouping<object, object[]>>(dataFrames, DoAggregationForOneIndex);
            }
            else if (groups.GroupByColumnIds.Length != 0)
            {
                // When grouping by columns matches no rows, the result is an empty table.
                resultRows = Array.Empty<object[]>();
            }
            else
            {
                DoAggregationForOneIndex(new object[][][] { Enumerable.Empty<object[]>().ToArray() }, 0);
            }

            void DoAggregationForOneIndex(IEnumerable<object[]> objectsEnumerable, long index)
            {
                var sdt = new SimpleDataTable(objectsEnumerable.ToArray(), groups.ColumnLabels, false, false)
                {
                    ColumnRoleMappings = groups.ColumnRoleMappings,
                    PrimaryKey = groups.PrimaryKey
                };

                bool isEmptyGroup = sdt.Rows[0].Length == 0;
                // Key values come from the first row, since every row in a group shares them.
                object[] newRow = groups.GroupByColumnIds.Select(id => sdt.Rows.First()[id]).ToArray();

                var sdtForExpId = orderings.Select((ordering, expId) =>
                {
                    if (ordering != null)
                    {
                        // Each ordered aggregation gets its own sorted table, while unordered ones
                        // share the unsorted table.
                        return sdt.OrderByColumns(ordering.Select(ord => ord.Item1).ToList(), ordering.Select(ord => ord.Item2).ToList());
                    }
                    return sdt;
                }).ToArray();

                resultRows[index] = newRow.Concat(columnsOrderList.Select((label, ind) =>
                {
                    var colId = indexes[ind];
                    // An index past the source columns falls back to column 0. For example, with 3
                    // source columns, an index of 3 that matched an appended label reads column 0.
                    if (colId >= sdt.Columns.Count) colId = 0;

                    var aggregationConfiguration = aggregationConfigurations[ind];

                    var objectEnumerable = sdtForExpId[ind].Rows.Select(row => row[colId]);

                    // The function name comes from the configuration, or from the label when no
                    // name is given, and is compared in lower case.
                    var lowerAggrName = Convert.ToString(aggregationConfiguration.Item2 ?? label, CultureInfo.InvariantCulture)?.ToLower();
                    // An empty group yields 0 for count and countdistinct and null for every other
                    // aggregation, without calling EvaluateAggregation.
                    if (isEmptyGroup)
                    {
                        if (lowerAggrName == "count" || lowerAggrName == "countdistinct")
                        {
                            return 0;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    return DataFrameCalculationContext.EvaluateAggregation(lowerAggrName, objectEnumerable, aggregationConfiguration.Item1);
                })).ToArray();
            }
            // The result table's labels are the group-by labels, then the output labels. This
            // matches the layout of newRow followed by the aggregates.
            columnLabels = groups.GroupByColumnIds.Select(id => groups.ColumnLabels[id]).Concat(columnsOrderList.Select(label => Convert.ToString(label, System.Globalization.CultureInfo.InvariantCulture))).ToArray();
            return new SimpleDataTable(resultRows, columnLabels, true, false)
            {
                ColumnRoleMappings = groups.ColumnRoleMappings,
                PrimaryKey = groups.PrimaryKey
            };
        }

        /// <summary>
        /// Each aggregation is either a function name string or a dictionary whose "Function" entry
        /// names the function. The dictionary's other entries, such as "Ordering", stay available
        /// to DoAggregation and EvaluateAggregation.
        /// </summary>
        public static Tuple<IDictionary<object, object>, string>[] GetAggregationConfigurations(object aggregations, int numAggregations)
        {
            var res = Functions.ConvertToArray(aggregations).Select((item, index) =>
            {
                if (item is string)
                    return new Tuple<IDictionary<object, object>, string>(null, (string)item);

                var dic = Functions.ConvertToObjectDictionary(item, true, true, false);

                return new Tuple<IDictionary<object, object>, string>(dic, Convert.ToString(dic["Function"], System.Globalization.CultureInfo.InvariantCulture));
            }).ToArray();

            // For example, columns [a, b] with aggregations ["sum"] give 1 against 2 and throw.
            if (res.Length != numAggregations)
            {
                throw new CalculationException($"The number of elements given in aggregation configurations must match with the number of elements in columns: {numAggregations}.", ExceptionCodes.CalculationException);
            }
            return res;
        }
        public GroupedDataFrameCalculationContext(BaseContext parent) : base(parent) { }

        public static BaseContext Create(BaseContext parent) => new GroupedDataFrameCalculationContext(parent);

        internal static GroupedDataFrame GetGroupedDataFrame(BaseContext context) => (GroupedDataFrame)context.Root;
    }
}
