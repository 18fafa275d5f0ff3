/*
 * Holds the structure of one SQL SELECT node: its columns, filters, group-bys, joins, unpivots,
 * ordering, union members and links to the selects it reads from (Precedents) and those that read
 * from it (_dependents). Derived flags such as DoesNotReturnAllRows, MayAddNewRows and
 * CreatesNewColumns are computed on each read from these lists. Selects form a graph through
 * Precedents, and Clone and Collect walk it with explicit stacks rather than recursion. Clone
 * copies each reachable precedent before the select that uses it and then rewires cross-select
 * links to the copies. The comparison helpers check a select against a precedent, and
 * ApplyTableRenames rewrites table qualifiers after an Id changes.
 */
using Accord.Statistics;
using Newtonsoft.Json.Linq;
using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.CompilerServices;
using Functions = Selvano.Utils.Calc.Functions;
using result = Selvano.Utils.Calc.Sql.SqlDataFrame;

namespace Selvano.Utils.Calc.Sql
{
    public partial class SqlDataFrame : IDataFrame, IDisposable
    {
        public partial class SqlSelect
        {
            public ColumnCollection ColumnContainer = new ColumnCollection();
            // list of filters by column or table column values
            public List<ColumnValueFilter> ColumnFilters = new List<ColumnValueFilter>();
            // List of filters with custom filter expressions
            public List<RowFilterExpression> RowFilters = new List<RowFilterExpression>();
            // Group by expressions
            public List<GroupBy> GroupBys = new List<GroupBy>();
            public List<Join> Joins = new List<Join>();
            public List<UnPivot> UnPivots = new List<UnPivot>();
            public List<OrderByColumn> OrderBy = new List<OrderByColumn>();
            private List<SqlSelect> _dependents = new List<SqlSelect>();
            private List<SqlSelect> _unionOf = new List<SqlSelect>();// When this select is a union select or union parent, contains other selects that is unionized together
            public bool HasSelectAllColumn => Columns.Any(col => col.IsSelectAll);
            bool IsUnionOfSelects => _unionOf.Count > 0;
            /// <summary>
            /// True when the result can have more rows than the source: a union, any join flagged
            /// MayAddNewRows, any unpivot, or a pivot.
            /// </summary>
            bool MayAddNewRows =>  IsUnionOfSelects || Joins.Any(join => join.MayAddNewRows) || UnPivots.Count > 0 || PivotExpression != null;
            public bool UsesGrouping => IsDistinct || GroupBys.Count > 0;
            /// <summary>
            /// A column whose Name is set but differs from SourceColumnName counts as new, so a
            /// rename like "amount" to "total" makes this true, and so does a named expression with
            /// no source column.
            /// </summary>
            public bool CreatesNewColumns => IsUnionOfSelects || PivotExpression != null || UnPivots.Count > 0 || Joins.Count > 0 || Columns.Any(col => col.Name != null && col.Name != col.SourceColumnName);
            /// <summary>
            /// True only when there is exactly one GroupBy and it is flagged GroupByAll; a second
            /// GroupBy makes this false.
            /// </summary>
            public bool GroupByAll => GroupBys.Count == 1 && GroupBys.First().GroupByAll;

            private string SqlString => ToSqlString(SqlGenerationContext.Default, false);
            public bool HasCustomGenerator => CustomGenerator != null;

            /// <summary>
            /// Builds a new list on each read, so callers get a snapshot of the columns that carry
            /// an expression.
            /// </summary>
            private IList<Column> ExpressionColumns => Columns.Where(col => col.HasExpression).ToList();
            
            public StringComparer ColumnNameComparer => Dialect.ColumnNameComparer;

            private IList<ColumnReference> UsedColumns
            {
                get
                {
                    // UsedColumnsByNonColumns builds a new list on each read, so appending the
                    // column references here leaves no shared state changed; the result is a plain
                    // list and may hold the same reference more than once.
                    var set = UsedColumnsByNonColumns;
                    foreach(Column c in Columns)
                    {
                        set.AddRange(c.UsedColumns);
                    }
                    return set;
                }
            }

