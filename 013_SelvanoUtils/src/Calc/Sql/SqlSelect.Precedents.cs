using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc.Domain;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Selvano.Utils;

namespace Selvano.Utils.Calc.Sql
{
	using static Calc.Sql.SqlDataFrame;

	public partial class SqlDataFrame : IDataFrame, IDisposable
	{
		public readonly record struct SqlGenerationContext
		{
			public static readonly SqlGenerationContext Default = new(optimize: true);
			public readonly bool Optimize;
			public readonly bool ForColumnsQuery;
			public readonly bool Deterministic;
			public readonly bool OptimizeRowOrdering = true;
			public readonly Dictionary<string, string> Parameters;
			public SqlGenerationContext(
				bool optimize = true, bool forColumnsQuery = false, bool deterministic = true, bool optimizeRowOrdering = true,
				IDictionary<string, string>? parameters = null)
			{
				Optimize = optimize; ForColumnsQuery = forColumnsQuery; Deterministic = deterministic;
				OptimizeRowOrdering = optimizeRowOrdering;
				Parameters = parameters == null ? new Dictionary<string, string>() : new Dictionary<string, string>(parameters);
				OptimizationLog = new List<string>();
			}
#if SQLDATAFRAME_DOUBLED_MEMBERS // older copies of members that other files in Calc/Sql declare; those build
		}

		[DebuggerDisplay("{Id}: {SqlString}")]
		public partial class SqlSelect
		{
			public string Id;
			private string? _fromTable;
			private SqlSelect? _fromSelect;

			public SqlSelect()
			{
				Id = Functions.GetVariableName("df");
			}

			public SqlSelect(string tableName, bool addAllColumns = true)
			{
				Id = Functions.GetVariableName("df");
				_fromTable = tableName;
				if (addAllColumns) ColumnContainer.Add(new Column("*"));
			}

			public SqlSelect(SqlSelect fromSelect, bool addAllColumns = true)
			{
				Id = Functions.GetVariableName("df");
				_fromSelect = fromSelect;
				if (addAllColumns) ColumnContainer.Add(new Column("*"));
			}

			/// <summary>
			/// Each input frame is copied through CreateChild so linking it into this union does
			/// not touch the caller's frames. Output columns take their names from the first frame
			/// only, so the inputs are assumed to share that column layout; an empty list throws on
			/// index 0.
			/// </summary>
			public SqlSelect(IList<SqlDataFrame> dataFramesToCreateUnionFor)
			{
				Id = Functions.GetVariableName("df");
				var copyDataFrames = dataFramesToCreateUnionFor.Select(df => df.CreateChild(true)).ToList();
				copyDataFrames[0]._current.Columns.Each(column => ColumnContainer.Add(new Column(column.Name, null, null, Id, null)));
				copyDataFrames.Each(sdf =>
				{
					var precedent = sdf._current;
					AddPrecedent(precedent);
					_unionOf.Add(precedent);
					precedent._isInUnionOf = this;
				});
			}
#endif

			/// <summary>
			/// What the optimizer did, one line per optimization and step (none for Default).
			/// </summary>
			public readonly List<string> OptimizationLog;

			private void Write(string line)
			{
				if (OptimizationLog == null) return;
				lock (OptimizationLog) OptimizationLog.Add(line);
			}

			/// <summary>
			/// Names the optimization being tried.
			/// </summary>
			public void SetOptimization(string name) => Write("Optimization: " + name);

			/// <summary>
			/// Records the selects that the current optimization changed.
			/// </summary>
			public void AddOptimizedSelect(params SqlSelect[] selects) => Write("  changed: " + string.Join(", ", selects.Select(select => select.Id)));

			public void PerformOptimizationStep(string stepName, SqlSelect root)
			{
				Write("Step: " + stepName + " (" + root.Id + ")");
				Activity.Current?.AddEvent(new ActivityEvent("SqlSelect optimization: " + stepName));
			}

			public void OnOptimizationCompleted(SqlSelect root) => Write("Completed: " + root.Id);

			public void HandleException(Exception exception) => Write("Failed: " + exception.Message);
		}

		[DebuggerDisplay("{Id}: {SqlString}")]
		public partial class SqlSelect
		{
			public string Id;
			private string? _fromTable;
			private SqlSelect? _fromSelect;

