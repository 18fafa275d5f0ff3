using SapNwRfc;
using System;

namespace Selvano.Utils.Integration
{
    /// <summary>
    /// Input parameters for RFC_READ_TABLE.
    /// </summary>
    public class ReadTableParameters
    {
        /// <summary>
        /// Gets or sets the target SAP table, such as T001 or T100.
        /// </summary>
        [SapName("QUERY_TABLE")]
        public string QueryTable { get; set; }

        /// <summary>
        /// Gets or sets the separator to be used in between fields in the DATA result. If no delimiter is provided, the columns of the single row are concatenated to one DATA row without any separator.
        /// </summary>
        [SapName("DELIMITER")]
        public string Delimiter { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether only the structure of the target table should be retrieved. If true is provided, zero data records are returned from SAP
        /// </summary>
        [SapName("NO_DATA")]
        public string NoData { get; set; }

        /// <summary>
        /// Gets or sets the number of rows to be read from the SAP table.
        /// </summary>
        [SapName("ROWCOUNT")]
        public int RowCount { get; set; }

        /// <summary>
        /// Gets or sets the number of rows at the beginning of the single-record result that shall be skipped.
        /// </summary>
        [SapName("ROWSKIPS")]
        public int RowSkips { get; set; }

        /// <summary>
        /// Gets or sets the set of fields to be read from the SAP table.
        /// Each element in the list contains a field name.
        /// </summary>
        [SapName("FIELDS")]
        public SField[] Fields { get; set; }

        /// <summary>
        /// Gets or sets the option table for the query to be executed.
        /// </summary>
        [SapName("OPTIONS")]
        public Option[] Options { get; set; }
    }

    /// <summary>
    /// Defines the structure of the FIELDS input parameter.
    /// </summary>
    public class SField
    {
        /// <summary>
        /// Gets or sets the field name in FIELDS.
        /// </summary>
        [SapName("FIELDNAME")]
        public string FieldName { get; set; }
    }

    /// <summary>
    /// Represents a FIELDS data row with properties to describe the DATA.
    /// This defines the structure for one field name with the position (offset) and length in the target table.
    /// </summary>
    public class PField
    {
        /// <summary>
        /// Gets or sets the field name in FIELDS.
        /// </summary>
        [SapName("FIELDNAME")]
        public string FieldName { get; set; }

        /// <summary>
        /// Gets or sets the "cursor" into the row of the target table.
        /// </summary>
        [SapName("OFFSET")]
        public int Offset { get; set; }

        /// <summary>
        /// Gets or sets the field length to be read from WA in the target table.
        /// </summary>
        [SapName("LENGTH")]
        public int Length { get; set; }

        /// <summary>
        /// Gets or sets the internal data type.
        /// </summary>
        [SapName("TYPE")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the field description in FIELDS.
        /// </summary>
        [SapName("FIELDTEXT")]
        public string FieldText { get; set; }
    }

    /// <summary>
    /// Defines the structure of the OPTIONS input parameter.
    /// </summary>
    public class Option
    {
        /// <summary>
        /// Gets or sets the option text in OPTIONS.
        /// </summary>
        [SapName("TEXT")]
        public string Text { get; set; }
    }
}
