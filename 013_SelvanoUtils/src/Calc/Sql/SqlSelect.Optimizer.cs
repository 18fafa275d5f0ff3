using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc;
using Accord;
#pragma warning disable CS8601 // Possible null reference assignment.

namespace Selvano.Utils.Calc.Sql
{
	using SqlColumn = SqlDataFrame.SqlSelect.Column;
	using SqlSelect = SqlDataFrame.SqlSelect;

	/// <summary>
	/// Wraps a SQL expression or table name into a table object, which allows
	/// subsequent operations on the SQL expression. E.g. adding columns to the select statement
	/// or applying row filters to the Where part of the statement.
	/// </summary>
	public partial class SqlDataFrame : IDataFrame, IDisposable
	{
		/// <summary>
		/// Encapsulates a select statement.
		/// </summary>
		public partial class SqlSelect
		{
			/// <summary>
			/// Identifies a column used in an order by clause.
			/// </summary>
			public partial class OrderByColumn
			{
				/// <summary>
				/// Creates a new order by column.
				/// </summary>
				/// <param name="columnRef">The column reference.</param>
				/// <param name="ascending">If true, order by ascending otherwise descending.</param>
				public OrderByColumn(ColumnReference columnRef, bool ascending = true)
				{
					ColumnReference = columnRef;
					Ascending = ascending;
				}

				/// <summary>
				/// Initializes a new order by column with an encoded name.
				/// </summary>
				/// <param name="encodedColumnName">The encoded column name.</param>
				/// <param name="ascending">If true, order by ascending otherwise descending.</param>
				public OrderByColumn(string encodedColumnName, bool ascending = true)
				{
					EncodedColumnName = encodedColumnName;
					Ascending = ascending;
				}

				/// <summary>
				/// Copies the other order by column to a new instance.
				/// </summary>
				/// <param name="other">The other.</param>
				public OrderByColumn(OrderByColumn other)
				{
					ColumnReference = other.ColumnReference;
					Ascending = other.Ascending;
					EncodedColumnName = other.EncodedColumnName;
				}

				/// <summary>
				/// Returns a string that represents the current object.
				/// </summary>
				/// <returns>
				/// A string that represents the current object.
				/// </returns>
				public override string ToString()
				{
					// Without a dialect, SQL Server formatting is used.
					return ToString(SqlServerDialect.Instance);
				}

				/// <summary>
				/// Returns a string that represents the current object.
				/// </summary>
				/// <param name="dialect">The dialect.</param>
				/// <returns>
				/// A string that represents the current object.
				/// </returns>
				public string ToString(SqlDialect dialect)
				{
					// An encoded name, when set, is written as it stands and takes precedence over
					// ColumnReference and the dialect.
					if (EncodedColumnName != null)
						return $"{EncodedColumnName} {(Ascending ? "asc" : "desc")}";

					return $"{ColumnReference.ToString(dialect)} {(Ascending ? "asc" : "desc")}";
				}

				/// <summary>
				/// Renames the columns and tables.
				/// </summary>
				/// <param name="columnRenames">The column renames.</param>
				public void RenameColumns(IDictionary<ColumnReference, ColumnReference> columnRenames)
				{
					if (columnRenames.TryGetValue(ColumnReference, out var colRef))
						ColumnReference = colRef;
				}

				/// <summary>
				/// Applies table renames to order by
				/// </summary>
				/// <param name="tableRenames">The table renames.</param>
				public void ApplyTableRenames(Dictionary<string, string> tableRenames)
				{
					if (ColumnReference.TableName != null && tableRenames.TryGetValue(ColumnReference.TableName, out var tableName))
					{
						// ColumnReference is a value type (GroupBys read it through .Value), so
						// the property returns a copy. The copy is changed and then written back,
						// or the rename would be lost.
						ColumnReference colRef = ColumnReference;
						colRef.TableName = tableName;
						ColumnReference = colRef;
					}
				}

				/// <summary>
				/// Called when the precedent has been replaced by another precedent.
				/// </summary>
				/// <param name="oldPrecedentId">The old precedent identifier.</param>
				/// <param name="newPrecedentId">The new precedent identifier.</param>
				public void OnPrecedentReplaced(string oldPrecedentId, string newPrecedentId)
				{
					if (ColumnReference.TableName == oldPrecedentId)
					{
						// Copy, change and write back, because ColumnReference is a value type.
						ColumnReference colRef = ColumnReference;
						colRef.TableName = newPrecedentId;
						ColumnReference = colRef;
					}
				}
			}