			public Pivot? PivotExpression;
			public long? MaxNumberOfRows, SkipNumberOfRows, SampleSize;
			public bool IsDistinct, IsEmptyDataFrame;
			public string From => _fromSelect?.Id ?? _fromTable!;
#if SQLDATAFRAME_DOUBLED_MEMBERS // older copies of members that other files in Calc/Sql declare; those build
			private List<SqlSelect> _dependents = new List<SqlSelect>();
			private List<SqlSelect> _unionOf = new List<SqlSelect>();
#endif
			private SqlSelect? _isInUnionOf;
			public SqlSelect? ReplacedBy;
			internal SqlDataFrame? ParentDataFrame;

			/// <summary>
			/// Returns true only when rows are provably unique over the given column set; any doubt
			/// answers false. Union, pivot, unpivot or a row-adding join disqualify at once.
			/// </summary>
			private bool HasDistinctRowsForColumns(HashSet<string> columns, StringComparer columnNameComparer = null)
			{
				columnNameComparer ??= ColumnNameComparer;
				if (MayAddNewRows) return false;

				// Grouped output is unique per group key, so the set qualifies when it contains
				// every group column, even if it has extra columns.
				if (GroupBys.Count > 0)
				{
					return GroupBys.All(group => columns.Contains(group.ColumnReference?.ColumnName));
				}

				var primaryKey = ParentDataFrame?.PrimaryKey;
				// The primary key only counts when the sets match exactly in size and members; a
				// superset of the key falls through to the later checks.
				if (primaryKey is not null && primaryKey.Count == columns.Count)
				{
					return primaryKey.All(columns.Contains);
				}

				if (IsDistinct)
				{
					// Distinct is processed last, so ignore all other filters.
					// i.e. "SELECT DISTINCT a from (select top 10 a from table order by b)" has distinct rows for a
					return Columns.All(col => columns.Contains(col.Name));
				}

				if (_fromSelect == null)
				{
					// An unknown table: select a,b from table
					return false;
				}

				// Maps each requested name to its source column in the inner select and recurses
				// there. A missing column becomes null and fails the check; a computed column sets
				// columnCreated, since an expression may map distinct inputs to equal outputs.
				bool columnCreated = false;
				var fromColumns = new HashSet<string>(columns.Select(name =>
				{
					var fromColumn = _fromSelect.GetColumnByName(name);
					if (fromColumn == null)
					{
						return null!;
					}
					columnCreated |= fromColumn.HasExpression;
					return fromColumn.EffectiveSourceColumnName;
				}), columnNameComparer);

				return
					fromColumns.All(item => item != null) &&
					!columnCreated &&
					_fromSelect.HasDistinctRowsForColumns(fromColumns, columnNameComparer);
			}

			internal Column? GetColumnByName(string name)
			{
				return Columns.FirstOrDefault(col => string.Equals(col.Name, name, StringComparison.OrdinalIgnoreCase)) ??
					_unionOf.Select(unionDf => unionDf.GetColumnByName(name)).FirstOrDefault();
			}

