using System.Collections.ObjectModel;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Sql
{
    public partial class SqlDataFrame
    {
        /// <summary>
        /// A data frame is a query over a shared connection and tables; it holds nothing of its
        /// own to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Stores the in-memory data frame in a new table of the connection (named like its
        /// temporary tables) and returns a data frame reading that table.
        /// </summary>
        public static SqlDataFrame ToSqlDataFrame(DistributedSqlConnection connection, SimpleDataTable dataFrame)
        {
            var tableName = connection.GetNewTemporaryTableName();
            var tableRef = new DataSourceTableReference { TableName = tableName, FullName = connection.SupportedSqlDialect.EncodeTableName(tableName) };
            var columns = dataFrame.ColumnTypes.ToList();
            connection.Import(tableRef, dataFrame, columns, false);
            return new SqlDataFrame(connection, tableName, columns);
        }

        /// <summary>
        /// The rows of all the data frames (the first one gives the column names), one after
        /// another; all must read the same connection.
        /// </summary>
        public SqlDataFrame AddUnionAll(IList<SqlDataFrame> dataFrames)
        {
            return new SqlDataFrame(Connection, TableId, new SqlSelect(Dialect, dataFrames), _columnTypes, false, _optimizeRowOrdering,
                dataFrames.SelectMany(dataFrame => dataFrame._cacheTables).ToHashSet());
        }

        public partial class SqlSelect
        {
            /// <summary>
            /// The dialect the select is written in.
            /// </summary>
            public readonly SqlDialect Dialect;

            /// <summary>
            /// The columns over which the rows are known to be distinct; null when not known.
            /// </summary>
            public HashSet<ColumnReference> RowsAreDistinctColumns;

            /// <summary>
            /// True while the rows are known to be distinct over some columns; setting false
            /// forgets those columns.
            /// </summary>
            public bool RowsAreDistinct
            {
                get => RowsAreDistinctColumns != null;
                set
                {
                    if (!value) RowsAreDistinctColumns = null;
                }
            }

            /// <summary>
            /// Forgets the distinct columns when some of them are no longer columns of the select.
            /// </summary>
            private void ClearRowsAreDistinctIfColumnsAreInvalid()
            {
                if (RowsAreDistinctColumns != null && RowsAreDistinctColumns.Any(col => !ColumnContainer.HasColumn(col.ColumnName)))
                    RowsAreDistinct = false;
            }

            /// <summary>
            /// Cache of the precedents, cleared whenever the precedents change.
            /// </summary>
            private List<SqlSelect> _precedents;

            /// <summary>
            /// The column of that name when there is exactly one, else null.
            /// </summary>
            internal Column GetOnlyColumnByName(ColumnReference colRef)
            {
                var columns = GetAllColumnsByName(colRef.ColumnName);
                return columns.Count == 1 ? columns[0] : null;
            }

            internal Column GetColumnByName(ColumnReference colRef) => GetColumnByName(colRef.ColumnName);

            /// <summary>
            /// Keeps the first place of a select collected along several paths; it comes before
            /// all the selects that read it.
            /// </summary>
            private static IEnumerable<SqlSelect> FinalizeCollected(List<SqlSelect> nodes) => nodes.Distinct();

            internal partial class JoinColumnRenamer
            {
                /// <summary>
                /// Join alias of the second select to the join alias of the first.
                /// </summary>
                public Dictionary<string, string> joinTableMappings;
            }

            /// <summary>
            /// Unions are only merged with other unions (TryMergeUnions); a union on its own is kept
            /// as it is.
            /// </summary>
            private bool TryOptimizeRedundantUnion() => false;

            private bool TryOptimizeDistinctUse(SqlGenerationContext context)
            {
                var columnOptimization = new ColumnOptimization { select = this, context = context };
                return new RedundantDistinctOptimization { select = this, precedent = _fromSelect, context = context }.TryRemoveRedundantDistinct() ||
                       columnOptimization.TryConvertGroupByToSelectDistinct() ||
                       columnOptimization.TryRemoveRedundantGroupBy();
            }

            private bool TryOptimizeSelectColumns(SqlGenerationContext context) =>
                new ColumnOptimization { select = this, context = context }.TryOptimizeSimilarColumns();

            private bool TryOptimizeSinglePrecedentJoin(SqlGenerationContext context)
            {
                var joinOptimization = new JoinOptimization { select = this, context = context };
                return TryOptimizeUnusedJoin(context) || joinOptimization.TryOptimizeSelfJoin() || joinOptimization.TryOptimizeJoinWithCommonParentJoin();
            }

            private bool TryOptimizeOuterReferencesMadeRedundant(SqlGenerationContext context) => TryOptimizeUnusedJoin(context);

            private bool TryOptimizeConsecutiveOuterJoins(SqlGenerationContext context) =>
                new JoinOptimization { select = this, context = context }.TryOptimizeJoinWithCommonParentJoin();

            private bool TryOptimizeJoinedPrecedents(SqlGenerationContext context) =>
                new JoinOptimization { select = this, context = context }.TryOptimizeJoinWithCommonParentFrom();

            private bool TryMergeFromPrecedentDirectly(SqlGenerationContext context, SqlSelect precedent) => TryMergeSimpleColumnRename(precedent, context);

            private bool TryMergeFromPrecedentColumns(SqlGenerationContext context, SqlSelect precedent) =>
                precedent.Joins.Count > 0 && TryMergeJoinFromPrecedent(precedent, context);

            private bool TryMergeUnionFromPrecedent(SqlGenerationContext context, SqlSelect precedent) => TryMergeUnions(precedent, context);

            private bool TryMergeSingleJoinFromPrecedent(SqlGenerationContext context, SqlSelect precedent) => TryMergeJoinFromPrecedent(precedent, context);

            /// <summary>
            /// True when the select joined under joinedSelectId reads the precedent, directly or
            /// further down.
            /// </summary>
            private bool JoinedSelectIsDependentOfThis(SqlSelect precedent, string joinedSelectId)
            {
                var joined = Precedents.FirstOrDefault(select => select.Id == joinedSelectId);
                return joined != null && (joined == precedent || joined.GetAllPrecedents().Contains(precedent));
            }

            /// <summary>
            /// Reads the renamed columns (keys name the removed select) from their sources instead.
            /// </summary>
            private void SwitchToUsingRenamedColumns(IDictionary<ColumnReference, ColumnReference> columnRenames, bool fromRemovedSelect)
            {
                var removedSelectId = columnRenames.Keys.First().TableName;
                RenameSourceColumns(removedSelectId, columnRenames);
            }

            /// <summary>
            /// After the precedent was merged into this select, the column reads the precedent's
            /// source: a plain column of the precedent is replaced by what that column reads.
            /// </summary>
            private void OnColumnMergedFromPrecedent(Column column, SqlSelect precedent)
            {
                if (column.HasExpression)
                {
                    column.RenameSourceColumns(GetPrecedentColumnRenames(precedent));
                    return;
                }
                if (column.TableName != null && column.TableName != precedent.Id)
                    return;
                var precedentColumn = precedent.GetColumnByName(column.EffectiveSourceColumnName);
                if (precedentColumn != null && !precedentColumn.IsSelectAll)
                    column.CopyDataSourceFrom(precedentColumn);
                else
                    // The precedent passed the column through, so it is read from the precedent's
                    // own source select (a source table is read without a table name).
                    column.TableName = precedent._fromSelect?.Id;
            }

            /// <summary>
            /// After the precedent was merged into this select, the join conditions read the
            /// precedent's source columns.
            /// </summary>
            private void OnJoinMergedFromPrecedent(Join join, SqlSelect precedent)
            {
                join.RenameSourceColumns(GetPrecedentColumnRenames(precedent));
            }

            /// <summary>
            /// Makes the columns, filters and groupings of this select read the precedent's sources
            /// where they read plain columns of the precedent.
            /// </summary>
            private void CleanPrecedentTableColumns(SqlSelect precedent)
            {
                Columns.Each(column => OnColumnMergedFromPrecedent(column, precedent));
                var renames = GetPrecedentColumnRenames(precedent);
                ColumnFilters.Each(filter => filter.RenameSourceColumn(renames));
                RowFilters.Each(filter => filter.RenameSourceColumn(renames));
                GroupBys.Each(groupBy => groupBy.RenameSourceColumns(renames));
            }

            /// <summary>
            /// The plain and renamed columns of the precedent, as read through the precedent, to
            /// what they read.
            /// </summary>
            private Dictionary<ColumnReference, ColumnReference> GetPrecedentColumnRenames(SqlSelect precedent) =>
                precedent.Columns.Where(col => col.Name != null && !col.HasExpression && col.DataType == null)
                    .GroupBy(col => col.Name, ColumnNameComparer)
                    .ToDictionary(group => new ColumnReference(group.Key, precedent.Id, ColumnNameComparer),
                        group => new ColumnReference(group.First().EffectiveSourceColumnName, group.First().TableName, ColumnNameComparer));

            /// <summary>
            /// The columns of a select, in order.
            /// </summary>
            public class ColumnCollection
            {
                private readonly List<Column> _columns;

                public ColumnCollection()
                {
                    _columns = new List<Column>();
                }

                public ColumnCollection(IEnumerable<Column> columns)
                {
                    _columns = columns.ToList();
                }

                public ReadOnlyCollection<Column> Contents => _columns.AsReadOnly();

                public void Add(Column column) => _columns.Add(column);

                public void AddRange(IEnumerable<Column> columns) => _columns.AddRange(columns);

                /// <summary>
                /// Adds the column unless a column of the same name is there already.
                /// </summary>
                public void AddIfNotExisits(Column column)
                {
                    if (column.Name == null || !HasColumn(column.Name))
                        _columns.Add(column);
                }

                /// <summary>
                /// Puts the column in place of the column of that name, or at the end when there
                /// is none.
                /// </summary>
                public void ReplaceColumn(string name, Column column)
                {
                    var index = _columns.FindIndex(col => col.Name != null && col.ColumnNameComparer.Equals(col.Name, name));
                    if (index >= 0)
                        _columns[index] = column;
                    else
                        _columns.Add(column);
                }

                public bool HasColumn(string name) => _columns.Any(col => col.Name != null && col.ColumnNameComparer.Equals(col.Name, name));

                public bool Remove(Column column) => _columns.Remove(column);

                public int RemoveAll(Predicate<Column> match) => _columns.RemoveAll(match);

                public void RemoveAt(int index) => _columns.RemoveAt(index);

                public void Clear() => _columns.Clear();
            }

            /// <summary>
            /// A column to group by, or the whole row set as one group (GroupByAll, no column).
            /// </summary>
            public class GroupBy
            {
                public ColumnReference? ColumnReference;

                public bool GroupByAll => ColumnReference == null;

                /// <summary>
                /// Groups all rows into one group.
                /// </summary>
                public GroupBy()
                {
                }

                public GroupBy(ColumnReference columnReference)
                {
                    ColumnReference = columnReference;
                }

                public GroupBy(GroupBy other)
                {
                    ColumnReference = other.ColumnReference;
                }

                public ICollection<ColumnReference> UsedColumns =>
                    ColumnReference == null ? new List<ColumnReference>() : new List<ColumnReference> { ColumnReference.Value };

                public string ToString(SqlDialect dialect) => ColumnReference?.ToString(dialect) ?? "";

                public override string ToString() => ToString(SqlServerDialect.Instance);

                public void ApplyTableRenames(Dictionary<string, string> tableRenames)
                {
                    if (ColumnReference is { } colRef)
                    {
                        colRef.TableName = SqlSelect.ApplyTableRenames(tableRenames, colRef.TableName);
                        ColumnReference = colRef;
                    }
                }

                public void OnPrecedentReplaced(string oldPrecedentId, string newPrecedentId)
                {
                    if (ColumnReference is { } colRef && colRef.TableName == oldPrecedentId)
                    {
                        colRef.TableName = newPrecedentId;
                        ColumnReference = colRef;
                    }
                }

                public void RenameSourceColumns(IDictionary<ColumnReference, ColumnReference> columnRenames)
                {
                    if (ColumnReference is { } colRef && columnRenames.TryGetValue(colRef, out var renamed))
                        ColumnReference = renamed;
                }
            }

            /// <summary>
            /// Keeps (or, when not included, drops) the rows whose column value is one of the
            /// given values.
            /// </summary>
            public class ColumnValueFilter
            {
                public ColumnReference ColumnReference;
                public object[] Values;
                public bool IsIncluded;

                public ColumnValueFilter(ColumnReference columnReference, object values, bool isIncluded)
                {
                    ColumnReference = columnReference;
                    Values = Functions.ConvertToArray(values, true);
                    IsIncluded = isIncluded;
                }

                public ColumnValueFilter(ColumnValueFilter other)
                {
                    ColumnReference = other.ColumnReference;
                    Values = other.Values;
                    IsIncluded = other.IsIncluded;
                }

                public ICollection<ColumnReference> UsedColumns => new List<ColumnReference> { ColumnReference };

                /// <summary>
                /// "col in (...)" / "col not in (...)"; a null among the values is tested with
                /// "is null".
                /// </summary>
                public string ToString(SqlDialect dialect)
                {
                    var column = ColumnReference.ToString(dialect);
                    var nonNullValues = Values.Where(value => value != null).ToList();
                    var hasNull = nonNullValues.Count < Values.Length;
                    var parts = new List<string>();
                    if (nonNullValues.Count > 0)
                        parts.Add($"{column} {(IsIncluded ? "in" : "not in")} ({string.Join(",", nonNullValues.Select(value => dialect.GetLiteral(value, null)))})");
                    if (hasNull)
                        parts.Add($"{column} is {(IsIncluded ? "" : "not ")}null");
                    if (parts.Count == 0)
                        return IsIncluded ? "1 = 0" : "1 = 1";
                    return "(" + string.Join(IsIncluded ? " or " : " and ", parts) + ")";
                }

                public override string ToString() => ToString(SqlServerDialect.Instance);

                public void ApplyTableRenames(Dictionary<string, string> tableRenames)
                {
                    ColumnReference.TableName = SqlSelect.ApplyTableRenames(tableRenames, ColumnReference.TableName);
                }

                public void OnPrecedentReplaced(string oldPrecedentId, string newPrecedentId)
                {
                    if (ColumnReference.TableName == oldPrecedentId)
                        ColumnReference.TableName = newPrecedentId;
                }

                public void RenameSourceColumn(IDictionary<ColumnReference, ColumnReference> columnRenames)
                {
                    if (columnRenames.TryGetValue(ColumnReference, out var renamed))
                        ColumnReference = renamed;
                }
            }

            /// <summary>
            /// Keeps the rows for which the SQL expression is true.
            /// </summary>
            public class RowFilterExpression
            {
                private readonly SqlExpressionSerializer _serializer;

                public RowFilterExpression(SqlExpressionSerializer serializer)
                {
                    _serializer = serializer;
                }

                public RowFilterExpression(RowFilterExpression other)
                {
                    _serializer = other._serializer.Clone();
                }

                public string Expression => _serializer.ToString();

                /// <summary>
                /// True when both lists hold the same filters, in any order.
                /// </summary>
                public static bool AreEquivalent(IList<RowFilterExpression> first, IList<RowFilterExpression> second) =>
                    first.Count == second.Count && first.Select(filter => filter.Expression).OrderBy(text => text)
                        .SequenceEqual(second.Select(filter => filter.Expression).OrderBy(text => text));

                public IReadOnlyCollection<ColumnReference> ColumnsUsedByExpression => _serializer.UsedColumns;

                public ICollection<ColumnReference> UsedColumns => _serializer.UsedColumns;

                public override string ToString() => "(" + Expression + ")";

                public void ApplyTableRenames(Dictionary<string, string> tableRenames) => _serializer.ApplyTableRenames(tableRenames);

                public void OnPrecedentReplaced(string oldPrecedentId, string newPrecedentId) => _serializer.OnTableNameChanged(oldPrecedentId, newPrecedentId);

                public void RenameSourceColumn(IDictionary<ColumnReference, ColumnReference> columnRenames) => _serializer.RenameColumns(columnRenames);
            }

            public partial class Join
            {
                /// <summary>
                /// Renames the columns on the source side of the join conditions.
                /// </summary>
                public void RenameSourceColumns(IDictionary<ColumnReference, ColumnReference> columnRenames)
                {
                    Columns = Columns.Select(col => new JoinedColumns(Rename(col.SourceColumn, col.SourceColumn.TableName, columnRenames),
                        col.JoinedColumn, col.AssumeJoinColumnValuesAreNotNull)).ToList();
                }

                /// <summary>
                /// Renames the columns on the joined side when the joined select is precedentTableName.
                /// </summary>
                public void RenameJoinedColumns(string precedentTableName, IDictionary<ColumnReference, ColumnReference> columnRenames)
                {
                    if (Select?.Id != precedentTableName)
                        return;
                    Columns = Columns.Select(col => new JoinedColumns(col.SourceColumn,
                        Rename(col.JoinedColumn, precedentTableName, columnRenames), col.AssumeJoinColumnValuesAreNotNull)).ToList();
                }

                /// <summary>
                /// Set when an outer join was replaced by a join written out in code; such a join
                /// is not merged into a dependent select.
                /// </summary>
                public bool OuterWasReplacedWithCodedJoin;

                /// <summary>
                /// A full outer or cross join, which the merge steps leave at the end of its select.
                /// </summary>
                public bool EndsInGenericOuterOrCrossJoin => Type == JoinType.Outer || Type == JoinType.Cross;

                /// <summary>
                /// True when a join condition reads a column of the select's own source (a source
                /// column without a table, or of a table other than the join alias).
                /// </summary>
                public bool UsesPrecedentColumns => Columns.Any(col => col.SourceColumn.TableName != JoinAlias);

                /// <summary>
                /// Join conditions compare plain columns, never expressions.
                /// </summary>
                public bool JoinReferencesPrecedentColumnWithExpression => false;

                /// <summary>
                /// True when the join conditions name the joined select by its id instead of the join
                /// alias.
                /// </summary>
                public bool JoinedSelectNameUsed => Select != null && JoinAlias != null && Select.Id != JoinAlias &&
                    Columns.Any(col => col.SourceColumn.TableName == Select.Id || col.JoinedColumn.TableName == Select.Id);

                /// <summary>
                /// The columns the join conditions read, with their tables.
                /// </summary>
                public IEnumerable<ColumnReference> GetUsedColumns()
                {
                    var comparer = Select?.ColumnNameComparer ?? StringComparer.OrdinalIgnoreCase;
                    return Columns.SelectMany(col => new[]
                    {
                        new ColumnReference(col.SourceColumn.ColumnName, col.SourceColumn.TableName, comparer),
                        new ColumnReference(col.JoinedColumn.ColumnName, col.JoinedColumn.TableName, comparer),
                    });
                }

                /// <summary>
                /// True when the join adds nothing to the rows: an inner or left outer join, on
                /// same-named columns, of a select that returns every row of the given source once
                /// per join key.
                /// </summary>
                private bool JoinsSourceToItself(SqlSelect source)
                {
                    if (Select == null || source == null || (Type != JoinType.Inner && Type != JoinType.LeftOuter) || Columns.Count == 0)
                        return false;
                    var comparer = Select.ColumnNameComparer;
                    if (!Columns.All(col => comparer.Equals(col.SourceColumn.ColumnName, col.JoinedColumn.ColumnName)))
                        return false;
                    return !Select.DoesNotReturnAllRows &&
                           Select.HasDistinctRowsForColumns(Columns.Select(col => col.JoinedColumn.ColumnName).ToHashSet(comparer), comparer);
                }

                /// <summary>
                /// A join of the select's own source to itself that only brings back the same rows.
                /// </summary>
                public bool CanBePotentiallyBeRemovedDueToSimpleSelfJoin(SqlSelect select) =>
                    select._fromSelect != null && Select == select._fromSelect && JoinsSourceToItself(select._fromSelect);

                /// <summary>
                /// A join of a select that reads the same source as the given select does and
                /// returns all its rows, so the joined columns can be read from that source.
                /// </summary>
                public bool CanBePotentiallyRemovedDueToCommonPrecedent(SqlSelect select, SqlSelect commonPrecedent) =>
                    Select != null && Select._fromSelect == commonPrecedent && JoinsSourceToItself(select._fromSelect);

                private JoinColumn Rename(JoinColumn column, string tableName, IDictionary<ColumnReference, ColumnReference> columnRenames)
                {
                    var comparer = Select?.ColumnNameComparer ?? StringComparer.OrdinalIgnoreCase;
                    return columnRenames.TryGetValue(new ColumnReference(column.ColumnName, tableName, comparer), out var renamed)
                        ? new JoinColumn(column.TableName, renamed.ColumnName)
                        : column;
                }

                /// <summary>
                /// One side of a join condition: a column, of a table when given.
                /// </summary>
                public class JoinColumn
                {
                    public string TableName;
                    public string ColumnName;

                    public JoinColumn(string columnName) : this(null, columnName)
                    {
                    }

                    public JoinColumn(ColumnReference column) : this(column.TableName, column.ColumnName)
                    {
                    }

                    public JoinColumn(string tableName, string columnName)
                    {
                        TableName = tableName;
                        ColumnName = columnName;
                    }

                    public JoinColumn(JoinColumn other) : this(other.TableName, other.ColumnName)
                    {
                    }

                    public JoinColumn ApplyTableRenames(Dictionary<string, string> tableRenames) =>
                        new JoinColumn(SqlSelect.ApplyTableRenames(tableRenames, TableName), ColumnName);

                    public string ToString(SqlDialect dialect) =>
                        TableName == null ? dialect.EncodeColumnLabel(ColumnName) : dialect.EncodeTableName(TableName) + "." + dialect.EncodeColumnLabel(ColumnName);

                    public override string ToString() => ToString(SqlServerDialect.Instance);

                    public override bool Equals(object obj) => obj is JoinColumn other && TableName == other.TableName && ColumnName == other.ColumnName;

                    public override int GetHashCode() => HashCode.Combine(TableName, ColumnName);
                }
            }

            public partial class OrderByColumn
            {
                /// <summary>
                /// The column, unless the order is given by an already encoded name.
                /// </summary>
                public ColumnReference ColumnReference;
                public string EncodedColumnName;
                public bool Ascending;

                public ICollection<ColumnReference> UsedColumns =>
                    EncodedColumnName != null ? new List<ColumnReference>() : new List<ColumnReference> { ColumnReference };
            }

            public partial class Column
            {
                /// <summary>
                /// Reads the renamed source columns instead.
                /// </summary>
                public void RenameSourceColumns(IDictionary<ColumnReference, ColumnReference> columnRenames)
                {
                    if (HasExpression)
                        _serializer!.RenameColumns(columnRenames);
                    else if (columnRenames.TryGetValue(SourceColumnReference, out var renamed))
                        SourceColumnReference = renamed;
                }

                /// <summary>
                /// True when both columns write the same SQL.
                /// </summary>
                public bool IsEquivalent(Column other) => other != null && ToString() == other.ToString();

                /// <summary>
                /// The tables the column reads.
                /// </summary>
                public ICollection<string> AllTableNames =>
                    UsedColumns.Select(col => col.TableName).Append(TableName).Where(name => name != null).Distinct().ToList();

                public bool DependsOnTableName(string tableName, StringComparer comparer) =>
                    AllTableNames.Any(name => comparer.Equals(name, tableName));

                /// <summary>
                /// The columns the column reads, by table ("" for columns without a table).
                /// </summary>
                public Dictionary<string, List<ColumnReference>> GetRequiredColumns(SqlSelect select) =>
                    UsedColumns.GroupBy(col => col.TableName ?? "").ToDictionary(group => group.Key, group => group.ToList());

                /// <summary>
                /// Takes the value of the other column: its source, or its expression.
                /// </summary>
                public void CopyColumnValueSourceFrom(Column other) => CopyDataSourceFrom(other);

                /// <summary>
                /// Reads the tables by their new names (old name to new name); returns the column.
                /// </summary>
                public Column ReplaceSourceTableNames(Dictionary<string, string> tableRenames)
                {
                    ApplyTableRenames(tableRenames);
                    return this;
                }
            }
        }
    }
}
