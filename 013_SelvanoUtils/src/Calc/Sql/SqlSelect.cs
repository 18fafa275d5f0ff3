/*
 * Builds and optimizes SQL text for a tree of SqlSelect nodes, where each node reads from a table,
 * another select or a union of selects and records its dependents. GenerateScriptTemplate clones
 * the node, lets PrepareEvaluationOrder run a SqlSelectOptimizer over the clone, and renders every
 * collected step except the last as a common table expression, with the last as the main query.
 * The optimizer relies on the helpers here to rename source columns, drop columns no dependent
 * uses, and merge sibling selects that produce the same or compatible output. A merge moves the
 * dependents of the absorbed select to the surviving one, so the precedent and dependent lists
 * must stay consistent on both sides.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Accord;
using Antlr4.Runtime.Misc;
using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Sql;
using Selvano.Utils;
using static Selvano.Utils.Calc.Sql.SqlDataFrame;

namespace Selvano.Utils.Calc.Sql;

public partial class SqlDataFrame : IDataFrame
{
    public partial class SqlSelect
    {
        /// <summary>
        /// Returns the first join whose alias matches the name under ColumnNameComparer, or null
        /// when the name is not a join alias, for example when it is the from-table.
        /// </summary>
        private Join GetJoinForTable(string tableName)
            => Joins.FirstOrDefault(
                join => ColumnNameComparer.Equals(join.JoinAlias,
                                                 tableName));

        /// <summary>
        /// Renames the sources of every column and column filter and points every column at
        /// precedentTableName. Joins, row filters, group-bys, order-bys and union members are left
        /// unchanged.
        /// </summary>
        private void RenameSourceColumnsForMergeColumnRename(string precedentTableName, IDictionary<ColumnReference, ColumnReference> columnRenames)
        {
            foreach (var c in Columns)
            {
                c.RenameSourceColumns(columnRenames);
                c.TableName = precedentTableName;
            }

            foreach (var c in ColumnFilters)
            {
                c.RenameSourceColumn(columnRenames);
            }
        }   
        /// <summary>
        /// Pushes a column rename from a precedent into every part of this select that can refer to
        /// it, and recurses into union members.
        /// </summary>
        private void RenameSourceColumns(string precedentTableName, IDictionary<ColumnReference, ColumnReference> columnRenames)
        {
            foreach (var c in Columns)
            {
                // A column is renamed when its resolved source table is the precedent, or when no
                // source table can be resolved, because a null result falls through to true.
                if (GetActualSourceTableName(c.TableName, out var usingJoin)
                     ?.Equals(precedentTableName, StringComparison.OrdinalIgnoreCase)
                 ?? true)
                {
                    if (usingJoin == null)
                    {
                        c.RenameSourceColumns(columnRenames);
                    }
                    else
                    {
                        // When the column reaches the precedent through a join, both the old and
                        // the new references are given the join alias as table name, so they match
                        // how the column names its source.
                        c.RenameSourceColumns(
                            columnRenames.ToDictionary(
                                item =>
                                {
                                    var key = item.Key;
                                    key.TableName = usingJoin.JoinAlias;
                                    return key;
                                }, item =>
                                {
                                    var key = item.Value;
                                    key.TableName = usingJoin.JoinAlias;
                                    return key;
                                }));
                    }
                }
            }

            foreach (var c in Joins)
            {
                // Source-side join columns are renamed only when this select reads directly from
                // the renamed precedent. Joined-side columns are always handed on with the
                // precedent name, and RenameJoinedColumns receives that name to decide for itself.
                if (_fromSelect?.Id == precedentTableName)
                {
                    c.RenameSourceColumns(columnRenames);
                }
                c.RenameJoinedColumns(precedentTableName, columnRenames);
            }
            foreach (var c in ColumnFilters)
            {
                c.RenameSourceColumn(columnRenames);
            }

            foreach (var c in RowFilters)
            {
                c.RenameSourceColumn(columnRenames);
            }
            foreach (var c in GroupBys)
            {
                c.RenameSourceColumns(columnRenames);
            }
            foreach (var c in OrderBy)
            {
                c.RenameColumns(columnRenames);
            }

            foreach (var sub in _unionOf)
            {
                sub.RenameSourceColumns(precedentTableName, columnRenames);
            }

            if (HasCustomGenerator)
            {
                CustomGenerator.RenameSourceColumns(columnRenames);
            }
        }

        /// <summary>
        /// True when each column of this select is either absent from the second select by name or
        /// equivalent to the column of that name there. A select with no columns passes.
        /// </summary>
        private bool HasOnlyEquivalentOrNonMatchingColumns(SqlSelect second)
            => Columns.All(col => second.GetColumnByName(col.Name)
                                         ?.IsEquivalent(col) ?? true);

        /// <summary>
        /// Compares the two selects position by position. They need the same From and equal column
        /// and join counts. Each column pair must be free of expressions and share its effective
        /// source name. If the table names differ, both must be join aliases whose joins refer to
        /// the same Select object.
        /// </summary>
        private bool HasOnlyMergableColumns(SqlSelect second)
        {
            if (From != second.From
                || Columns.Count != second.Columns.Count
                || Joins.Count != second.Joins.Count)
                return false;

            for (var i = 0; i < Columns.Count; i++)
            {
                var col1 = Columns[i];
                var col2 = second.Columns[i];

                if (col1.HasExpression || col2.HasExpression)
                    return false;

                if (!ColumnNameComparer.Equals(col1.EffectiveSourceColumnName,
                                              col2.EffectiveSourceColumnName))
                    return false;

                if (!ColumnNameComparer.Equals(col1.TableName, col2.TableName))
                {
                    var join1 = GetJoinForTable(col1.TableName);
                    var join2 = second.GetJoinForTable(col2.TableName);
                    if (join1 == null || join2 == null || join1.Select!= join2.Select)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the column list in fromDf's order. Columns whose names fromDf lacks are
        /// dropped. First throws if fromDf names a column this select does not have.
        /// </summary>
        private void EnsureSameColumnOrder(SqlSelect fromDf)
        {
            var colNames=fromDf.Columns.Select(col => col.Name).ToList();
            ColumnContainer = new ColumnCollection(colNames.Select(colName => Columns.First(col => col.Name == colName)));
        }

        /// <summary>
        /// The child holds plain name references to the parent's columns when addAllColumns is set.
        /// AddPrecedent then registers the child as a dependent of the parent.
        /// </summary>
        public SqlSelect CreateChildSelect(bool addAllColumns, SqlDialect dialect)
        {
            var child = new SqlSelect(this, false);
            if (addAllColumns)
                child.AddColumnsFrom(this);
            child.AddPrecedent(this);

            return child;
        }


        /// <summary>
        /// Registers this select as a dependent of newPrecedent, once only. When a replacement is
        /// given, replacedPrecedent is removed from newPrecedent's dependents and
        /// OnPrecedentReplaced is told of the swap.
        /// </summary>
        public void AddPrecedent(SqlSelect newPrecedent, SqlSelect replacedPrecedent = null)
        {
            if (!newPrecedent._dependents.Contains(this))
                newPrecedent._dependents.Add(this);

            if(replacedPrecedent != null)
            {
                newPrecedent._dependents.Remove(replacedPrecedent);
                OnPrecedentReplaced(replacedPrecedent, newPrecedent);
            }
            // Set to null after every change to the precedent links, so a stored precedent list is
            // not reused.
            _precedents = null;
        }

        /// <summary>
        /// Each added column carries only the name, with no expression, and takes sourceTableName
        /// as its table, or from.Id when that is null.
        /// </summary>
        public void AddColumnsFrom(SqlSelect from, string sourceTableName = null)
        {
            from.Columns.Each(column => ColumnContainer.Add(new(column.Name, Dialect, null, null, sourceTableName ?? from.Id)));
        }
        /// <summary>
        /// A name in columnsToIgnoreIfDuplicate is skipped only if this select already has it. All
        /// other names are added even when already present.
        /// </summary>
        public void AddColumnsFromIfNotDuplicate(SqlSelect from, string sourceTableName, HashSet<string> columnsToIgnoreIfDuplicate)
        {
            from.Columns.Each(column =>
                              {
                                  if (!columnsToIgnoreIfDuplicate.Contains(column.Name) || !ColumnContainer.HasColumn(column.Name))
                                  {
                                      ColumnContainer.Add(new Column(column.Name, Dialect, null, null, sourceTableName ?? from.Id));
                                  }
                              });
        }

        /// <summary>
        /// The alias depends on the current join count, so call this before the new join is added.
        /// Each call returns the same alias until then.
        /// </summary>
        public string GetNextJoinAlias()=> Join.GetJoinAlias(Id, Joins.Count);
        public string GetNextUnPivotAlias() => UnPivot.GetUnPivotAlias(Id, UnPivots.Count);

        public SqlScriptTemplate GenerateScriptTemplate(SqlDialect sqlDialect, SqlGenerationContext context)
        {
            // Optimization rewrites the tree, so it runs on a clone and this select stays
            // unchanged.
            var optimizedClone = this.Clone(false);
            var steps = optimizedClone.PrepareEvaluationOrder(sqlDialect, context);
            // Every step except the last becomes a CTE named by its encoded Id. With steps A, B
            // and C the result is "with A as (...),B as (...)", and C becomes the main query.
            var with = steps.Count <= 1
                           ? ""
                           : "\r\nwith " + string.Join(",", steps.Take(steps.Count - 1)
                                                                    .Select(cte => sqlDialect.EncodeTableName(cte.Id) + " as \r\n(" +
                                                                                   cte.ToSqlString(context) +
                                                                                   "\r\n)\r\n"));

            var main = steps.Last().ToSqlString(context);

            return new SqlScriptTemplate(with, main);
        }

        /// <summary>
        /// Renders one select as SQL. With forSiblingEqualityComparison set, the trailing table
        /// alias is left out and each column is rendered with this select's Id, so two siblings can
        /// be compared by their text.
        /// </summary>
        private string ToSqlString(SqlGenerationContext context, bool forSiblingEqualityComparison = false)
        {
            var sqlDialect = this.Dialect;
            // A custom generator produces the whole statement unless it reports that the optimizer
            // may remove it.
            if (HasCustomGenerator && !CustomGenerator.CanBeRemovedByOptimizer(this))
            {
                return CustomGenerator.GenerateSql(sqlDialect, context, this);
            }

            string columnList;

            var asPart = forSiblingEqualityComparison
                             ? ""
                             : $" as {sqlDialect.EncodeTableName(Id)}";
            // A union renders the listed columns over all members joined with "union all". Each
            // member is preceded by a comment line holding its Id.
            if (IsUnionOfSelects)
            {
                columnList = string.Join(",", Columns.Select(item => item.ToString(forSiblingEqualityComparison ? Id : "")));
                return "\r\nselect " + columnList + " from (\r\n" +
                       string.Join("\r\nunion all\r\n",
                                   _unionOf.Select(sdf => $"(\r\n-- {sdf.Id}\r\n{sdf.ToSqlString(context, forSiblingEqualityComparison)}\r\n)")) + "\r\n)" + asPart;
            }

            var fromTable = _fromSelect?.Id;
            // A precedent select is referenced by its encoded Id. Otherwise the raw table name is
            // used, or "<undefined>" when there is none, and in that case the alias part is
            // appended.
            var from = fromTable != null ? sqlDialect.EncodeTableName(fromTable) : (_fromTable ?? "<undefined>") + asPart;

            // Sampling returns the dialect's sampling query over the from part alone, so columns,
            // filters, grouping and limits are not rendered.
            if (SampleSize.HasValue)
            {
                return sqlDialect.GetSamplingQuery(from, SampleSize.Value);
            }

            // With GroupByAll set, no group-by clause is written even if GroupBys has entries.
            var groupBy = GroupBys.Any() && !GroupByAll
                              ? "\r\ngroup by " + string.Join(",", GroupBys.Select(item => item.ToString(sqlDialect)))
                              : "";

            // Queries for column information leave out the order-by clause.
            var orderBy = !context.ForColumnsQuery && OrderBy.Count > 0
                              ? "\r\n" + sqlDialect.OrderBy(OrderBy, context.OptimizeRowOrdering)
                              : "";

            string where;
            if (ColumnFilters.Any() || RowFilters.Any())
            {
                // Column filters are rendered through the dialect and row filters with their own
                // ToString. Both are joined with " and ", and " and " is placed between the two
                // groups only when both are non-empty.
                var colFilter = ColumnFilters.Any()
                             ? string.Join(" and ", ColumnFilters.Select(item => item.ToString(sqlDialect)))
                             : "";
                var rowFilter = RowFilters.Any()
                             ? string.Join(" and ", RowFilters.Select(item => item.ToString()))
                             : "";

                where = colFilter.Length != 0 || rowFilter.Length != 0
                            ? ("\r\nwhere " + colFilter) + (colFilter.Length > 0 && rowFilter.Length > 0 ? " and " : "") +
                              (rowFilter)
                            : "";
            }
            else
                where = "";

            // An empty frame replaces any filters with an always-false condition, and its
            // from-part is dropped at fromPart.
            if (IsEmptyDataFrame)
                where = "\r\nwhere 0 = 1";

            // Without an explicit skip count, a select that has an order-by and no row maximum
            // passes a skip of 0 to the dialect. In every other case null is passed.
            sqlDialect.ApplyLimits(SkipNumberOfRows ?? (orderBy.Length > 0 && !MaxNumberOfRows.HasValue ? 0 : null),
                                  MaxNumberOfRows, orderBy.Length > 0, out var topPart,
                                  out var limitPart);
            if (!string.IsNullOrEmpty(topPart))
                topPart = " " + topPart;
            columnList = string.Join(",", Columns.Select(item => item.ToString(forSiblingEqualityComparison ? Id : "")));
            var pivot = PivotExpression == null ? "" : ("\r\n  " + PivotExpression.ToString(sqlDialect));
            var unpivot = string.Join("\r\n  ", UnPivots.Select(unPivot => unPivot.ToString(sqlDialect)));
            if (unpivot.Length > 0)
                unpivot = "\r\n  "+unpivot;
            var joins = string.Join("\r\n  ", Joins.Select(join => join.ToString(sqlDialect)));
            var distinct = IsDistinct
                               ? " distinct"
                               : "";
            // An empty frame renders no from, pivot, unpivot or join text, so the statement
            // selects only the column list under "where 0 = 1".
            var fromPart = IsEmptyDataFrame
                         ? ""
                         : $"\r\nfrom {from} {pivot}{unpivot}{(joins.Length > 0 ? "\r\n  " : "")}{joins}";
            return $"select{distinct}{topPart} {columnList} {fromPart} {where} {groupBy} {orderBy} {limitPart}";
        }

        /// <summary>
        /// Renders the current tree without cloning, optimizing or renaming tables. It shows the
        /// selects as Collect returns them at the moment of the call.
        /// </summary>
        internal string DebugGetCurrentSql(SqlDialect sqlDialect, SqlGenerationContext context)
        {
            var clone=Collect();
            var with = clone.Count <= 1
                           ? ""
                           : "\r\nwith " + string.Join(",", clone.Take(clone.Count - 1)
                                                            .Select(cte => sqlDialect.EncodeTableName(cte.Id) + " as \r\n(" +
                                                                           cte.ToSqlString(context) +
                                                                           "\r\n)\r\n"));

            var main = with + "\r\n" + clone.Last().ToSqlString(context);

            return main;
        }

        /// <summary>
        /// Runs on the clone. Table renames and root selects are gathered in collections shared
        /// with the optimizer, and the optimizer walks the tree from this select.
        /// </summary>
        private List<SqlSelect> PrepareEvaluationOrder(SqlDialect dialect, SqlGenerationContext context)
        {
            var tableRenames = new Dictionary<string, string>();
            var rootSelects = new List<SqlSelect>();
            var optimizer = new SqlSelectOptimizer(this, context, dialect, tableRenames, rootSelects);
            optimizer.PopulateAllSelects();
            // The selects were given their final ids; references to them follow at once, so the
            // optimization steps compare table names that match the ids.
            optimizer.AllPrecedents.Each(optimizer.RenameSqlSelectTables);
            // Optimization errors are first handed to the context's handler and then rethrown, so
            // the caller still sees the failure.
            if (context.Optimize)
            {
                try
                {
                    context.SetOptimization("Startup");
                    context.PerformOptimizationStep("Unoptimized", this);

                    // Merging duplicates runs before pruning redundant selects. Column removal
                    // follows the first pruning, and redundant selects are pruned once more
                    // afterwards.
                    optimizer.OptimizeMergeDuplicates();
                    optimizer.OptimizeRedundantSelects();
                    context.PerformOptimizationStep("Initial pruning done", this);

                    optimizer.RemoveUnusedColumnsDownRecursively(this);

                    context.SetOptimization("Finalization");
                    context.PerformOptimizationStep("Steps completed", this);

                    optimizer.OptimizeRedundantSelects();
                    context.OnOptimizationCompleted(this);
                }
                catch (Exception e)
                {
                    context.HandleException(e);
                    throw;
                }
            }

            var result = Collect();
            // Collect may return selects the earlier rename did not cover, so the renames are
            // applied again to the final list before rendering.
            result.Each(optimizer.RenameSqlSelectTables);
            return result;
        }

        /// <summary>
        /// Keeps only the columns recorded for this select's Id, in their current order. Distinct
        /// selects are skipped because dropping columns would change which rows are distinct. A
        /// custom-generated select with no columns is also left as it is.
        /// </summary>
        private void RemoveUnmarkedColumns(Dictionary<string, HashSet<string>> markedColumns)
        {
            if (IsDistinct || (HasCustomGenerator && Columns.Count == 0))
                return;

            var markedCols=markedColumns.TryGetValue(Id, out var cols)
                            ? Columns.Where(col => cols.Contains(col.Name)).ToList()
                            : [];
            // A select must keep at least one column. If none is marked, a single constant column
            // "1" is added, named after the first existing column or, when there is none, "c_"
            // plus a new GUID.
            ColumnContainer = new ColumnCollection(markedCols.Count != 0
                                                       ? markedCols
                                                       : [
                                                           new Column(
                                                               (Columns.FirstOrDefault()?.Name ?? $"c_{Guid.NewGuid():N}"),
                                                               Dialect, new SqlExpressionSerializer("1"))
                                                       ]);
            ClearRowsAreDistinctIfColumnsAreInvalid();
            if(IsUnionOfSelects)
            {
                // Union members use the same marks, each looked up by its own Id.
                foreach (var union in _unionOf)
                {
                    union.RemoveUnmarkedColumns(markedColumns);
                }
            }
        }

        /// <summary>
        /// Tries to fold second into first. An identical comparison text is always merged.
        /// Otherwise both selects must be plain: same source and join count, no custom generator,
        /// union membership, pivot, ordering, distinct, limits or sampling, with equivalent row
        /// filters and group-bys. Their columns must either be equivalent-or-absent or mergeable
        /// position by position.
        /// </summary>
        private bool TryMergeSimilarSiblings(SqlGenerationContext context, SqlSelect first, SqlSelect second)
        {
            var asString1 = first.ToSqlString(SqlGenerationContext.Default, true);
            var asString2 = second.ToSqlString(SqlGenerationContext.Default, true);
            var isMatch = asString1 == asString2;
            if (!isMatch)
            {
                if (second.Joins.Count != first.Joins.Count ||
                    !ColumnNameComparer.Equals(first.From, second.From) ||
                    first.HasCustomGenerator ||
                    second.HasCustomGenerator ||
                    first.IsUnionOfSelects ||
                    first.UnPivots.Count > 0 || first.PivotExpression!=null ||
                    second.IsUnionOfSelects ||
                    second.UnPivots.Count > 0 || second.PivotExpression != null ||
                    first._isInUnionOf != null ||
                    second._isInUnionOf != null ||
                    first.OrderBy.Count > 0 ||
                    second.OrderBy.Count > 0 ||
                    first.IsDistinct ||
                    second.IsDistinct ||
                    first.MaxNumberOfRows.HasValue ||
                    second.MaxNumberOfRows.HasValue ||
                    first.SkipNumberOfRows.HasValue ||
                    second.SkipNumberOfRows.HasValue ||
                    first.SampleSize.HasValue ||
                    second.SampleSize.HasValue ||
                    !RowFilterExpression.AreEquivalent(first.RowFilters, second.RowFilters) ||
                    !first.GroupBys.SequenceEqual(second.GroupBys) ||
                    (!first.HasOnlyEquivalentOrNonMatchingColumns(second) &&
                     !first.HasOnlyMergableColumns(second) ||
                     !EnsureFirstSelectAssumedToHaveValueIfSecondHasNot())
                    )
                {
                    return false;
                }
            }

            context.SetOptimization("TryMergeSimilarSiblings");

            var comparer = ColumnNameComparer;
            if (isMatch)
            {
                context.AddOptimizedSelect([first, second]);
            }
            else if (first.Joins.Count > 0)
            {
                // Maps each join alias of second to the alias of the join at the same position in
                // first, starting with From mapped to itself. The merge is abandoned at the first
                // join that differs in table or key columns.
                var joinTableMappings = new Dictionary<string, string>
                                        {
                                            [first.From] = first.From
                                        };
                for (int i = 0; i < first.Joins.Count; i++)
                {
                    var join1 = first.Joins[i];
                    var join2 = second.Joins[i];
                    if (join1.TableName != join2.TableName || join1.Columns.Count != join2.Columns.Count)
                        return false;

                    for (int j = 0; j < join1.Columns.Count; j++)
                    {
                        var col1 = join1.Columns[j];
                        var col2 = join2.Columns[j];

                        if (!comparer.Equals(col1.SourceColumn.ColumnName,
                                             col2.SourceColumn.ColumnName) ||
                            !comparer.Equals(col1.JoinedColumn.ColumnName, col2.JoinedColumn.ColumnName))
                        {
                            return false;
                        }
                    }

                    joinTableMappings[join2.JoinAlias] = join1.JoinAlias;
                }

                context.AddOptimizedSelect([first, second]);

                // Copies second's columns that depend on its own Id but not only on it, rewrites
                // their table names through the alias map, and appends them to first.
                var newColumns = second.Columns.Where(col
                                                          => !col.AllTableNames
                                                             .All(tn => ColumnNameComparer.Equals(tn, second.Id)) && col.DependsOnTableName(second.Id,
                                                  ColumnNameComparer))
                                       .Select(col => new Column(col).ReplaceSourceTableNames(joinTableMappings))
                                       .ToList();
                first.ColumnContainer.AddRange(newColumns);
            }
            else
            {
                context.AddOptimizedSelect([first, second]);
                // Without joins, only columns whose names first lacks are copied from second.
                foreach (var column2 in second.Columns.Where(c => first.ColumnContainer.HasColumn(c.Name) is false))
                {
                    first.ColumnContainer.Add(new(column2));
                }
            }

            // First takes over second's dependents, leaving out itself, and the list is then
            // deduplicated.
            first._dependents.AddRange(second._dependents.Where(d => !ReferenceEquals(d, first)));
            first._dependents = first._dependents.Distinct().ToList();

            // An exact match leaves first unchanged. After any other merge, first no longer claims
            // that its rows are distinct.
            if (!isMatch)
                first.RowsAreDistinct = false;

            // Each former dependent of second switches its precedent link to first. Then second is
            // unlinked from its own precedents and marked as replaced by first.
            second._dependents.Each(d=>d.AddPrecedent(first,second)); 

            second._dependents.Clear();

            second.Precedents.Each(p=>p._dependents.Remove(second));

            second.ReplacedBy = first;

            return true;

            bool EnsureFirstSelectAssumedToHaveValueIfSecondHasNot()
            {
                return true;
            }
        }
    }
}