			/// <summary>
			/// Walks and optimizes the tree of selects below a root select.
			/// </summary>
			internal sealed class SqlSelectOptimizer
			{
				private readonly SqlSelect _sqlSelect;
				private readonly SqlGenerationContext _context;
				private readonly SqlDialect _dialect;
				private readonly Dictionary<string, string> _tableRenames;
				private readonly List<SqlSelect> _rootSelects;
				private HashSet<SqlSelect> _allPrecedents = new();
				private int _tableId;
				private int _optimizationStepIndex;

				/// <summary>
				/// Initializes a new optimizer for the given root select.
				/// </summary>
				/// <param name="sqlSelect">The root select.</param>
				/// <param name="context">The generation context.</param>
				/// <param name="dialect">The dialect.</param>
				/// <param name="tableRenames">Receives the table renames.</param>
				/// <param name="rootSelects">Receives the selects which read directly from a table.</param>
				public SqlSelectOptimizer(SqlSelect sqlSelect, SqlGenerationContext context, SqlDialect dialect,
					Dictionary<string, string> tableRenames, List<SqlSelect> rootSelects)
				{
					_sqlSelect = sqlSelect;
					_context = context;
					_dialect = dialect;
					_tableRenames = tableRenames;
					_rootSelects = rootSelects;
				}

				/// <summary>
				/// Gets all selects reached from the root select.
				/// </summary>
				public HashSet<SqlSelect> AllPrecedents => _allPrecedents;

				public void PopulateAllSelects()
				{
					Stack<string> visitStack = new();
					HashSet<SqlSelect> visitedIds = new();
					// Iterative post-order walk. The "exiting" entry is pushed below the children,
					// so it pops only after all of them are done.
					var stack = new Stack<(SqlSelect SqlSelect, SqlSelect? Parent, bool Exiting)>();
					stack.Push((_sqlSelect, (SqlSelect?)null, false));

					while (stack.Count > 0)
					{
						var(current, parent, exiting) = stack.Pop();

						if (exiting)
						{
							visitStack.Pop();

							// Deterministic ids are given in post-order. For a root with one
							// precedent, the precedent becomes df_1 and the root df_2. Precedents
							// are pushed in list order, so the last one is finished first and gets
							// the lower number.
							if (_context.Deterministic)
							{
								var tableId = $"df_{++_tableId}";
								_tableRenames[current.Id!] = tableId;
								current.Id = tableId;
							}

							// The first parent to reach a select becomes its only dependent here.
							// Later parents that meet it again are linked through AddPrecedent at
							// the revisit check below.
							current._dependents = parent is not null ? [parent] : [];

							// Leaves that read straight from a table are the candidates for
							// OptimizeMergeDuplicates.
							if (current.Precedents.Count == 0 && !string.IsNullOrEmpty(current._fromTable))
								_rootSelects.Add(current);

							// visitedIds holds every select reached, including the root itself.
							if (ReferenceEquals(current, _sqlSelect))
								_allPrecedents = visitedIds;

							continue;
						}

						// A select shared by several parents is walked only once.
						if (!visitedIds.Add(current))
						{
							parent?.AddPrecedent(current);
							continue;
						}

						if (visitStack.Contains(current.Id))
							throw new CalculationException("Cycle detected in the generated SQL selects", ExceptionCodes.CalculationException);

						visitStack.Push(current.Id);
						stack.Push((current, parent, true));

						foreach (var precedent in current.Precedents)
							stack.Push((precedent, current, false));
					}
				}

				public void OptimizeMergeDuplicates()
				{
					Dictionary<string, SqlSelect> fromStatements = new();

					foreach (var item in _rootSelects)
					{
						// Both sides are rendered with the default context, so the comparison does
						// not depend on the current generation settings. Only the select most
						// recently kept for a table is compared.
						if (fromStatements.TryGetValue(item._fromTable!, out var fromItem) &&
							fromItem.ToSqlString(SqlGenerationContext.Default, true) ==
							item.ToSqlString(SqlGenerationContext.Default, true))
						{
							// Dependents are pointed at the kept select before this one is marked
							// replaced. Later passes skip marked selects or follow ReplacedBy.
							item._dependents.Each(dep => dep.OnPrecedentReplaced(item, fromItem));
							item.RowsAreDistinct = false;
							item.ReplacedBy = fromItem;
							continue;
						}

						fromStatements[item._fromTable!] = item;
					}
				}

