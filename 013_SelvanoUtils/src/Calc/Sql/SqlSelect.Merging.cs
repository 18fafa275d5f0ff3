/*
 * Simplifies a graph of nested SQL selects by dropping unused joins and folding a precedent select
 * into this one. Each method returns true only when it changed the graph. Before changing
 * anything, each one records its optimization name and the affected selects on the context. A
 * merged precedent is detached from its dependents and gets ReplacedBy set to this select, and the
 * links between precedents and dependents are rewired to match.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selvano.Utils.Calc.Sql
{
    public partial class SqlDataFrame : IDataFrame, System.IDisposable
    {
        public partial class SqlSelect
        {
            /// <summary>
            /// Removes left outer joins whose alias is not referenced by any column, grouping, ordering, filter or other join.
            /// </summary>
            private bool TryOptimizeUnusedJoin(SqlGenerationContext context)
            {
                // A join is removed only if its alias appears as a table name in none of this
                // select's columns, groupings, orderings, row or column filters, or join source
                // columns. Names are compared with ColumnNameComparer, so an alias that differs
                // only in a way the comparer ignores still counts as used.
                var comparer = ColumnNameComparer;
                // The list is materialized before the loop so that Joins is not modified while it
                // is being enumerated.
                var unusedJoins = Joins
                    .Where(join =>
                        join.Type == JoinType.LeftOuter &&
                        Columns.All(col => col.UsedColumns.All(uc => !comparer.Equals(uc.TableName, join.JoinAlias))) &&
                        GroupBys.All(gb => gb.UsedColumns.All(uc => !comparer.Equals(uc.TableName, join.JoinAlias))) &&
                        OrderBy.All(ob => ob.UsedColumns.All(uc => !comparer.Equals(uc.TableName, join.JoinAlias))) &&
                        RowFilters.All(rf => rf.UsedColumns.All(uc => !comparer.Equals(uc.TableName, join.JoinAlias))) &&
                        ColumnFilters.All(cf => cf.UsedColumns.All(uc => !comparer.Equals(uc.TableName, join.JoinAlias))) &&
                        Joins.All(jn => jn.Columns.All(jc => !comparer.Equals(jc.SourceColumn.TableName, join.JoinAlias))))
                    .ToList();

                foreach (var join in unusedJoins)
                {
                    Joins.Remove(join);
                    // Keeps the joined select's dependent list in step with Joins once this select
                    // stops referencing it.
                    join.Select._dependents.Remove(this);
                }

                var changed = unusedJoins.Any();
                if (changed)
                {
                    context.SetOptimization("TryOptimizeUnusedJoin");
                    context.AddOptimizedSelect(new[] { this });
                }
                return changed;
            }

            /// <summary>
            /// Folds a precedent that only renames columns into this select.
            /// </summary>
            private bool TryMergeSimpleColumnRename(SqlSelect precedent, SqlGenerationContext context)
            {
                // Merges only when the precedent is this select's single precedent and its from
                // select, and the precedent is a plain rename with one precedent and only this
                // select as dependent. This select must have no row filters, ordering, joins,
                // union, unpivots, pivot or custom generator.
                if (Precedents.Count != 1 ||
                    precedent.Precedents.Count != 1 ||
                    !precedent.IsSimpleSelectWithRenames ||
                    precedent._dependents.Count != 1 ||
                    RowFilters.Count > 0 ||
                    OrderBy.Count > 0 ||
                    Joins.Count > 0 ||
                    IsUnionOfSelects ||
                    UnPivots.Count > 0 ||
                    PivotExpression != null ||
                    !ReferenceEquals(_fromSelect, precedent) ||
                    HasCustomGenerator)
                {
                    return false;
                }

                // Maps the column names seen through From to the names they rename.
                var renames = precedent.GetColumnRenames(From);
                // A grouping on a renamed column stops the merge before anything is recorded or
                // changed.
                foreach (var groupBy in GroupBys.Where(gb => !gb.GroupByAll))
                {
                    if (renames.ContainsKey(groupBy.ColumnReference.Value))
                        return false;
                }

                context.SetOptimization("TryMergeSimpleColumnRename");
                context.AddOptimizedSelect(new[] { this, precedent });

                // Source columns are rewritten to point at the precedent's own precedent.
                if (renames.Count > 0)
                    RenameSourceColumnsForMergeColumnRename(precedent.Precedents[0].Id, renames);

                if (ReferenceEquals(_fromSelect, precedent))
                {
                    // This select takes over the precedent's source: its from select, its table
                    // and a separate copy of its union list.
                    _fromSelect = precedent._fromSelect;
                    _fromTable = precedent._fromTable;
                    _unionOf = precedent._unionOf?.ToList();
                }

                // The precedent's precedents become precedents of this select.
                precedent.Precedents.Each(prePrecedent => AddPrecedent(prePrecedent, precedent));
                precedent._dependents.Clear();
                precedent.ReplacedBy = this;
                return true;
            }

            /// <summary>
            /// Splices the selects of a union precedent with the same columns into this union.
            /// </summary>
            private bool TryMergeUnions(SqlSelect precedent, SqlGenerationContext context)
            {
                // The union is merged only if both column lists have the same length and the
                // precedent is used by at most one select.
                if (Columns.Count != precedent.Columns.Count || precedent._dependents.Count > 1)
                    return false;

                var comparer = ColumnNameComparer;
                // Names are compared by position. For example, columns (A,B) against (A,C) fail at
                // index 1, and nothing is changed.
                for (var i = 0; i < Columns.Count; i++)
                {
                    if (!comparer.Equals(Columns[i].Name, precedent.Columns[i].Name))
                        return false;
                }

                // The precedent must be a direct branch of this union.
                var index = _unionOf.FindIndex(item => ReferenceEquals(item, precedent));
                if (index == -1)
                    return false;

                context.SetOptimization("TryMergeUnions");
                context.AddOptimizedSelect(new[] { this, precedent });

                // The precedent's branches are spliced in at its own position, so branch order is
                // kept. For example, [X,P,Y] with P = [Q,R] becomes [X,Q,R,Y].
                _unionOf.RemoveAt(index);
                _unionOf.InsertRange(index, precedent._unionOf);
                // Each spliced branch is now used by this select in place of the precedent.
                precedent._unionOf.Each(item => { item._dependents.Remove(precedent); if (!item._dependents.Contains(this)) item._dependents.Add(this); });

                precedent._dependents.Clear();
                precedent.ReplacedBy = this;
                return true;
            }

            /// <summary>
            /// Takes over the join of a precedent, replacing a join of this select that it can be combined with.
            /// </summary>
            private bool TryMergeJoinFromPrecedent(SqlSelect precedent, SqlGenerationContext context)
            {
                // The optimization name is recorded even when this method later returns false.
                context.SetOptimization("TryMergeJoinFromPrecedent");
                // The precedent must have at least one join, because First throws on an empty
                // list.
                var preJoin = precedent.Joins.First();
                var join = Joins.FirstOrDefault(item => item.CanBeCombinedWith(preJoin, precedent));

                if (join == null)
                {
                    // Fallback path: find a join of this select on the precedent's from select. It
                    // is rejected if the precedent may drop rows.
                    join = Joins.FirstOrDefault(j => ReferenceEquals(j.Select, precedent._fromSelect));
                    if (join == null || precedent.DoesNotReturnAllRows)
                        return false;

                    context.AddOptimizedSelect(new[] { this, precedent });
                    Joins.Remove(join);
                    Joins.Add(preJoin);

                    // The precedent's columns come first. Columns of this select that the
                    // precedent lacks are appended and retargeted to precedent.From.
                    var columns = new List<Column>(precedent.Columns);
                    foreach (var column in Columns)
                    {
                        // Uses plain string equality here, not ColumnNameComparer.
                        if (column.TableName == join.JoinAlias)
                            column.TableName = precedent.From;

                        if (precedent.GetColumnByName(column.Name) == null)
                        {
                            column.TableName = precedent.From;
                            columns.Add(column);
                        }

                        // A column that names a source column takes its value source from the
                        // matching precedent column, if one exists.
                        if (column.SourceColumnName != null)
                        {
                            var sourceColumn = precedent.GetColumnByName(column.SourceColumnName);
                            if (sourceColumn != null)
                                column.CopyColumnValueSourceFrom(sourceColumn);
                        }
                    }
                    ColumnContainer = new ColumnCollection(columns);
                }
                else
                {
                    context.AddOptimizedSelect(new[] { this, precedent });
                    Joins.Remove(join);
                    Joins.Add(preJoin);

                    // Columns that the precedent lacks are kept and retargeted to the taken-over
                    // join's alias.
                    var newColumns = new List<Column>(precedent.Columns);
                    Columns.Each(col =>
                    {
                        if (precedent.GetColumnByName(col.Name) == null)
                        {
                            col.TableName = preJoin.JoinAlias;
                            newColumns.Add(col);
                        }
                    });
                    ColumnContainer = new ColumnCollection(newColumns);
                }
                return true;
            }
        }
    }
}