            /// <summary>
            /// Gathers the column references used by everything except this select's own columns:
            /// joins, column filters, row filters, group-bys and order-bys. For union members it
            /// takes their full UsedColumns, so their columns are included too.
            /// </summary>
            private List<ColumnReference> UsedColumnsByNonColumns
            {
                get
                {
                    var set = new List<ColumnReference>();
                    foreach (Join c in Joins)
                    {
                        set.AddRange(c.GetUsedColumns());
                    }

                    foreach (ColumnValueFilter f in ColumnFilters)
                    {
                        set.AddRange(f.UsedColumns);
                    }

                    foreach (RowFilterExpression f in RowFilters)
                    {
                        set.AddRange(f.UsedColumns);
                    }

                    foreach (GroupBy gb in GroupBys)
                    {
                        set.AddRange(gb.UsedColumns);
                    }

                    foreach (var orderBy in OrderBy)
                    {
                        set.AddRange(orderBy.UsedColumns);
                    }

                    foreach (var union in _unionOf)
                    {
                        set.AddRange(union.UsedColumns);
                    }

                    return set;
                }
            }

            /// <summary>
            /// A left outer join is the only join type treated as keeping every row; any other join
            /// type, any filter, limit, skip, sample, distinct, grouping, pivot or unpivot makes
            /// this true.
            /// </summary>
            public bool DoesNotReturnAllRows => 
                    ColumnFilters.Count > 0 ||
                    RowFilters.Count > 0 || 
                    MaxNumberOfRows.HasValue || 
                    SkipNumberOfRows.HasValue || 
                    SampleSize.HasValue || 
                    IsDistinct || 
                    GroupBys.Count > 0 || 
                    PivotExpression != null || 
                    UnPivots.Count > 0 || 
                    Joins.Any(join => join.Type != JoinType.LeftOuter);

            /// <summary>
            /// Limit and skip need a defined row order to pick the same rows each time.
            /// </summary>
            public bool RequiresOrdering => MaxNumberOfRows.HasValue || SkipNumberOfRows.HasValue;

            public SqlSelect(Dialect.SqlDialect dialect)
            {
                // Each new select gets its Id from Functions.GetVariableName with the "df" prefix;
                // other selects and filters refer to this select's columns by that Id as the table
                // name.
                Id = Functions.GetVariableName("df");
                Dialect = dialect;
            }

            public SqlSelect(Dialect.SqlDialect dialect, string tableName, bool addAllColumns = true) : this(dialect)
            {
                _fromTable = tableName;
                if (addAllColumns)
                {
                    // By default the select reads every column of the table through a single "*"
                    // column.
                    ColumnContainer.Add(new Column("*", dialect));
                }
            }

            public SqlSelect(SqlSelect fromSelect, bool addAllColumns = true) : this(fromSelect.Dialect)
            {
                _fromSelect = fromSelect;
                if (addAllColumns)
                {
                    // Same as the table form, but the source is another select, held in
                    // _fromSelect.
                    ColumnContainer.Add(new Column("*", fromSelect.Dialect));
                }
            }

            public SqlSelect(Dialect.SqlDialect dialect, IList<SqlDataFrame> dataFramesToCreateUnionFor): this(dialect)
            {
                // Each data frame is wrapped by CreateChild(true) and that child's _current select
                // becomes a union member; the list must be non-empty, because the column list is
                // taken from tables[0].
                var tables = dataFramesToCreateUnionFor.Select(df => df.CreateChild(true)).ToList();
                tables[0]._current.Columns.Each(column =>
                {
                    // Output columns copy the first member's names and are qualified with this
                    // union select's Id, so later members are expected to line up with the first
                    // by name.
                    ColumnContainer.Add(new Column(column.Name, dialect, tableName: Id));
                });
                tables.Each(sdf =>
                {
                    var leftJoin = sdf._current;
                    // Each member is recorded three ways: as a precedent, in _unionOf, and through
                    // its _isInUnionOf back-link to this select.
                    AddPrecedent(leftJoin);
                    _unionOf.Add(leftJoin);
                    leftJoin._isInUnionOf = this;
                });
            }

            /// <summary>
            /// Returns true when some column is not a plain select and its expression reads a
            /// precedent column that is missing or is not itself a simple column select. Example:
            /// this select has "a + b" and the precedent defines b as "x * 2", so the result is
            /// true.
            /// </summary>
            private bool HasColumnsThatDependOnNonSimplePrecedentColumns(SqlSelect precedent)
            {
                return Columns.Any(col => {
                    if (col.IsSimpleColumnSelectOrUsesSimpleColumnsFromParentsOrFromJoin(precedent)) return false;

                    // Technically complex expressions that match used column names cause this for now, though technically would not have to. 
                    var consumed = col.ColumnsUsedByExpression;
                    if (consumed == null) return false;
                    // A name not found in the precedent yields null, which becomes false and then
                    // true after negation, so unknown names also count as dependent.
                    return consumed.Any(usedColName => !(precedent.GetColumnByName(usedColName)?.IsSimpleColumnSelect ?? false));
                });
            }