				public void RemoveUnusedColumnsDownRecursively(SqlSelect rootSelect)
				{
					// SELECT * needs every column below it, so nothing can be removed.
					if (rootSelect.HasSelectAllColumn)
						return;

					// Marked column names per select id, compared with the dialect's rules. A name
					// is pushed only the first time it is marked, so the work-list ends even when
					// selects share precedents.
					var markedColumns = new Dictionary<string, HashSet<string>>();
					var columnStack = new Stack<(SqlSelect select, SqlColumn col)>();

					foreach (var item in rootSelect.Columns)
						columnStack.Push((rootSelect, item));

					var comparer = _sqlSelect.ColumnNameComparer;

					void markNamedColumn(ColumnReference colRef, SqlSelect current, SqlSelect? precedentSelect = null)
					{
						foreach (var targetCol in SqlSelect.FindParentColumnsWithName(colRef.ColumnName, current, precedentSelect))
						{
							if (!markedColumns.TryGetValue(targetCol.Item1.Id, out var markedColumnsInSelect))
							{
								markedColumnsInSelect = new HashSet<string>(_dialect.ColumnNameComparer);
								markedColumns[targetCol.Item1.Id] = markedColumnsInSelect;
							}

							if (!markedColumnsInSelect.Add(targetCol.Item2.Name))
								continue;

							columnStack.Push((targetCol.Item1, targetCol.Item2));
						}
					}

					void markSelectColumns(SqlSelect current, SqlColumn col1)
					{
						foreach (var tableCols in col1.GetRequiredColumns(current))
						{
							// An empty table key means the column is looked up without a fixed
							// precedent.
							var precedent = string.IsNullOrEmpty(tableCols.Key)
								? null
								: current.Precedents.FirstOrDefault(item => item.Id == tableCols.Key);
							foreach (var colRef in tableCols.Value)
								markNamedColumn(colRef, current, precedent);
						}
					}

					foreach (var select in _allPrecedents.Where(item => item.ReplacedBy == null))
					{
						// DISTINCT rows depend on every column, so none of its columns may be
						// dropped.
						if (select.IsDistinct)
						{
							// if we have a select distinct, we need to make all columns in the select
							// available for the next select in the chain. This needs to be stacked
							// for the current select. See 46DEDC8AEB1F42C2B4CC94E343E61A64.
							foreach (var item in select.Columns)
								columnStack.Push((select, item));
						}

						foreach (var join in select.Joins)
						{
							foreach (var jCol in join.Columns)
							{
								var precedent = select.Precedents.FirstOrDefault(item=> comparer.Equals(item.Id, jCol.SourceColumn.TableName));
								precedent ??= select.GetJoinForTable(jCol.SourceColumn.TableName)?.Select;
								if (precedent is null)
									continue;

								// both join columns must be stacked to have the join be able to
								// properly link tables in the final SQL string.
								markNamedColumn(new ColumnReference(jCol.SourceColumn.ColumnName, null, comparer), select, precedent);
								// The joined side must be a direct precedent named after the join
								// table. First throws if it is not.
								precedent = select.Precedents.First(item => item.Id == join.TableName);
								markNamedColumn(new ColumnReference(jCol.JoinedColumn.ColumnName, null, comparer), select, precedent);
							}
						}

						foreach (var groupby in select.GroupBys.Where(item=>!item.GroupByAll))
							markNamedColumn(groupby.ColumnReference!.Value, select);

						foreach (var filter in select.ColumnFilters)
							markNamedColumn(filter.ColumnReference, select);

						foreach (var filter in select.RowFilters)
						{
							foreach (var colRef in filter.ColumnsUsedByExpression.OrEmptyIfNull())
								markNamedColumn(colRef, select);
						}

						foreach (var orderBy in select.OrderBy)
							markNamedColumn(orderBy.ColumnReference, select);

						foreach (var unpivot in select.UnPivots)
							foreach (var col in unpivot.Columns)
								markNamedColumn(new ColumnReference(col, null, comparer), select);

						if (select.PivotExpression is not null)
						{
							markNamedColumn(new ColumnReference(select.PivotExpression.PivotColumn, null, comparer), select);
							markNamedColumn(new ColumnReference(select.PivotExpression.ValueColumn, null, comparer), select);
						}
					}

					// Each popped column marks the columns it needs in its precedents, which may
					// push them in turn, until nothing new is marked.
					while (columnStack.Count > 0)
					{
						var(current, col1) = columnStack.Pop();
						markSelectColumns(current, col1);
					}

					// The root select keeps its own columns, and replaced selects are no longer
					// part of the query.
					foreach (var item in _allPrecedents.Where(item => !ReferenceEquals(item, _sqlSelect) && item.ReplacedBy == null))
						item.RemoveUnmarkedColumns(markedColumns);
				}

