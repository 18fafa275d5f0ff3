namespace Selvano.Utils
{
    /// <summary>
    /// A column by name, optionally of a given table, compared with the column name comparer of
    /// the data source (table names are compared the same way).
    /// </summary>
    public struct ColumnReference : IEquatable<ColumnReference>
    {
        public string ColumnName;
        public string TableName;
        private readonly StringComparer _comparer;

        public ColumnReference(string columnName, string tableName, StringComparer comparer)
        {
            ColumnName = columnName;
            TableName = tableName;
            _comparer = comparer;
        }

        public ColumnReference(ColumnReference other) : this(other.ColumnName, other.TableName, other._comparer)
        {
        }

        public bool HasTableDefined => TableName != null;

        public StringComparer Comparer => _comparer ?? StringComparer.Ordinal;

        public bool Equals(ColumnReference other) =>
            Comparer.Equals(ColumnName ?? "", other.ColumnName ?? "") && Comparer.Equals(TableName ?? "", other.TableName ?? "");

        public override bool Equals(object obj) => obj is ColumnReference other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Comparer.GetHashCode(ColumnName ?? ""), Comparer.GetHashCode(TableName ?? ""));

        public static bool operator ==(ColumnReference left, ColumnReference right) => left.Equals(right);

        public static bool operator !=(ColumnReference left, ColumnReference right) => !left.Equals(right);

        public override string ToString() => TableName == null ? ColumnName : TableName + "." + ColumnName;

        /// <summary>
        /// The column as written in SQL of the dialect, with its table when it has one.
        /// </summary>
        public string ToString(Calc.Dialect.SqlDialect dialect) =>
            TableName == null ? dialect.EncodeColumnLabel(ColumnName) : dialect.EncodeTableName(TableName) + "." + dialect.EncodeColumnLabel(ColumnName);
    }
}