            private bool NonColumnsReferToPrecedentExpressionColumn(SqlSelect precedent)
            {
                // Precedent expression columns are qualified with the precedent's Id so they
                // compare equal to the references that joins, filters, group-bys and order-bys
                // hold; the intersection relies on ColumnReference equality.
                var expressionColumns = precedent.ExpressionColumns.Select(col =>
                {
                    var u = col.ColumnReference;
                    u.TableName = precedent.Id;
                    return u;
                }).ToHashSet();
                var colsUsedByNonColumns = UsedColumnsByNonColumns;
                return expressionColumns.Intersect(colsUsedByNonColumns).Any();
            }

            /// <summary>
            /// Creates a deep copy of this instance.
            /// </summary>
            /// <param name="newId">If set to <c>true</c>, the Id is generated as new.</param>
            public SqlSelect Clone(bool newId = false)
            {
                // clonedSelects maps each original to its copy; clonedSelectsByIds lets two
                // different originals that share an Id map to one copy.
                Dictionary<SqlSelect, SqlSelect> clonedSelects = new Dictionary<SqlSelect, SqlSelect>();
                Dictionary<string, SqlSelect> clonedSelectsByIds = new Dictionary<string, SqlSelect>();

                SqlSelect GetClonedSelect(SqlSelect select)
                {
                    // A select outside the cloned graph maps to itself, so links such as
                    // _dependents can keep pointing at originals.
                    return clonedSelects.TryGetValue(select, out var clonedSelect) ? clonedSelect : select;
                }

                // Explicit post-order walk: a select is popped once to push its uncloned
                // precedents, then popped again to be copied, so every precedent is copied before
                // the select that depends on it. Only the root gets a new Id when newId is set.
                Stack<(SqlSelect, string, bool)> stack = new Stack<(SqlSelect, string, bool)>();
                stack.Push((this, newId ? Functions.GetVariableName("df") : Id, false));

                while (stack.Count > 0)
                {
                    (SqlSelect current, string _id, bool nextEncounter) = stack.Pop();

                    if (!clonedSelects.ContainsKey(current))
                    {
                        if (!nextEncounter)
                        {
                            stack.Push((current, _id, true));
                            foreach(var p in current.Precedents)
                            {
                                if (!clonedSelects.ContainsKey (p))
                                {
                                    stack.Push((p, p.Id, false));
                                }
                            }
                        }
                        else
                        {
                            // If a copy already exists under this Id, the current original reuses
                            // it instead of creating a second one.
                            if (clonedSelectsByIds.TryGetValue(_id, out SqlSelect createdSelect))
                            {
                                clonedSelects[current] = createdSelect;
                            }
                            else
                            {
                                // Create a new select
                                var clone = new SqlSelect(Dialect)
                                {
                                    Id = _id,
                                    ColumnContainer = new ColumnCollection(
                                        current.Columns.Select(col => new Column(col))
                                    ),
                                    _fromTable = current._fromTable,
                                    _fromSelect = current._fromSelect,
                                    IsDistinct = current.IsDistinct,
                                    RowsAreDistinct = current.RowsAreDistinct,
                                    RowsAreDistinctColumns = current.RowsAreDistinctColumns == null ? null : new HashSet<ColumnReference>(current.RowsAreDistinctColumns),
                                    MaxNumberOfRows = current.MaxNumberOfRows,
                                    SkipNumberOfRows = current.SkipNumberOfRows,
                                    SampleSize = current.SampleSize,
                                    IsEmptyDataFrame = current.IsEmptyDataFrame,
                                    ParentDataFrame = current.ParentDataFrame,
                                    CustomGenerator = current.CustomGenerator
                                };
                                // Scalar settings and columns are copied in the initializer above;
                                // _fromSelect still points at the original here and is remapped in
                                // the pass below.
                                clonedSelects[current] = clone;
                                clonedSelectsByIds[current.Id] = clone;
                            }
                        }
                    }
                }

                var cloned = clonedSelects[this];

                // Second pass, run after every copy exists: it rewires union, from-select and
                // dependent links to the copies and deep-copies the pivot, unpivots, joins,
                // group-bys, order-bys and filters.
                foreach ((SqlSelect current, SqlSelect clone) in clonedSelects)
                {
                    if (current.IsUnionOfSelects)
                    {
                        clone._unionOf = new List<SqlSelect>(current._unionOf.Select(GetClonedSelect));
                    }

                    if (current._isInUnionOf != null)
                    {
                        clone._isInUnionOf = GetClonedSelect(current._isInUnionOf);
                    }

                    if (current._fromSelect != null)
                    {
                        clone._fromSelect = GetClonedSelect(current._fromSelect);
                    }

                    clone.PivotExpression = current.PivotExpression == null ? null : new Pivot(current.PivotExpression);

                    clone.UnPivots = current.UnPivots.Select(unPivot => new UnPivot(unPivot)).ToList();

                    // Joins get clonedSelectsByIds so they can resolve the selects they join to by
                    // Id.
                    clone.Joins = current.Joins.Select(join => new Join(join, clonedSelectsByIds)).ToList();

                    clone.GroupBys = current.GroupBys.Select(gb => new GroupBy(gb)).ToList();

                    clone.OrderBy = current.OrderBy.Select(orderBy => new OrderByColumn(orderBy)).ToList();

                    clone.ColumnFilters = current.ColumnFilters.Select(filter => new ColumnValueFilter(filter)).ToList();

                    clone.RowFilters = current.RowFilters.Select(filter => new RowFilterExpression(filter)).ToList();

                    clone._dependents = current._dependents.Select(GetClonedSelect).ToList();
                }

                if (newId)
                {
                    // After a new root Id, references inside the root that still name the old Id
                    // are rewritten, e.g. {"df3": "df9"}. Only the root is renamed; its dependents
                    // are not.
                    cloned.ApplyTableRenames(new Dictionary<string, string> { { Id, cloned.Id } });
                }

                return cloned;
            }