			internal IList<Column> GetAllColumnsByName(string name)
			{
				return Columns.Where(col => string.Equals(col.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
			}

			public ReadOnlyCollection<Column> Columns => ColumnContainer.Contents;
#if SQLDATAFRAME_DOUBLED_MEMBERS // older copies of members that other files in Calc/Sql declare; those build
			public ColumnCollection ColumnContainer = new ColumnCollection();

			public List<ColumnValueFilter> ColumnFilters = new List<ColumnValueFilter>();
			public List<RowFilterExpression> RowFilters = new List<RowFilterExpression>();
			public List<Join> Joins = new List<Join>();
			public List<UnPivot> UnPivots = new List<UnPivot>();
			public List<OrderByColumn> OrderBy = new List<OrderByColumn>();
			public List<GroupBy> GroupBys = new List<GroupBy>();
#endif
			/// <summary>
			/// Rebuilt on every read, so callers get a fresh list that includes the from select,
			/// joined selects and union members, each once.
			/// </summary>
			public List<SqlSelect> Precedents => new Func<List<SqlSelect>>(() =>
			{
				var result = new List<SqlSelect>();
				if (_fromSelect != null) result.Add(_fromSelect);
				result.AddRange(Joins.Select(join => join.Select).Where(join => join != null)!);
				result.AddRange(_unionOf);
				return result.Distinct().ToList();
			})();

			/// <summary>
			/// Walks the whole precedent graph; the HashSet keeps a select reached along several
			/// paths only once, and the select itself is left out.
			/// </summary>
			private List<SqlSelect> GetAllPrecedents()
			{
				HashSet<SqlSelect> result = new();
				recurse(this, false);
				return result.ToList();
				void recurse(SqlSelect df, bool includeSelf)
				{
					if (includeSelf) result.Add(df);
					df.Precedents.Each(p => recurse(p, true));
				}
			}
			private List<SqlSelect> GetAllDependents()
			{
				HashSet<SqlSelect> result = new();
				recurse(this, false);
				return result.ToList();
				void recurse(SqlSelect df, bool includeSelf)
				{
					if (includeSelf) result.Add(df);
					df._dependents.Each(d => recurse(d, true));
				}
			}

			private bool DoesNotChangeExistingColumns => GroupBys.Count == 0 && !IsUnionOfSelects;

			/// <summary>
			/// A filter can be pushed into this select only when it passes every column through
			/// unchanged: no renames, no new columns, no grouping and no union.
			/// </summary>
			public bool IsFilterable => !CreatesNewColumns && DoesNotChangeExistingColumns && Columns.All(col => col.IsSelectAll);

#if SQLDATAFRAME_DOUBLED_MEMBERS // older copies of members that other files in Calc/Sql declare; those build
			public bool HasSelectAllColumn => Columns.Any(col => col.IsSelectAll);

			private bool IsUnionOfSelects => _unionOf.Count > 0;

			private bool MayAddNewRows => IsUnionOfSelects || Joins.Any(join => join.MayAddNewRows) || UnPivots.Count > 0 || PivotExpression != null;

			public bool CreatesNewColumns => (IsUnionOfSelects || PivotExpression != null || UnPivots.Count > 0 || Joins.Count > 0 || Columns.Any(col => col.Name != null && col.Name != col.SourceColumnName));

			public bool GroupByAll => GroupBys.Count == 1 && GroupBys.First().GroupByAll;

			private string SqlString => ToSqlString(SqlServerDialect.Instance, SqlGenerationContext.Default);

			public bool HasCustomGenerator => CustomGenerator != null;
#endif
			public ISqlGenerator? CustomGenerator;

			/// <summary>
			/// True when some computed column reads a column that the precedent itself derives, or
			/// that the precedent does not have.
			/// </summary>
			private bool HasColumnsThatDependOnNonSimpleColumns(SqlSelect precedent)
			{
				return Columns.Any(col =>
				{
					if (col.IsSimpleColumnSelectOrRename) return false;
					var colUsed = col.ColumnsUsedByExpression;
					if (colUsed == null) return false;
					return colUsed.Any(usedColName => !(precedent.GetColumnByName(usedColName)?.IsSimpleColumnSelect ?? false));
				});
			}

#if SQLDATAFRAME_DOUBLED_MEMBERS // older copies of members that other files in Calc/Sql declare; those build
			/// <summary>
			/// Evaluation order puts the final select last; every earlier step becomes a named CTE,
			/// so a single step yields an empty CTE part.
			/// </summary>
			public SqlScriptTemplate GenerateScriptTemplate(SqlDialect sqlDialect, SqlGenerationContext context)
			{
				// Works on a clone so ordering and optimising never change this select graph.
				var rows = Clone(false).PrepareEvaluationOrder(sqlDialect, context);
				var cteScript =
					rows.Count <= 1 ? "" :
					"\r\nwith " + string.Join(",", rows.Take(rows.Count - 1).Select(cte => sqlDialect.EncodeTableName(cte.Id) + " as \r\n(" + cte.ToSqlString(sqlDialect, context) + "\r\n)\r\n"));

				var mainScript = rows.Last().ToSqlString(sqlDialect, context);

				return new SqlScriptTemplate(cteScript, mainScript);
			}

			private string ToSqlString(SqlDialect sqlDialect, SqlGenerationContext context)
			{
				sqlDialect ??= SqlServerDialect.Instance;
                // A custom generator overrides everything below unless it reports that the
                // optimiser may drop it.
                if (HasCustomGenerator && !CustomGenerator!.CanBeRemovedByOptimizer(this))
                {
                    return CustomGenerator!.GenerateSql(sqlDialect, context, this);
                }

                string columns;
				if (IsUnionOfSelects)
				{
					columns = string.Join(",", Columns.Select(item => item.ToString(sqlDialect)));
					return
						$"\r\nselect {columns} from (\r\n" +
						string.Join("\r\nunion all\r\n", _unionOf.Select(sdf => $"(\r\n-- {sdf.Id}\r\n{sdf.ToSqlString(sqlDialect, context)}\r\n)")) +
						$"\r\n) as {sqlDialect.EncodeTableName(Id)}";
				}

				var from = _fromSelect == null ? _fromTable ?? "<undefined>" : sqlDialect.EncodeTableName(_fromSelect.Id);
				// Sampling returns the dialect's sampling query on its own, so columns, filters,
				// grouping and limits of this select are not part of it.
				if (SampleSize != null)
				{
					return sqlDialect.GetSamplingQuery(from, SampleSize.Value);
				}

				// A group-by-all select emits no group by clause.
				var groupBy = GroupBys.Any() && !GroupByAll ? "\r\ngroup by " + string.Join(",", GroupBys.Select(item => item.ToString(sqlDialect))) : "";
				// Columns queries skip ordering because they only need the result shape.
				var orderBy = context.ForColumnsQuery || OrderBy.Count == 0 ? "" : "\r\n" + sqlDialect.OrderBy(OrderBy, context.OptimizeRowOrdering);
				// Note: TOP + ORDERBY causes unordered query which doesn't return rows in the correct order
				// ORDER BY + OFFSET is not allowed
				// ORDER BY with TOP requires inner query like select a, b, c from (select top (xxx) a, b, c from table order by ...)
				// Note: We may specify inner limit whereas the user asks for larget limit -> can't set query limit to maybeSmallerLimit
				// See few lines below

				string where = "";
				if (ColumnFilters.Any() || RowFilters.Any())
				{
					var columnFilters = ColumnFilters.Any() ? string.Join(" and ", ColumnFilters.Select(item => item.ToString(sqlDialect))) : "";
					var rowFilters = RowFilters.Any() ? string.Join(" and ", RowFilters.Select(item => item.ToString())) : "";
					where = columnFilters.Length > 0 || rowFilters.Length > 0 ?
						"\r\nwhere " + columnFilters + (columnFilters.Length > 0 && rowFilters.Length > 0 ? " and " : "") + rowFilters : "";
				}

				// An empty frame replaces any filters with a predicate that is always false, and
				// further down the from clause is also dropped, so only the column list is
				// returned.
				if (IsEmptyDataFrame) where = "\r\nwhere 0 = 1";
				// When ordered but with neither skip nor max rows, skip defaults to 0 so dialects
				// that need an offset to accept ORDER BY in a subquery still get one; an explicit
				// max rows leaves skip null and the limit carries the order instead.
				var skip = SkipNumberOfRows ?? (orderBy.Length > 0 && MaxNumberOfRows == null ? 0 : null);
				sqlDialect.ApplyLimits(skip, MaxNumberOfRows, orderBy.Length > 0, out string top, out string limit);
				if (!string.IsNullOrEmpty(top)) top = " " + top;

				columns = string.Join(",", this.Columns.Select(item => item.ToString(sqlDialect)));
				var pivot = PivotExpression == null ? "" : "\r\n  " + PivotExpression.ToString(sqlDialect);
				var unPivot = string.Join("\r\n  ", UnPivots.Select(unPivot => unPivot.ToString(sqlDialect)));
				if (unPivot.Length > 0) unPivot = "\r\n  " + unPivot;
				var joins = string.Join("  ", Joins.Select(join => join.ToString(sqlDialect)));
				var distinct = IsDistinct ? " distinct" : "";

				string rest = IsEmptyDataFrame ? "" :
					$"\r\nfrom {from} {pivot}{unPivot}{(joins.Length > 0 ? "\r\n  " : "")}{joins}";

				return $"select{distinct}{top} {columns} {rest} {where} {groupBy} {orderBy} {limit}";
			}
#endif
		}
	}
}
