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
            /// <summary>
            /// A column of this table and the column of the referenced table it points at.
            /// </summary>
            public class ColumnMapping
            {
                public string Column { get; set; }
                public string ReferencedColumn { get; set; }

                public ColumnMapping()
                {
                }

                public ColumnMapping(string column, string referencedColumn)
                {
                    Column = column;
                    ReferencedColumn = referencedColumn;
                }
            }

            public string ReferencedTable { get; set; }
            public List<ColumnMapping> Columns { get; set; }

            public ForeignKey()
            {
            }

            public ForeignKey(string referencedTable, List<ColumnMapping> columns)
            {
                ReferencedTable = referencedTable;
                Columns = columns;
            }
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
