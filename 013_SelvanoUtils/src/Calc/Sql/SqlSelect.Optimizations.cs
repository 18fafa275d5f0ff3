/*
 * Rewrites SqlSelect nodes of a query graph to drop redundant work before SQL is generated:
 * unneeded DISTINCT or GROUP BY, output columns with identical content, and joins that repeat a
 * table or a select already reachable through the from chain. Each Try method checks an
 * applicability condition and returns false without changing the select when it fails. On success
 * it records the select on the SqlGenerationContext, edits the select in place and returns true.
 * Renamed columns and replaced precedents are pushed to dependents, order-by columns and remaining
 * joins so their references stay consistent. The helper classes read their select, precedent and
 * context from public fields, which must be set before any method is called.
 */
using Microsoft.VisualBasic.CompilerServices;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Sql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Selvano.Utils.Calc.Sql
{
	public partial class SqlDataFrame : IDataFrame, IDisposable
	{
		public partial class SqlSelect
		{
			internal partial class JoinColumnRenamer
			{
				/// <summary>
				/// Builds a new Column from col and applies this renamer's joinTableMappings to
				/// that new object, so the renames are made on the returned column rather than
				/// through the col reference.
				/// </summary>
				internal SqlSelect.Column CloneWithJoinTableRenames(SqlSelect.Column col)
				{
					SqlSelect.Column column = new SqlSelect.Column(col);
					column.ApplyTableRenames(joinTableMappings);
					return column;
				}
			}

			/// <summary>
			/// Removes DISTINCT, or a single-column GROUP BY, from a one-column select whose only
			/// precedent already yields distinct values for that column.
			/// </summary>
			internal class RedundantDistinctOptimization
			{
				/// <summary>
				/// Chooses which columns IsNotSimpleColumn treats as simple: inside a union only
				/// plain selects count, otherwise renames count too.
				/// </summary>
				public bool isInUnion;

				public SqlSelect precedent;

				public SqlSelect select;

				public SqlGenerationContext context;

				internal bool TryRemoveRedundantDistinct()
				{
					// The select must be a bare projection over exactly one precedent: no
					// ordering, joins, filters, row limits, sampling or pivots, not part of a
					// union, and at least one dependent. With exactly one column, the set checked
					// on the precedent holds just that column's effective source name; for example
					// precedent P distinct on x lets SELECT DISTINCT x FROM P become SELECT x FROM
					// P.
					bool isApplicable = this.precedent != null && !this.select.HasCustomGenerator && this.select._dependents.Count != 0 && this.select.OrderBy.Count <= 0 && this.select.Joins.Count <= 0 && this.select.ColumnFilters.Count <= 0 && this.select.RowFilters.Count <= 0 && this.select.MaxNumberOfRows == null && this.select.SkipNumberOfRows == null && this.select.SampleSize == null && this.select.PivotExpression == null && this.select.UnPivots.Count <= 0 && this.select.Precedents.Count == 1 && this.select._isInUnionOf == null && this.select.Columns.Count == 1 && this.precedent.HasDistinctRowsForColumns(Enumerable.ToHashSet(Enumerable.Select(this.select.Columns, (SqlSelect.Column col) => col.EffectiveSourceColumnName), this.select.ColumnNameComparer));
					if (!isApplicable)
					{
						return false;
					}
					else
					{
						// A GROUP BY qualifies only without DISTINCT and with one grouping key
						// that matches the single column (or the column is a plain select or
						// rename).
						bool isSingleGroupBy = !this.select.IsDistinct && this.select.GroupBys.Count == 1 && this.select.Columns.Count == this.select.GroupBys.Count && Enumerable.All(this.select.Columns, (SqlSelect.Column col) => col.IsSimpleColumnSelectOrRename || Enumerable.Any(this.select.GroupBys, (SqlSelect.GroupBy gb) => gb.ColumnReference.Equals(col.SourceColumnReference)));
						// A plain DISTINCT qualifies only when there is no grouping at all; a
						// select that has both DISTINCT and GROUP BY qualifies under neither case.
						bool isPlainDistinct = !isSingleGroupBy && this.select.GroupBys.Count == 0 && this.select.IsDistinct;
						if (!isSingleGroupBy && !isPlainDistinct)
						{
							return false;
						}
						else
						{
							// Grouping, DISTINCT and the distinct-rows flag are all cleared
							// together, so later checks do not treat this select as distinct
							// anymore.
							this.context.AddOptimizedSelect(this.select);
							this.select.GroupBys = new List<SqlSelect.GroupBy>();
							this.select.IsDistinct = false;
							this.select.RowsAreDistinct = false;
							return true;
						}
					}
				}

				/// <summary>
				/// Same test as the per-column condition used for the single GROUP BY case in
				/// TryRemoveRedundantDistinct.
				/// </summary>
				internal bool IsSimpleOrGroupedColumn(SqlSelect.Column col)
				{
					return col.IsSimpleColumnSelectOrRename || Enumerable.Any(this.select.GroupBys, (SqlSelect.GroupBy gb) => gb.ColumnReference.Equals(col.SourceColumnReference));
				}

				/// <summary>
				/// With isInUnion true, a renamed column counts as not simple.
				/// </summary>
				internal bool IsNotSimpleColumn(SqlSelect.Column col)
				{
					return isInUnion ? !col.IsSimpleColumnSelect : !col.IsSimpleColumnSelectOrRename;
				}

				/// <summary>
				/// Points the dependent at the precedent in place of the select.
				/// </summary>
				internal void ReplacePrecedentInDependent(SqlSelect dependent)
				{
					dependent.OnPrecedentReplaced(this.select, this.precedent);
				}
			}

			/// <summary>
			/// Applies columnRenames to a dependent, matching references by the optimized select's
			/// Id.
			/// </summary>
			internal class RedundantDistinctColumnRenamer
			{
				public Dictionary<ColumnReference, ColumnReference> columnRenames;
				public RedundantDistinctOptimization optimization;
				internal void ApplyColumnRenames(SqlSelect item)
				{
					item.RenameSourceColumns(this.optimization.select.Id, columnRenames);
				}
			}

			/// <summary>
			/// Column and grouping rewrites of a single select: merging duplicate columns, turning
			/// GROUP BY into DISTINCT, and dropping GROUP BY or DISTINCT that the source already
			/// guarantees.
			/// </summary>
			internal class ColumnOptimization
			{
				public SqlSelect select;

				public SqlGenerationContext context;

				internal bool TryOptimizeSimilarColumns()
				{
					// Needs at least two columns for a duplicate to exist, and dependents that can
					// be renamed to the kept column.
					bool isApplicable = !this.select.HasCustomGenerator && !this.select.IsUnionOfSelects && this.select._isInUnionOf == null && this.select._dependents.Count != 0 && this.select.Columns.Count >= 2;
					if (!isApplicable)
					{
						return false;
					}
					else
					{
						// The optimization name is set on the context before it is known whether
						// any duplicate exists.
						this.context.SetOptimization("TryOptimizeSimilarColumns");
						Dictionary<string, SqlSelect.Column> columnsByContent = new Dictionary<string, SqlSelect.Column>(this.select.ColumnNameComparer);
						Dictionary<Selvano.Utils.ColumnReference, Selvano.Utils.ColumnReference> columnRenames = new Dictionary<Selvano.Utils.ColumnReference, Selvano.Utils.ColumnReference>();
						// Walking from the last index down means RemoveAt(i) never shifts a column
						// not yet visited, and the last of several identical columns is the one
						// kept.
						for (int i = this.select.Columns.Count - 1; i >= 0; i += -1)
						{
							SqlSelect.Column column = this.select.Columns[i];
							// The content key is the column's expression, or for a plain column
							// its table and source name, compared with ColumnNameComparer.
							string contentKey = column.Expression;
							if (contentKey == null)
							{
								// For example columns a and b both taken from t.x get the key t#x;
								// b, visited first, is kept and a is removed.
								contentKey = column.TableName + "#" + (column.SourceColumnName ?? column.Name);
							}
							SqlSelect.Column keptColumn;
							if (!columnsByContent.TryGetValue(contentKey, out keptColumn))
							{
								columnsByContent[contentKey] = column;
							}
							else
							{
								// Reached once per removed duplicate, so a select may be recorded
								// more than once.
								this.context.AddOptimizedSelect(this.select);
								Selvano.Utils.ColumnReference removedColumnReference = column.ColumnReference;
								// Both references are qualified with this select's Id, the table
								// name under which dependents and order-by columns refer to its
								// output.
								removedColumnReference.TableName = this.select.Id;
								Selvano.Utils.ColumnReference keptColumnReference = keptColumn.ColumnReference;
								keptColumnReference.TableName = this.select.Id;
								columnRenames[removedColumnReference] = keptColumnReference;
								// Removing while iterating is safe only because of the descending
								// loop.
								this.select.ColumnContainer.RemoveAt(i);
							}
						}
						// No duplicates found: nothing was removed, so nothing needs renaming.
						if (columnRenames.Count == 0)
						{
							return false;
						}
						else
						{
							// Order-by entries and every dependent are redirected from removed
							// column names to the kept ones.
							foreach (SqlSelect.OrderByColumn item in this.select.OrderBy)
							{
								item.RenameColumns(columnRenames);
							}
							this.select._dependents.ForEach(delegate(SqlSelect item)
							{
								item.RenameSourceColumns(this.select.Id, columnRenames);
							});
							// The distinct-rows flag is cleared because the column set changed.
							this.select.RowsAreDistinct = false;
							return true;
						}
					}
				}

				/// <summary>
				/// Turns a GROUP BY whose columns are exactly its grouping keys into SELECT
				/// DISTINCT; for example SELECT a, b GROUP BY a, b becomes SELECT DISTINCT a, b.
				/// </summary>
				internal bool TryConvertGroupByToSelectDistinct()
				{
					// Every column must match some grouping key by source reference and the counts
					// must be equal, and the select must have no other clauses that grouping would
					// interact with.
					bool isApplicable = !this.select.HasCustomGenerator && this.select.GroupBys.Count != 0 && this.select.Columns.Count == this.select.GroupBys.Count && !this.select.IsUnionOfSelects && this.select._isInUnionOf == null && this.select._dependents.Count != 0 && this.select.OrderBy.Count <= 0 && this.select.Joins.Count <= 0 && this.select.ColumnFilters.Count <= 0 && this.select.RowFilters.Count <= 0 && this.select.MaxNumberOfRows == null && this.select.SkipNumberOfRows == null && this.select.SampleSize == null && this.select.PivotExpression == null && this.select.UnPivots.Count <= 0 && !Enumerable.Any(this.select.Columns, (SqlSelect.Column col) => Enumerable.FirstOrDefault(this.select.GroupBys, (SqlSelect.GroupBy gb) => gb.ColumnReference.Equals(col.SourceColumnReference)) == null);
					if (!isApplicable)
					{
						return false;
					}
					else
					{
						this.context.SetOptimization("TryConvertGroupByToSelectDistinct");
						this.context.AddOptimizedSelect(this.select);
						// Clearing the keys while setting IsDistinct keeps the same set of result
						// rows.
						this.select.GroupBys = new List<SqlSelect.GroupBy>();
						this.select.IsDistinct = true;
						return true;
					}
				}

				/// <summary>
				/// Same predicate as the per-column check inside TryConvertGroupByToSelectDistinct.
				/// </summary>
				internal bool IsNotGroupedColumn(SqlSelect.Column col)
				{
					return Enumerable.FirstOrDefault(this.select.GroupBys, (SqlSelect.GroupBy gb) => gb.ColumnReference.Equals(col.SourceColumnReference)) == null;
				}

				/// <summary>
				/// Succeeds if either the GROUP BY or the DISTINCT is redundant; both are cleared
				/// regardless of which one held.
				/// </summary>
				internal bool TryRemoveRedundantGroupBy()
				{
					if (!this.IsGroupByRedundant() && !this.IsDistinctRedundant())
					{
						return false;
					}
					else
					{
						this.context.SetOptimization("TryRemoveRedundantGroupBy");
						this.context.AddOptimizedSelect(this.select);
						this.select.GroupBys = new List<SqlSelect.GroupBy>();
						this.select.IsDistinct = false;
						this.select.RowsAreDistinct = false;
						return true;
					}
				}

				/// <summary>
				/// True when a GROUP BY only groups columns of the from select on which that select
				/// already has distinct rows, and every output column is a grouping key.
				/// </summary>
				internal bool IsGroupByRedundant()
				{
					// IsGroupByFromSourceSelect runs before the distinct-rows check, so each key
					// is known to have a value before ColumnReference.Value is read; it also
					// relies on the _fromSelect null check just before it.
					if (!this.select.HasCustomGenerator && this.select.GroupBys.Count > 0 && !this.select.IsUnionOfSelects && !this.select.IsDistinct && this.select._isInUnionOf == null && this.select._fromSelect != null && Enumerable.All(this.select.GroupBys, IsGroupByFromSourceSelect) && this.select._fromSelect.HasDistinctRowsForColumns(Enumerable.ToHashSet(Enumerable.Select(this.select.GroupBys, (SqlSelect.GroupBy gb) => gb.ColumnReference.Value.ColumnName), this.select.ColumnNameComparer)) && this.select.Columns.Count == this.select.GroupBys.Count)
					{
						// For example, a source distinct on id makes SELECT id GROUP BY id equal
						// to SELECT id.
						return Enumerable.All(this.select.Columns, (SqlSelect.Column col) => Enumerable.FirstOrDefault(this.select.GroupBys, (SqlSelect.GroupBy gb) => gb.ColumnReference.Equals(col.SourceColumnReference)) != null);
					}
					return false;
				}

				/// <summary>
				/// A grouping key without a column reference never counts as coming from the source
				/// select.
				/// </summary>
				internal bool IsGroupByFromSourceSelect(SqlSelect.GroupBy gb)
				{
					if (gb.ColumnReference.HasValue)
					{
						return this.select.ColumnNameComparer.Equals(gb.ColumnReference.Value.TableName, this.select._fromSelect.Id);
					}
					return false;
				}

				/// <summary>
				/// Complement of IsNotGroupedColumn.
				/// </summary>
				internal bool IsGroupedColumn(SqlSelect.Column col) {
					return Enumerable.FirstOrDefault(this.select.GroupBys, (SqlSelect.GroupBy gb) => gb.ColumnReference.Equals(col.SourceColumnReference)) != null;
				}

				/// <summary>
				/// True when a DISTINCT-only select takes just plain columns of its from select and
				/// that select is already distinct on their source names.
				/// </summary>
				internal bool IsDistinctRedundant()
				{
					// The _fromSelect null check must come before IsSimpleColumnFromSourceSelect,
					// which reads _fromSelect.Id.
					if (!this.select.HasCustomGenerator && this.select.IsDistinct && this.select.GroupBys.Count == 0 && !this.select.IsUnionOfSelects && this.select._isInUnionOf == null && this.select._fromSelect != null && Enumerable.All(this.select.Columns, IsSimpleColumnFromSourceSelect))
					{
						return this.select._fromSelect.HasDistinctRowsForColumns(Enumerable.ToHashSet(Enumerable.Select(this.select.Columns, (SqlSelect.Column col) => col.SourceColumnReference.ColumnName), this.select.ColumnNameComparer));
					}
					return false;
				}

				/// <summary>
				/// A column qualifies only as a plain select or rename whose source table is the
				/// from select's Id.
				/// </summary>
				internal bool IsSimpleColumnFromSourceSelect(SqlSelect.Column col)
				{
					if (col.IsSimpleColumnSelectOrRename)
					{
						return this.select.ColumnNameComparer.Equals(col.SourceColumnReference.TableName, this.select._fromSelect.Id);
					}
					return false;
				}
			}

			/// <summary>
			/// Applies the duplicate-column renames from ColumnOptimization to one dependent, keyed
			/// by that optimization's select Id.
			/// </summary>
			internal class SimilarColumnRenamer
			{
				public Dictionary<ColumnReference, ColumnReference> columnRenames;
				public ColumnOptimization optimization;

				internal void ApplyColumnRenames(SqlSelect item)
				{
					item.RenameSourceColumns(this.optimization.select.Id, this.columnRenames);
				}
			}

			internal partial class JoinOptimization
			{
				public SqlSelect select;

				public SqlGenerationContext context;

				/// <summary>
				/// Removes the first join that Join reports as a simple self join and folds its
				/// alias into the main table.
				/// </summary>
				internal bool TryOptimizeSelfJoin()
				{
					SqlSelect.Join join = Enumerable.FirstOrDefault(this.select.Joins, (SqlSelect.Join join) => join.CanBePotentiallyBeRemovedDueToSimpleSelfJoin(this.select));
					if (join == null)
					{
						return false;
					}
					else
					{
						this.context.SetOptimization("TryOptimizeSelfJoin");
						this.context.AddOptimizedSelect(this.select);
						this.select.Joins.Remove(join);
						// References through the join alias are renamed to the From name, so
						// columns that read the joined copy now read the main table.
						this.select.ApplyTableRenames(new Dictionary<string, string>
						{
							{
								join.JoinAlias,
								this.select.From
							}
						});
						return true;
					}
				}

				/// <summary>
				/// Same test TryOptimizeSelfJoin uses to pick a join.
				/// </summary>
				internal bool CanBeRemovedAsSelfJoin(SqlSelect.Join join)
				{
					return join.CanBePotentiallyBeRemovedDueToSimpleSelfJoin(this.select);
				}

				/// <summary>
				/// Handles a select whose from select is also the source of one of its precedents
				/// and which joins that precedent: the precedent becomes the from and the join is
				/// removed.
				/// </summary>
				internal bool TryOptimizeJoinWithCommonParentFrom()
				{
					// The optimization name is set even when no join is removed.
					this.context.SetOptimization("TryOptimizeJoinWithCommonParentFrom");
					SqlSelect commonParentFrom = this.select._fromSelect;
					StringComparer comparer = this.select.ColumnNameComparer;
					foreach (SqlSelect pre in this.select.Precedents)
					{
						// Only precedents built on the same from select and returning all of its
						// rows can stand in for it.
						if (pre._fromSelect == commonParentFrom && !pre.DoesNotReturnAllRows)
						{
							SqlSelect.Join join = Enumerable.FirstOrDefault(this.select.Joins, (SqlSelect.Join join) => join.CanBePotentiallyRemovedDueToCommonPrecedent(this.select, pre));
							if (join != null)
							{
								List<SqlSelect.Column> columns = new List<SqlSelect.Column>();
								foreach (SqlSelect.Column col in Enumerable.Select(this.select.Columns, (SqlSelect.Column col) => new SqlSelect.Column(col)))
								{
									// Every column taken from the common parent must be available
									// in the precedent under the same effective source name.
									if (col.TableName == commonParentFrom.Id && Enumerable.FirstOrDefault(pre.Columns, (SqlSelect.Column preCol) => comparer.Equals(col.EffectiveSourceColumnName, preCol.EffectiveSourceColumnName)) == null)
									{
										// A missing column ends the whole method, without trying
										// later precedents.
										return false;
									}
								}
								this.context.AddOptimizedSelect(this.select);
								// The rewrite works on copies of the columns, which replace the
								// column collection only after the loop.
								foreach (SqlSelect.Column col in Enumerable.Select(this.select.Columns, (SqlSelect.Column col) => new SqlSelect.Column(col)))
								{
									if (col.TableName == commonParentFrom.Id)
									{
										col.TableName = pre.Id;
										SqlSelect.Column precedentColumn = Enumerable.FirstOrDefault(pre.Columns, (SqlSelect.Column preCol) => comparer.Equals(col.EffectiveSourceColumnName, preCol.EffectiveSourceColumnName));
										// The precedent may rename the column, so the source name
										// becomes the precedent's output name.
										col.SourceColumnName = precedentColumn.Name;
									}
									else if (col.TableName == join.JoinAlias)
									{
										col.TableName = pre.Id;
									}
									columns.Add(col);
								}
								// After the from is switched, the remaining joins are told of the
								// replacement and this select is removed from the old parent's
								// dependents.
								this.select._fromSelect = pre;
								this.select.Joins.Remove(join);
								this.select.Joins.Each(delegate(SqlSelect.Join join)
								{
									join.OnPrecedentReplaced(commonParentFrom, pre);
								});
								this.select.ColumnContainer = new SqlSelect.ColumnCollection(columns);
								commonParentFrom._dependents.Remove(this.select);
								return true;
							}
						}
						else
						{
							continue;
						}
					}
					return false;
				}

				/// <summary>
				/// Handles a select that joins its grandparent, the from select of its own from
				/// select; the join is removed and its columns are read through the from select
				/// instead.
				/// </summary>
				internal bool TryOptimizeJoinWithCommonParentJoin()
				{
					SqlSelect pre = this.select._fromSelect;
					// The grandparent is looked up only when a from select exists, and the from
					// select must return all rows of it.
					SqlSelect commonParentFrom = ((pre != null) ? pre._fromSelect : null);
					if (commonParentFrom == null || pre.DoesNotReturnAllRows)
					{
						return false;
					}
					else
					{
						this.context.SetOptimization("TryOptimizeJoinWithCommonParentJoin");
						// The join must be removable given the grandparent as common precedent.
						SqlSelect.Join join = Enumerable.FirstOrDefault(this.select.Joins, (SqlSelect.Join join) => join.CanBePotentiallyRemovedDueToCommonPrecedent(this.select, commonParentFrom));
						StringComparer comparer = this.select.ColumnNameComparer;
						if (join != null)
						{
							List<SqlSelect.Column> columns = new List<SqlSelect.Column>();
							foreach (SqlSelect.Column col in Enumerable.Select(this.select.Columns, (SqlSelect.Column col) => new SqlSelect.Column(col)))
							{
								if (col.TableName == pre.Id)
								{
									// Columns from the from select must match one of its output
									// names exactly.
									if (Enumerable.FirstOrDefault(pre.Columns, (SqlSelect.Column preCol) => comparer.Equals(col.EffectiveSourceColumnName, preCol.Name)) != null)
									{
										continue;
									}
									return false;
								}
								// Columns through the join alias must match an output name of the
								// grandparent.
								if (col.TableName == join.JoinAlias && Enumerable.FirstOrDefault(commonParentFrom.Columns, (SqlSelect.Column preCol) => comparer.Equals(col.EffectiveSourceColumnName, preCol.Name)) == null)
								{
									return false;
								}
							}
							// The from select is recorded as well because it may gain a column
							// below.
							this.context.AddOptimizedSelect(this.select, pre);
							foreach (SqlSelect.Column col in Enumerable.Select(this.select.Columns, (SqlSelect.Column col) => new SqlSelect.Column(col)))
							{
								if (col.TableName == pre.Id)
								{
									col.TableName = pre.Id;
									SqlSelect.Column precedentColumn = Enumerable.FirstOrDefault(pre.Columns, (SqlSelect.Column preCol) => comparer.Equals(col.EffectiveSourceColumnName, preCol.Name));
									col.SourceColumnName = precedentColumn.Name;
								}
								else if (col.TableName == join.JoinAlias)
								{
									// Join columns move to the from select: first by output name,
									// then by effective source name, and otherwise a new column is
									// added to the from select that reads the value from the
									// grandparent.
									col.TableName = pre.Id;
									SqlSelect.Column precedentColumn = Enumerable.FirstOrDefault(pre.Columns, (SqlSelect.Column preCol) => comparer.Equals(col.EffectiveSourceColumnName, preCol.Name));
									if (precedentColumn == null)
									{
										precedentColumn = Enumerable.FirstOrDefault(pre.Columns, (SqlSelect.Column preCol) => comparer.Equals(col.EffectiveSourceColumnName, preCol.EffectiveSourceColumnName));
										if (precedentColumn != null)
										{
											col.SourceColumnName = precedentColumn.Name;
										}
										else
										{
											pre.ColumnContainer.Add(new SqlSelect.Column(col.EffectiveSourceColumnName, this.select.Dialect, null, null, commonParentFrom.Id));
										}
									}
								}
								columns.Add(col);
							}
							this.select.Joins.Remove(join);
							this.select.Joins.Each(delegate(SqlSelect.Join join)
							{
								join.OnPrecedentReplaced(commonParentFrom, pre);
							});
							this.select.ColumnContainer = new SqlSelect.ColumnCollection(columns);
							// The select no longer reads the grandparent directly, so it is
							// removed from the grandparent's dependents.
							commonParentFrom._dependents.Remove(this.select);
							return true;
						}
						return false;
					}
				}
			}
		}
	}
}
