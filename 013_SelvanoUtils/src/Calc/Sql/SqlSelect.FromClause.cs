using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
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
#if SQLDATAFRAME_DOUBLED_MEMBERS // older copies of members that other files in Calc/Sql declare; those build
            /// <summary>
            /// Tries to fold this select into its single precedent so both become one SQL
            /// statement. Returns false and changes nothing when any unsupported combination is
            /// found; on success the precedent is marked ReplacedBy this and loses all its
            /// dependents.
            /// </summary>
            private bool TryMergeFromPrecedent(SqlSelect precedent)
            {
                // Virtual precedents are handled by their own merge path first; any success there
                // ends the merge.
                if (TryMergeFromVirtualPrecedent(precedent))
                {
                    return true;
                }

                // Not implemented (yet) cases
                if (precedent.IsEmptyDataFrame || HasCustomGenerator || precedent.HasCustomGenerator ||
                    !DoesNotChangeExistingColumns ||
                    HasColumnsThatDependOnNonSimpleColumns(precedent) ||
                    GroupBys.Count > 0 ||
                    GetAllDependents().Intersect(precedent.GetAllPrecedents()).Any() ||
                    FiltersByAnyOfColumns(precedent.Columns) ||
                    (precedent._dependents.Count > 1 && OverwritesColumns(precedent.Columns)) ||
                    RequiresColumns(precedent.Columns) ||
                    (RowFilters.Count > 0 && !precedent.IsFilterable) ||
                    OrderBy.Count > 0 ||
                    (IsDistinct && (precedent._dependents.Count > 1 || !precedent.IsSimpleSelectWithRenames)) ||
                    (precedent.IsDistinct || PivotExpression != null || precedent.PivotExpression != null ||
                     UnPivots.Count > 0 ||
                     precedent.UnPivots.Count > 0 || SampleSize.HasValue || IsUnionOfSelects ||
                     precedent.IsUnionOfSelects ||
                     precedent.SampleSize.HasValue ||
                     precedent._isInUnionOf != null ||
                     precedent._dependents.Any(dep => dep._isInUnionOf != null) ||
                     (precedent._dependents.Count > 1 &&
                      (MaxNumberOfRows.HasValue || ((SkipNumberOfRows ?? 0) > 0))) ||
                     (Joins.Count > 0 && Joins.Any(t =>
                         t.MayAddNewRows &&
                         t.Select != _fromSelect &&
                         t.Select.DoesNotReturnAllRows)))
                    )
                {
                    // Every condition above is checked before any state is touched, so a false
                    // result leaves both selects unchanged.
                    return false;
                }

                // Currently only supported special case with joins
                if (Joins.Count > 0 && precedent.Joins.Count == 1 && _fromSelect == precedent)
                {
                    // The precedent has exactly one join here, so First is that join, which must
                    // be carried into this select.
                    var prePrecedentJoin = precedent.Joins.First();
                    // First looks for a join of this select that repeats the precedent's join
                    // exactly, binding the same select by the same column pairs.
                    var matchingJoin = Joins.FirstOrDefault(t => t.CanBeCombinedWith(prePrecedentJoin, precedent));
                    if (matchingJoin == null)
                    {
                        // Second chance: the join may match when compared against the precedent's
                        // own source select instead.
                        matchingJoin = Joins.FirstOrDefault(t => t.CanBeCombinedWith(prePrecedentJoin, precedent._fromSelect));
                        // Combining through the precedent's source is refused when the precedent
                        // limits its rows, since the combined join would then see rows the
                        // precedent dropped.
                        if (matchingJoin == null || precedent.DoesNotReturnAllRows)
                        {
                            // Can't combine joins
                            return false;
                        }

                        // Create replacement join and remove source join
                        Joins.Remove(matchingJoin);
                        // The precedent's join replaces the matching one, so its column references
                        // stay pointed at the tables it was built against.
                        Joins.Add(prePrecedentJoin);

                        // The precedent's columns are kept as the base; a column of this select is
                        // re-added only where it points to a different effective source than the
                        // precedent's column of the same name.
                        var newColumns = new List<Column>(precedent.Columns);
                        Columns.Each(col =>
                        {
                            // GetColumnByName is dereferenced without a null check, so every
                            // column of this select is expected to exist in the precedent by name.
                            var newColumn = precedent.GetColumnByName(col.ColumnName);
                            if (newColumn.EffectiveSourceColumnName != col.EffectiveSourceColumnName)
                            {
                                newColumns.Add(new Column(
                                    col.ColumnName,
                                    null,
                                    null,
                                    newColumn.EffectiveSourceColumnName,
                                    serializer: null));
                            }
                        });
                        // Replaces the column set wholesale; columns of this select that match the
                        // precedent's source are represented only by the precedent's copy.
                        ColumnContainer = new ColumnCollection(newColumns);
                    }
                    else
                    {
                        // Remove source join, since they match
                        Joins.Remove(matchingJoin);

                        // Same replacement as the branch above: the precedent's join takes the
                        // place of the matching one.
                        Joins.Add(prePrecedentJoin);

                        // Same rebuild as above: precedent columns first, then columns of this
                        // select whose effective source differs.
                        var newColumns = new List<Column>(precedent.Columns);
                        Columns.Each(col =>
                        {
                            var newColumn = precedent.GetColumnByName(col.ColumnName);
                            if (newColumn.EffectiveSourceColumnName != col.EffectiveSourceColumnName)
                            {
                                newColumns.Add(new Column(
                                    col.ColumnName,
                                    null,
                                    null,
                                    newColumn.EffectiveSourceColumnName,
                                    serializer: null));
                            }
                        });
                        ColumnContainer = new ColumnCollection(newColumns);
                    }
                }
                else
                {
                    // Two sets of joins that did not match in the special case cannot be merged.
                    if (precedent.Joins.Count > 0 && Joins.Count > 0)
                    {
                        // Both have joins and we could not match them above...
                        return false;
                    }

                    // With joins on exactly one side, the merge is only allowed for plain column
                    // selects and renames over a precedent that returns all rows and has no other
                    // dependent.
                    if (precedent.Joins.Count > 0 || Joins.Count > 0)
                    {
                        // It's not (yet) supported to move columns from the precedent's joins to the current select.
                        // As the precedent's columns "refer" to the tables joined in the precedent's joins, the
                        // joins cannot be trivially moved.
                        if (GroupBys.Count > 0 || precedent.GroupBys.Count > 0 ||
                            precedent.DoesNotReturnAllRows || precedent._dependents.Count > 1 ||
                            Columns.Any(col => !col.IsSimpleColumnSelectOrRename) ||
                            precedent.Columns.Any(col => !col.IsSimpleColumnSelectOrRename))
                        {
                            return false;
                        }
                    }

                    // Columns may only be moved out of the precedent when this select is its only
                    // dependent; otherwise other dependents still need them.
                    var moveColumns = precedent._dependents.Count == 1;
                    // A select-all column is expanded into the precedent's concrete columns,
                    // skipping names already present.
                    if (Columns.Any(col => col.IsSelectAll))
                    {
                        ColumnContainer = new ColumnCollection(Columns.Where(col => !col.IsSelectAll));
                        precedent.Columns.Each(col => ColumnContainer.AddIfNotExisits(col));
                    }
                    else
                    {
                        // Each column is replaced by the precedent column it reads from, so the
                        // merged select computes it directly; columns with no such source are kept
                        // as they are.
                        ColumnContainer =
                            new ColumnCollection(Columns.Select(col =>
                                precedent.GetColumnByName(col.EffectiveSourceColumnName) ?? col));

                        // The columns of precedent are only added if the precedent has more than 1 dependent and hence
                        // moving columns is not possible without losing columns
                        if (!moveColumns)
                        {
                            // With several dependents, the precedent's remaining columns are kept
                            // as plain references to the precedent's id, so no column is lost for
                            // the other dependents.
                            ColumnContainer.AddRange(
                                precedent.Columns.Where(col => GetColumnByName(col.Name) == null)
                                    .Select(t => new Column(t.Name, null, null, precedent.Id)));
                        }
                    }

                    // Use join expressions from the precedent
                    foreach (var j in Joins)
                    {
                        // Join column names are rewritten to the precedent's effective source
                        // names, because the precedent's aliases no longer exist after the merge.
                        foreach (var col in j.Columns)
                        {
                            // Covers joins whose joined table is the precedent.
                            if (j.Select == precedent)
                            {
                                // Use same values as where the joined column was pointed to in here...
                                var otherTableSrcColName = precedent.GetColumnByName(col.JoinedColumn.ColumnName);
                                col.JoinedColumn.ColumnName = otherTableSrcColName.EffectiveSourceColumnName;
                            }

                            // Covers joins whose source side is the precedent being merged away.
                            if (_fromSelect == precedent)
                            {
                                // Use same values as where the joined column was pointed to in here...
                                var otherTableSrcColName = precedent.GetColumnByName(col.SourceColumn.ColumnName);
                                col.SourceColumn.ColumnName = otherTableSrcColName.EffectiveSourceColumnName;
                            }
                        }
                    }

                    // Safe to append: at this point at most one side had joins.
                    precedent.Joins.Each(Joins.Add);
                }

                // Filters, ordering and grouping of the precedent are appended after this select's
                // own, so the precedent's conditions still apply in the merged statement.
                precedent.ColumnFilters.Each(ColumnFilters.Add);
                precedent.RowFilters.Each(RowFilters.Add);
                precedent.OrderBy.Each(OrderBy.Add);
                precedent.GroupBys.Each(GroupBys.Add);

                // We can assume both do not have sampling selected, that was checked before
                var df = this;
                // Row limits combine as the tighter one: limits of 10 and 5 give 5; when only one
                // side has a limit, that one is used.
                df.MaxNumberOfRows =
                    MaxNumberOfRows.HasValue && precedent.MaxNumberOfRows.HasValue
                        ? Math.Min(MaxNumberOfRows.Value, precedent.MaxNumberOfRows.Value)
                        : (MaxNumberOfRows ?? precedent.MaxNumberOfRows);
                // Skips combine as the sum, e.g. 3 and 7 give 10; a lone value is
                // kept.
                df.SkipNumberOfRows =
                    SkipNumberOfRows.HasValue && precedent.SkipNumberOfRows.HasValue
                        ? SkipNumberOfRows.Value + precedent.SkipNumberOfRows.Value
                        : (SkipNumberOfRows ?? precedent.SkipNumberOfRows);
                // Sample sizes take the smaller value; the earlier checks reject sampling on
                // either side, so this normally keeps null.
                df.SampleSize =
                    SampleSize.HasValue && precedent.SampleSize.HasValue
                        ? Math.Min(SampleSize.Value, precedent.SampleSize.Value)
                        : (SampleSize ?? precedent.SampleSize);
                IsDistinct |= precedent.IsDistinct;
                // The source moves to the precedent's source only when the precedent was the
                // direct source; otherwise the precedent was joined and the source is kept.
                if (_fromSelect == precedent)
                {
                    _fromSelect = precedent._fromSelect;
                    _fromTable = precedent._fromTable;
                }

                // Joins and columns are re-pointed to this select before dependents are moved.
                Joins.Each(j => j.OnPrecedentReplaced(precedent, this));
                Columns.Each(t => t.OnPrecedentReplaced(precedent, this));

                // The precedent's other dependents now depend on this select; Distinct removes
                // duplicates where one already depended on both.
                _dependents.AddRange(precedent._dependents.Where(t => t != this));
                _dependents = _dependents.Distinct().ToList();
                // Clearing leaves the precedent with no dependents, so it no longer takes part in
                // the plan.
                precedent._dependents.Clear();
                _dependents.Each(t => t.OnPrecedentReplaced(precedent, this));
                // The precedent's own precedents are told too, so their links point at this
                // select.
                precedent.Precedents.Each(t => t.OnPrecedentReplaced(precedent, this));
                precedent.ReplacedBy = this;
                return true;
            }

            public SqlSelect CreateChildSelect(bool addAllColumns, SqlDialect dialect)
            {
                // The child starts with no columns unless addAllColumns is set, in which case it
                // gets plain references to every column of this select.
                var child = new SqlSelect(this, false);
                if (addAllColumns)
                {
                    child.AddColumnsFrom(this);
                }

                // Registers the child as a dependent, which the merge logic reads through
                // _dependents.
                child.AddPrecedent(this);

                return child;
            }