            /// <summary>
            /// Walks Precedents depth-first from this select with no visited set, so a precedent
            /// shared by several selects can be added more than once.
            /// </summary>
            private List<SqlSelect> Collect()
            {
                List<SqlSelect> nodes = new List<SqlSelect>();
                Stack<SqlSelect> s = new Stack<SqlSelect>();
                s.Push(this);
                while (s.Count > 0)
                {
                    var current = s.Pop();
                    foreach(var precedent in current.Precedents)
                    {
                        s.Push(precedent);
                    }
                    
                    // Leave out one pull-dependent which is union-type...
                    // this was done because leaving these out of the structure is the same thing as merging these as children. 
                    // Since push-style chaining is not really used anymore (but based on this code has been once used),
                    // these cases don't really happen anymore.
                    if (current._isInUnionOf == null || current._dependents.Count != 1)
                    {
                        // Each node is added before the precedents it pushed are popped, so after
                        // Reverse each precedent comes before the select that reached it.
                        nodes.Add(current);
                    }
                }

                nodes.Reverse();
                return FinalizeCollected(nodes).ToList();
            }

            static string ApplyTableRenames(Dictionary<string, string> tableRenames, string tableName)
            {
                // Null stays null; a mapped name is replaced and any other name is returned
                // unchanged. Example: with {"df1": "df7"}, "df1" gives "df7" and "orders" stays
                // "orders".
                if (tableName == null) return null;
                return tableRenames.TryGetValue(tableName, out var newValue) ? newValue : tableName;
            }
            
            private void ApplyTableRenames(Dictionary<string, string> tableRenames)
            {
                // Rewrites the table qualifiers held by the from table, the distinct-column set,
                // joins, columns, order-bys, column filters, group-bys and row filters;
                // _fromSelect, pivot and unpivots are not touched.
                _fromTable = ApplyTableRenames(tableRenames, _fromTable);
                if (RowsAreDistinctColumns != null)
                {
                    RowsAreDistinctColumns = RowsAreDistinctColumns.Select(column =>
                    {
                        var c = column;
                        c.TableName = ApplyTableRenames(tableRenames, column.TableName);
                        return c;
                    }).ToHashSet();
                }

                Joins.Each(join => join.ApplyTableRenames(tableRenames));
                Columns.Each(col => col.ApplyTableRenames(tableRenames));
                OrderBy.Each(ob => ob.ApplyTableRenames(tableRenames));
                ColumnFilters.Each(cf => cf.ApplyTableRenames(tableRenames));
                GroupBys.Each(gb => gb.ApplyTableRenames(tableRenames));
                RowFilters.Each(cf => cf.ApplyTableRenames(tableRenames));
            }

