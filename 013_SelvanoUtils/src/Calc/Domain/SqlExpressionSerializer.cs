using System.Globalization;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Dialect;

namespace Selvano.Utils.Calc.Domain
{
    /// <summary>
    /// The SQL of a column or filter expression of a select: plain SQL text, a template whose
    /// {0}, {1}, ... are columns or expression-language arguments, or a #sql{...} expression. It
    /// keeps its source, so renaming the tables it reads changes the SQL it writes.
    /// </summary>
    public class SqlExpressionSerializer
    {
        private readonly Func<Func<ColumnReference, ColumnReference>, (string Sql, HashSet<ColumnReference> UsedColumns)> _serialize;
        private readonly Dictionary<string, string> _tableRenames;
        private readonly Dictionary<ColumnReference, ColumnReference> _columnRenames = new Dictionary<ColumnReference, ColumnReference>();

        private SqlExpressionSerializer(Func<Func<ColumnReference, ColumnReference>, (string, HashSet<ColumnReference>)> serialize,
            Dictionary<string, string> tableRenames)
        {
            _serialize = serialize;
            _tableRenames = tableRenames;
        }

        /// <summary>
        /// SQL as written (e.g. "*", "1", "null"); it reads no columns.
        /// </summary>
        public SqlExpressionSerializer(string sql)
            : this(_ => (sql, new HashSet<ColumnReference>()), new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// The template with {i} replaced by column usedColumnNames[i] of table tableName.
        /// </summary>
        public SqlExpressionSerializer(BaseContext context, SqlDialect dialect, Dictionary<ColumnRole, string> columnRoleMappings,
            string template, IEnumerable<string> usedColumnNames, string tableName = null, string cacheKey = null)
            : this(Template(template, (usedColumnNames ?? Enumerable.Empty<string>()).Select(name => new ColumnReference(name, tableName, dialect.ColumnNameComparer)).ToList(), dialect),
                new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// The template with {i} replaced by argument i: the arguments are columns of table
        /// tableName, each given with the column type it is cast to (no cast when null). Only the
        /// first list of arguments fills the template.
        /// </summary>
        public SqlExpressionSerializer(BaseContext context, SqlDialect dialect, Dictionary<ColumnRole, string> columnRoleMappings,
            string template, List<List<Tuple<string, ColumnDataTypeConfiguration>>> arguments, string cacheKey, string tableName)
            : this(resolve =>
            {
                var first = arguments.FirstOrDefault() ?? new List<Tuple<string, ColumnDataTypeConfiguration>>();
                var used = first.Select(argument => resolve(new ColumnReference(argument.Item1, tableName, dialect.ColumnNameComparer))).ToList();
                var sqls = used.Select((column, i) => first[i].Item2 == null ? column.ToString(dialect) : dialect.GenerateCastIfNeeded(first[i].Item2, column.ToString(dialect)))
                    .ToArray<object>();
                return (string.Format(CultureInfo.InvariantCulture, template, sqls), used.ToHashSet());
            }, new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// The SQL of the expression, reading the columns of table tableName.
        /// </summary>
        public SqlExpressionSerializer(BaseContext context, SqlDialect dialect, Dictionary<ColumnRole, string> columnRoleMappings,
            LogicalExpression expression, string cacheKey, string tableName)
            : this(resolve => Serialize(context, dialect, columnRoleMappings, expression, tableName, resolve), new Dictionary<string, string>())
        {
        }

        private static Func<Func<ColumnReference, ColumnReference>, (string, HashSet<ColumnReference>)> Template(
            string template, List<ColumnReference> columns, SqlDialect dialect)
        {
            return resolve =>
            {
                var resolved = columns.Select(resolve).ToList();
                return (string.Format(CultureInfo.InvariantCulture, template, resolved.Select(col => (object)col.ToString(dialect)).ToArray()),
                    resolved.ToHashSet());
            };
        }

        private static (string, HashSet<ColumnReference>) Serialize(BaseContext context, SqlDialect dialect, Dictionary<ColumnRole, string> columnRoleMappings,
            LogicalExpression expression, string tableName, Func<ColumnReference, ColumnReference> resolve)
        {
            var visitor = new SqlSerializationVisitor(context, dialect, columnRoleMappings,
                colRef => resolve(colRef.HasTableDefined ? colRef : new ColumnReference(colRef.ColumnName, tableName, colRef.Comparer)));
            expression.Accept(visitor);
            return (visitor.Result.ToString(), visitor.UsedColumns);
        }

        private ColumnReference Resolve(ColumnReference colRef)
        {
            if (colRef.TableName != null && _tableRenames.TryGetValue(colRef.TableName, out var newName))
            {
                colRef.TableName = newName;
            }
            return _columnRenames.TryGetValue(colRef, out var renamed) ? renamed : colRef;
        }

        /// <summary>
        /// Reads the renamed columns instead (keys and values with their tables).
        /// </summary>
        public void RenameColumns(IDictionary<ColumnReference, ColumnReference> columnRenames)
        {
            foreach (var key in _columnRenames.Keys.ToList())
            {
                if (columnRenames.TryGetValue(_columnRenames[key], out var renamed))
                    _columnRenames[key] = renamed;
            }
            foreach (var rename in columnRenames)
            {
                _columnRenames.TryAdd(rename.Key, rename.Value);
            }
        }

        /// <summary>
        /// The columns the SQL reads, with their tables as renamed.
        /// </summary>
        public HashSet<ColumnReference> UsedColumns => _serialize(Resolve).UsedColumns;

        public override string ToString() => _serialize(Resolve).Sql;

        public SqlExpressionSerializer Clone()
        {
            var clone = new SqlExpressionSerializer(_serialize, new Dictionary<string, string>(_tableRenames));
            clone.RenameColumns(_columnRenames);
            return clone;
        }

        /// <summary>
        /// Reads the columns of table old (or of what it was renamed to) from table new instead.
        /// </summary>
        public void OnTableNameChanged(string oldTableName, string newTableName)
        {
            foreach (var key in _tableRenames.Where(pair => pair.Value == oldTableName).Select(pair => pair.Key).ToList())
            {
                _tableRenames[key] = newTableName;
            }
            if (!_tableRenames.ContainsKey(oldTableName))
            {
                _tableRenames[oldTableName] = newTableName;
            }
        }

        public void ApplyTableRenames(Dictionary<string, string> tableRenames)
        {
            foreach (var rename in tableRenames.ToList())
            {
                OnTableNameChanged(rename.Key, rename.Value);
            }
        }
    }
}