#endif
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
#if SQLDATAFRAME_DOUBLED_MEMBERS // older copies of members that other files in Calc/Sql declare; those build

            /// <summary>
            /// Add all columns from given select to current select. Columns are added as renames, not # from computations (so table/column
            /// names are just copied).
            /// </summary>
            public void AddColumnsFrom(SqlSelect from, string sourceTableName = null)
            {
                // Each column becomes a plain reference to the source table, which is the given
                // one or else the select's id.
                from.Columns.Each(column =>
                    ColumnContainer.Add(new Column(column.Name, sourceColumnName: null, dataTypeConfiguration: null,
                        sourceTableName: sourceTableName ?? from.Id,
                        serializer: null)));
            }

            /// <summary>
            /// Add all columns that are not yet existing in the current select from given select to current select.
            /// Columns are added as renames, not # from computations (so table/column
            /// names are just copied).
            /// </summary>
            public void AddColumnsFromIfNotDuplicate(SqlSelect from, string sourceTableName,
                HashSet<string> columnsToIgnoreIfDuplicate)
            {
                // Names not in columnsToIgnoreIfDuplicate are always added, even if already
                // present; listed names are added only when missing.
                from.Columns.Each(column =>
                {
                    // Keep the current instance of column if it has same name
                    if (!columnsToIgnoreIfDuplicate.Contains(column.Name) || !ColumnContainer.HasColumn(column.Name))
                    {
                        ColumnContainer.Add(new Column(column.Name, sourceColumnName: null, dataTypeConfiguration: null,
                            sourceTableName: sourceTableName ?? from.Id,
                            serializer: null));
                    }
                });
            }

            /// <summary>
            /// Returns the next join alias to use in this select based on the Join count in this instance.
            /// </summary>
            public string GetNextJoinAlias()
            {
                // Uses the current join count, so the alias must be taken before the join is
                // added.
                return Join.GetJoinAlias(Id, this.Joins.Count);
            }

            /// <summary>
            /// Returns the next unpivot alias to use in this select based on the UnPivot count in this instance.
            /// </summary>
            public string GetNextUnPivotAlias()
            {
                // As with joins, the alias must be read before the new unpivot is added.
                return UnPivot.GetUnPivotAlias(this.Id, this.UnPivots.Count);
            }
#endif
        }
    }
}