            private bool FiltersByAnyOfColumns(IEnumerable<Column> currentColumns)
            {
                // Select-all and unnamed columns become "", so they match only a filter whose
                // column name is empty.
                string[] colNames = currentColumns.Select(col => col.IsSelectAll ? "" : col.Name?.ToLowerInvariant() ?? "").ToArray();
                // Comparison is case-insensitive through ToLowerInvariant, so a column "Price"
                // matches a filter on "price".
                return ColumnFilters.Any(filter => colNames.Any(col => filter.ColumnReference.ColumnName.ToLowerInvariant() == col));
            }

            private bool OverwritesColumn(string columnName)
            {
                return Columns.Any(col => col.Overwrites(columnName));
            }

            private bool OverwritesColumns(IEnumerable<Column> currentColumns)
            {
                // Unnamed columns are skipped, and the loop stops at the first name that this
                // select overwrites.
                foreach (Column col in currentColumns.Where(item => item.Name != null))
                {
                    if (OverwritesColumn(col.Name))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <param name="precedents">When this is union, this contains all the unionized columns, so it's one function did not have to be duplicated.</param>
            private bool RequiresColumns(IEnumerable<Column> precedents)
            {
                // A named precedent column is required when it carries an explicit DataType, or
                // when the column here that takes it as source is not a simple select or rename.
                // Example: if the precedent has "b" and this select computes "b * 2" from it, the
                // result is true. A precedent column that nothing here uses and that has no
                // DataType does not count.
                foreach (Column prevCol in precedents
                    .Where(item => item.Name != null)
                )
                {
                    var correlatedPrevCol = Columns.Where(item => item.SourceColumnName != null).FirstOrDefault(item => item.SourceColumnName == prevCol.Name);
                    if (prevCol.DataType != null || correlatedPrevCol?.IsSimpleColumnSelectOrRename == false)
                        return true;
                }

                return false;
            }
            
            /// <summary>
            /// True only with no joins, no custom generator, no ordering and nothing that drops
            /// rows; columns may still be expressions.
            /// </summary>
            public bool IsSimpleSelectWithJustColumns => Joins.Count == 0 && !HasCustomGenerator && OrderBy.Count == 0 && !DoesNotReturnAllRows;
            
            /// <summary>
            /// Narrows the check above to selects whose columns are all plain selects or renames.
            /// </summary>
            public bool IsSimpleSelectWithRenames => IsSimpleSelectWithJustColumns && Columns.All(col => col.IsSimpleColumnSelectOrRename);

            private Dictionary<ColumnReference, ColumnReference> GetColumnRenames(string originalTableName)
            {
                Dictionary<ColumnReference, ColumnReference> renameDict = new Dictionary<ColumnReference, ColumnReference>();
                foreach (Column item in Columns)
                {
                    // Only real renames are recorded: a column with an empty source, or whose name
                    // equals its source, is skipped.
                    if (!string.IsNullOrEmpty(item.SourceColumnName) && item.SourceColumnName != item.Name)
                    {
                        var renamed = item.ColumnReference;
                        renamed.TableName = originalTableName;
                        // The key is the output column qualified with originalTableName, and the
                        // value is a copy of its source reference. Example: "total" taken from
                        // "amount" maps (originalTableName, total) to the reference for amount.
                        // Dictionary.Add throws if two columns produce the same key.
                        renameDict.Add(renamed, new ColumnReference(item.SourceColumnReference));
                    }
                }

                return renameDict;
            }

            private string GetActualSourceTableName(string tableName, out Join usingJoin)
            {
                var tmpFrom = From;
                // A null name, or one equal to From ignoring case, refers to this select's own
                // source, so no join is involved.
                if(tableName == null || tmpFrom.Equals(tableName, StringComparison.OrdinalIgnoreCase))
                {
                    usingJoin = null;
                    return tableName;
                }

                usingJoin = GetJoinForTable(tableName);
                // Any other table name resolves through its join to the join's TableName; if no
                // join matches, the name is returned unchanged and usingJoin is null.
                return usingJoin?.TableName ?? tableName;
            }
        }
    }
}
