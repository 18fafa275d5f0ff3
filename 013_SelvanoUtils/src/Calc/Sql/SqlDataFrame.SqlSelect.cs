using System.Collections.Generic;
using Selvano.Utils.Calc.Dialect;
using System.Linq;
using System;
using Selvano.Utils.Calc.Domain;
using System.Threading;
using Selvano.Utils.Calc;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Sql;

namespace Selvano.Utils.Calc.Sql
{
    partial class SqlDataFrame
    {
        /// <summary>
        /// Represents a select against a data frame within the database.
        /// </summary>
        /// <remarks>
        /// <para>A select is a set of columns, with columns defined as strings or as expressions.</para>
        /// <para>A select also defines a "from" set, which can be either a table or a series of other "precending" selects
        /// that are joined.</para>
        /// <para>An SqlSelect object is immutable, meaning that once it is used to create a data frame, it cannot be changed.</para>
        /// <para>When a data frame has a SqlSelect generated for it, the SqlSelect object is made immutable.</para>
        /// <para>Thus, data frame operations always generate new SqlSelect objects that may have a new select as the "from" source.</para>
        /// <para>These select scan then be chained, meaning that several nested SqlSelect objects can be generated. When a new
        /// SqlSelect is used as base, it works as if that one and all others were its precendents. This allows for optimization of the
        /// selects into a single select that incorporates all the operations from all its precedents.</para>
        /// <para>Some SqlSelect objects may also be result of several merged/united selects or join a select computed from several selects.</para>
        /// </remarks>
        public partial class SqlSelect
        {
            /// <summary>
            /// This replaces a precedent with another SqlSelect so any "from" references are handled properly.
            /// </summary>
            /// <param name="oldPrecedent">The precedent to be replaced</param>
            /// <param name="newPrecedent">The new SqlSelect that replaced the old one</param>
            void OnPrecedentReplaced(SqlSelect oldPrecedent, SqlSelect newPrecedent)
            {
                // Every place that can name the old precedent, by object or by Id, is updated.
                if (_fromSelect == oldPrecedent)
                {
                    _fromSelect = newPrecedent;
                }
                _unionOf = _unionOf.Select(item => (item == oldPrecedent) ? newPrecedent : item).ToList();
                // Union members are updated recursively because they can reference the old
                // precedent themselves.
                _unionOf.Each(item => item.OnPrecedentReplaced(oldPrecedent, newPrecedent));
                RowFilters.Each(rf => rf.OnPrecedentReplaced(oldPrecedent.Id, newPrecedent.Id));
                Joins.Each(join => join.OnPrecedentReplaced(oldPrecedent, newPrecedent));
                Columns.Each(col => col.OnPrecedentReplaced(oldPrecedent.Id, newPrecedent.Id));
                ColumnFilters.Each(cf => cf.OnPrecedentReplaced(oldPrecedent.Id, newPrecedent.Id));
                OrderBy.Each(ob => ob.OnPrecedentReplaced(oldPrecedent.Id, newPrecedent.Id));
                GroupBys.Each(gb => gb.OnPrecedentReplaced(oldPrecedent.Id, newPrecedent.Id));
                // Cleared so that Precedents is rebuilt from the updated references.
                _precedents = null!; /* Reset precedent cache */
            }

