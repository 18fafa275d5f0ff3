using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc;
using ExpressionRow = System.Collections.Generic.IDictionary<string, Selvano.Utils.Calc.Expression>;
using CalcExpression = Selvano.Utils.Calc.Expression;

namespace Selvano.Utils.Calc.Sql
{
    public partial class SqlDataFrame : IDataFrame, IDisposable
    {
        public partial class SqlSelect
        {
            /// <summary>
            ///     Class to store pivot parameters (select ... from ... pivot (aggfunc(ValueColumn) for PivotColumn in ( {PivotValues} )) as tmp)
            /// </summary>
            public class Pivot
            {
                public readonly string Alias = "df_pivot";
                public string PivotColumn;
                public string ValueColumn;
                public string[] PivotValues;
                public string AggregationFunction;

                /// <summary>
                /// Instantiate a new Pivot class
                /// </summary>
                public Pivot(string valueColumn, string pivotColumn, string[] pivotValues, string aggregationFunction)
                {
                    ValueColumn = valueColumn;
                    PivotColumn = pivotColumn;
                    PivotValues = pivotValues;
                    AggregationFunction = aggregationFunction;
                }

                /// <summary>
                /// Clone given pivot expression
                /// </summary>
                public Pivot(Pivot other)
                {
                    ValueColumn = other.ValueColumn;
                    PivotColumn = other.PivotColumn;
                    // The values array is copied so that changing the clone's values does not
                    // change the source pivot.
                    PivotValues = (string[]) other.PivotValues.Clone();
                    AggregationFunction = other.AggregationFunction;
                }

                public string ToString(SqlDialect sqlDialect)
                {
                    // Each pivot value is encoded through the dialect, so quoting follows the
                    // dialect rules.
                    string values = string.Join(", ", PivotValues.Select(sqlDialect.EncodePivotValue));
                    var tableAlias = " as " + sqlDialect.EncodeTableName(Alias);
                    return $"pivot ({AggregationFunction}({sqlDialect.EncodeColumnLabel(ValueColumn)}) for {sqlDialect.EncodeColumnLabel(PivotColumn)} in ({values})){tableAlias}";
                }
            }

            public class UnPivot
            {
                public string Alias;

                // VALUE_COLUMN_NAME_FOR_INFORMATION_NEXT
                // PIVOT_COLUMN_NAME_FOR_INFORMATION_TYPE
                //    .....From ..... UnPivot ([VALUE_COLUMN_NAME_FOR_INFORMATION_NEXT] FOR [PIVOT_COLUMN_NAME_FOR_INFORMATION_TYPE] IN  ([Data_Type], [NextVehicleInspection]
                public string ValueColumnName;
                public string PivotColumnName;
                public string[] Columns;

                /// <summary>
                /// Instantiate a new UnPivot class
                /// </summary>
                public UnPivot(string valueColumnName, string pivotColumnName, string[] columns, string alias)
                {
                    ValueColumnName = valueColumnName;
                    PivotColumnName = pivotColumnName;
                    Columns = columns;
                    Alias = alias;
                }

                /// <summary>
                /// Clone given unpivot expression
                /// </summary>
                public UnPivot(UnPivot other)
                {
                    Alias = other.Alias;
                    ValueColumnName = other.ValueColumnName;
                    PivotColumnName = other.PivotColumnName;
                    // The column array is copied so that clones can be edited on their own.
                    Columns = (string[]) other.Columns.Clone();
                }

                public string ToString(SqlDialect sqlDialect)
                {
                    string values = string.Join(", ", Columns.Select(sqlDialect.EncodeColumnLabel));
                    // The alias clause is left out when the alias is null, empty or whitespace.
                    var alias = string.IsNullOrWhiteSpace(Alias) ? string.Empty : " as " + sqlDialect.EncodeTableName(Alias);
                    return $"unpivot ({sqlDialect.EncodeColumnLabel(ValueColumnName)} for {sqlDialect.EncodeColumnLabel(PivotColumnName)} in ({values})){alias}";
                }

                /// <summary>
                /// Get the name of the table alias to use for unpivoting the given dataFrame.
                /// </summary>
                public static string GetUnPivotAlias(string tableName, int index)
                {
                    // tableName is not used; the alias depends only on the index, e.g. index 0
                    // gives "unpivot_1".
                    return $"unpivot_{index + 1}";
                }
            }

            public partial class Join
            {
                public readonly JoinType Type;
                public SqlSelect Select;
                public string TableName => Select?.Id;
                public string JoinAlias;

                /// <summary>
                /// Only inner and left outer joins are treated as never adding rows; right, full
                /// and cross joins can.
                /// </summary>
                public bool MayAddNewRows =>
                    Type != JoinType.LeftOuter && Type != JoinType.Inner;

                public List<JoinedColumns> Columns;

                /// <summary>
                /// Instantiate a new Join class
                /// </summary>
                public Join(JoinType type, SqlSelect other, string joinAlias, IEnumerable<JoinedColumns> columns)
                {
                    Type = type;
                    Select = other;
                    JoinAlias = joinAlias;
                    Columns = columns.ToList();
                }

                /// <summary>
                /// Instantiate a new Join class as a copy of another instance
                /// </summary>
                public Join(Join cloneFrom,
                    Dictionary<string, SqlSelect> clonedSelects = null)
                {
                    Type = cloneFrom.Type;
                    if (cloneFrom.Select != null)
                    {
                        // When a clone map is given, the join points at the cloned select with the
                        // same id; the indexer throws if that id is not in the map.
                        Select = clonedSelects?[cloneFrom.Select.Id] ?? cloneFrom.Select;
                    }

                    JoinAlias = cloneFrom.JoinAlias;
                    Columns = cloneFrom.Columns.Select(t => new JoinedColumns(t)).ToList();
                }

