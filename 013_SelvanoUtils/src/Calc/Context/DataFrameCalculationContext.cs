/*
 * Exposes a SimpleDataTable held in a context's Root to the calculation language as named
 * properties and functions, registered with FunctionLibrary under DataFrameCalculationContext.
 * Each registered delegate fetches the frame with GetDataFrame and evaluates its argument
 * expressions in the same context. Most return a new SimpleDataTable carrying the source's
 * ColumnRoleMappings and PrimaryKey, while RenameColumns, RenameAllColumns, SetColumnMappings,
 * MergeColumnMappings and SetPrimaryKey change the frame in place. Merge and Join share
 * GetColumnMappings, the key hash functions and VerifyEqualKeys. The rank and row-number functions
 * share WithWindowFunctionColumn, and the overrides let row-level expressions read cells by column
 * or role name.
 */
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Sql;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Context whose Root is a SimpleDataTable. The static overloads take the frame explicitly, and
    /// the instance overrides pass their own Root to them. Property and function lookups fall back
    /// to the frame's column and role names.
    /// </summary>
    public class DataFrameCalculationContext : BaseContext, IMutableConstant
    {
        public static void RegisterToFunctionLibrary()
        {
            // These properties are read-only views computed from the frame in Root on every
            // access. None of them keeps a cached value, so each read reflects the frame at that
            // moment.
            FunctionLibrary.Instance.RegisterProperties<DataFrameCalculationContext>(
                Property("DataSourceConnection",
                    (context) => null),
                Property("Columns",
                    (context) =>
                    {
                        // Returns the column captions in column order as an object array, one
                        // entry per column.
                        SimpleDataTable simpleDataTable = GetDataFrame(context);
                        return simpleDataTable.Columns.Select((SimpleDataTable.Column col) => col.Caption).ToArray<object>();
                    }),
                Property("ColumnTypes", delegate (BaseContext context)
                {
                    // Builds one case-insensitive dictionary per column, so scripts can read Name,
                    // DataType, DataTypeInDataSource and PrimaryKey in any letter case.
                    SimpleDataTable simpleDataTable = DataFrameCalculationContext.GetDataFrame(context);
                    SimpleDataTable.ColumnCollection columns = simpleDataTable.Columns;
                    object[] array = new object[columns.Count];
                    for (int i = 0; i < columns.Count; i++)
                    {
                        string caption = columns[i].Caption;
                        // When a column has no DataTypeConfiguration, DataType falls back to the
                        // default value of TypeInPa rendered as text, and DataTypeInDataSource is
                        // null. PrimaryKey is the result of looking the caption up in the frame's
                        // PrimaryKey list.
                        array[i] = new ConcurrentDictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
                        {
                            ["Name"] = caption,
                            ["DataType"] = (columns[i].DataTypeConfiguration?.TypeInPa).GetValueOrDefault().ToString(),
                            ["DataTypeInDataSource"] = columns[i].DataTypeConfiguration?.TypeInDataSource,
                            ["PrimaryKey"] = simpleDataTable.PrimaryKey.Contains(caption)
                        };
                    }
                    return array;
                }),
                Property("Rows",
                    (context) =>
                    {
                        SimpleDataTable simpleDataTable = GetDataFrame(context);
                        // ToArray copies only the outer sequence. The row arrays inside it are the
                        // same ones that Rows yields.
                        return simpleDataTable.Rows.ToArray<object[]>();
                    }),
                Property("NRows",
                    (context) =>
                    {
                        SimpleDataTable simpleDataTable = GetDataFrame(context);
                        // The count is boxed as a long, the same integer type that ColumnIndexes
                        // returns for named columns.
                        return (long)simpleDataTable.Rows.Count;
                    }),
                Property("NColumns",
                    (context) =>
                    {
                        SimpleDataTable simpleDataTable = GetDataFrame(context);
                        return (long)simpleDataTable.Columns.Count;
                    }),
                Property("ColumnMappings",
                    (context) =>
                    {
                        SimpleDataTable simpleDataTable = GetDataFrame(context);
                        // Re-keys the role-to-column dictionary by each ColumnRole's enum name, so
                        // scripts index it by the role's text rather than by the enum.
                        return new ConcurrentDictionary<string, object>(simpleDataTable.ColumnRoleMappings.Select((KeyValuePair<ColumnRole, string> item)
                            => new KeyValuePair<string, object>(item.Key.ToString(), item.Value)));
                    }),
                Property("PrimaryKey",
                    (context) =>
                    {
                        SimpleDataTable simpleDataTable = GetDataFrame(context);
                        // ToArray returns a new array of key column names. Changing that array
                        // does not change the frame's key.
                        return simpleDataTable.PrimaryKey.ToArray<string>();
                    })
                );

            // Every function below expects context.Root to be a SimpleDataTable. GetDataFrame
            // casts it directly, so a Root of another type throws.
            FunctionLibrary.Instance.RegisterFunctions<DataFrameCalculationContext>(
                Function("ColumnIndexes", new[] { new FunctionDefinition.ParameterDefinition("columnNames", true, false) },
                    delegate (BaseContext context, FunctionArgs args)
                    {
                        SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                        // Without arguments, every column position from 0 to Count-1 is returned
                        // as a boxed int. With a list of labels, each label resolves to a boxed
                        // long, so the two forms differ in element type.
                        if (args.Parameters.Length == 0)
                        {
                            return Enumerable.Range(0, dataFrame.Columns.Count).Cast<object>().ToArray<object>();
                        }
                        // The argument is flattened to an array and each element is cast to
                        // string, so a non-string element throws during Cast. Every label must
                        // resolve, or the whole call fails with that label named in the message.
                        string[] columnLabels = context.EvaluateChildExpression(args.Parameters[0], null).ConvertToArray(false, false).Cast<string>().ToArray<string>();
                        return columnLabels.Select((string label) =>
                        {
                            int? columnIndex = dataFrame.GetColumnIndex(label, false);
                            if (columnIndex == null)
                            {
                                throw new CalculationException("Unable to find index for a column named " + label, ExceptionCodes.CalculationException, null);
                            }
                            return (long)columnIndex.Value;
                        }).Cast<object>().ToArray<object>();
                    }),
                Function("Column", new[] { new FunctionDefinition.ParameterDefinition("columnIdentifier", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    object value = context.EvaluateChildExpression(args.Parameters[0], null);
                    // A number is taken as a zero-based column index. Anything else becomes an
                    // invariant-culture string and is looked up as a label. The result is the
                    // column's cells in row order; for example, Column(1) on rows [a,b],[c,d]
                    // gives [b,d].
                    int? colIndex = ExtensionMethods.IsNumber(value)
                        ? (int?)(long?)value
                        : dataFrame.GetColumnIndex(Convert.ToString(value, CultureInfo.InvariantCulture), false);
                    if (colIndex != null)
                    {
                        return dataFrame.Rows.Select((object[] row) => row[colIndex.Value]).ToArray<object>();
                    }
                    throw new CalculationException($"Column() unable to find column labeled {value}", ExceptionCodes.CalculationException, null);
                }),
                Function("Columns", new[] { new FunctionDefinition.ParameterDefinition("columnIndexes", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    object indexes = context.EvaluateChildExpression(args.Parameters[0], null);
                    // Indexes may be numbers or labels, as resolved by GetColumnIndexes. An index
                    // listed twice yields that column twice, and the order given becomes the new
                    // column order. Role mappings and the primary key are carried over unchanged,
                    // even when their columns are left out.
                    int[] indexesList = DataFrameCalculationContext.GetColumnIndexes(dataFrame, indexes);
                    string[] newLabels = indexesList.Select((int index) => dataFrame.ColumnLabels[index]).ToArray<string>();
                    return new SimpleDataTable(dataFrame.Rows.Select((object[] row) => indexesList.Select((int index) => row[index]).ToArray<object>()).ToArray<object[]>(), newLabels, true, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("Select", new[] { new FunctionDefinition.ParameterDefinition("columns", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    object columnsObject = context.EvaluateChildExpression(args.Parameters[0], null);
                    // The argument is first read as a list of SelectColumnSpecification. When that
                    // conversion gives null, it is read as key/value pairs instead. In both forms,
                    // Key is the output label and Value is the source label.
                    IReadOnlyList<Functions.SelectColumnSpecification> columns = columnsObject.ConvertToSelectColumnSpecifications();
                    KeyValuePair<string, string>[] columnNameMappings = (columns == null)
                        ? columnsObject.ConvertToKeyValuePairs().ToArray<KeyValuePair<string, string>>()
                        : columns.Select((Functions.SelectColumnSpecification column) => new KeyValuePair<string, string>(column.Name, column.SourceName)).ToArray<KeyValuePair<string, string>>();
                    if (columnNameMappings.Length == 0)
                    {
                        throw new CalculationException("Select requires at least one column to be specified!", ExceptionCodes.CalculationException, null);
                    }
                    List<int> indexes = new List<int>(columnNameMappings.Length);
                    foreach (KeyValuePair<string, string> mapping in columnNameMappings)
                    {
                        // A null source label means the column keeps its name, so a pair with Key
                        // total and no Value selects column total as total. Every source must
                        // resolve before any row is copied, so a missing column throws before any
                        // output exists.
                        string sourceName = mapping.Value ?? mapping.Key;
                        int? columnIndex = dataFrame.GetColumnIndex(sourceName, false);
                        if (columnIndex == null)
                        {
                            throw new CalculationException("Unable to find column named '" + sourceName + "'", ExceptionCodes.CalculationException, null);
                        }
                        indexes.Add(columnIndex.Value);
                    }
                    string[] newLabels = columnNameMappings.Select((KeyValuePair<string, string> item) => item.Key).ToArray<string>();
                    // Each row is projected to a new array holding only the chosen cells, in
                    // mapping order. The source rows are left unchanged.
                    return new SimpleDataTable(dataFrame.Rows.Select((object[] row) => indexes.Select((int index) => row[index]).ToArray<object>()).ToArray<object[]>(), newLabels, true, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("MarkRowsAsDistinct", new[] { new FunctionDefinition.ParameterDefinition("columns", false) },
                    (BaseContext context, FunctionArgs args) => GetDataFrame(context)),
                Function("SelectDistinct", new[] { new FunctionDefinition.ParameterDefinition("columns", false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    // With no argument, whole rows are compared by ObjectArrayComparer across all
                    // columns. Distinct keeps the first occurrence of each distinct row, in
                    // original row order.
                    if (args.Parameters.Length == 0)
                    {
                        IList<string> columnLabels = dataFrame.ColumnLabels;
                        return new SimpleDataTable(dataFrame.Rows.Distinct(new Functions.ObjectArrayComparer(columnLabels.Count)).ToArray<object[]>(), columnLabels, true, false, null)
                        {
                            ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                            PrimaryKey = dataFrame.PrimaryKey
                        };
                    }
                    // Unlike Select, only the key/value form of the column argument is accepted
                    // here. Key is the output label, and the source label is Value, or Key when
                    // Value is null.
                    ICollection<KeyValuePair<string, string>> columnNameMappings = context.EvaluateChildExpression(args.Parameters[0], null).ConvertToKeyValuePairs();
                    if (columnNameMappings.Count == 0)
                    {
                        throw new CalculationException("Select Distinct requires at least one column to be specified!\n (Or call without any parameters e.g., df.SelectDistinct() to include all columns)", ExceptionCodes.CalculationException, null);
                    }
                    List<int> indexes = new List<int>(columnNameMappings.Count);
                    foreach (KeyValuePair<string, string> mapping in columnNameMappings)
                    {
                        string sourceName = mapping.Value ?? mapping.Key;
                        int? columnIndex = dataFrame.GetColumnIndex(sourceName, false);
                        if (columnIndex == null)
                        {
                            throw new CalculationException("Unable to find column named '" + sourceName + "'", ExceptionCodes.CalculationException, null);
                        }
                        indexes.Add(columnIndex.Value);
                    }
                    string[] newLabels = columnNameMappings.Select((KeyValuePair<string, string> item) => item.Key).ToArray<string>();
                    // Rows are projected before Distinct runs, so they are compared only on the
                    // chosen columns. For example, rows [1,x] and [1,y] selected on the first
                    // column give a single row [1].
                    return new SimpleDataTable(dataFrame.Rows.Select((object[] row) => indexes.Select((int index) => row[index]).ToArray<object>()).Distinct(new Functions.ObjectArrayComparer(indexes.Count)).ToArray<object[]>(), newLabels, true, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("Head", new[] { new FunctionDefinition.ParameterDefinition("numRows", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    // Convert.ToInt64 rounds a fractional count to the nearest integer and throws
                    // on non-numeric text. A negative result is rejected, and TakeLong then keeps
                    // up to that many leading rows.
                    long count = Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[0], null));
                    if (count < 0L)
                    {
                        throw new CalculationException("Head-function requires a non negative number as parameter", ExceptionCodes.CalculationException, null);
                    }
                    return new SimpleDataTable(dataFrame.Rows.TakeLong(count).ToArray<object[]>(), dataFrame.ColumnLabels, false, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("Tail", new[] { new FunctionDefinition.ParameterDefinition("numRows", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    long count = Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[0], null));
                    // Skips the row count minus count rows, then takes count rows. With 10 rows
                    // and count 3, it skips 7 and keeps rows 8 to 10 in their original order.
                    return new SimpleDataTable(dataFrame.Rows.SkipLong((long)dataFrame.Rows.Count - count).TakeLong(count).ToArray<object[]>(), dataFrame.ColumnLabels, false, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("Skip", new[] { new FunctionDefinition.ParameterDefinition("numRows", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    long count = Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[0], null));
                    if (count < 0L)
                    {
                        throw new CalculationException("Skip-function requires a non negative number as parameter", ExceptionCodes.CalculationException, null);
                    }
                    // Keeps the rows after the first count rows, in their original order.
                    return new SimpleDataTable(dataFrame.Rows.SkipLong(count).ToArray<object[]>(), dataFrame.ColumnLabels, false, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("Append", new[] { new FunctionDefinition.ParameterDefinition("other", true, false), new FunctionDefinition.ParameterDefinition("includeAllColumns", false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    object val = context.EvaluateChildExpression(args.Parameters[0], null);
                    // The argument may be a single IDataFrame or a sequence of them. Every element
                    // is cast to IDataFrame and materialised with Collect(null), so a non-frame
                    // element throws InvalidCastException.
                    List<SimpleDataTable> addFrames = (from item in ((val is IDataFrame) ? new object[]
                    {
                        val
                    } : val.ConvertToArray(true, false))
                                                       select ((IDataFrame)item).Collect(null)).ToList<SimpleDataTable>();
                    if (addFrames.Count == 0)
                    {
                        // When there is nothing to append, the current frame instance itself is
                        // returned, not a copy.
                        return dataFrame;
                    }
                    bool includeAllColumns = args.Parameters.Length > 1 && Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[1], null), CultureInfo.InvariantCulture);
                    // The current frame comes first in the list handed to AddUnionAll, followed by
                    // the other frames in argument order. includeAllColumns is false when its
                    // argument is absent.
                    return dataFrame.AddUnionAll(ExtensionMethods.Yield<SimpleDataTable>(dataFrame).Concat(addFrames).ToList(), includeAllColumns);
                }),
                Function("ToCsv", new[] { new FunctionDefinition.ParameterDefinition("includeHeaders", false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    // Headers are included by default and are left out only when the argument
                    // converts to false. Leading and trailing whitespace, such as a final line
                    // break, is trimmed from the text.
                    bool includeHeaders = (args.Parameters.Length == 0) || Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[0], null), CultureInfo.InvariantCulture);
                    return dataFrame.ExportAsCsv(includeHeaders).Trim();
                }),
                Function("Clone", null, (BaseContext context, FunctionArgs a) => new SimpleDataTable(DataFrameCalculationContext.GetDataFrame(context), true)),
                Function("Merge", new[] { new FunctionDefinition.ParameterDefinition("source", true, false), new FunctionDefinition.ParameterDefinition("matchColumns", true, false), new FunctionDefinition.ParameterDefinition("copyOnMatch", false), new FunctionDefinition.ParameterDefinition("copyIfNotMatchedInTarget", false), new FunctionDefinition.ParameterDefinition("keepIfNotMatchedBySource", false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    // Merges rows of a source frame into this target frame and returns a new frame
                    // with the target's columns. Parameter 1 names the match keys, and parameter 2
                    // the columns copied on a match. Parameter 3 names the columns filled for
                    // source rows with no target match, and parameter 4 controls whether target
                    // rows with no source match are kept.
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    SimpleDataTable right = context.EvaluateChildExpression(args.Parameters[0], null) as SimpleDataTable;
                    if (right == null)
                    {
                        throw new CalculationException("Merge() can only merge two DataFrames with each other", ExceptionCodes.CalculationException, null);
                    }
                    int[] keyIdsLeft;
                    int[] keyIdsRight;
                    bool copyRowOnMatch;
                    bool removeRowOnMatch;
                    // If the match keys evaluate to null or RemoveLeafResult, both key arrays stay
                    // null, and that case is rejected just below. An empty key list throws inside
                    // GetColumnMappings.
                    DataFrameCalculationContext.GetColumnMappings(context, dataFrame, args.Parameters[1], right, out keyIdsLeft, out keyIdsRight, out copyRowOnMatch, out removeRowOnMatch, false);
                    if (keyIdsLeft == null || keyIdsRight == null)
                    {
                        throw new CalculationException("Merge() unable to create mapping for keys from source to target DataFrame", ExceptionCodes.CalculationException, null);
                    }
                    bool removeMatched;
                    // For copyOnMatch, an absent or null value copies every same-named column from
                    // the source, and a key list copies only its pairs. RemoveLeafResult returns
                    // null and sets removeMatched, so matched target rows are dropped instead of
                    // updated.
                    Dictionary<int, int> matchedCopyKeysLeft = DataFrameCalculationContext.GetOptionalColumnMappings(context, dataFrame, right, args, 2, out removeMatched);
                    bool copyNotMatchedRow;
                    // Parameter 3 follows the same rules, but its out flag is true only for
                    // RemoveLeafResult. Unmatched source rows are appended below only when that
                    // flag is false.
                    Dictionary<int, int> unmatchedCopyKeysLeft = DataFrameCalculationContext.GetOptionalColumnMappings(context, dataFrame, right, args, 3, out copyNotMatchedRow);
                    // Unmatched target rows are kept unless parameter 4 is given and converts to
                    // false.
                    bool keepNotMatchedBySource = args.Parameters.Length <= 4 || Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[4], null), CultureInfo.InvariantCulture);
                    Func<int[], object[], long> keyRightHashFunc = DataFrameCalculationContext.GetArrayHashFunction(keyIdsRight.Length);
                    // Key hashes for both sides are computed once, up front. targetHashes is
                    // indexed by target row position in the SelectMany below, so it must stay
                    // aligned with dataFrame.Rows.
                    long[] sourceHashes = right.Rows.Select((object[] row) => keyRightHashFunc(keyIdsRight, row)).ToArray<long>();
                    Func<int[], object[], long> keyLeftHashFunc = DataFrameCalculationContext.GetArrayHashFunction(keyIdsLeft.Length);
                    long[] targetHashes = dataFrame.Rows.Select((object[] row) => keyLeftHashFunc(keyIdsLeft, row)).ToArray<long>();
                    // The row-to-hash map is keyed by array reference, because object[] uses
                    // reference equality. Two source rows with identical cells are therefore still
                    // separate entries.
                    Dictionary<object[], long> sourceRowToHash = new Dictionary<object[], long>();
                    right.Rows.Each(delegate (object[] row, int index)
                    {
                        sourceRowToHash[row] = sourceHashes[index];
                    });
                    // Groups the source rows by key hash. A bucket can hold rows whose keys
                    // differ, and VerifyEqualKeys filters those out below.
                    ILookup<long, object[]> sourceMatchLookup = right.Rows.ToLookup((object[] row) => sourceRowToHash[row], (object[] row) => row);
                    HashSet<object[]> matchedSourceRows = new HashSet<object[]>();
                    // For each target row, every source row whose keys really match yields one
                    // output row, so a target row matching two source rows appears twice. A target
                    // row with no match is kept or dropped according to keepNotMatchedBySource.
                    List<object[]> newDataFrameContents = (from targetRow in dataFrame.Rows
                                                           select targetRow).SelectMany<object[], object[]>(delegate (object[] targetRow, int index)
                                                           {
                                                               long targetHash = targetHashes[index];
                                                               object[][] sourceRows = (from sourceRow in sourceMatchLookup[targetHash]
                                                                                        where DataFrameCalculationContext.VerifyEqualKeys(keyIdsLeft, keyIdsRight, targetRow, sourceRow)
                                                                                        select sourceRow).ToArray<object[]>();
                                                               if (sourceRows.Any<object[]>())
                                                               {
                                                                   return sourceRows.SelectMany<object[], object[]>(delegate (object[] matchedRow)
                                                                   {
                                                                       // MergeRows returns null when matched rows are to be
                                                                       // removed, and then nothing is emitted. The source
                                                                       // row is still recorded as matched either way.
                                                                       object[] mergedRow = DataFrameCalculationContext.MergeRows(targetRow, matchedCopyKeysLeft, matchedRow, removeMatched);
                                                                       matchedSourceRows.Add(matchedRow);
                                                                       if (mergedRow == null)
                                                                       {
                                                                           return Enumerable.Empty<object[]>();
                                                                       }
                                                                       return ExtensionMethods.Yield<object[]>(mergedRow);
                                                                   }).ToArray<object[]>();
                                                               }
                                                               if (!keepNotMatchedBySource)
                                                               {
                                                                   return Enumerable.Empty<object[]>();
                                                               }
                                                               return ExtensionMethods.Yield<object[]>(targetRow);
                                                           }).ToList<object[]>();
                    if (!copyNotMatchedRow)
                    {
                        // unmatchedCopyKeysLeft is null only when parameter 3 was
                        // RemoveLeafResult. That same case makes copyNotMatchedRow true, so this
                        // block never sees a null mapping.
                        int colCount = dataFrame.Columns.Count;
                        // Each unmatched source row becomes a new row of target width. Cells
                        // listed in unmatchedCopyKeysLeft take the mapped source cell, and all
                        // others stay null. For example, target [id,name,qty] with mapping
                        // {0->0,2->1} and source row [7,3] gives [7,null,3].
                        newDataFrameContents.AddRange(from sourceRow in right.Rows
                                                      where !matchedSourceRows.Contains(sourceRow)
                                                      select Enumerable.Repeat<object>(null, colCount).Select((object col, int colPosition) =>
                                                          unmatchedCopyKeysLeft.TryGetValue(colPosition, out int sourceIndex) ? sourceRow[sourceIndex] : col).ToArray<object>());
                    }
                    // The new frame keeps the target's labels, role mappings and primary key.
                    // Appended source rows follow all rows derived from the target.
                    return new SimpleDataTable(newDataFrameContents.ToArray(), dataFrame.ColumnLabels, false, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("Join", new[]
                    {
                        new FunctionDefinition.ParameterDefinition("other", true, false),
                        new FunctionDefinition.ParameterDefinition("keys", true, false),
                        new FunctionDefinition.ParameterDefinition("joinType", false)
                    },
                    DataFrameCalculationContext.JoinDataFrames),
                Function("Where", new[] { new FunctionDefinition.ParameterDefinition("condition", true, false) },
                    (BaseContext context, FunctionArgs args) => DataFrameCalculationContext.FilterRows(context, args.Parameters[0])),
                Function("OrderBy", new[] { new FunctionDefinition.ParameterDefinition("expression", true, true) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    // Each sort key is computed by evaluating the expression with the row as its
                    // root. The query is deferred, so keys are computed only when ToArray runs
                    // below.
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    IOrderedEnumerable<object[]> sorted = from row in dataFrame.Rows
                                                          orderby context.EvaluateChildExpression(args.Parameters[0], row, false, null)
                                                          select row;
                    using (IEnumerator<LogicalExpression> enumerator = (from i in args.Parameters.Skip(1)
                                                                        select i).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            // expr is declared inside the loop, so each ThenBy lambda captures its
                            // own expression. If one shared variable were used, every extra sort
                            // key would read the last expression.
                            LogicalExpression expr = enumerator.Current;
                            // Later expressions only break ties left by earlier ones, as ThenBy
                            // does.
                            sorted = sorted.ThenBy((object[] row) => context.EvaluateChildExpression(expr, row, false, null));
                        }
                    }
                    return new SimpleDataTable(sorted.ToArray<object[]>(), dataFrame.ColumnLabels, false, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("OrderByDescending", new[] { new FunctionDefinition.ParameterDefinition("expression", true, true) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    // Works like OrderBy, but every key, including the extra ones, sorts
                    // descending. Mixed directions need OrderByColumns instead.
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    IOrderedEnumerable<object[]> sorted = from row in dataFrame.Rows
                                                          orderby context.EvaluateChildExpression(args.Parameters[0], row, false, null) descending
                                                          select row;
                    using (IEnumerator<LogicalExpression> enumerator = (from i in args.Parameters.Skip(1)
                                                                        select i).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            LogicalExpression expr = enumerator.Current;
                            sorted = sorted.ThenByDescending((object[] row) => context.EvaluateChildExpression(expr, row, false, null));
                        }
                    }
                    return new SimpleDataTable(sorted.ToArray<object[]>(), dataFrame.ColumnLabels, false, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("OrderByColumns", new[]
                    {
                        new FunctionDefinition.ParameterDefinition("columnIndexes", true, false),
                        new FunctionDefinition.ParameterDefinition("ascending", true, false)
                    },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    object columnIdsObj = context.EvaluateChildExpression(args.Parameters[0], null);
                    int[] colIndexes = DataFrameCalculationContext.GetColumnIndexes(dataFrame, columnIdsObj);
                    // Every element of the second argument is converted to a bool, giving the
                    // direction flags. Pairing those flags with the columns is left to
                    // SimpleDataTable.OrderByColumns.
                    bool[] asc = context.EvaluateChildExpression(args.Parameters[1], null).ConvertToArray(false, false).Select((object item) => Convert.ToBoolean(item, CultureInfo.InvariantCulture)).ToArray<bool>();
                    return dataFrame.OrderByColumns(colIndexes, asc);
                }),
                Function("Zip", new[] { new FunctionDefinition.ParameterDefinition("other", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable left = GetDataFrame(context);
                    // Each argument is evaluated and then cast to SimpleDataTable, so an argument
                    // that is not a frame throws InvalidCastException.
                    object[] arrays = (from p in args.Parameters
                                       select context.EvaluateChildExpression(p, CultureInfo.InvariantCulture, false, null)).ToArray();
                    SimpleDataTable[] frames = left.Yield<SimpleDataTable>().Concat(arrays.Select((object p) => (SimpleDataTable)p)).ToArray<SimpleDataTable>();
                    // Frame 0 is the current frame, so its row count is the one every other frame
                    // must match.
                    int rowCount = frames[0].Rows.Count;
                    frames.Each((SimpleDataTable frame) =>
                    {
                        if (frame.Rows.Count != rowCount)
                        {
                            throw new CalculationException("All the data frames must have exactly the same number of rows when using zip -function", ExceptionCodes.CalculationException, null);
                        }
                    });
                    List<object[]> resultRows = new List<object[]>(rowCount);
                    // Row r of the result is row r of every frame concatenated in order; for
                    // example, [1,2] zipped with [x] gives [1,2,x]. Labels are concatenated in the
                    // same frame order.
                    for (int row = 0; row < rowCount; row++)
                    {
                        resultRows.Add((from df in frames
                                        select df.Rows[row]).SelectMany((object[] dataRow) => dataRow).ToArray<object>());
                    }
                    return new SimpleDataTable(resultRows.ToArray(), frames.SelectMany((SimpleDataTable df) => df.ColumnLabels).ToArray<string>(), true, false, null)
                    {
                        // Role mappings and the primary key come only from the current frame.
                        ColumnRoleMappings = left.ColumnRoleMappings,
                        PrimaryKey = left.PrimaryKey
                    };
                }),
                Function("RemoveColumns", new[] { new FunctionDefinition.ParameterDefinition("columnIndexes", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    object columndIdsObj = context.EvaluateChildExpression(args.Parameters[0], null);
                    // Indexes are resolved first and put in a set, so a column listed twice, or by
                    // both name and index, is removed once. Positions are filtered by index from
                    // both the rows and the labels.
                    int[] indexes = DataFrameCalculationContext.GetColumnIndexes(dataFrame, columndIdsObj);
                    HashSet<int> removeList = new HashSet<int>(indexes);
                    return new SimpleDataTable(dataFrame.Rows.Select((object[] row) => row.Where((object _, int index) => !removeList.Contains(index)).ToArray<object>()).ToArray<object[]>(),
                        dataFrame.ColumnLabels.Where((string _, int index) => !removeList.Contains(index)).ToArray<string>(), false, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("SetColumns", new[] { new FunctionDefinition.ParameterDefinition("columnChanges", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    // keys records the order in which the changes were written, which the
                    // dictionary itself may not keep. The loop below walks keys so changes apply
                    // in script order.
                    IDictionary<object, object> mappings = DataFrameCalculationContext.GetKeysDictionary(context, args.Parameters[0], out List<object> keys);
                    if (mappings.Count < 1)
                    {
                        return dataFrame;
                    }
                    // A key that matches no existing column becomes a new SQL_VARIANT column,
                    // appended at the end in key order.
                    object[] newKeys = (from key in mappings.Keys
                                        where dataFrame.GetColumnIndex(Convert.ToString(key, CultureInfo.InvariantCulture), false) == null
                                        select key).ToArray<object>();
                    SimpleDataTable results = new SimpleDataTable(dataFrame, false);
                    newKeys.Each(delegate (object newKey)
                    {
                        results.AddColumn(Convert.ToString(newKey, CultureInfo.InvariantCulture), ColumnSortMode.None, false, false, false, null, false, "SQL_VARIANT", null);
                    });
                    // Rows are widened with one null per new column only when new columns were
                    // added. Otherwise the existing row arrays are copied as they are.
                    results.Rows = ((newKeys.Length == 0)
                        ? Enumerable.ToArray<object[]>(from row in dataFrame.Rows
                                                       select (object[])row.Clone())
                        : Enumerable.ToArray<object[]>(from row in dataFrame.Rows
                                                       select row.Concat(Enumerable.Repeat<object>(null, newKeys.Length)).ToArray<object>()));
                    // Rows are changed in place one key at a time. An expression for a later key
                    // therefore reads the values already written for earlier keys in the same
                    // call.
                    using (IEnumerator<object> enumerator = keys.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            object keyObj = enumerator.Current;
                            int? keyIndex = results.GetColumnIndex(Convert.ToString(keyObj, CultureInfo.InvariantCulture), false);
                            object keyValue = mappings[keyObj];
                            FunctionDefinition expression = keyValue as FunctionDefinition;
                            // A UserDefinedFunction with a captured context is evaluated under
                            // that context, so it sees the variables it was defined with. Other
                            // expressions use the calling context. In both cases, the child
                            // context's primitive object is the result frame.
                            BaseContext dfContext = ((keyValue is UserDefinedFunction) && (expression?.HasCapturedContext == true))
                                ? ((UserDefinedFunction)keyValue).Context.CreateChildContextForPrimitiveObject(results, null, false, false, null, false)
                                : context.CreateChildContextForPrimitiveObject(results, null, false, false, null, false);
                            results.Rows.Each(delegate (object[] row)
                            {
                                // A FunctionDefinition value is evaluated per row, with the row as
                                // root and the caller's visitor. Any other value, such as a number
                                // or string, is written to every row as a constant.
                                row[keyIndex.Value] = ((expression != null) ? dfContext.EvaluateChildExpression(expression.Expression.ParsedExpression.Root, row, false, context.Visitor) : keyValue);
                            });
                        }
                    }
                    return results;
                }),
                Function("GroupBy", new[] { new FunctionDefinition.ParameterDefinition("columns", true, false), new FunctionDefinition.ParameterDefinition("aggregationExpressions", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    // Groups rows by the listed key columns. Each aggregation expression is then
                    // evaluated once per group, against a frame holding only that group's rows.
                    SimpleDataTable dataFrame = GetDataFrame(context);
                    object groupByObj = context.EvaluateChildExpression(args.Parameters[0], null);
                    object[] groupBy = Functions.ConvertToArray(groupByObj, true, false);
                    if (groupBy.Length < 1)
                    {
                        throw new CalculationException("GroupBy() requires at least one key to operate", ExceptionCodes.CalculationException, null);
                    }
                    int[] groupByKeyIds = groupBy.Select((object keyId) =>
                    {
                        // A number is taken as a column index and anything else as a label. A
                        // label that resolves to no column is named in the error.
                        int? columnIndex = ExtensionMethods.IsNumber(keyId) ? Convert.ToInt32(keyId) : dataFrame.GetColumnIndex(Convert.ToString(keyId, CultureInfo.InvariantCulture), false);
                        if (columnIndex == null)
                        {
                            throw new CalculationException($"GroupBy(): Column {keyId} does not exist for the data frame", ExceptionCodes.CalculationException, null);
                        }
                        return columnIndex.Value;
                    }).ToArray<int>();
                    // The aggregation argument maps output labels to expressions or constants.
                    // columnsOrderList fixes the order of the output columns.
                    IDictionary<object, object> columnsDict = DataFrameCalculationContext.GetKeysDictionary(context, args.Parameters[1], out List<object> columnsOrderList);
                    if (columnsDict.Count < 1)
                    {
                        throw new CalculationException("GroupBy() requires at least one key to operate", ExceptionCodes.CalculationException, null);
                    }
                    // Groups are keyed by a string built from the key cells. With one key it is
                    // the cell's hash code, and with two it is both cells' text joined by an
                    // underscore, so 5 and "x" give "5_x". With more keys, the hash codes are
                    // joined by underscores.
                    Func<int[], object[], string> keyHashFunc = DataFrameCalculationContext.GetArrayStringHashFunction(groupByKeyIds.Length);
                    ILookup<string, object[]> groupedRows = (from row in dataFrame.Rows.AsLimitedParallel(false) select row).ToLookup((object[] row) => keyHashFunc(groupByKeyIds, row), (object[] row) => row);
                    object[][] resultRows = new object[groupedRows.Count][];
                    // Groups are processed in parallel, and each call writes only its own slot,
                    // resultRows[index].
                    context.ParallelForEach(groupedRows, delegate (IGrouping<string, object[]> rowGroup, long index)
                    {
                        SimpleDataTable contentFrame = new SimpleDataTable(rowGroup.ToArray<object[]>(), dataFrame.ColumnLabels, false, false, null)
                        {
                            ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                            PrimaryKey = dataFrame.PrimaryKey
                        };
                        // Each group gets its own child context whose root is the group frame.
                        // Aggregation expressions therefore see only that group's rows, and
                        // parallel groups do not share a root.
                        BaseContext dfContext = context.CreateChildContextForParallelExecution(contentFrame, null, false, true, null);
                        // A constant is copied into every group's row. A FunctionDefinition entry
                        // is evaluated in the group's context.
                        resultRows[index] = (from label in columnsOrderList
                                             select columnsDict[label] into v
                                             select v is FunctionDefinition f
                                                 ? dfContext.EvaluateChildExpression(f.Expression.ParsedExpression.Root, null)
                                                 : v).ToArray<object>();
                    });
                    // Output labels are the aggregation keys only. The group-by key columns appear
                    // in the result only if an aggregation produces them.
                    string[] resultColumns = (from label in columnsOrderList
                                              select Convert.ToString(label, CultureInfo.InvariantCulture)).ToArray<string>();
                    return new SimpleDataTable(resultRows, resultColumns, true, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("GroupBy", new[] { new FunctionDefinition.ParameterDefinition("columns", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    // This overload takes only key columns. It returns a GroupedDataFrame holding
                    // the grouped rows, without evaluating any aggregation here.
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    object groupByObj = context.EvaluateChildExpression(args.Parameters[0], null);
                    object[] groupBy = Functions.ConvertToArray(groupByObj, true, false);
                    int[] groupByKeyIds = groupBy.Select((object keyId) =>
                    {
                        int? columnIndex = ExtensionMethods.IsNumber(keyId) ? Convert.ToInt32(keyId) : dataFrame.GetColumnIndex(Convert.ToString(keyId, CultureInfo.InvariantCulture), false);
                        if (columnIndex == null)
                        {
                            throw new CalculationException($"GroupBy(): Column {keyId} does not exist for the data frame", ExceptionCodes.CalculationException, null);
                        }
                        return columnIndex.Value;
                    }).ToArray<int>();
                    ILookup<object, object[]> groupedRows;
                    // With no keys, every row goes into one group under BaseContext.NullValue. One
                    // key groups by the boxed hash code of the cell, with null cells replaced by
                    // NullValue first. More keys use the string keys from
                    // GetArrayStringHashFunction.
                    if (groupByKeyIds.Length == 0)
                    {
                        groupedRows = (from row in dataFrame.Rows.AsLimitedParallel(false) select row).ToLookup((object[] _) => BaseContext.NullValue, (object[] row) => row);
                    }
                    else if (groupByKeyIds.Length == 1)
                    {
                        int keyId = groupByKeyIds[0];
                        groupedRows = (from row in dataFrame.Rows.AsLimitedParallel(false) select row).ToLookup(
                            (object[] row) => (object)(row[keyId] ?? BaseContext.NullValue).GetHashCode(),
                            (object[] row) => row);
                    }
                    else
                    {
                        Func<int[], object[], string> hashFunc = DataFrameCalculationContext.GetArrayStringHashFunction(groupByKeyIds.Length);
                        groupedRows = (from row in dataFrame.Rows.AsLimitedParallel(false) select row).ToLookup(row => (object)hashFunc(groupByKeyIds, row), row => row);
                    }
                    return new GroupedDataFrame(dataFrame.ColumnLabels, groupByKeyIds, groupedRows, dataFrame.ColumnRoleMappings, dataFrame.PrimaryKey);
                }),
                Function("Aggregate", new[] { new FunctionDefinition.ParameterDefinition("aggregationExpressions", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    // Aggregates all rows into a one-row frame. Each key of the argument is a
                    // column label and its value is the aggregation name. For example, amount:
                    // "Sum" gives one row whose amount cell is the sum of the amount column.
                    SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
                    IDictionary<object, object> columnsDict = DataFrameCalculationContext.GetKeysDictionary(context, args.Parameters[0], out List<object> columnsOrderList);
                    if (columnsDict.Count < 1)
                    {
                        throw new CalculationException("Aggregate() requires at least one key to operate", ExceptionCodes.CalculationException, null);
                    }
                    // Labels are found with IndexOf, an exact match on ColumnLabels, rather than
                    // through GetColumnIndex.
                    int[] columnIndexes = columnsOrderList.Select((object item) => dataFrame.ColumnLabels.IndexOf(Convert.ToString(item, CultureInfo.InvariantCulture))).ToArray<int>();
                    // Aggregation names are lowercased before EvaluateAggregation, whose cases are
                    // all lowercase, so Sum and SUM both work. The label's position in
                    // columnsOrderList picks its column index.
                    object[][] aggregationRow = new object[][]
                    {
                        (from label in columnsOrderList.Select<object, Tuple<object, int>>((object item, int ind) => new Tuple<object, int>(item, ind))
                         select DataFrameCalculationContext.EvaluateAggregation(Convert.ToString(columnsDict[label.Item1], CultureInfo.InvariantCulture)?.ToLower(), dataFrame.Rows.Select((object[] row) => row[columnIndexes[label.Item2]]), null)).ToArray<object>()
                    };
                    string[] aggregationColumns = (from label in columnsOrderList
                                                   select Convert.ToString(label, CultureInfo.InvariantCulture)).ToArray<string>();
                    return new SimpleDataTable(aggregationRow, aggregationColumns, true, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("IncludeOnlyValues", new[] { new FunctionDefinition.ParameterDefinition("column", true, false), new FunctionDefinition.ParameterDefinition("valuesToInclude", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = GetDataFrame(context);
                    string columnIdentifier = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0], null), CultureInfo.InvariantCulture);
                    int? columnIndex = dataFrame.GetColumnIndex(columnIdentifier, false);
                    if (columnIndex == null)
                    {
                        throw new CalculationException("Unable to find column named " + columnIdentifier, ExceptionCodes.CalculationException, null);
                    }
                    // Values are matched with object.Equals through a HashSet, so the type
                    // matters. A boxed long 1 does not match a boxed int 1 or a double 1.0.
                    HashSet<object> valuesObj = new HashSet<object>(context.EvaluateChildExpression(args.Parameters[1], null).ConvertToArray(true, false));
                    // Row order is kept, and only rows whose cell is in the set remain.
                    return new SimpleDataTable((from row in dataFrame.Rows
                                                where valuesObj.Contains(row[columnIndex.Value])
                                                select row).ToArray<object[]>(), dataFrame.ColumnLabels, false, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("ExcludeValues", new[] { new FunctionDefinition.ParameterDefinition("column", true, false), new FunctionDefinition.ParameterDefinition("valuesToExclude", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = GetDataFrame(context);
                    string columnIdentifier = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0], null), CultureInfo.InvariantCulture);
                    int? columnIndex = dataFrame.GetColumnIndex(columnIdentifier, false);
                    if (columnIndex == null)
                    {
                        throw new CalculationException("Unable to find column named " + columnIdentifier, ExceptionCodes.CalculationException, null);
                    }
                    HashSet<object> valuesObj = new HashSet<object>(context.EvaluateChildExpression(args.Parameters[1], null).ConvertToArray(true, false));
                    // This is the inverse of IncludeOnlyValues, with the same equality rules. Rows
                    // whose cell is in the set are dropped, and a null cell is dropped only if
                    // null is in the set.
                    return new SimpleDataTable((from row in dataFrame.Rows
                                                where !valuesObj.Contains(row[columnIndex.Value])
                                                select row).ToArray<object[]>(), dataFrame.ColumnLabels, false, false, null)
                    {
                        ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                        PrimaryKey = dataFrame.PrimaryKey
                    };
                }),
                Function("RenameColumns", new[] { new FunctionDefinition.ParameterDefinition("columnNameMappings", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = GetDataFrame(context);
                    object columnNameMappings = context.EvaluateChildExpression(args.Parameters[0], null);
                    // Renames are applied to the current frame itself, one pair at a time in pair
                    // order. Key is the new name, and Value is the old name, falling back to Key.
                    // If a rename fails midway, the earlier renames stay applied.
                    foreach (KeyValuePair<string, string> mapping in columnNameMappings.ConvertToKeyValuePairs())
                    {
                        string oldName = Convert.ToString(mapping.Value ?? mapping.Key, CultureInfo.InvariantCulture);
                        string newName = Convert.ToString(mapping.Key, CultureInfo.InvariantCulture);
                        if (dataFrame.RenameColumn(oldName, newName) == false)
                        {
                            throw new CalculationException("Unable to rename column named " + oldName + " to " + newName, ExceptionCodes.CalculationException, null);
                        }
                    }
                    return dataFrame;
                }),
                Function("RenameAllColumns", new[] { new FunctionDefinition.ParameterDefinition("template", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = GetDataFrame(context);
                    string template = context.EvaluateChildExpression(args.Parameters[0], null) as string;
                    // A non-string argument, or a template without the {0} placeholder, is
                    // rejected before any column is touched.
                    if ((template == null) || !template.Contains("{0}"))
                    {
                        throw new CalculationException("RenameAllColumns-function requires a string as parameter containing '{0}' placeholder", ExceptionCodes.CalculationException, null);
                    }
                    dataFrame.RenameAllColumns(template);
                    return dataFrame;
                }),
                Function("WithExpressionColumn", new[]
                    {
                        new FunctionDefinition.ParameterDefinition("columnId", true, false),
                        new FunctionDefinition.ParameterDefinition("expression", true, false)
                    },
                    (BaseContext context, FunctionArgs args) => DataFrameCalculationContext.AddExpressionColumn(context, args, "WithExpressionColumn")),
                Function("WithColumn", new[]
                    {
                        new FunctionDefinition.ParameterDefinition("columnId", true, false),
                        new FunctionDefinition.ParameterDefinition("expression", true, false)
                    },
                    (BaseContext context, FunctionArgs args) => DataFrameCalculationContext.AddExpressionColumn(context, args, "WithColumn")),
                Function("SetColumnMappings", new[] { new FunctionDefinition.ParameterDefinition("columnRoleMappings", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable dataFrame = GetDataFrame(context);
                    // Replaces the whole role mapping on the current frame. When the argument
                    // evaluates to null, the mapping becomes null, since no default is passed.
                    Dictionary<ColumnRole, string> newMappings = DataFrameCalculationContext.GetColumnRoleMappingsFromParameter(args, context, 0, null);
                    dataFrame.ColumnRoleMappings = newMappings;
                    return dataFrame;
                }),
                Function("MergeColumnMappings", new[] { new FunctionDefinition.ParameterDefinition("columnRoleMappings", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    SimpleDataTable result = GetDataFrame(context);
                    Dictionary<ColumnRole, string> newMappings = DataFrameCalculationContext.GetColumnRoleMappingsFromParameter(args, context, 0, null);
                    // Existing mappings are updated in place entry by entry, so roles not named in
                    // the argument keep their columns. When there are no existing mappings, the
                    // new dictionary is adopted as is.
                    if (result.ColumnRoleMappings != null)
                    {
                        foreach (KeyValuePair<ColumnRole, string> mapping in newMappings)
                        {
                            result.ColumnRoleMappings[mapping.Key] = mapping.Value;
                        }
                    }
                    else
                    {
                        result.ColumnRoleMappings = newMappings;
                    }
                    return result;
                }),
                Function("WithRankColumn", new[]
                    {
                        new FunctionDefinition.ParameterDefinition("columnId", true, false),
                        new FunctionDefinition.ParameterDefinition("orderBy", true, false),
                        new FunctionDefinition.ParameterDefinition("partitionBy", false),
                        new FunctionDefinition.ParameterDefinition("ascending", false)
                    },
                    (BaseContext context, FunctionArgs args) => DataFrameCalculationContext.WithWindowFunctionColumn(context, args, delegate (OrderedParallelQuery<object[]> sortedRows, int columnIndex, int[] orderByColumnIndexes)
                    {
                        // A duplicateEffect of 1 gives standard ranks with gaps after ties; for
                        // example, the values a,a,b are ranked 1,1,3.
                        DataFrameCalculationContext.ProcessRankColumn(sortedRows, columnIndex, orderByColumnIndexes, 1);
                    })),
                Function("WithDenseRankColumn", new[]
                    {
                        new FunctionDefinition.ParameterDefinition("columnId", true, false),
                        new FunctionDefinition.ParameterDefinition("orderBy", true, false),
                        new FunctionDefinition.ParameterDefinition("partitionBy", false),
                        new FunctionDefinition.ParameterDefinition("ascending", false)
                    },
                    (BaseContext context, FunctionArgs args) => DataFrameCalculationContext.WithWindowFunctionColumn(context, args, delegate (OrderedParallelQuery<object[]> sortedRows, int columnIndex, int[] orderByColumnIndexes)
                    {
                        // A duplicateEffect of 0 gives dense ranks without gaps; for example, the
                        // values a,a,b are ranked 1,1,2.
                        DataFrameCalculationContext.ProcessRankColumn(sortedRows, columnIndex, orderByColumnIndexes, 0);
                    })),
                Function("WithRowNumberColumn", new[]
                    {
                        new FunctionDefinition.ParameterDefinition("columnId", true, false),
                        new FunctionDefinition.ParameterDefinition("orderBy", true, false),
                        new FunctionDefinition.ParameterDefinition("partitionBy", false),
                        new FunctionDefinition.ParameterDefinition("ascending", false)
                    },
                    (BaseContext context, FunctionArgs args) => DataFrameCalculationContext.WithWindowFunctionColumn(context, args, delegate (OrderedParallelQuery<object[]> sortedRows, int columnIndex, int[] _)
                    {
                        // Row numbers start at 1 in sorted order and ignore ties. Because the
                        // generator is called once per partition with its own sequence, numbering
                        // restarts in each partition.
                        sortedRows.Each(delegate (object[] row, int index)
                        {
                            row[columnIndex] = (long)(index + 1);
                        });
                    })),
                Function("Collect", new[] { new FunctionDefinition.ParameterDefinition("parameters", false) },
                    (BaseContext context, FunctionArgs a) => GetDataFrame(context)),
                Function("SetPrimaryKey", new[] { new FunctionDefinition.ParameterDefinition("columns", true, false) },
                delegate (BaseContext context, FunctionArgs args)
                {
                    // Sets the key on the current frame in place. Each element is turned into text
                    // with ToString, and the names are stored as given.
                    SimpleDataTable df = GetDataFrame(context);
                    string[] keyColumns = context.EvaluateChildExpression(args.Parameters[0], null).ConvertToArray(false, false).Select((object v) => v.ToString()).ToArray<string>();
                    df.PrimaryKey = keyColumns;
                    return df;
                })
                );
        }

        /// <summary>
        /// Reads a role-to-column dictionary from the given parameter. Role names are parsed with
        /// case-sensitive Enum.Parse, so an unknown or differently cased name throws
        /// ArgumentException. Returns defaultMappings when the parameter is absent or evaluates to
        /// null.
        /// </summary>
        public static Dictionary<ColumnRole, string> GetColumnRoleMappingsFromParameter(FunctionArgs args, BaseContext context, int parameterIndex, Dictionary<ColumnRole, string> defaultMappings = null)
        {
            Dictionary<ColumnRole, string> results = null;
            if (args.Parameters.Length > parameterIndex)
            {
                object columnMappingsObj = context.EvaluateChildExpression(args.Parameters[parameterIndex], null);
                if (columnMappingsObj != null)
                {
                    results = (from mapping in columnMappingsObj.ConvertToDictionary(true)
                               select mapping).ToDictionary(
                    (KeyValuePair<string, string> mapping) => (ColumnRole)Enum.Parse(typeof(ColumnRole), mapping.Key),
                    (KeyValuePair<string, string> mapping) => mapping.Value);
                }
            }
            return results ?? defaultMappings;
        }

        public static SimpleDataTable FilterRows(BaseContext context, LogicalExpression exp)
        {
            SimpleDataTable dataFrame = (SimpleDataTable)context.Root;
            // A SQL expression is instantiated once, then evaluated row by row. The single child
            // context has its Root switched to each row before evaluation, so this loop must run
            // sequentially. Only ColumnRoleMappings is carried into this result, not PrimaryKey.
            if (exp is SqlExpression sqlExpr)
            {
                exp = SqlExpressionInstantiationVisitor.Instantiate(context, sqlExpr);
                BaseContext childContext = context.CreateChildContext(typeof(object[]), false);
                SqlExpressionCalculationVisitor visitor = new SqlExpressionCalculationVisitor(childContext, dataFrame.ColumnRoleMappings);
                return new SimpleDataTable(
                    dataFrame.Rows.Where((object[] row, int _) =>
                    {
                        childContext.Root = row;
                        return Convert.ToBoolean(childContext.EvaluateChildExpression(exp, visitor), CultureInfo.InvariantCulture);
                    }).ToArray<object[]>(),
                    dataFrame.ColumnTypes, false)
                {
                    ColumnRoleMappings = dataFrame.ColumnRoleMappings
                };
            }
            else if (context.EvaluateChildExpression(exp, dataFrame.Rows, true, null) is IEnumerable<object> results)
            {
                return new SimpleDataTable(results.SelectMany((object val, int index) =>
                    Convert.ToBoolean(val, CultureInfo.InvariantCulture) ? dataFrame.Rows[index].Yield() : Enumerable.Empty<object[]>()).ToArray<object[]>(), dataFrame.ColumnTypes, false)
                {
                    ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                    PrimaryKey = dataFrame.PrimaryKey
                };
            }
            // A result that is not an object sequence yields an empty frame with the same column
            // types.
            return new SimpleDataTable(null, dataFrame.ColumnTypes, false)
            {
                ColumnRoleMappings = dataFrame.ColumnRoleMappings,
                PrimaryKey = dataFrame.PrimaryKey
            };
        }

        /// <summary>
        /// Prepares a copy of the frame whose rows can be written at columnIndex without touching
        /// the source rows. An existing column of that name is reused, with every row array cloned.
        /// Otherwise a SQL_VARIANT column is appended and each row is copied with one extra null
        /// cell, so a three-column frame gets index 3.
        /// </summary>
        private static SimpleDataTable GetDataFrameWithNewColumn(SimpleDataTable dataFrame, string columnName, out int columnIndex)
        {
            SimpleDataTable newDataFrame = new SimpleDataTable(dataFrame, false);
            int? columnIndexNullable = dataFrame.GetColumnIndex(columnName, false);
            if (columnIndexNullable != null)
            {
                newDataFrame.Rows = (from row in dataFrame.Rows.AsLimitedParallel(false)
                                     select (object[])row.Clone()).ToArray<object[]>();
            }
            else
            {
                newDataFrame = new SimpleDataTable(dataFrame, false);
                newDataFrame.AddColumn(Convert.ToString(columnName, CultureInfo.InvariantCulture), ColumnSortMode.None, false, false, false, null, false, "SQL_VARIANT", null);
                columnIndexNullable = new int?(newDataFrame.Columns.Count - 1);
                newDataFrame.Rows = (from row in dataFrame.Rows.AsLimitedParallel(false)
                                     select row.Concat(Enumerable.Repeat<object>(null, 1)).ToArray<object>()).ToArray<object[]>();
            }
            columnIndex = columnIndexNullable.Value;
            return newDataFrame;
        }

        private SimpleDataTable DataFrame
        {
            get
            {
                // Root is cast on every access, so this property only works while Root is a
                // SimpleDataTable.
                return (SimpleDataTable)Root;
            }
        }

        public DataFrameCalculationContext(BaseContext parent) : base(parent)
        {
        }

        public static BaseContext Create(BaseContext parent)
        {
            return new DataFrameCalculationContext(parent);
        }

        /// <summary>
        /// Resolves a name at frame level to a whole column. A name that parses as a ColumnRole
        /// mapped in the frame is tried first, then a plain column label. On success the result is
        /// the column's cells in row order; false means no such column exists.
        /// </summary>
        public static bool EvaluateCustomProperty(BaseContext context, SimpleDataTable dataFrame, string name, out object result)
        {
            int? colIndex = GetIndexOfRoleColumn(dataFrame, name) ?? dataFrame.GetColumnIndex(name, false);
            if (colIndex != null)
            {
                result = (from row in dataFrame.Rows
                          select row[colIndex.Value]).ToArray<object>();
                return true;
            }
            result = null;
            return false;
        }

        private static int? GetIndexOfRoleColumn(SimpleDataTable dataFrame, string name)
        {
            int? result = null;
            // Role names are parsed case-insensitively. A role that is not mapped, or is mapped to
            // a missing column, gives null, and the caller then tries the name as a label.
            if (dataFrame.ColumnRoleMappings != null && Enum.TryParse(name, true, out ColumnRole role))
            {
                if (dataFrame.ColumnRoleMappings.TryGetValue(role, out string colName))
                {
                    result = dataFrame.GetColumnIndex(colName, false);
                }
            }
            return result;
        }

        public override bool EvaluateProperty(string name, out object result)
        {
            // Base properties are tried first. A column whose label matches a property the base
            // already answers cannot be reached this way at frame level.
            return base.EvaluateProperty(name, out result) || EvaluateCustomProperty(this, DataFrame, name, out result);
        }

        public static bool EvaluatePropertyFromChildContext(BaseContext context, SimpleDataTable dataFrame, BaseContext childContext, string name, out object result)
        {
            // This is the row-level lookup: the child context's Root must give a row array through
            // GetContextArray, and the cell at the resolved index is returned. Unlike the
            // frame-level path, the label lookup here passes true.
            int? colIndex = GetIndexOfRoleColumn(dataFrame, name) ?? dataFrame.GetColumnIndex(name, true);
            if (colIndex != null)
            {
                // When the child root is not a row array, the lookup reports false even if the
                // column exists, letting the caller fall back to other handlers.
                object[] values = childContext.Root.GetContextArray();
                if (values != null)
                {
                    result = values[colIndex.Value];
                    return true;
                }
            }

            result = null;
            return false;
        }

        public override bool EvaluatePropertyFromChildContext(BaseContext childContext, string name, out object result)
        {
            // Columns are tried before base lookups, the reverse of EvaluateProperty. Inside a row
            // expression, a column label therefore takes precedence over a base name.
            return EvaluatePropertyFromChildContext(this, DataFrame, childContext, name, out result) ||
                base.EvaluatePropertyFromChildContext(childContext, name, out result);
        }

        /// <summary>
        /// Combines per-key hash codes as hash*33 XOR code, starting from 0, with null cells using
        /// BaseContext.NullValue's hash code. For codes 3 and 5 it gives 0*33^3 = 3, then 3*33^5 =
        /// 102. Different keys can share a hash, so callers confirm matches with VerifyEqualKeys.
        /// </summary>
        private static long GetMultiKeyHash(int[] keys, object[] row)
        {
            long hash = 0L;
            foreach (int key in keys)
            {
                hash = (hash << 5) + hash ^ (row[key] ?? BaseContext.NullValue).GetHashCode();
            }
            return hash;
        }

        private static long GetTwoKeyHash(int[] keys, object[] row)
        {
            // Unrolled two-key form of GetMultiKeyHash that gives the same value for the same row,
            // such as 102 for codes 3 and 5.
            long hash = (row[keys[0]] ?? BaseContext.NullValue).GetHashCode();
            return (hash << 5) + hash ^ (row[keys[1]] ?? BaseContext.NullValue).GetHashCode();
        }

        private static long GetOneKeyHash(int[] keys, object[] row)
        {
            // Single-key form. It equals GetMultiKeyHash with one key, since 0*33 XOR code is just
            // the code.
            return (row[keys[0]] ?? BaseContext.NullValue).GetHashCode();
        }

        private static Func<int[], object[], long> GetArrayHashFunction(int numItems)
        {
            // Picks the unrolled hasher for one or two keys. Zero or more than two keys use the
            // loop, which returns 0 for zero keys.
            switch (numItems)
            {
                case 1:
                    return GetOneKeyHash;
                case 2:
                    return GetTwoKeyHash;
                default:
                    return GetMultiKeyHash;
            }
        }

        private static string GetMultiKeyStringHash(int[] keys, object[] row)
        {
            // Joins each key cell's hash code with underscores; for example, codes 3, 5 and 9 give
            // "3_5_9". The estimate of 10 characters per key only sizes the builder.
            StringBuilder sb = new StringBuilder(keys.Length * 10);
            keys.Each((int key, int index) =>
            {
                if (index > 0)
                {
                    sb.Append('_');
                }
                sb.Append((row[key] ?? BaseContext.NullValue).GetHashCode());
            });
            return sb.ToString();
        }

        private static string GetTwoKeyStringHash(int[] keys, object[] row)
        {
            // Unlike the other variants, this one uses the cells' text rather than their hash
            // codes. A null cell contributes an empty string.
            return $"{row[keys[0]]}_{row[keys[1]]}";
        }

        private static string GetOneKeyStringHash(int[] keys, object[] row)
        {
            // Returns the cell's hash code as invariant text; for example, the int 7, whose hash
            // code is 7, gives "7".
            return (row[keys[0]] ?? BaseContext.NullValue).GetHashCode().ToString(CultureInfo.InvariantCulture);
        }

        private static Func<int[], object[], string> GetArrayStringHashFunction(int numItems)
        {
            // Same dispatch as GetArrayHashFunction, but produces string keys, which the GroupBy
            // functions use with ToLookup.
            switch (numItems)
            {
                case 1:
                    return GetOneKeyStringHash;
                case 2:
                    return GetTwoKeyStringHash;
                default:
                    return GetMultiKeyStringHash;
            }
        }

        /// <summary>
        /// Confirms a hash match by comparing each key pair with Comparer.Default, position i of
        /// keysLeft against position i of keysRight. It stops at the first pair that differs, and
        /// two null cells compare equal. GetColumnMappings builds both arrays from one mapping
        /// list, so their lengths match.
        /// </summary>
        private static bool VerifyEqualKeys(int[] keysLeft, int[] keysRight, object[] rowLeft, object[] rowRight)
        {
            for (int i = 0; i < keysLeft.Length; i++)
            {
                if (Comparer.Default.Compare(rowLeft[keysLeft[i]], rowRight[keysRight[i]]) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null to signal that the matched target row is dropped. Otherwise it returns a
        /// new row in which each mapped target position takes the source cell. For example, target
        /// [1,"a",10], mapping {2-&gt;1} and source [1,20] give [1,"a",20], and the target row
        /// itself is not modified.
        /// </summary>
        private static object[] MergeRows(object[] targetRow, IDictionary<int, int> copyFromSourceKeys, object[] sourceRow, bool removeRowWhenMatched)
        {
            if (removeRowWhenMatched || copyFromSourceKeys == null)
            {
                return null;
            }
            return targetRow.Select((object _, int index) => copyFromSourceKeys.TryGetValue(index, out int sourceIndex) ? sourceRow[sourceIndex] : targetRow[index]).ToArray<object>();
        }

        /// <summary>
        /// Evaluates a dictionary-like argument into key/value pairs, plus the order in which the
        /// keys were given. An empty argument returns an empty dictionary and an empty order list,
        /// and callers check Count to reject or skip it.
        /// </summary>
        private static IDictionary<object, object> GetKeysDictionary(BaseContext context, LogicalExpression expression, out List<object> keyOrderList)
        {
            object[] keys = Functions.ConvertToArray(context.EvaluateChildExpression(expression, null), true, false);
            keyOrderList = new List<object>();
            if (keys.Length < 1)
            {
                return new Dictionary<object, object>();
            }
            return Functions.ConvertToObjectDictionary(keys, true, true, ref keyOrderList, null, false);
        }

        /// <summary>
        /// Builds a target-index to source-index map for an optional Merge parameter. An absent or
        /// null parameter maps every target column whose label exists in the source; for example,
        /// target [id,qty] and source [qty,id] give {0-&gt;1,1-&gt;0}. An explicit list maps only
        /// its pairs, and RemoveLeafResult returns null with removeRows true.
        /// </summary>
        private static Dictionary<int, int> GetOptionalColumnMappings(BaseContext context, SimpleDataTable dataFrame, SimpleDataTable source, FunctionArgs args, int parameterIndex, out bool removeRows)
        {
            Dictionary<int, int> keys = new Dictionary<int, int>();
            if (args.Parameters.Length > parameterIndex)
            {
                DataFrameCalculationContext.GetColumnMappings(context, dataFrame, args.Parameters[parameterIndex], source, out int[] matchedCopyKeysLeftArray, out int[] matchedCopyKeysRightArray, out bool copyRow, out removeRows, true);
                // This is the RemoveLeafResult case, and GetColumnMappings has already set the out
                // flag.
                if (removeRows)
                {
                    return null;
                }
                // copyRow is true only when the parameter evaluated to null, which falls through
                // to the same-name mapping below. An empty list keeps copyRow false and returns an
                // empty map, so nothing is copied.
                if (!copyRow)
                {
                    matchedCopyKeysLeftArray.Each(delegate (int key, int index)
                    {
                        int val = matchedCopyKeysRightArray[index];
                        keys[key] = val;
                    });
                    return keys;
                }
            }
            removeRows = false;
            dataFrame.ColumnLabels.Each(delegate (string labelLeft, int indexLeft)
            {
                int? indexRight = source.GetColumnIndex(labelLeft, false);
                if (indexRight != null)
                {
                    keys[indexLeft] = indexRight.Value;
                }
            });
            return keys;
        }

        /// <summary>
        /// Evaluates a key argument into parallel index arrays for the two frames. RemoveLeafResult
        /// sets removeRow and a null value sets copyRow, both leaving the arrays null. An empty
        /// list returns empty arrays when allowEmptyResult is set and throws otherwise.
        /// </summary>
        private static void GetColumnMappings(BaseContext context, SimpleDataTable dataFrame, LogicalExpression parameterExpression, SimpleDataTable right, out int[] keyIdsLeft, out int[] keyIdsRight, out bool copyRow, out bool removeRow, bool allowEmptyResult = false)
        {
            copyRow = false;
            removeRow = false;
            object result = context.EvaluateChildExpression(parameterExpression, null);
            if (result == RemoveLeafResult.Instance)
            {
                removeRow = true;
                keyIdsLeft = null;
                keyIdsRight = null;
                return;
            }
            if (EvaluationVisitor.IsNullValue(result))
            {
                copyRow = true;
                keyIdsLeft = null;
                keyIdsRight = null;
                return;
            }
            object[] keys = Functions.ConvertToArray(result, true, false);
            if (keys.Length < 1)
            {
                if (allowEmptyResult)
                {
                    keyIdsLeft = new int[0];
                    keyIdsRight = new int[0];
                    return;
                }
                throw new CalculationException("Join() requires at least one key to operate", ExceptionCodes.CalculationException, null);
            }
            else
            {
                keys = keys.Select((object key) =>
                {
                    // A dictionary element describing a joined pair is read with
                    // SqlDataFrame.JoinedColumns. It is rewritten as a HierarchicalArray from the
                    // source column name to the joined column name before the elements become
                    // key/value pairs.
                    if (key is IDictionary dict)
                    {
                        Sql.SqlDataFrame.JoinedColumns joinedColumns = SqlDataFrame.JoinedColumns.ReadFrom(dict, null, null, StringComparer.OrdinalIgnoreCase);
                        return new HierarchicalArray(joinedColumns.SourceColumn.ColumnName, new object[]
                        {
                            joinedColumns.JoinedColumn.ColumnName
                        });
                    }
                    return key;
                }).ToArray<object>();
                List<object> orderList = null;
                KeyValuePair<object, object>[] mappings = Functions.ConvertToObjectDictionary(keys, true, true, ref orderList, null, false).ToArray<KeyValuePair<object, object>>();
                // Keys address the left frame and values address the right. Numbers are used as
                // indexes and anything else is resolved as a label. A null value means the same
                // label on both sides, so ["id"] joins left id to right id, and any unresolved
                // name throws, naming its side.
                keyIdsLeft = (from mapping in mappings
                              select mapping.Key).Select((object keyIdLeftObj) => (ExtensionMethods.IsNumber(keyIdLeftObj) ? new int?(Convert.ToInt32(keyIdLeftObj)) : dataFrame.GetColumnIndex(Convert.ToString(keyIdLeftObj, CultureInfo.InvariantCulture), false)) ?? throw new CalculationException($"Column {keyIdLeftObj} does not exist for the left hand side data frame", ExceptionCodes.CalculationException, null)).ToArray<int>();
                keyIdsRight = (from mapping in mappings
                               select mapping.Value ?? mapping.Key).Select((object keyIdRightObj) => (ExtensionMethods.IsNumber(keyIdRightObj) ? new int?(Convert.ToInt32(keyIdRightObj)) : right.GetColumnIndex(Convert.ToString(keyIdRightObj, CultureInfo.InvariantCulture), false)) ?? throw new CalculationException($"Column {keyIdRightObj} does not exist for the right hand side data frame", ExceptionCodes.CalculationException, null)).ToArray<int>();
                return;
            }
        }

        /// <summary>
        /// Walks the rows in sorted order and writes a rank into columnIndex. A row is a tie when
        /// every order-by cell equals the previous row's, by Comparer.Default. A tie keeps the last
        /// rank and adds duplicateEffect to the pending gap, while a new value advances the rank by
        /// the gap plus one.
        /// </summary>
        private static void ProcessRankColumn(OrderedParallelQuery<object[]> sortedRows, int columnIndex, int[] orderByColumnIndexes, int duplicateEffect)
        {
            long lastRank = 0L;
            int duplicates = 0;
            object[] prevRow = null;
            using (IEnumerator<object[]> enumerator = sortedRows.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    object[] row = enumerator.Current;
                    object[] prevRowLocal = prevRow;
                    if (prevRowLocal != null && orderByColumnIndexes.All((int colIndex) => Comparer.Default.Compare(row[colIndex], prevRowLocal[colIndex]) == 0))
                    {
                        duplicates += duplicateEffect;
                    }
                    else
                    {
                        // Trace with effect 1 and values a,a,b: the first a gets 0+0+1 = 1. The
                        // second a is a tie, so duplicates becomes 1 and it keeps rank 1. Then b
                        // gets 1+1+1 = 3 and duplicates resets to 0.
                        lastRank += (long)(duplicates + 1);
                        duplicates = 0;
                    }
                    row[columnIndex] = lastRank;
                    prevRow = row;
                }
            }
        }

        /// <summary>
        /// Shared driver for the rank and row-number functions. It resolves the new column, the
        /// order-by columns, optional partition columns and the direction flags, then copies the
        /// frame with the target column. It sorts the rows within each partition and hands each
        /// sorted sequence to columnGeneratorFunc, which writes into the copied rows.
        /// </summary>
        private static SimpleDataTable WithWindowFunctionColumn(BaseContext context, FunctionArgs args, Action<OrderedParallelQuery<object[]>, int, int[]> columnGeneratorFunc)
        {
            SimpleDataTable dataFrame = (SimpleDataTable)context.Root;
            string columnId = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0], null));
            bool hasAscending = args.Parameters.Length > 3;
            // Without the ascending argument, every order-by column sorts ascending.
            object ascending = hasAscending ? context.EvaluateChildExpression(args.Parameters[3], null) : Array.Empty<object>();
            // orderBy and partitionBy are evaluated through EvaluateWithColumnIdentifierSupport in
            // a separate child context, passing the frame's role mappings. Their results are then
            // resolved to indexes with GetColumnIndexes.
            BaseContext sequenceContext = context.CreateChildContextForPrimitiveObject(null, typeof(GenericCalculationContext), false, false, null, true);
            object orderBy = sequenceContext.EvaluateWithColumnIdentifierSupport(dataFrame.ColumnRoleMappings, args.Parameters[1], true);
            object partitionBy = (args.Parameters.Length > 2) ? sequenceContext.EvaluateWithColumnIdentifierSupport(dataFrame.ColumnRoleMappings, args.Parameters[2], false) : null;
            int[] orderByColumnIndexes = GetColumnIndexes(dataFrame, orderBy);
            bool[] ascendingList = Enumerable.Repeat(true, orderByColumnIndexes.Length).ToArray();
            if (hasAscending)
            {
                // Direction flags come from GetStringsFromObject and are converted with
                // Convert.ToBoolean. Their count must equal the number of order-by items, so
                // orderBy [a,b] needs two flags, such as [true,false].
                ascendingList = (from item in Sql.Utils.GetStringsFromObject(@ascending)
                                 select Convert.ToBoolean(item, CultureInfo.InvariantCulture)).ToArray<bool>();
                if (orderBy.ConvertToArray(false, false).Length != ascendingList.Length)
                {
                    throw new CalculationException("The number of elements given in the orderBy and ascending parameter must be equal!", ExceptionCodes.CalculationException, null);
                }
            }
            // The copy is made before sorting, so window values go into the copied rows and the
            // source frame's rows stay untouched.
            SimpleDataTable results = DataFrameCalculationContext.GetDataFrameWithNewColumn(dataFrame, columnId, out int columnIndex);
            // First throws InvalidOperationException on an empty list, so at least one order-by
            // column is required.
            int firstOrderByColumn = orderByColumnIndexes.First<int>();
            bool firstOrderBy = ascendingList.First<bool>();
            if (partitionBy == null)
            {
                // Descending order sorts first by whether the cell is non-null, then by value
                // descending. This keeps null cells at the front, just as the default ascending
                // comparer does.
                OrderedParallelQuery<object[]> orderedRows = firstOrderBy ? (from row in results.Rows.AsLimitedParallel(false)
                                                                             orderby row[firstOrderByColumn]
                                                                             select row) : (from row in results.Rows.AsLimitedParallel(false)
                                                                                            orderby row[firstOrderByColumn] != null, row[firstOrderByColumn] descending
                                                                                            select row);
                int i = 0;
                using (IEnumerator<int> enumerator = orderByColumnIndexes.Skip(1).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        int col = enumerator.Current;
                        // i starts at 0 and is pre-incremented, so the second order-by column
                        // reads flag 1, the third reads flag 2, and so on.
                        orderedRows = (ascendingList[++i]
                            ? orderedRows.ThenBy((object[] row) => row[col])
                            : orderedRows.ThenBy((object[] row) => row[col] != null).ThenByDescending((object[] row) => row[col]));
                    }
                }
                columnGeneratorFunc(orderedRows, columnIndex, orderByColumnIndexes);
            }
            else
            {
                int[] partitionByColumnIndexes = DataFrameCalculationContext.GetColumnIndexes(dataFrame, partitionBy);
                Func<int[], object[], long> hashFunc = DataFrameCalculationContext.GetArrayHashFunction(partitionByColumnIndexes.Length);
                // Rows are partitioned by the hash of the partition columns. Each partition is
                // sorted and passed to the generator separately, so ranks and row numbers restart
                // at 1 in each partition.
                IEnumerable<IGrouping<long, object[]>> groupedRows = from row in results.Rows.AsLimitedParallel(false)
                                                                     group row by hashFunc(partitionByColumnIndexes, row);
                groupedRows.Each(delegate (IGrouping<long, object[]> g)
                {
                    OrderedParallelQuery<object[]> orderedRows = firstOrderBy ? (from row in g.AsLimitedParallel(false)
                                                                                 orderby row[firstOrderByColumn]
                                                                                 select row) : (from row in g.AsLimitedParallel(false)
                                                                                                orderby row[firstOrderByColumn] != null, row[firstOrderByColumn] descending
                                                                                                select row);
                    int i = 0;
                    using (IEnumerator<int> enumerator = orderByColumnIndexes.Skip(1).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            int col = enumerator.Current;
                            orderedRows = (ascendingList[++i]
                                ? orderedRows.ThenBy((object[] row) => row[col])
                                : orderedRows.ThenBy((object[] row) => row[col] != null).ThenByDescending((object[] row) => row[col]));
                        }
                    }
                    columnGeneratorFunc(orderedRows, columnIndex, orderByColumnIndexes);
                });
            }
            // The copy's rows now carry the computed values, and all other cells are the same as
            // in the source.
            return results;
        }

        /// <summary>
        /// Resolves a list of column identifiers to indexes. Numbers are used as given, a
        /// HierarchicalArray is replaced by its Root, and other values become invariant-culture
        /// string labels. A label that matches no column throws, naming the label.
        /// </summary>
        public static int[] GetColumnIndexes(SimpleDataTable dataFrame, object indexesObj)
        {
            return (from id in indexesObj.ConvertToArray(false, false)
                    select id).Select((object id) =>
                    {
                        if (ExtensionMethods.IsNumber(id))
                        {
                            return Convert.ToInt32(id);
                        }
                        if (id is HierarchicalArray harr)
                        {
                            id = harr.Root;
                        }
                        int? columnIndex = dataFrame.GetColumnIndex(Convert.ToString(id, CultureInfo.InvariantCulture), false);
                        if (columnIndex == null)
                        {
                            throw new CalculationException($"Unable to find index for a column named '{id}'", ExceptionCodes.CalculationException, null);
                        }
                        return columnIndex.Value;
                    }).ToArray<int>();
        }

        /// <summary>
        /// Computes one aggregate over a column's values, and the name must already be lowercase.
        /// Count counts every value, nulls included. Every other case first drops the values that
        /// EvaluationVisitor.IsNullValue treats as null.
        /// </summary>
        public static object EvaluateAggregation(string aggregationFunction, IEnumerable<object> valuesEnum, IDictionary<object, object> parameters = null)
        {
            if (aggregationFunction.Equals("count"))
            {
                return valuesEnum.LongCount<object>();
            }
            IEnumerable<object> filteredValues = from item in valuesEnum
                                                 where !EvaluationVisitor.IsNullValue(item)
                                                 select item;
            switch (aggregationFunction)
            {
                // Returns null when there are no non-null values. Otherwise returns the number of
                // distinct values as a long; for example, 3, 3 and 5 give 2.
                case "countdistinct":
                    {
                        object[] distinctValues = filteredValues.ToArray<object>();
                        if (!distinctValues.Any<object>())
                        {
                            return null;
                        }
                        return (long)Accord.Math.Matrix.DistinctCount<object>(distinctValues);
                    }
                // Returns the first non-null value in input order, or null if there is none.
                case "any":
                    {
                        object[] anyValues = filteredValues.ToArray<object>();
                        if (!anyValues.Any<object>())
                        {
                            return null;
                        }
                        return anyValues.First<object>();
                    }
                case "min":
                    {
                        object[] minValues = filteredValues.ToArray<object>();
                        if (!minValues.Any<object>())
                        {
                            return null;
                        }
                        // Min and Max over object use the default comparer, so the values must be
                        // mutually comparable, such as numbers of one type or all strings.
                        return minValues.ToList<object>().Min<object>();
                    }
                case "max":
                    {
                        object[] maxValues = filteredValues.ToArray<object>();
                        if (!maxValues.Any<object>())
                        {
                            return null;
                        }
                        return maxValues.ToList<object>().Max<object>();
                    }
                case "median":
                    {
                        object[] medianValues = filteredValues.ToArray<object>();
                        if (!medianValues.Any<object>())
                        {
                            return null;
                        }
                        return BaseContext.CalculateMedian(medianValues);
                    }
                // The sum of no values is 0.0, not null. If the first value is a TimeSpan, all
                // values are summed by ticks into a TimeSpan. Otherwise every value is converted
                // to double, so 1, 2.5 and "3" sum to 6.5.
                case "sum":
                    {
                        object[] sumValues = filteredValues.ToArray<object>();
                        if (!sumValues.Any<object>())
                        {
                            return 0.0;
                        }
                        if (!(sumValues.First<object>() is TimeSpan))
                        {
                            return (from item in sumValues
                                    select Convert.ToDouble(item, CultureInfo.InvariantCulture)).Sum();
                        }
                        return new TimeSpan(Convert.ToInt64(sumValues.Sum<object>((object timeSpan) => ((TimeSpan)timeSpan).Ticks)));
                    }
                // DateTime values average their ticks, TimeSpan values average their total
                // microseconds, and anything else is converted to double, so 1, 2 and 4 average to
                // about 2.333. The type of the first value picks the branch for all values.
                case "average":
                    {
                        object[] avgValues = filteredValues.ToArray<object>();
                        if (avgValues.Length == 0)
                        {
                            return null;
                        }
                        object first = avgValues[0];
                        if (first is DateTime)
                        {
                            return new DateTime(Convert.ToInt64((from dateTime in avgValues
                                                                 select ((DateTime)dateTime).Ticks).Average()));
                        }
                        if (first is TimeSpan)
                        {
                            return TimeSpan.FromMicroseconds((from timeSpan in avgValues
                                                              select ((TimeSpan)timeSpan).TotalMicroseconds).Average());
                        }
                        return (from item in avgValues
                                select Convert.ToDouble(item, CultureInfo.InvariantCulture)).Average();
                    }
                // Returns the seconds between the latest and earliest DateTime; for example, 10:00
                // and 10:01:30 give 90. Every non-null value must be a DateTime, or Cast throws.
                case "datetimerange":
                    {
                        DateTime[] dateTimes = filteredValues.Cast<DateTime>().ToArray<DateTime>();
                        if (!dateTimes.Any<DateTime>())
                        {
                            return null;
                        }
                        return (dateTimes.Max<DateTime>() - dateTimes.Min<DateTime>()).TotalSeconds;
                    }
                // Joins the values as invariant text with a comma, or with parameters["Separator"]
                // when given; for example, 1 and 2 give "1,2". Returns null when there are no
                // values.
                case "list":
                    {
                        string[] values = (from val in filteredValues
                                           select Convert.ToString(val, CultureInfo.InvariantCulture)).ToArray<string>();
                        if (!values.Any<string>())
                        {
                            return null;
                        }
                        string separator = ",";
                        if (parameters != null && parameters.TryGetValue("Separator", out object separatorObj))
                        {
                            separator = Convert.ToString(separatorObj, CultureInfo.InvariantCulture);
                        }
                        return string.Join(separator, values);
                    }
                // Array aggregation is rejected for in-memory frames. Unknown names throw a
                // CalculationException that quotes the name.
                case "array":
                    throw UnsupportedOperation.Make("Array aggregation function is not supported in in-memory aggregations", "Unsupported operation.", ExceptionCodes.None, null);
                default:
                    throw new CalculationException("Unsupported aggregation function: " + aggregationFunction, ExceptionCodes.CalculationException, null);
            }
        }

        /// <summary>
        /// Handles column(name) inside a row context by returning that row's cell. Exactly one
        /// argument is allowed and an unknown name throws. A name that matches no column exactly
        /// matches one of another case: SqlExpressionCalculationVisitor passes names lowercased.
        /// </summary>
        public static bool EvaluateFunctionFromChildContext(BaseContext context, SimpleDataTable dataFrame, BaseContext childContext, string name, FunctionArgs args, out object result)
        {
            result = null;
            // GetContextArray gives the current row when the child root is one. When it is not, or
            // for any name other than column, false is returned so the caller can try other
            // handlers.
            object[] childValues = childContext.Root.GetContextArray();
            if (childValues != null && name == "column")
            {
                if (args.Parameters.Length != 1)
                {
                    throw new CalculationException("Column() takes exactly 1 argument", ExceptionCodes.CalculationException, null);
                }
                // The argument is evaluated in the child context with that context's visitor, so
                // the argument can itself be an expression computed from the row.
                string columnRef = Convert.ToString(childContext.EvaluateChildExpression(args.Parameters[0], childContext.Visitor), CultureInfo.InvariantCulture);
                int? colIndex = dataFrame.GetColumnIndex(columnRef, true);
                if (colIndex != null)
                {
                    result = childValues[colIndex.Value];
                    return true;
                }
                throw new CalculationException("Unable to find index for a column named " + columnRef, ExceptionCodes.CalculationException, null);
            }
            result = null;
            return false;
        }

        public override bool EvaluateFunctionFromChildContext(BaseContext childContext, string name, FunctionArgs args, out object result)
        {
            // The row-level column() function is checked before base functions, so it takes
            // precedence over a base function of the same name inside row expressions.
            return EvaluateFunctionFromChildContext(this, DataFrame, childContext, name, args, out result) ||
                base.EvaluateFunctionFromChildContext(childContext, name, args, out result);
        }

        public static Func<object, object> GetCloneConstantFunction()
        {
            // Returns a delegate that builds a new SimpleDataTable from its argument, using the
            // same constructor overload as Clone. The argument must be a SimpleDataTable.
            return (object obj) => new SimpleDataTable((SimpleDataTable)obj, true);
        }

        internal static SimpleDataTable GetDataFrame(BaseContext context)
        {
            // This is a direct cast: a Root of another type throws InvalidCastException, and a
            // null Root returns null.
            return (SimpleDataTable)context.Root;
        }

        /// <summary>
        /// Adds or overwrites a column whose value is an expression evaluated per row. The name
        /// must be non-empty, and an existing column of that name is recomputed into copied rows.
        /// Rows are split into segments that are processed in parallel.
        /// </summary>
        internal static SimpleDataTable AddExpressionColumn(BaseContext context, FunctionArgs args, string function)
        {
            SimpleDataTable dataFrame = DataFrameCalculationContext.GetDataFrame(context);
            string newColumnId = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0], null));
            if (string.IsNullOrEmpty(newColumnId))
            {
                throw new CalculationException(function + ": No name given for the new column", ExceptionCodes.CalculationException, null);
            }
            int columnIndex;
            SimpleDataTable results = DataFrameCalculationContext.GetDataFrameWithNewColumn(dataFrame, newColumnId, out columnIndex);
            if (results.Rows.Count > 0)
            {
                // Segment size comes from GetParallelTaskSize for the row count. An empty frame
                // skips evaluation and returns the copy with the column added and no rows.
                int segmentSize = context.GetParallelTaskSize(results.Rows.Count);
                List<IEnumerable<object[]>> rowSegments = Selvano.Utils.Functions.CreateSegments(results.Rows, segmentSize).ToList<IEnumerable<object[]>>();
                context.ParallelForEach(rowSegments, delegate (IEnumerable<object[]> segmentEnum, long a)
                {
                    // A segment that is already an array is used directly instead of being copied
                    // again.
                    object[][] rows = (segmentEnum as object[][]) ?? segmentEnum.ToArray<object[]>();
                    LogicalExpression expr = args.Parameters[1];
                    // A SQL expression is instantiated per segment, each time in a child context
                    // of its own.
                    SqlExpression exprSql = expr as SqlExpression;
                    if (exprSql != null)
                    {
                        BaseContext sqlContext = context.CreateChildContext(null, false);
                        expr = SqlExpressionInstantiationVisitor.Instantiate(sqlContext, exprSql);
                    }
                    EvaluationVisitor visitor = null;
                    // Each segment builds its own parallel context. The factory lambda picks
                    // SqlExpressionCalculationVisitor, with the result's role mappings, for SQL
                    // expressions and an EvaluationVisitor otherwise, and stores it in visitor for
                    // the row loop.
                    BaseContext parallelContext = context.CreateChildContextForParallelExecution(rows.First<object[]>(), null, true, false, (BaseContext ctx) => (visitor = ((exprSql != null) ? new SqlExpressionCalculationVisitor(ctx, results.ColumnRoleMappings) : new EvaluationVisitor(ctx, true))));
                    rows.Each(delegate (object[] row, int aa)
                    {
                        // Root is switched to each row before evaluation, so column references in
                        // the expression read the current row. This context belongs to one segment
                        // only.
                        parallelContext.Root = row;
                        row[columnIndex] = parallelContext.EvaluateChildExpression(expr, visitor);
                    });
                });
            }
            return results;
        }

        /// <summary>
        /// Joins the current frame with another frame on key columns. Each output row is the left
        /// cells followed by the right cells, the labels are both label lists concatenated, and the
        /// join type is Inner when not given.
        /// </summary>
        internal static object JoinDataFrames(BaseContext context, FunctionArgs args)
        {
            SimpleDataTable left = GetDataFrame(context);
            SimpleDataTable right = context.EvaluateChildExpression(args.Parameters[0], null) as SimpleDataTable;
            if (right == null)
            {
                throw new CalculationException("DataFrame.Join() can only join two DataFrames with each other", ExceptionCodes.CalculationException, null);
            }
            JoinType joinType;
            if (args.Parameters.Length <= 2)
            {
                joinType = JoinType.Inner;
            }
            else
            {
                object joinTypeObj = context.EvaluateChildExpression(args.Parameters[2], null);
                // The join type text is parsed case-insensitively into JoinType. An unknown name
                // throws, quoting the name.
                if (!Enum.TryParse(Convert.ToString(joinTypeObj, CultureInfo.InvariantCulture), true, out joinType))
                {
                    throw new CalculationException($"DataFrame.Join: Attempted to use unsupported join type: {joinTypeObj}", ExceptionCodes.CalculationException, null);
                }
            }
            object[][] contents;
            if (joinType == JoinType.Cross)
            {
                // For a cross join, the key argument must evaluate to null. Every left row is
                // paired with every right row, so 3 left rows and 4 right rows give 12.
                if (context.EvaluateChildExpression(args.Parameters[1], null) != null)
                {
                    throw new CalculationException("Join: Keys are not supported by cross join operation.", ExceptionCodes.CalculationException, null);
                }
                contents = (from leftRow in left.Rows.AsLimitedParallel(false)
                            select from rightRow in right.Rows
                                   select (from item in leftRow.Concat(rightRow)
                                           select item).ToArray<object>()).SelectMany((IEnumerable<object[]> i) => i).ToArray<object[]>();
            }
            else
            {
                int[] keyIdsLeft;
                int[] keyIdsRight;
                bool copyRow;
                bool removeRow;
                DataFrameCalculationContext.GetColumnMappings(context, left, args.Parameters[1], right, out keyIdsLeft, out keyIdsRight, out copyRow, out removeRow, false);
                if (keyIdsLeft == null || keyIdsRight == null)
                {
                    throw new CalculationException("Join() unable to create mapping for keys from source to target DataFrame", ExceptionCodes.CalculationException, null);
                }
                Func<int[], object[], long> keyRightHashFunc = DataFrameCalculationContext.GetArrayHashFunction(keyIdsRight.Length);
                Func<int[], object[], long> keyLeftHashFunc = DataFrameCalculationContext.GetArrayHashFunction(keyIdsLeft.Length);
                ILookup<long, object[]> rightJoinLookup = null;
                ILookup<long, object[]> leftJoinLookup = null;
                // Only one lookup is built. Inner, left outer and outer joins key the right rows
                // by hash, while a right outer join keys the left rows and probes from the right
                // side.
                if (joinType != JoinType.RightOuter)
                {
                    rightJoinLookup = (from row in right.Rows.AsLimitedParallel(false)
                                       select row).ToLookup((object[] row) => keyRightHashFunc(keyIdsRight, row), (object[] row) => row);
                }
                else
                {
                    leftJoinLookup = (from row in left.Rows.AsLimitedParallel(false)
                                      select row).ToLookup((object[] row) => keyRightHashFunc(keyIdsLeft, row), (object[] row) => row);
                }
                switch (joinType)
                {
                    case JoinType.LeftOuter:
                        // A left outer join keeps every left row, and unmatched rows are padded
                        // with nulls for the right columns.
                        contents = DataFrameCalculationContext.JoinOuterRows(left, right, keyIdsLeft, keyIdsRight, keyLeftHashFunc, rightJoinLookup, true);
                        break;
                    case JoinType.RightOuter:
                        // A right outer join swaps the roles: right rows are probed against the
                        // left lookup. Passing leftJoin as false keeps the output column order as
                        // left then right.
                        contents = DataFrameCalculationContext.JoinOuterRows(right, left, keyIdsRight, keyIdsLeft, keyRightHashFunc, leftJoinLookup, false);
                        break;
                    case JoinType.Outer:
                        {
                            // For a full outer join, left rows are probed as in a left outer join,
                            // and each right hash bucket that produced a match is recorded in
                            // visitedKeys. A ConcurrentDictionary lets those records be made from
                            // inside the parallel query.
                            ConcurrentDictionary<long, byte> visitedKeys = new ConcurrentDictionary<long, byte>();
                            contents = left.Rows.AsLimitedParallel(false).SelectMany<object[], object[]>((object[] leftRow) =>
                            {
                                long kr = keyLeftHashFunc(keyIdsLeft, leftRow);
                                object[][] rows = rightJoinLookup[kr]
                                    .Where((object[] rightRow) => DataFrameCalculationContext.VerifyEqualKeys(keyIdsLeft, keyIdsRight, leftRow, rightRow))
                                    .Select((object[] rightRow) =>
                                    {
                                        visitedKeys[kr] = 1;
                                        return leftRow.Concat(rightRow).ToArray<object>();
                                    }).ToArray<object[]>();
                                if (!rows.Any<object[]>())
                                {
                                    return ExtensionMethods.Yield<object[]>(leftRow.Concat(Enumerable.Repeat<object>(null, right.ColumnLabels.Count)).ToArray<object>());
                                }
                                return rows;
                            }).ToArray<object[]>();
                            // If every right bucket was matched, the second pass is skipped.
                            // Otherwise the rows of each unvisited bucket are appended with nulls
                            // for the left columns.
                            if (visitedKeys.Count != rightJoinLookup.Count)
                            {
                                contents = contents.Concat(rightJoinLookup.AsLimitedParallel(false)
                                    .Where((IGrouping<long, object[]> lookup) => !visitedKeys.ContainsKey(lookup.Key))
                                    .SelectMany<IGrouping<long, object[]>, object[]>((IGrouping<long, object[]> rightRows) => rightRows.Select((object[] rightRow) =>
                                        Enumerable.Repeat<object>(null, left.ColumnLabels.Count).Concat(rightRow).ToArray<object>()))).ToArray<object[]>();
                            }
                            break;
                        }
                    default:
                        // For an inner join, only left/right pairs whose keys really match after
                        // the hash probe produce rows.
                        contents = (from leftRow in left.Rows.AsLimitedParallel(false)
                                    from rightRow in rightJoinLookup[keyLeftHashFunc(keyIdsLeft, leftRow)]
                                    where DataFrameCalculationContext.VerifyEqualKeys(keyIdsLeft, keyIdsRight, leftRow, rightRow)
                                    select leftRow.Concat(rightRow).ToArray<object>()).ToArray<object[]>();
                        break;
                }
            }
            // Labels follow the row layout: the left labels, then the right labels.
            string[] columns = left.ColumnLabels.Concat(right.ColumnLabels).ToArray<string>();
            // Role mappings come from the left frame when it has any, otherwise from the right.
            // The primary key follows the same choice, decided by whether the left frame has role
            // mappings.
            return new SimpleDataTable(contents, columns, true, true, null)
            {
                ColumnRoleMappings = (left.ColumnRoleMappings ?? right.ColumnRoleMappings),
                PrimaryKey = ((left.ColumnRoleMappings != null) ? left.PrimaryKey : right.PrimaryKey)
            };
        }

        /// <summary>
        /// Probes each near row against the far lookup and returns the matching pairs. When nothing
        /// matches, it returns the near row padded with nulls for the far frame's columns. leftJoin
        /// decides only the concatenation order, keeping left cells first, so a left row [1,"a"]
        /// with no match against a three-column right frame gives [1,"a",null,null,null].
        /// </summary>
        private static object[][] JoinOuterRows(SimpleDataTable nearDataFrame, SimpleDataTable farDataFrame, int[] keyIdsNear, int[] keyIdsFar, Func<int[], object[], long> keyHashFunc, ILookup<long, object[]> farLookup, bool leftJoin)
        {
            return nearDataFrame.Rows.AsLimitedParallel(false).SelectMany<object[], object[]>((object[] nearRow) =>
            {
                IEnumerable<object[]> candidates = farLookup[keyHashFunc(keyIdsNear, nearRow)];
                object[][] matches = candidates
                    .Where((object[] farRow) => DataFrameCalculationContext.VerifyEqualKeys(keyIdsNear, keyIdsFar, nearRow, farRow))
                    .Select((object[] farRow) => (leftJoin ? nearRow.Concat(farRow) : farRow.Concat(nearRow)).ToArray<object>())
                    .ToArray<object[]>();
                if (!matches.Any<object[]>())
                {
                    IEnumerable<object> emptyFarRow = Enumerable.Repeat<object>(null, farDataFrame.ColumnLabels.Count);
                    return ExtensionMethods.Yield<object[]>((leftJoin ? nearRow.Concat(emptyFarRow) : emptyFarRow.Concat(nearRow)).ToArray<object>());
                }
                return matches;
            }).ToArray<object[]>();
        }
    }
}