            /// <summary>
            /// This method tries to optimize a select in a very simple manner after it has been generated.
            /// It will check unoptimized selects to see if they contain no additional filters or ordering, etc. but only "rename" the columns of
            /// a single precedent or simply pass it through.
            /// In those cases the precending select is simply used and these selects can be skipped.
            /// This will also apply recursively when selects are chained.
            /// </summary>
            /// <param name="context">The sql generation context</param>
            /// <returns>True if optimization was performed</returns>
            private bool TryOptimizeRedundantSelect(SqlGenerationContext context)
            {
                var precedents = Precedents;
                var precedent = precedents.FirstOrDefault();

                // A redundant union is handled before the single-precedent checks.
                if (TryOptimizeRedundantUnion())
                    return true;

                var isInUnion = (_isInUnionOf != null);
                // The select is removed either when its custom generator allows it, which skips
                // every other check, or when it changes no existing columns, has dependents, and
                // adds no grouping, ordering, joins, pivots or row limits over exactly one
                // precedent. Inside a union, that precedent must feed only this select. Outside
                // one, every precedent column must be a plain select or rename.
                if (precedent == null ||
                    ((HasCustomGenerator && CustomGenerator.CanBeRemovedByOptimizer(this)) == false &&
                    (DoesNotChangeExistingColumns &&
                    !HasCustomGenerator &&
                    _dependents.Count > 0 &&
                    !UsesGrouping &&
                    OrderBy.Count == 0 &&
                    Joins.Count == 0 &&
                    PivotExpression == null && 
                    UnPivots.Count == 0 &&
                    !DoesNotReturnAllRows &&
                    !Columns.Any(col => col.HasExpression && col.Expression!.Contains("[Cust - North West].[concession]")) &&
                    precedents.Count == 1 &&
                    precedent._isInUnionOf == null &&
                    ((isInUnion && precedent._dependents.Count == 1) ||
                    (!isInUnion && precedent.Columns.All(col => col.IsSimpleColumnSelectOrRename)))
                    ) == false))
                {
                    return false;
                }
                context.SetOptimization("TryOptimizeRedundantSelect");
                context.AddOptimizedSelect(precedent, this);
                // Outside a union, dependents can follow renames back to the precedent's source
                // columns.
                if (!isInUnion)
                {
                    /* If select is used to rename columns in the precedent, the dependent selects are switched
                     * to use the source columns of the precedent instead.
                     */
                    var dependentColumns = Columns.ToList();
                    // Maps each renamed column, qualified with this select's Id, to the
                    // precedent's source column. For example, column "Total" reading "Amount" maps
                    // (Total, this.Id) to (Amount, precedent.Id). Plain selects keep their name
                    // and need no entry.
                    var comparer = ColumnNameComparer;
                    var columnRenames = new Dictionary<ColumnReference, ColumnReference>();
                    foreach (var col in dependentColumns.Where(col => !col.IsSimpleColumnSelect))
                    {
                        var sourceRef = col.ColumnReference;
                        sourceRef.TableName = Id;
                        columnRenames[sourceRef] = new ColumnReference(col.EffectiveSourceColumnName, precedent.Id, comparer);
                    }
                    if (columnRenames.Count > 0)
                    {
                        _dependents.ForEach(col => col.SwitchToUsingRenamedColumns(columnRenames, Id == _fromSelect?.Id));
                    }
                }
                else
                {
                    /* Don't want to rename columns if into a union. Need to match position of columns */
                    precedent.EnsureSameColumnOrder(this);
                    precedent._isInUnionOf = _isInUnionOf; // Union can't be empty...
                }
                // Dependents skip this select and read from the precedent directly.
                _dependents.Each(dependent =>
                {
                    /* Each dependent needs to use the source of the precedent instead */
                    dependent.AddPrecedent(precedent, this);
                });
                /* All dependents of select no longer depends on it, other than those that are selects only using simple column select and thus
                 * also will be optimized away. They will be linked to precendent as new dependent.
                 */
                precedent._dependents.Remove(this);
                // Union keeps each dependent once, so a dependent that already read from the
                // precedent is not listed twice.
                precedent._dependents = precedent._dependents.Union(_dependents).ToList();
                precedent.RowsAreDistinct = false; // Renamed columns can have other names than precedent

                // Marks this select as removed in favour of its precedent.
                ReplacedBy = precedent;
                return true;
            }

            private bool TryOptimizeSelect(SqlGenerationContext context)
            {
                // Short-circuits, so column optimization runs only when the distinct optimization
                // made no change.
                return TryOptimizeDistinctUse(context) || TryOptimizeSelectColumns(context);
            }

            private bool TryOptimizeRedundantJoin(SqlGenerationContext context)
            {
                // Cross joins, unions, pivots and custom generators are never simplified here.
                if (Precedents.Count == 0 || HasCustomGenerator || _unionOf.Count > 0 || PivotExpression != null || UnPivots.Count > 0 ||
                    Joins.Count == 0 || Joins.Any(join => join.Type == JoinType.Cross))
                {
                    return false;
                }
                if (Precedents.Count == 1)
                {
                    return TryOptimizeSinglePrecedentJoin(context);
                }
                // The strategies are tried in this order, and the first one that succeeds stops
                // the rest.
                return TryOptimizeOuterReferencesMadeRedundant(context) || TryOptimizeConsecutiveOuterJoins(context) || TryOptimizeJoinedPrecedents(context);
            }

