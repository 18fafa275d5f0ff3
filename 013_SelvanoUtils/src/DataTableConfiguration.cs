namespace Selvano.Utils
{
    /// <summary>
    /// Configuration of a data table: where its data is and, when configured, its columns and
    /// foreign keys.
    /// </summary>
    public class DataTableConfiguration : DataSourceConfiguration
    {
        /// <summary>
        /// A foreign key of the table: its columns referring to the columns of another table.
        /// </summary>
        public class ForeignKey
        {
        }

        /// <summary>
        /// A configured column: its name and type.
        /// </summary>
        public class Column
        {
            public string Name { get; set; }

            public ColumnDataTypeConfiguration DataType { get; set; }
        }

        public List<Column> Columns { get; set; }

        public List<ForeignKey> ForeignKeys { get; set; }

        public DataTableConfiguration()
        {
        }

        public DataTableConfiguration(DataSourceTypeType dataSourceType, IDictionary<string, string> parameters = null)
            : base(dataSourceType, parameters)
        {
        }

        public DataTableConfiguration(DataTableConfiguration other) : base(other)
        {
            Columns = other.Columns != null ? new List<Column>(other.Columns) : null;
            ForeignKeys = other.ForeignKeys != null ? new List<ForeignKey>(other.ForeignKeys) : null;
        }

        public override DataSourceConfiguration Clone()
        {
            return new DataTableConfiguration(this);
        }
    }
}
