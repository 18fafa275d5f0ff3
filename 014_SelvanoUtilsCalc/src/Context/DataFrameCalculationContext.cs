/*
 * Provides dataframe operations to the calculation engine: row and column selection, sorting,
 * filtering, appending, zipping, merging, joining, grouping and CSV export, plus column-name
 * lookups. RegisterToFunctionLibrary adds these operations to the shared FunctionLibrary under
 * this context type. Each operation reads its frame from the calling context's Root through
 * GetDataFrameRoot, evaluates its own argument expressions, and builds a new SimpleDataTable or
 * array from the rows. Per-row expressions run in child contexts, and the
 * EvaluatePropertyFromChildContext and EvaluateFunctionFromChildContext overrides resolve a column
 * label to that row's value. Merge and Join share helpers: GetColumnMappings turns a key argument
 * into paired column indexes, GetMultiKeyHash buckets rows, and VerifyEqualKeys confirms each
 * candidate match, because hashes alone can collide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// CalculationContext for a dataframe targeted calculations
    /// </summary>
    public class DataFrameCalculationContext : BaseContext
    {
        /// <summary>
        /// Registers custom functions and properties
        /// </summary>
        public static void RegisterToFunctionLibrary()
        {
            // "Columns" yields the caption of each column in order, and "Rows" yields a new outer
            // array that holds the frame's own row arrays, not copies of them.
            FunctionLibrary.Instance.RegisterProperties(
                new BuiltInProperty(typeof(DataFrameCalculationContext), "Columns", context => GetDataFrameRoot(context).Columns.Select(col => (object)col.Caption).ToArray()),
                new BuiltInProperty(typeof(DataFrameCalculationContext), "Rows", context => GetDataFrameRoot(context).Rows.ToArray())
            );

            // Each lambda receives the calling context and the unevaluated parameter expressions
            // in args.Parameters, and it decides itself when and in which scope to evaluate them.
            FunctionLibrary.Instance.RegisterFunctions(
                new BuiltInFunction(typeof(DataFrameCalculationContext), "ColumnIndexes",
                new[] { new FunctionDefinition.ParameterDefinition("columnNames", true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    // When called without arguments, every position is returned. For example, a
                    // frame with 3 columns gives [0, 1, 2].
                    if (args.Parameters.Length == 0)
                    {
                        return Enumerable.Range(0, dataFrame.Columns.Count).Cast<object>().ToArray();
                    }

                    // The names are flattened to an array and cast to string, so each element must
                    // already be a string. The order of the result follows the argument. With
                    // columns a, b, c, the names ["c", "a"] give [2, 0].
                    return context.EvaluateChildExpression(args.Parameters[0])
                        .ConvertToArray(false)
                        .Cast<string>()
                        .Select(label =>
                        {
                            var colIndex = dataFrame.GetColumnIndex(label);
                            if (colIndex == null)
                            {
                                // An unknown label stops the whole call instead of yielding a
                                // partial list.
                                throw new CalculationException($"Unable to find index for a column named {label}");
                            }

                            return colIndex.Value;
                        })
                        .Cast<object>()
                        .ToArray();
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "Column",
                new[] { new FunctionDefinition.ParameterDefinition("columnIdentifier", true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    var columnIdObj = context.EvaluateChildExpression(args.Parameters[0]);
                    // A numeric argument is taken directly as a zero-based position. Any other
                    // value is converted to invariant-culture text and looked up as a column
                    // label.
                    var colIndex = columnIdObj.IsNumber()
                        ? (int?)columnIdObj
                        : dataFrame.GetColumnIndex(Convert.ToString(columnIdObj, CultureInfo.InvariantCulture));

                    if (colIndex != null)
                    {
                        // The result is that column's values in row order, as a flat array.
                        return dataFrame.Rows
                            .Select(row => row[colIndex.Value])
                            .ToArray();
                    }
                    throw new CalculationException($"Column() unable to find column labeled {columnIdObj}");
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "Columns",
                new[] { new FunctionDefinition.ParameterDefinition("columnIndexes", true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    var colIndexes = context.EvaluateChildExpression(args.Parameters[0]);
                    // Numbers and labels may be mixed, and the argument order is kept, so ["c",
                    // "a"] puts column c first. The labels are picked with the same indexes, which
                    // keeps headers aligned with values.
                    var indexes = GetColumnIndexes(dataFrame, colIndexes);
                    var columnLabels = indexes.Select(index => dataFrame.ColumnLabels[index])
                        .ToArray();

                    // Each row is projected into a new array that holds only the chosen positions.
                    return new SimpleDataTable(
                        dataFrame.Rows.Select(row => indexes.Select(index => row[index])
                                        .ToArray())
                                        .ToArray(), columnLabels);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "Head",
                new[] { new FunctionDefinition.ParameterDefinition("numRows", true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    // Take returns all rows when the count exceeds the row count, and no rows when
                    // the count is zero or negative.
                    var count = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                    return new SimpleDataTable(dataFrame.Rows.Take(count).ToArray(), dataFrame.ColumnLabels);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "Tail",
                new[] { new FunctionDefinition.ParameterDefinition("numRows", true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    var count = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                    // Skipping Count minus count rows leaves the last rows. For example, 10 rows
                    // with Tail(3) skip 7 and keep rows 7, 8 and 9. A count above 10 gives a
                    // negative skip, which Skip treats as zero, so every row is returned.
                    return new SimpleDataTable(dataFrame.Rows.Skip(dataFrame.Rows.Count - count).Take(count).ToArray(), dataFrame.ColumnLabels);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "Append",
                new[] { new FunctionDefinition.ParameterDefinition("other", true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    var other = context.EvaluateChildExpression(args.Parameters[0]);
                    // The argument is turned into a row matrix. If it has no rows, the original
                    // frame instance is returned as it is.
                    var otherArr = other.GetAsMatrix();
                    if (otherArr.Length == 0)
                    {
                        return dataFrame;
                    }
                    // Only the first appended row's width is compared with this frame's column
                    // count.
                    if (otherArr[0].Length != dataFrame.Columns.Count)
                    {
                        throw new CalculationException("Unable to append rows having different number of columns using Append -function");
                    }

                    // The original rows come first, followed by the appended rows, and this
                    // frame's labels are kept.
                    return new SimpleDataTable(dataFrame.Rows.Concat(otherArr).ToArray(), dataFrame.ColumnLabels);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "ToCsv",
                new[] { new FunctionDefinition.ParameterDefinition("includeHeaders") }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    // Headers are included when no argument is given. Otherwise the argument goes
                    // through Convert.ToBoolean, so false, "false" or 0 leave them out.
                    var includeHeaders = args.Parameters.Length <= 0 || Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                    return dataFrame.ExportAsCsv(includeHeaders).Trim();
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "Clone", null, (context, args) =>
                {
                    // The second constructor argument is true here. SetColumns passes false and
                    // then replaces the rows with its own copies.
                    return new SimpleDataTable(GetDataFrameRoot(context), true);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "Merge",
                new[]
                {
                    new FunctionDefinition.ParameterDefinition("source", true),
                    new FunctionDefinition.ParameterDefinition("matchColumns", true),
                    new FunctionDefinition.ParameterDefinition("copyOnMatch"),
                    new FunctionDefinition.ParameterDefinition("copyIfNotMatchedInTarget"),
                    new FunctionDefinition.ParameterDefinition("keepIfNotMatchedBySource")
                }, (context, args) =>
                {
                    // The root frame is the merge target. The first argument is the source whose
                    // rows update the target or are inserted into it.
                    var left = GetDataFrameRoot(context);
                    // The "as" cast yields null for any value that is not a SimpleDataTable, and
                    // that null triggers the error below.
                    var right = context.EvaluateChildExpression(args.Parameters[0]) as SimpleDataTable;
                    if (right == null)
                    {
                        throw new CalculationException("Merge() can only merge two DataFrames with each other");
                    }

                    int[] keyIdsLeft;
                    int[] keyIdsRight;

                    // The match columns become paired index arrays, where keyIdsLeft[i] is
                    // compared with keyIdsRight[i]. The copy and remove flags are discarded here;
                    // a removal marker or a null argument leaves both arrays null.
                    GetColumnMappings(context, left, args.Parameters[1],
                        right, out keyIdsLeft, out keyIdsRight, out var _, out var _);
                    if (keyIdsLeft == null || keyIdsRight == null)
                    {
                        throw new CalculationException("Merge() unable to create mapping for keys from source to target DataFrame");
                    }

                    // copyOnMatch works as follows. If it is missing or null, every target column
                    // whose label also exists in the source is copied. The removal marker returns
                    // null and sets removeMatched, which drops matched target rows. An explicit
                    // mapping copies only the listed columns. An empty list copies nothing, so
                    // matched rows stay unchanged.
                    var matchedCopyKeysLeft = GetOptionalColumnMappings(context, left, right, args.Parameters, 2, out var removeMatched);
                    // The mapping used for inserted rows starts from the on-match mapping, or from
                    // an empty one when matches are removed.
                    var defaultUnmatchedKeys = matchedCopyKeysLeft != null
                        ? new Dictionary<int, int>(matchedCopyKeysLeft)
                        : new Dictionary<int, int>();

                    // Key columns are always added, so a source row that is inserted into the
                    // target carries its key values even when the copy mapping leaves them out.
                    keyIdsLeft.Each((keyLeft, index) =>
                    {
                        defaultUnmatchedKeys[keyLeft] = keyIdsRight[index];
                    });

                    // copyIfNotMatchedInTarget follows the same rules as copyOnMatch, except that
                    // a missing or null argument falls back to the default built above. The
                    // removal marker sets removeNotMatched, so unmatched source rows are not
                    // inserted.
                    var unmatchedCopyKeysLeft = GetOptionalColumnMappings(context, left, right, args.Parameters, 3, out var removeNotMatched,
                        defaultUnmatchedKeys);
                    // Target rows that no source row matches are kept unless this argument
                    // converts to false.
                    var keepNotMatchedBySource = args.Parameters.Length > 4 ? Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[4]), CultureInfo.InvariantCulture) : true;

                    var sourceHashes = right.Rows.Select(row => GetMultiKeyHash(keyIdsRight, row)).ToArray();
                    var targetHashes = left.Rows.Select(row => GetMultiKeyHash(keyIdsLeft, row)).ToArray();
                    // Arrays use reference equality as dictionary keys, so each source row array
                    // maps to its own precomputed hash.
                    var sourceRowToHash = new Dictionary<object[], long>();
                    right.Rows.Each((row, index) =>
                    {
                        sourceRowToHash[row] = sourceHashes[index];
                    });

                    // Source rows are grouped only by hash. Candidates from the same bucket are
                    // checked with VerifyEqualKeys before they count as matches.
                    var sourceMatchLookup = right.Rows.ToLookup(row => sourceRowToHash[row], row => row);


                    // This set records, by reference, each source row that matched at least one
                    // target row. The sequence below is lazy, but Concat fully enumerates the
                    // target part before it filters the source part, so the set is complete when
                    // it is read.
                    var matchedSourceRows = new HashSet<object[]>();
                    var result = left.Rows.SelectMany((targetRow, index) =>
                    {
                        var targetHash = targetHashes[index];
                        var matchedRows = sourceMatchLookup[targetHash]
                            .Where(sourceRow => VerifyEqualKeys(keyIdsLeft, keyIdsRight, targetRow, sourceRow))
                            .ToArray();

                        // One target row can match several source rows and then produces one
                        // output row per match. Every matched source row is marked, even when its
                        // merged row is dropped.
                        if (matchedRows.Any())
                        {
                            return matchedRows.SelectMany(sourceRow =>
                            {
                                var newRow = MergeRows(targetRow, matchedCopyKeysLeft, sourceRow, removeMatched);
                                matchedSourceRows.Add(sourceRow);
                                // MergeRows returns null when matched rows are to be removed, and
                                // the target row is then omitted.
                                return newRow == null ? Enumerable.Empty<object[]>() : newRow.Yield();
                            }).ToArray();
                        }

                        return keepNotMatchedBySource ? targetRow.Yield() : Enumerable.Empty<object[]>();
                    });
                    // Example matching on id: target ids [1, 2], source ids [2, 3], default
                    // arguments. Row 1 stays as it is, row 2 takes the source values of same-named
                    // columns, and source row 3 is appended with its same-named columns and key
                    // filled in.
                    if (!removeNotMatched)
                    {
                        // Inserted rows take the target's width. Target columns without a mapping
                        // stay null.
                        var colCount = left.Columns.Count;
                        // unmatchedCopyKeysLeft is null only when removeNotMatched is set, and
                        // that case skips this branch.
                        result = result.Concat(right.Rows.Where(row => !matchedSourceRows.Contains(row)).Select(sourceRow =>
                            Enumerable.Repeat<object>(null, colCount).Select((col, index) =>
                            {
                                if (!unmatchedCopyKeysLeft.TryGetValue(index, out var sourceCol))
                                {
                                    return col;
                                }

                                return sourceRow[sourceCol];
                            }).ToArray()
                        ));
                    }

                    // The result keeps the target's labels, so the source contributes values only
                    // through the column mappings.
                    return new SimpleDataTable(result.ToArray(), left.ColumnLabels);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "Join",
                new[]
                {
                    new FunctionDefinition.ParameterDefinition("other", true),
                    new FunctionDefinition.ParameterDefinition("keys", true),
                    new FunctionDefinition.ParameterDefinition("joinType")
                }, (context, args) =>
                {
                    // The root frame is the left side, and the first argument must be the
                    // right-side frame.
                    var left = GetDataFrameRoot(context);
                    var right = context.EvaluateChildExpression(args.Parameters[0]) as SimpleDataTable;
                    if (right == null)
                    {
                        throw new CalculationException("Join() can only join two DataFrames with each other");
                    }

                    // The keys argument pairs left and right key columns, in the same way as in
                    // Merge.
                    GetColumnMappings(context, left, args.Parameters[1],
                        right, out var keyIdsLeft, out var keyIdsRight, out var _, out var _);
                    if (keyIdsLeft == null || keyIdsRight == null)
                    {
                        throw new CalculationException("Join() unable to create mapping for keys from source to target DataFrame");
                    }

                    // Right key columns are left out of each output row because their values equal
                    // the left keys they matched.
                    var keyIdsRightHashSet = new HashSet<int>(keyIdsRight);

                    // Right rows are bucketed by the combined hash of their key values, so each
                    // left row only compares against one bucket.
                    var rightLookup =
                        right.Rows.ToLookup(row => GetMultiKeyHash(keyIdsRight, row), row => row);

                    // A join type is read from the third argument when one is given. Parsing
                    // ignores case, and a missing or unparseable value falls back to Inner.
                    JoinType joinType = JoinType.Inner;
                    if (args.Parameters.Length <= 2)
                    {
                        joinType = JoinType.Inner;
                    }
                    else if (!Enum.TryParse(Convert.ToString(context.EvaluateChildExpression(args.Parameters[2]), CultureInfo.InvariantCulture), true, out joinType))
                    {
                        joinType = JoinType.Inner;
                    }

                    object[][] result;
                    // LeftOuter is the only type with its own handling. Every other parsed value
                    // runs the inner join below.
                    if (joinType == JoinType.LeftOuter)
                    {
                        result = left.Rows.SelectMany(leftRow =>
                        {
                            var joinKey = GetMultiKeyHash(keyIdsLeft, leftRow);

                            // Each right row in the bucket whose keys really equal the left row's
                            // keys yields the left row followed by that right row's non-key
                            // values.
                            var matches = rightLookup[joinKey]
                                .Where(rightRow => VerifyEqualKeys(keyIdsLeft, keyIdsRight, leftRow, rightRow))
                                .Select(rightRow =>
                                    leftRow.Concat(rightRow.Where((row, index) => !keyIdsRightHashSet.Contains(index)))
                                        .ToArray()).ToArray();

                            if (!matches.Any())
                            {
                                // An unmatched left row is padded with nulls to the joined width.
                                // For example, a 4-column right frame with 1 key column adds 3
                                // nulls. The set count is used so that a key column listed twice
                                // is counted once, which matches the filter above.
                                return leftRow.Concat(Enumerable.Repeat<object>(null, right.ColumnLabels.Length - keyIdsRightHashSet.Count)).ToArray().Yield();
                            }

                            return matches;
                        }).ToArray();
                    }
                    else
                    {
                        // In the inner join, left rows without a match disappear, and a left row
                        // with several matches appears once per match.
                        result = left.Rows.SelectMany(leftRow =>
                            {
                                var joinKey = GetMultiKeyHash(keyIdsLeft, leftRow);

                                return rightLookup[joinKey].Where(rightRow => VerifyEqualKeys(keyIdsLeft, keyIdsRight, leftRow, rightRow)).Select(rightRow =>
                                    leftRow.Concat(rightRow.Where((row, index) => !keyIdsRightHashSet.Contains(index)))
                                        .ToArray());
                            })
                            .ToArray();
                    }

                    // The labels are all left labels followed by the right's non-key labels, which
                    // is the same order as the row values.
                    var labels = left.ColumnLabels.Concat(right.ColumnLabels.Where((row, index) => !keyIdsRightHashSet.Contains(index))).ToArray();
                    return new SimpleDataTable(result, labels);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "Where",
                new[] { new FunctionDefinition.ParameterDefinition("condition", true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    // The condition is evaluated once over all rows (third argument true), and the
                    // result is expected to hold one value per row in row order. The value at
                    // position i decides whether row i is kept.
                    var iterateAllRowsResult = context.EvaluateChildExpression(args.Parameters[0], dataFrame.Rows, true) as IEnumerable<object>;
                    if (iterateAllRowsResult == null)
                    {
                        // A result that is not a sequence produces an empty table with the same
                        // labels.
                        return new SimpleDataTable(null, dataFrame.ColumnLabels);
                    }

                    var rowsList = iterateAllRowsResult
                        .SelectMany((val, index) => !Convert.ToBoolean(val, CultureInfo.InvariantCulture) ?
                            Enumerable.Empty<object[]>() : dataFrame.Rows[index].Yield());
                    return new SimpleDataTable(rowsList.ToArray(), dataFrame.ColumnLabels);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "OrderBy",
                new[] { new FunctionDefinition.ParameterDefinition("expression", true, true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    // The first expression is evaluated per row as the primary sort key. LINQ's
                    // OrderBy is stable, so rows with equal keys keep their original order. The
                    // keys are compared with the default object comparer, so they must be mutually
                    // comparable.
                    var ordered = dataFrame.Rows.OrderBy(row => context.EvaluateChildExpression(args.Parameters[0], row, false));
                    foreach(var expr in args.Parameters.Skip(1))
                        ordered = ordered.ThenBy(row => context.EvaluateChildExpression(expr, row, false));

                    return new SimpleDataTable(ordered.ToArray(), dataFrame.ColumnLabels);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "OrderByDescending",
                new[] { new FunctionDefinition.ParameterDefinition("expression", true, true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    // This mirrors OrderBy, and each tie-breaking expression also sorts in
                    // descending order.
                    var ordered = dataFrame.Rows.OrderByDescending(row => context.EvaluateChildExpression(args.Parameters[0], row, false));
                    foreach (var expr in args.Parameters.Skip(1))
                        ordered = ordered.ThenByDescending(row => context.EvaluateChildExpression(expr, row, false));
                    return new SimpleDataTable(ordered.ToArray(), dataFrame.ColumnLabels);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "Zip",
                new[] { new FunctionDefinition.ParameterDefinition("other", true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    // Every argument is evaluated and must be a SimpleDataTable. The explicit cast
                    // below throws InvalidCastException for anything else.
                    var others = args.Parameters
                        .Select(p => context.EvaluateChildExpression(p, CultureInfo.InvariantCulture, false))
                        .ToArray();

                    // The root frame comes first, followed by the arguments in order.
                    var tables = dataFrame.Yield().Concat(others.Select(p => (SimpleDataTable)p)).ToArray();
                    var len = tables[0].Rows.Count;
                    tables.Each(a =>
                    {
                        if (a.Rows.Count != len)
                        {
                            throw new CalculationException("All the data frames must have exactly the same number of rows when using zip -function");
                        }
                    });

                    var rows = new List<object[]>(len);
                    // Row i is the concatenation of row i from each frame. For example, frames
                    // with 2 and 3 columns give 5-column rows. Labels are concatenated in the same
                    // order, and duplicate labels are not renamed.
                    for (int i = 0; i < len; ++i)
                    {
                        rows.Add(tables.SelectMany(df => df.Rows[i]).ToArray());
                    }

                    var labels = tables.SelectMany(df => df.ColumnLabels).ToArray();
                    return new SimpleDataTable(rows.ToArray(), labels);
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "RemoveColumns",
                new[] { new FunctionDefinition.ParameterDefinition("columnIndexes", true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    var indexesArr = context.EvaluateChildExpression(args.Parameters[0]);
                    // Columns may be given by position or by label. The same set filters both row
                    // values and labels, so positions stay aligned, and positions that do not
                    // exist are ignored.
                    var indexes = new HashSet<int>(GetColumnIndexes(dataFrame, indexesArr));

                    return new SimpleDataTable(dataFrame.Rows.Select(row => row.Where((val, index) => !indexes.Contains(index)).ToArray()).ToArray(),
                        dataFrame.ColumnLabels.Where((val, index) => !indexes.Contains(index)).ToArray());
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "SetColumns",
                new[] { new FunctionDefinition.ParameterDefinition("columnChanges", true) }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    // The argument maps each column label to either a constant or a
                    // FunctionDefinition. keyOrderList keeps the order in which they were given.
                    var keys = GetKeysDictionary(context, args.Parameters[0], out var keyOrderList);
                    if (keys.Count < 1)
                    {
                        // An empty change list returns the original frame instance.
                        return dataFrame;
                    }

                    // Labels that the frame does not have yet become new columns, added after the
                    // existing ones.
                    var newColumns = keys.Keys.Where(key => dataFrame.GetColumnIndex(Convert.ToString(key, CultureInfo.InvariantCulture)) == null).ToArray();
                    var sdt = new SimpleDataTable(dataFrame, false);
                    newColumns.Each(newColumn => sdt.AddColumn(Convert.ToString(newColumn, CultureInfo.InvariantCulture)));
                    // The rows are copied, so the assignments below never write into the
                    // original frame's row arrays.
                    sdt.Rows = newColumns.Length == 0 ? dataFrame.Rows.Select(row => row.ToArray()).ToArray() : dataFrame.Rows.Select(row => row.Concat(Enumerable.Repeat<object>(null, newColumns.Length)).ToArray()).ToArray();
                    // Expressions run in a child context rooted at the new table, so labels
                    // resolve against the new columns as well as the old ones.
                    var dfContext = context.CreateChildContextForPrimitiveObject(sdt);

                    // Changes are applied one label at a time across all rows, so a later
                    // expression can read a column assigned earlier in the same call. For example,
                    // with b: a*2 followed by c: b+1, column c uses the new b.
                    foreach (var key in keyOrderList)
                    {
                        // The index is always found because every key either existed or was added
                        // above.
                        var index = sdt.GetColumnIndex(Convert.ToString(key, CultureInfo.InvariantCulture));
                        var keyValue = keys[key];
                        var expression = keyValue as FunctionDefinition;
                        sdt.Rows.Each(row => row[index.Value] = expression != null ? dfContext.EvaluateChildExpression(expression.Expression, row, false) : keyValue);
                    }

                    return sdt;
                }),
                new BuiltInFunction(typeof(DataFrameCalculationContext), "GroupBy",
                new[]
                {
                    new FunctionDefinition.ParameterDefinition("columns", true),
                    new FunctionDefinition.ParameterDefinition("aggregationExpressions", true)
                }, (context, args) =>
                {
                    var dataFrame = GetDataFrameRoot(context);
                    // The grouping columns may be given as positions or labels. An unknown label
                    // stops the call with a CalculationException.
                    var groupBy = context.EvaluateChildExpression(args.Parameters[0]).ConvertToArray(true);
                    if (groupBy.Length < 1)
                    {
                        throw new CalculationException("GroupBy() requires at least one key to operate");
                    }

                    var groupByKeyIds = groupBy.Select(keyId => (keyId.IsNumber() ? (int?)(int)keyId : dataFrame.GetColumnIndex(Convert.ToString(keyId, CultureInfo.InvariantCulture)))
                        ?? throw new CalculationException($"GroupBy(): Column {keyId} does not exist for the dataframe")
                    ).ToArray();

                    // The aggregation argument maps output labels to constants or expressions. The
                    // output contains only these columns, so group key columns appear only when
                    // they are listed here.
                    var keys = GetKeysDictionary(context, args.Parameters[1], out var columnsOrderList);
                    if (keys.Count < 0)
                    {
                        throw new CalculationException("GroupBy() requires at least one key to operate");
                    }

                    // Rows are grouped by a text key built from the hash codes of their key
                    // values. For example, hashes 5 and -3 give "5_-3".
                    var grouped = dataFrame.Rows.AsParallel().ToLookup(row => GetMultiKeyStringHash(groupByKeyIds, row), row => row);
                    // The result array is sized to the group count, and each group writes only to
                    // the slot at its own index.
                    var resultRows = new object[grouped.Count][];
                    context.ParallelForEach(grouped, (rowGroup, index) =>
                    {
                        // Each group becomes a frame of its own rows with the original labels, and
                        // its child context is rooted there, so aggregation expressions see only
                        // that group.
                        var rowGroupDataFrame = new SimpleDataTable(rowGroup.ToArray(), dataFrame.ColumnLabels);
                        var dfContext = context.CreateChildContextForParallelExecution(rowGroupDataFrame, null, false, true);

                        // Values follow the order of the aggregation argument. Constants are
                        // copied as they are, and expressions are evaluated against the group's
                        // frame.
                        resultRows[index] = columnsOrderList.Select(label =>
                        {
                            var keyValue = keys[label];
                            if (!(keyValue is FunctionDefinition evalKey))
                            {
                                return keyValue;
                            }

                            return dfContext.EvaluateChildExpression(evalKey.Expression);
                        }).ToArray();
                    });

                    var headers = columnsOrderList.Select(label => Convert.ToString(label, CultureInfo.InvariantCulture)).ToArray();
                    return new SimpleDataTable(resultRows, headers);
                })
            );
        }

        /// <summary>
        /// Gets the current data frame
        /// </summary>
        private SimpleDataTable DataFrame => (SimpleDataTable)Root;

        /// <summary>
        /// Constructs a new instance of the DataFrameCalculationContext
        /// </summary>
        /// <param name="parent"></param>
        public DataFrameCalculationContext(BaseContext parent) : base(parent)
        {
        }

        /// <summary>
        /// Factory method for the new instance
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static BaseContext Create(BaseContext parent)
        {
            return new DataFrameCalculationContext(parent);
        }

        /// <summary>
        /// Evaluates custom property based on the root dataframe
        /// </summary>
        /// <param name="context"></param>
        /// <param name="dataFrame"></param>
        /// <param name="name"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool EvaluateCustomProperty(BaseContext context, SimpleDataTable dataFrame, string name, out object result)
        {
            // A bare column label used as a property evaluates to the entire column as an array.
            var colIndex = dataFrame.GetColumnIndex(name);
            if (colIndex.HasValue)
            {
                result = dataFrame.Rows.Select(row => row[colIndex.Value]).ToArray();
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Evaluates a custom property value
        /// </summary>
        /// <param name="name"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public override bool EvaluateProperty(string name, out object result)
        {
            // Base properties are tried first, so they win over a column that has the same name.
            return base.EvaluateProperty(name, out result) ||
                EvaluateCustomProperty(this, DataFrame, name, out result);
        }

        /// <summary>
        /// Evaluates custom property value
        /// </summary>
        /// <param name="context"></param>
        /// <param name="dataFrame"></param>
        /// <param name="childContext"></param>
        /// <param name="name"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool EvaluatePropertyFromChildContext(BaseContext context, SimpleDataTable dataFrame, BaseContext childContext, string name, out object result)
        {
            // When the child context's root is a row array, a column label resolves to that row's
            // value. When it is not, the lookup fails and returns false.
            var colIndex = dataFrame.GetColumnIndex(name);
            if (colIndex != null)
            {
                var arr = childContext.Root.GetContextArray();
                if (arr != null)
                {
                    result = arr[colIndex.Value];
                    return true;
                }
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Evaluates custom property value from child context
        /// </summary>
        /// <param name="childContext"></param>
        /// <param name="name"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public override bool EvaluatePropertyFromChildContext(BaseContext childContext, string name, out object result)
        {
            // Here the column lookup runs before the base lookup, so inside row expressions a
            // label wins over a base property of the same name.
            return EvaluatePropertyFromChildContext(this, DataFrame, childContext, name, out result) ||
                    base.EvaluatePropertyFromChildContext(childContext, name, out result);
        }

        /// <summary>
        /// The key values' hash codes are folded with the factor 31 in int arithmetic and then
        /// widened to long. For example, keys [0, 1] give 31 * h0 + h1. Overflow wraps under the
        /// default unchecked arithmetic, and different values can collide.
        /// </summary>
        static long GetMultiKeyHash(int[] keys, object[] row)
        {
            return keys.Aggregate(0, (current, newKey) => current * 31 + row[newKey].GetHashCode());
        }

        /// <summary>
        /// The hash codes of the key values are joined with '_', in key order.
        /// </summary>
        static string GetMultiKeyStringHash(int[] keys, object[] row)
        {
            var sb = new StringBuilder();
            keys.Each((key, index) =>
            {
                if (index > 0)
                {
                    sb.Append('_');
                }
                sb.Append(row[key].GetHashCode());
            });
            return sb.ToString();
        }
        /// <summary>
        /// The values are compared pair by pair with Equals, so a boxed int 1 and a boxed long 1
        /// are not considered equal.
        /// </summary>
        static bool VerifyEqualKeys(int[] keysLeft, int[] keysRight, object[] rowLeft, object[] rowRight)
        {
            for (var i = 0; i < keysLeft.Length; i++)
            {
                if (!rowLeft[keysLeft[i]].Equals(rowRight[keysRight[i]]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A null result tells Merge to drop the target row. Otherwise each target position that
        /// has a mapping takes the mapped source value. For example, with the mapping {2: 1},
        /// target [1, "a", 10] and source [1, 20] give [1, "a", 20].
        /// </summary>
        static object[] MergeRows(object[] targetRow, IDictionary<int, int> copyFromSourceKeys, object[] sourceRow, bool removeRowWhenMatched)
        {
            if (removeRowWhenMatched || copyFromSourceKeys == null)
                return null;

            return targetRow.Select((col, index) =>
            {
                if (copyFromSourceKeys.TryGetValue(index, out var sourceColIndex))
                {
                    return sourceRow[sourceColIndex];
                }
                return targetRow[index];
            }).ToArray();
        }


        /// <summary>
        /// The argument is evaluated into a label-to-value dictionary, with keyOrderList filled in
        /// the given order. An empty argument gives an empty dictionary and an empty order list.
        /// </summary>
        static IDictionary<object, object> GetKeysDictionary(BaseContext context, Expression expression, out List<object> keyOrderList)
        {
            var keysArr = context.EvaluateChildExpression(expression).ConvertToArray(true);
            keyOrderList = new List<object>();
            if (keysArr.Length < 1)
            {
                return new Dictionary<object, object>();
            }

            return ((object)keysArr).ConvertToObjectDictionary(true, true, ref keyOrderList, null, false);
        }

        /// <summary>
        /// There are three outcomes. The removal marker returns null with removeRows set. An
        /// explicit mapping, including an empty one, returns exactly those pairs. A missing or null
        /// argument returns defaultKeys if one was supplied, or otherwise pairs every target column
        /// with the source column that has the same label.
        /// </summary>
        static Dictionary<int, int> GetOptionalColumnMappings(BaseContext context, SimpleDataTable dataFrame, SimpleDataTable source, Expression[] expr, int parameterIndex,
            out bool removeRows, Dictionary<int, int> defaultKeys = null)
        {
            var result = new Dictionary<int, int>();
            if (expr.Length > parameterIndex)
            {
                GetColumnMappings(context, dataFrame, expr[parameterIndex],
                    source, out var copyKeyIdsLeft, out var copyKeyIdsRight, out var copyRows, out removeRows, true);
                if (removeRows)
                    return null;

                if (!copyRows)
                {
                    copyKeyIdsLeft.Each((key, index) =>
                    {
                        var sourceCol = copyKeyIdsRight[index];
                        result[key] = sourceCol;
                    });
                    return result;
                }
            }
            if (defaultKeys != null)
            {
                removeRows = false;
                return defaultKeys;
            }
            removeRows = false;
            dataFrame.ColumnLabels.Each((labelLeft, indexLeft) =>
            {
                var colIndexRight = source.GetColumnIndex(labelLeft);
                if (colIndexRight != null)
                {
                    result[indexLeft] = colIndexRight.Value;
                }
            });

            return result;
        }

        /// <summary>
        /// The key argument is evaluated first. The removal marker sets removeRow, and a null value
        /// sets copyRow; both leave the index arrays null. An empty list gives empty arrays only
        /// when allowEmptyResult is set, and otherwise throws.
        /// </summary>
        static void GetColumnMappings(BaseContext context, SimpleDataTable dataFrame, Expression parameterExpression, SimpleDataTable right, out int[] keyIdsLeft, out int[] keyIdsRight, out bool copyRow, out bool removeRow, bool allowEmptyResult = false)
        {
            copyRow = false;
            removeRow = false;
            var keys = context.EvaluateChildExpression(parameterExpression);
            if (keys == RemoveLeafResult.Instance)
            {
                removeRow = true;
                keyIdsLeft = null;
                keyIdsRight = null;
                return;
            }

            if (EvaluationVisitor.IsNullValue(keys))
            {
                copyRow = true;
                keyIdsLeft = null;
                keyIdsRight = null;
                return;
            }

            var keysArr = keys.ConvertToArray(true);
            if (keysArr.Length < 1)
            {
                if (allowEmptyResult)
                {
                    keyIdsLeft = new int[] { };
                    keyIdsRight = new int[] { };
                    return;
                }

                throw new CalculationException("Join() requires at least one key to operate");
            }
            List<object> keyOrderList = null;
            var arrayMapping = ((object)keysArr).ConvertToObjectDictionary(true, true, ref keyOrderList);
            var mappings = arrayMapping.ToArray();
            keyIdsLeft = mappings
                .Select(mapping =>
                {
                    var key = mapping.Key;
                    // Numeric keys are positions in the left frame, and other keys are looked up
                    // as left labels.
                    var colIndexLeft = key.IsNumber() ? (int?)(int)key : dataFrame.GetColumnIndex(Convert.ToString(key, CultureInfo.InvariantCulture));
                    if (colIndexLeft == null)
                    {
                        throw new CalculationException($"Column {key} does not exist for the left hand side dataframe");
                    }

                    return colIndexLeft.Value;
                }).ToArray();
            keyIdsRight = mappings
                .Select((mapping, index) =>
                {
                    // An entry without a value uses its key on both sides. For example, "id" pairs
                    // the left id column with the right id column.
                    var key = mapping.Value ?? mappings[index].Key;
                    var colIndexRight = key.IsNumber() ? (int?)(int)key : right.GetColumnIndex(Convert.ToString(key, CultureInfo.InvariantCulture));
                    if (colIndexRight == null)
                    {
                        throw new CalculationException($"Column {key} does not exist for the right hand side dataframe");
                    }

                    return colIndexRight.Value;
                }).ToArray();
        }

        static int[] GetColumnIndexes(SimpleDataTable dataFrame, object indexesObj)
        {
            // Each element is taken as a position when it is numeric, or otherwise looked up as a
            // label.
            return indexesObj.ConvertToArray(false).Select(id => id.IsNumber() ? (int?)(int)id : dataFrame.GetColumnIndex(Convert.ToString(id, CultureInfo.InvariantCulture))).Cast<int>().ToArray();
        }

        /// <summary>
        /// Evaluates a function targeted to a child context (sends evaluation to child context)
        /// </summary>
        /// <param name="context"></param>
        /// <param name="dataFrame"></param>
        /// <param name="childContext"></param>
        /// <param name="name"></param>
        /// <param name="args"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool EvaluateFunctionFromChildContext(BaseContext context, SimpleDataTable dataFrame, BaseContext childContext, string name, FunctionArgs args, out object result)
        {
            result = null;
            // This applies only when the child context's root is a row array. In that case
            // "column" returns the value in the current row.
            var arr = childContext.Root.GetContextArray();
            if (arr != null)
            {
                if (name != null)
                {
                    switch (name)
                    {
                        case "column":
                            {
                                if (args.Parameters.Length != 1)
                                {
                                    throw new CalculationException("Column() takes exactly 1 argument");
                                }

                                // The label expression is evaluated with the child's visitor, so
                                // it can refer to values of the current row.
                                var label = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0], childContext.Visitor), CultureInfo.InvariantCulture);
                                var colIndex = dataFrame.GetColumnIndex(label);
                                if (colIndex != null)
                                {
                                    result = arr[colIndex.Value];
                                    return true;
                                }
                                throw new CalculationException($"Unable to find index for a column named {label}");
                            }
                    }
                }
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Evaluates a function targeted to a child context (sends evaluation to child context)
        /// </summary>
        /// <param name="childContext"></param>
        /// <param name="name"></param>
        /// <param name="args"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public override bool EvaluateFunctionFromChildContext(BaseContext childContext, string name, FunctionArgs args, out object result)
        {
            // The row-level "column" function is tried before the base context's functions.
            return EvaluateFunctionFromChildContext(this, DataFrame, childContext, name, args, out result) ||
                base.EvaluateFunctionFromChildContext(childContext, name, args, out result);
        }

        /// <summary>
        /// Gets the data frame that is the root of the given context
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        internal static SimpleDataTable GetDataFrameRoot(BaseContext context)
        {
            // This cast throws InvalidCastException when the context's root is not a
            // SimpleDataTable.
            return (SimpleDataTable)context.Root;
        }
    }
}