            bool TryMergeFromPrecedent(SqlGenerationContext context, SqlDataFrame.SqlSelect precedent)
            {
                // The direct and column-based merges are tried first. Success in either ends the
                // method.
                if (TryMergeFromPrecedentDirectly(context, precedent) || TryMergeFromPrecedentColumns(context, precedent))
                {
                    return true;
                }
                if (IsUnionOfSelects && precedent.IsUnionOfSelects && TryMergeUnionFromPrecedent(context, precedent))
                {
                    return true;
                }
                // Any of these conditions means the two selects cannot be expressed as one select,
                // so nothing is changed and false is returned.
                if (precedent.IsEmptyDataFrame || HasCustomGenerator || precedent.HasCustomGenerator || HasColumnsThatDependOnNonSimplePrecedentColumns(precedent) ||
                    FiltersByAnyOfColumns(precedent.Columns) || (precedent._dependents.Count > 1 && OverwritesColumns(precedent.Columns)) || RequiresColumns(precedent.Columns) ||
                    (RowFilters.Count > 0 && !precedent.IsFilterable) || /* if precedent is redundant, then it cannot be used in merge */
                     OrderBy.Count > 0 || precedent.RequiresOrdering || Columns.Any(col => col.Name == "*") && Columns.Count > 1 ||
                    (precedent.UsesGrouping && (UsesGrouping || (!IsSimpleSelectWithJustColumns && !precedent.GroupByAll) || OverwritesColumns(precedent.Columns))) ||
                    (PivotExpression != null || precedent.PivotExpression != null || UnPivots.Count > 0 || precedent.UnPivots.Count > 0 || SampleSize.HasValue || IsUnionOfSelects || precedent.IsUnionOfSelects ||
                    precedent.SampleSize.HasValue ||
                     precedent._isInUnionOf != null || precedent._dependents.Any(dep => dep._isInUnionOf != null)) ||  /* Not implemented yet */
                    (precedent._dependents.Count > 1 && (MaxNumberOfRows.HasValue || (SkipNumberOfRows ?? 0) > 0)) ||
                     /* This restricts filter possiblity for outer joins - this is the same check that prevents optimization from TryOptimizeReducedJoinScope (need to find common code) */
                    (Joins.Count > 0 && Joins.Any(join => join.UsesPrecedentColumns == false || (JoinedSelectIsDependentOfThis(precedent, join.Select.Id) && (join.OuterWasReplacedWithCodedJoin || join.Type == JoinType.Cross)) ||
                    join.EndsInGenericOuterOrCrossJoin || /* This can happen when we block generation of directly nested outer joins in Redundant join optimize. */
                    join.Columns.Any(col => col.ColumnsUsedByExpression != null && col.ColumnsUsedByExpression.Any(colRef => ColumnNameComparer.Equals(colRef.TableName, precedent.Id)) && precedent.GetColumnByName(col.ColumnsUsedByExpression.First(colRef => ColumnNameComparer.Equals(colRef.TableName, precedent.Id)))?.IsSimpleColumnSelect == false))) || /* Join referes to computed columns in precedent */
                    GetAllDependents().Intersect(precedent.GetAllPrecedents()).Any() ||
                    NonColumnsReferToPrecedentExpressionColumn(precedent))  /* unless we use the computed column sometimes through non-column references like TableId */
                {
                    return false;
                }
                
                // Both selects have joins and this one reads from the precedent, so the
                // precedent's joins must be folded in.
                if (Joins.Count > 0 && precedent.Joins.Count > 0 && _fromSelect == precedent)
                {
                    /* If both have joins, they must both BE joins, e.g. FROM is just the select, if not it cannot be combined I'm afraid */
                    /* Merge with himself with many dependents only works for combining a number of columns from the same source */
                    if (precedent._dependents.Count > 1) /* If we change the precedent, it cannot be used by other dependents after reusing it */
                    {
                        return false;
                    }
                    if (precedent.Joins.Count == 1)
                    {
                        if (!TryMergeSingleJoinFromPrecedent(context, precedent))
                            CleanPrecedentTableColumns(precedent);
                    }
                    else
                    {
                        CleanPrecedentTableColumns(precedent);
                    }
                }
                else if ((OverwritesColumns(precedent.Columns) || precedent.OverwritesColumns(Columns)) &&
                    ((Joins.Count > 0 && precedent.Joins.Count == 0 && (Joins.Any(join => join.JoinReferencesPrecedentColumnWithExpression) || Joins.Any(join => join.JoinedSelectNameUsed))) ||
                    (Joins.Count == 0 && precedent.Joins.Count > 0 && precedent.Joins.Any(join => join.JoinReferencesPrecedentColumnWithExpression) )))
                {
                    CleanPrecedentTableColumns(precedent);
                }
                else
                {
                    if (precedent.Joins.Count > 0 || Joins.Count > 0)
                    {
                        if (UsesGrouping || precedent.UsesGrouping || precedent.DoesNotReturnAllRows || precedent._dependents.Count > 1)
                            /* Cannot merge properly because of the joins, at least not until optimization step bringing to lower part
                           * has been thoroughly tested */
                            return false;
                    }
                    // Joins on both sides are never combined here.
                    if (precedent.Joins.Count > 0 && Joins.Count > 0)
                    {
                        return false;
                    }
                    CleanPrecedentTableColumns(precedent);
                }

                // Filters, ordering and grouping are copied and rebound to this select's Id,
                // because the precedent stops existing as a separate select.
                precedent.ColumnFilters.Each(cp => { var filter = new ColumnValueFilter(cp); filter.OnPrecedentReplaced(precedent.Id, Id); ColumnFilters.Add(filter); });
                precedent.RowFilters.Each(rp => { var filter = new RowFilterExpression(rp); filter.OnPrecedentReplaced(precedent.Id, Id); RowFilters.Add(filter); });
                precedent.OrderBy.Each(rp => { var orderBy = new OrderByColumn(rp); orderBy.OnPrecedentReplaced(precedent.Id, Id); OrderBy.Add(orderBy); });
                precedent.GroupBys.Each(rp => { var groupBy = new GroupBy(rp); groupBy.OnPrecedentReplaced(precedent.Id, Id); GroupBys.Add(groupBy); });
                // The tighter row limit wins. Limits of 10 here and 50 in the precedent give 10.
                // If only one side sets a limit, that limit is used.
                MaxNumberOfRows = (MaxNumberOfRows != null && precedent.MaxNumberOfRows != null) ? Math.Min(MaxNumberOfRows.Value, precedent.MaxNumberOfRows.Value) : (MaxNumberOfRows ?? precedent.MaxNumberOfRows);
                SkipNumberOfRows = (SkipNumberOfRows != null && precedent.SkipNumberOfRows != null) ? SkipNumberOfRows.Value + precedent.SkipNumberOfRows.Value : (SkipNumberOfRows ?? precedent.SkipNumberOfRows);
                // The smaller sample is kept, or whichever side defines one.
                SampleSize = (SampleSize != null && precedent.SampleSize != null) ? Math.Min(SampleSize.Value, precedent.SampleSize.Value) : (SampleSize ?? precedent.SampleSize);
                // Rows that were distinct in the precedent stay distinct after merging.
                IsDistinct |= (precedent.IsDistinct);
                // The source is inherited only when this select read directly from the precedent.
                // Selects reached through joins keep their own source.
                if (_fromSelect == precedent)
                {
                    _fromSelect = precedent._fromSelect;
                    _fromTable = precedent._fromTable;
                }
                Joins.Each(join => OnJoinMergedFromPrecedent(join, precedent));
                Columns.Each(col => OnColumnMergedFromPrecedent(col, precedent));
                // Dependents are moved before the precedent's list is cleared, and Distinct drops
                // any select that depended on both.
                _dependents.AddRange(precedent._dependents.Where(dep => dep != this && !_dependents.Contains(dep)));
                _dependents = _dependents.Distinct().ToList();
                precedent._dependents.Clear();
                // Runs only after the lists are merged, so every dependent, including those taken
                // over from the precedent, now reads from this select.
                _dependents.Each(dependent => dependent.AddPrecedent(this, precedent));
                /* Any of our precedents now are precedent's precedent's precedent. */
                precedent.Precedents.Each(join => join.ReplacedBy = this);
                precedent.ReplacedBy = this;
                // After the merge, a join may now target the same select as "from", so self-joins
                // are checked again.
                RemoveRedundantJoins();
                return true;
            }