				/// <summary>
				/// Optimizes (removes) redundant selects (which are only used once).
				/// </summary>
				[SuppressMessage("ReSharper", "ConditionalAccessQualifierIsNonNullableAccordingToAPIContract")]
				public void OptimizeRedundantSelects()
				{
					var optimizedList = new HashSet<SqlSelect>();
					var visited = new HashSet<SqlSelect>();
					// Each entry holds the index of the next precedent to visit, so a parent
					// resumes after its child. Children are therefore optimized before their
					// parents.
					var stack = new Stack<(SqlSelect Select, int ChildIndex)>();
					stack.Push((_sqlSelect, 0));

					while (stack.Count > 0)
					{
						var(current, childIndex) = stack.Pop();

						// Follow the replacement chain so that only selects still in use are
						// handled.
						while (current.ReplacedBy is not null)
							current = current.ReplacedBy;

						if (optimizedList.Contains(current))
							continue;

						// The walk may restart many times, so a cancellation check runs for every
						// select.
						ProgressHelper.CheckOperationAborted();

						var precedents = current.Precedents;
						var descended = false;

						// For the traditional DFS, we would use forEach loop
						// but the problem is that optimization must be done from the bottom-up.
						// So we need to "return" to the parent node to optimize the parent first.
						for (var i = childIndex; i < precedents.Count; i++)
						{
							var childSelect = precedents[i];

							while (childSelect.ReplacedBy is not null)
								childSelect = childSelect.ReplacedBy;

							// Selects already done, or still on the current path, are not entered
							// again.
							if (optimizedList.Contains(childSelect) || visited.Contains(childSelect))
								continue;

							visited.Add(current);
							stack.Push((current, i + 1));
							stack.Push((childSelect, 0));
							descended = true;
							break;
						}

						if (descended)
							continue;

						visited.Remove(current);
						optimizedList.Add(current);

						var optimizationPerformed = false;

						// Only the first rule that succeeds is applied in one round. Any change
						// alters the tree, so the walk starts again.
						if (current.TryOptimizeRedundantSelect(_context))
						{
							optimizationPerformed = true;
						}
						else if (current.TryOptimizeRedundantJoin(_context))
						{
							optimizationPerformed = true;
						}
						else if (current.TryOptimizeSelect(_context))
						{
							optimizationPerformed = true;
						}
						else
						{
							var dependents = current._dependents;

							foreach (var dep in dependents)
							{
								if (dep?.TryMergeFromPrecedent(_context, current) != true)
									continue;

								optimizationPerformed = true;
								break;
							}

							// Every pair of dependents is tried, stopping at the first merge.
							for (var i = 0; i < dependents.Count && !optimizationPerformed; i++)
							{
								var d1 = dependents[i];

								for (var j = i + 1; j < dependents.Count; j++)
								{
									var d2 = dependents[j];
									if (!current.TryMergeSimilarSiblings(_context, d1, d2))
										continue;

									optimizationPerformed = true;
									break;
								}
							}
						}

						if (optimizationPerformed)
						{
							// D3 pads the label, so step 7 reads "Step #007".
							_context.PerformOptimizationStep($"Step #{++_optimizationStepIndex:D3}", _sqlSelect);

							// The changed select and its precedents are cleared from the done set
							// so they are looked at again in the new tree.
							optimizedList.Remove(current);
							foreach (var precedent in current.Precedents)
								optimizedList.Remove(precedent);
							visited.Clear();

							stack.Clear();
							stack.Push((_sqlSelect, 0));
							continue;
						}

						// A select marked replaced here, when no rule reported a change, must not
						// reach the final query.
						if (current.ReplacedBy is not null)
							throw new CalculationException("Optimized selects should not end up in the final query", ExceptionCodes.CalculationException);
					}
				}

				public void RenameSqlSelectTables(SqlSelect item)
				{
					item.ApplyTableRenames(_tableRenames);
				}
			}
		}
	}
}
