namespace Selvano.Utils
{
    /// <summary>
    /// A table in a data source: the data table it holds (if any), its name parts and its full
    /// name as encoded for the data source's SQL dialect.
    /// </summary>
    public class DataSourceTableReference
    {
        /// <summary>
        /// Id of the data table stored in this table, null for other tables.
        /// </summary>
        public long? TableId { get; set; }

        public string TableName { get; set; }

        public string SchemaName { get; set; }

        public string DatabaseName { get; set; }

        /// <summary>
        /// The name used in SQL, already encoded for the dialect (e.g. [db].[schema].[table]).
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// True when the table need not exist yet in the data source: reading it before it
        /// exists gives an empty result instead of an error.
        /// </summary>
        public bool CanBeAccessedWithoutTableInDataSource { get; set; }

        public override string ToString() => FullName ?? TableName;
    }
}
