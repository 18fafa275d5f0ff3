using SapNwRfc;

namespace Selvano.Utils.Integration
{
    /// <summary>
    /// Output of RFC_READ_TABLE: DATA holds the raw rows, and FIELDS gives each column's offset and
    /// length within them.
    /// </summary>
    public class FunctionResult
    {
        [SapName("DATA")]
        public SapColumn[] Data { get; set; }

        [SapName("FIELDS")]
        public PField[] Fields { get; set; }
    }

    /// <summary>
    /// Represents a result row.
    /// With column name WA
    /// This defines the structure for one column of the data to be returned.
    /// </summary>
    public class SapColumn
    {
        /// <summary>
        /// Gets or sets the column name in DATA.
        /// </summary>
        [SapName("WA")]
        public string Wa { get; set; }
    }
}
