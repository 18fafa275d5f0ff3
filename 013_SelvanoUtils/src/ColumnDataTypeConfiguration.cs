using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Selvano.Utils
{
    /// <summary>
    /// Type of a column: its type in PA, its type in the data source and, for a calculated column,
    /// the expression giving its value. A null TypeInPa means not yet known.
    /// </summary>
    public class ColumnDataTypeConfiguration
    {
        public static ColumnDataTypeConfiguration String => new ColumnDataTypeConfiguration(ColumnDataType.String);
        public static ColumnDataTypeConfiguration Integer => new ColumnDataTypeConfiguration(ColumnDataType.Integer);
        public static ColumnDataTypeConfiguration Float => new ColumnDataTypeConfiguration(ColumnDataType.Float);
        public static ColumnDataTypeConfiguration DateTime => new ColumnDataTypeConfiguration(ColumnDataType.DateTime);

        public ColumnDataTypeConfiguration()
        {
        }

        public ColumnDataTypeConfiguration(ColumnDataType? typeInPa, string nativeTypeName = null)
        {
            TypeInPa = typeInPa;
            TypeInDataSource = nativeTypeName;
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public ColumnDataType? TypeInPa { get; set; }

        public string TypeInDataSource { get; set; }

        public string ValueExpression { get; set; }

        /// <summary>
        /// The type in PA.
        /// </summary>
        [JsonIgnore]
        public ColumnDataType? DataType
        {
            get => TypeInPa;
            set => TypeInPa = value;
        }

        public ColumnDataTypeConfiguration Clone()
        {
            return (ColumnDataTypeConfiguration)MemberwiseClone();
        }

        public override string ToString()
        {
            return TypeInPa + (TypeInDataSource != null ? " (" + TypeInDataSource + ")" : "");
        }
    }
}