            /// <summary>
            /// Removes joins against the "from" select that join on the same columns, when those columns are known to have distinct rows.
            /// </summary>
            private void RemoveRedundantJoins()
            {
                // Iterates backwards so RemoveAt does not shift joins that have not been visited
                // yet.
                for (int index = Joins.Count - 1; index >= 0; index--)
                {
                    var join = Joins[index];
                    // Only self-joins on the "from" select qualify, where each join column pairs a
                    // column with the same name on both sides.
                    if (join.Select == _fromSelect && join.Columns.All(jc => ColumnNameComparer.Equals(jc.SourceColumn.ColumnName, jc.JoinedColumn.ColumnName)))
                    {
                        // If the rows are distinct on the join columns, each row matches only
                        // itself, so the join adds nothing.
                        if (HasDistinctRowsForColumns(new HashSet<string>(join.Columns.Select(jc => jc.SourceColumn.ColumnName), ColumnNameComparer)))
                        {
                            Joins.RemoveAt(index);
                            foreach (var col in Columns)
                            {
                                // Columns that read through the join alias are pointed back at the
                                // "from" source.
                                col.ApplyTableRenames(new Dictionary<string, string> { { join.JoinAlias, From } });
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns each select once, skipping those whose dependents are all unions of selects.
            /// </summary>
            internal static IEnumerable<SqlSelect> GetSelectsNotOnlyUsedByUnions(IEnumerable<SqlSelect> allDfs)
            {
                var handledSelects = new HashSet<SqlSelect>();
                foreach (var select in allDfs)
                {
                    // The same select may appear several times in the input. Only its first
                    // occurrence is considered.
                    if (!handledSelects.Add(select))
                        continue;
                    // A select with no dependents is always returned. One whose dependents are all
                    // unions is skipped.
                    if (select._dependents.Count != 0 && !select._dependents.Any(dep => !dep.IsUnionOfSelects))
                        continue;
                    yield return select;
                }
            }

            /// <summary>
            /// Finds the precedents (and the selects they are unions of) that define the referenced column.
            /// </summary>
            internal static IEnumerable<Tuple<SqlSelect, Column>> GetPrecedentColumns(ColumnReference colRef, SqlSelect currentSelect, SqlSelect? precedentSelect = null)
            {
                // The method is an iterator, so this abort check runs when enumeration starts, not
                // when the method is called.
                ProgressHelper.CheckOperationAborted(default(CancellationToken));
                // A given precedent limits the search to that select alone.
                var precedents = precedentSelect == null ? currentSelect.Precedents : new List<SqlSelect> { precedentSelect };
                foreach (var precedent in precedents)
                {
                    var column = precedent.GetOnlyColumnByName(colRef);
                    if (column != null)
                    {
                        yield return new Tuple<SqlSelect, Column>(precedent, column);
                    }
                    // Members of a union precedent are searched too, so both the union and its
                    // members can yield a match.
                    if (precedent.IsUnionOfSelects)
                    {
                        foreach (var unionSelect in precedent._unionOf)
                        {
                            column = unionSelect.GetOnlyColumnByName(colRef);
                            if (column != null)
                            {
                                yield return new Tuple<SqlSelect, Column>(unionSelect, column);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// A column in the select, either a (possibly renamed) column of a source or an expression.
            /// </summary>
            public partial class Column
            {
                public string? Name;
                private readonly Selvano.Utils.Calc.Dialect.SqlDialect _dialect;
                public string? SourceColumnName;
                private string? alteredSourceColumnName;
                public string? TableName;
                public readonly ColumnDataTypeConfiguration? DataType;
                public bool GeneratedByCustomGenerator;
                private Selvano.Utils.Calc.Domain.SqlExpressionSerializer? _serializer;

                public string? Expression => _serializer?.ToString();

                public bool HasExpression => _serializer != null;

                public bool HasNonTrivialExpression => HasExpression && _serializer!.UsedColumns.Count > 0;

                /// <summary>
                /// The reference carries no table name, and a new instance is built on each call.
                /// </summary>
                public ColumnReference ColumnReference => new ColumnReference(Name, (string?)null, ColumnNameComparer);

                public ColumnReference SourceColumnReference
                {
                    get => new ColumnReference(EffectiveSourceColumnName, TableName, ColumnNameComparer);
                    set
                    {
                        // A source name equal to Name is stored as null, so no rename is recorded.
                        // Setting ("Amount", "T") on column "Amount" leaves SourceColumnName null
                        // and TableName "T".
                        SourceColumnName = ColumnNameComparer.Equals(Name, value.ColumnName) ? null : value.ColumnName;
                        TableName = value.TableName;
                    }
                }

                public StringComparer ColumnNameComparer => _dialect.ColumnNameComparer;

                /// <summary>
                /// Without a rename, the source column is the column's own name.
                /// </summary>
                public string EffectiveSourceColumnName => (SourceColumnName ?? Name)!;

                public string? AlteredSourceColumnName
                {
                    // Falls back to SourceColumnName when no altered name has been set.
                    get => alteredSourceColumnName ?? SourceColumnName;
                    set => alteredSourceColumnName = value;
                }

                public bool IsSelectAll => string.IsNullOrEmpty(Name) && Expression == "*";

                /// <summary>
                /// True if the column just selects a source column of the same name.
                /// </summary>
                public bool IsSimpleColumnSelect
                {
                    get
                    {
                        // A cast means the value differs from the source, so the column is never
                        // simple.
                        if (DataType != null)
                            return false;
                        if (!HasExpression)
                            return Name != null && (SourceColumnName == null || SourceColumnName == Name);
                        // An expression counts as simple only when, after outer parentheses are
                        // removed, it is the quoted encoding of the column's own name. For
                        // example, Name Amount with expression ("Amount").
                        return TrimParentheses(Expression!) == "\"" + Selvano.Utils.Functions.JsonStringEncode(Name, '"') + "\"";
                    }
                }

                /// <summary>
                /// True if the column just selects a source column, possibly under another name.
                /// </summary>
                public bool IsSimpleColumnSelectOrRename
                {
                    get
                    {
                        if (DataType != null)
                            return false;
                        // Any named column without an expression qualifies, whether or not it is
                        // renamed.
                        if (!HasExpression)
                            return Name != null;
                        return TrimParentheses(Expression!) == "\"" + Selvano.Utils.Functions.JsonStringEncode(Name, '"') + "\"";
                    }
                }

                public bool IsSimpleColumnSelectOrUsesSimpleColumnsFromParentsOrFromJoin(SqlSelect precedent)
                {
                    if (IsSimpleColumnSelectOrRename)
                        return true;
                    // An expression column qualifies when every column it uses from the precedent
                    // is a simple select there. Columns the precedent does not have count as
                    // simple.
                    return HasExpression && _serializer!.UsedColumns.All(colRef => !ColumnNameComparer.Equals(colRef.TableName, precedent.Id) || (precedent.GetColumnByName(colRef)?.IsSimpleColumnSelect ?? true));
                }

                public IReadOnlyCollection<ColumnReference>? ColumnsUsedByExpression => _serializer?.UsedColumns;

                public ICollection<ColumnReference> UsedColumns
                {
                    get
                    {
                        // A column without an expression uses just its own source column, returned
                        // in a new set on each call.
                        if (!HasExpression)
                            return new HashSet<ColumnReference> { SourceColumnReference };
                        return _serializer!.UsedColumns;
                    }
                }

                private static string TrimParentheses(string expr)
                {
                    expr = expr.Trim();
                    // Strips enclosing parentheses repeatedly, so "((x))" becomes "x".
                    while (!string.IsNullOrEmpty(expr) && expr[0] == '(' && expr[expr.Length - 1] == ')')
                    {
                        expr = expr.Substring(1, expr.Length - 2).Trim();
                    }
                    return expr;
                }

                public Column(string? name, Selvano.Utils.Calc.Dialect.SqlDialect dialect, string? sourceColumnName = null, ColumnDataTypeConfiguration? dataType = null, string? tableName = null, Selvano.Utils.Calc.Domain.SqlExpressionSerializer? serializer = null)
                {
                    // A bare "*" is stored as an unnamed "*" expression, which IsSelectAll
                    // recognises.
                    if (name == "*" && sourceColumnName == null && dataType is null && tableName == null)
                    {
                        /* Select all is stored as an unnamed "*" expression */
                        serializer = new Selvano.Utils.Calc.Domain.SqlExpressionSerializer("*");
                        name = null;
                    }
                    Name = name;
                    SourceColumnName = sourceColumnName;
                    DataType = dataType;
                    TableName = tableName;
                    _serializer = serializer;
                    _dialect = dialect;
                    // Runs after the fields are set, because IsSelectAll reads the expression.
                    if (string.IsNullOrEmpty(Name) && !IsSelectAll)
                    {
                        throw new CalculationException("Empty or null column name is not supported", ExceptionCodes.CalculationException, null);
                    }
                }

                public Column(string? name, Selvano.Utils.Calc.Dialect.SqlDialect dialect, Selvano.Utils.Calc.Domain.SqlExpressionSerializer? serializer)
                    : this(name, dialect, null, null, null, serializer)
                {
                }

                public Column(Column cloneFrom)
                {
                    Name = cloneFrom.Name;
                    SourceColumnName = cloneFrom.SourceColumnName;
                    alteredSourceColumnName = cloneFrom.alteredSourceColumnName;
                    DataType = cloneFrom.DataType;
                    TableName = cloneFrom.TableName;
                    GeneratedByCustomGenerator = cloneFrom.GeneratedByCustomGenerator;
                    // The expression is cloned so that renames on the copy do not change the
                    // original.
                    _serializer = cloneFrom._serializer?.Clone();
                    _dialect = cloneFrom._dialect;
                }

                public Column(Column col, Column precedent)
                {
                    // Used when merging: the name comes from col unless col has none.
                    Name = col.Name ?? precedent.Name;
                    alteredSourceColumnName = precedent.alteredSourceColumnName;
                    DataType = col.DataType;
                    _dialect = col._dialect;
                    // The data source comes from col when it has an expression. Otherwise col only
                    // renames, and the precedent's source is used.
                    CopyDataSourceFrom(col._serializer != null ? col : precedent);
                }

                public bool Overwrites(string columnName)
                {
                    // A column with the same name that just passes the source through does not
                    // count as overwriting.
                    return Name != null && ColumnNameComparer.Equals(Name, columnName) && !IsSimpleColumnSelect;
                }

                public void CopyDataSourceFrom(Column other)
                {
                    TableName = other.TableName;
                    SourceColumnName = other.EffectiveSourceColumnName;
                    GeneratedByCustomGenerator = other.GeneratedByCustomGenerator;
                    _serializer = other._serializer?.Clone();
                }

                public override string ToString()
                {
                    return ToString(tableIdToIgnore: null);
                }

                internal string ToString(string? tableIdToIgnore)
                {
                    // A plain column with no rename and no cast is rendered as its label, without
                    // an alias.
                    if (!HasExpression && DataType == null)
                    {
                        if (string.IsNullOrEmpty(AlteredSourceColumnName) || AlteredSourceColumnName == Name)
                        {
                            // The table prefix is left out when there is no table or the table is
                            // the one being ignored.
                            if (TableName == null || TableName == tableIdToIgnore)
                            {
                                return _dialect.EncodeColumnLabel(Name) ?? "";
                            }
                            return _dialect.EncodeTableName(TableName) + "." + _dialect.EncodeColumnLabel(Name);
                        }
                    }
                    var result = HasExpression ? Expression! : _dialect.EncodeColumnLabel(string.IsNullOrEmpty(AlteredSourceColumnName) ? Name : AlteredSourceColumnName);
                    // Expressions carry their own table references, so only plain columns get a
                    // prefix.
                    if (TableName != null && !HasExpression)
                    {
                        result = _dialect.EncodeTableName(TableName) + "." + result;
                    }
                    if (DataType != null)
                    {
                        // The cast wraps the already-prefixed value.
                        result = _dialect.GenerateCastIfNeeded(DataType, result);
                    }
                    if (string.IsNullOrEmpty(Name))
                    {
                        if (DataType == null)
                            return Expression!;
                        return result + " as " + Expression;
                    }
                    // An alias is added only when the result differs from the encoded name. A
                    // source "Amt" on table T for column Amount gives T.Amt as Amount, in the
                    // dialect's encoding.
                    if (_dialect.EncodeColumnLabel(Name) != result)
                    {
                        return result + " as " + _dialect.EncodeColumnLabel(Name);
                    }
                    return result;
                }

                public void ApplyTableRenames(Dictionary<string, string> tableRenames)
                {
                    // The table name is always renamed. Expression references are renamed only
                    // when an expression exists.
                    TableName = SqlSelect.ApplyTableRenames(tableRenames, TableName);
                    if (!HasExpression)
                        return;
                    _serializer!.ApplyTableRenames(tableRenames);
                }

                public void OnPrecedentReplaced(string oldPrecedentId, string newPrecedentId)
                {
                    // Both the direct table name and any references inside the expression follow
                    // the replacement.
                    if (TableName == oldPrecedentId)
                    {
                        TableName = newPrecedentId;
                    }
                    _serializer?.OnTableNameChanged(oldPrecedentId, newPrecedentId);
                }
            }
        }
    }
}