                public override string ToString()
                {
                    // With no dialect given, the SQL Server dialect is used.
                    return ToString(SqlServerDialect.Instance);
                }

                public string ToString(SqlDialect dialect)
                {
                    var sb = new StringBuilder();

                    string table = string.IsNullOrEmpty(JoinAlias) ? dialect.EncodeTableName(TableName) :
                        dialect.EncodeTableName(TableName) + " as " + dialect.EncodeTableName(JoinAlias);
                    switch (Type)
                    {
                        case JoinType.Inner:
                            sb.Append($"inner join {table} on ");
                            break;
                        case JoinType.LeftOuter:
                            sb.Append($"left outer join {table} on ");
                            break;
                        case JoinType.RightOuter:
                            sb.Append($"right outer join {table} on ");
                            break;
                        case JoinType.Outer:
                            sb.Append($"full outer join {table} on ");
                            break;
                        case JoinType.Cross:
                            // Cross joins have no on clause, so they return before the column
                            // check.
                            sb.Append($"cross join {table}");
                            return sb.ToString();
                    }

                    // Every other join type needs at least one column pair, or the statement could
                    // not be written.
                    if (!Columns.Any())
                    {
                        throw new CalculationException("Unable to join two tables without specified binding columns",
                            ExceptionCodes.CalculationException);
                    }

                    // The dialect gets copies of the column pairs, so it cannot change this join's
                    // list.
                    var joinString = dialect.GetJoinConditions(Type, Columns.Select(item => new JoinedColumns(item)).ToList());
                    sb.Append(joinString);

                    return sb.ToString();
                }

                /// <summary>
                /// When this join is in a select which is merged into its precedent, this method is
                /// executed:
                ///  - The select instance is replaced
                ///  - Column references to old instance is replaced with references to the new select
                /// </summary>
                public void OnPrecedentReplaced(SqlSelect oldPrecedent, SqlSelect newPrecedent)
                {
                    if (Select == oldPrecedent)
                    {
                        Select = newPrecedent;
                    }

                    // The list is rebuilt with new pairs instead of being edited in place, and the
                    // not-null flag is carried over.
                    Columns = Columns.Select(col => new JoinedColumns(
                        new Join.JoinColumn(col.SourceColumn.TableName == oldPrecedent.Id ?
                            newPrecedent.Id : col.SourceColumn.TableName, col.SourceColumn.ColumnName),
                        new Join.JoinColumn(col.JoinedColumn.TableName == oldPrecedent.Id ?
                            newPrecedent.Id : col.JoinedColumn.TableName, col.JoinedColumn.ColumnName), col.AssumeJoinColumnValuesAreNotNull)).ToList();
                }

                public void ApplyTableRenames(Dictionary<string, string> tableRenames)
                {
                    // A missing rename leaves the alias as it is.
                    JoinAlias = tableRenames.TryGet(JoinAlias) ?? JoinAlias;
                    // The rebuilt pairs are made without the not-null flag that
                    // OnPrecedentReplaced keeps.
                    Columns = Columns.Select(t =>
                            new JoinedColumns(t.SourceColumn.ApplyTableRenames(tableRenames),
                                t.JoinedColumn.ApplyTableRenames(tableRenames)))
                        .ToList();
                }

                public static string GetJoinAlias(string tableName, int joinIndex)
                {
                    // Aliases are numbered from 1, e.g. table "t" at index 0 gives "t_j1".
                    return $"{tableName}_j{joinIndex + 1}";
                }

                public bool CanBeCombinedWith(Join other, SqlSelect otherDataSource)
                {
                    // Column pairs are compared regardless of order; otherDataSource is not used.
                    return Select == other.Select && TableName == other.TableName &&
                           Columns.Count == other.Columns.Count &&
                           Columns.All(t => other.Columns.Any(other => other.Equals(t)));
                }
            }

            internal static IEnumerable<Tuple<SqlSelect, Column>>
                FindParentColumnsWithName(string columnName,
                    SqlSelect currentSelect, SqlSelect precedentSelect = null)
            {
                // Lets a long search stop early when the operation has been aborted.
                ProgressHelper.CheckOperationAborted();

                // Search parents until it is found, does search up to "depth" 1. It is also
                // possible that a column with the same name is found from multiple parents, the
                // parent that was processed first is returned.
                foreach (var precedent in precedentSelect != null ? new List<SqlSelect> {precedentSelect} : currentSelect.Precedents)
                {
                    var columns = precedent.GetAllColumnsByName(columnName);
                    if (columns.Count > 1)
                    {
                        // A single match is required, since otherwise the column would be
                        // ambiguous.
                        throw UnsupportedOperation.Make("Parent select has more than one column with exactly the same name, which is not supported in the used context. Column name: " + columnName, "Unsupported operation.", ExceptionCodes.None);
                    }

                    foreach (var col in columns)
                    {
                        yield return new Tuple<SqlSelect, Column>(precedent, col);
                    }

                    // Union members have the same columns, so their matches are returned as well.
                    if (precedent.IsUnionOfSelects)
                    {
                        // Has same columns for sure...
                        foreach (var unionDf in precedent._unionOf)
                        {
                            foreach (var col in unionDf.GetAllColumnsByName(columnName))
                            {
                                yield return new Tuple<SqlSelect, Column>(unionDf, col);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Add given select as a precedent of this instance.
            /// </summary>
            public void AddPrecedent(SqlSelect sqlSelect)
            {
                // Prevents the same dependent from being added twice, which would inflate the
                // dependent counts the merge relies on.
                if (!sqlSelect._dependents.Contains(this))
                {
                    sqlSelect._dependents.Add(this);
                }
            }
        }
    }
}
