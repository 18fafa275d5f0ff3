/*
 * Describes where tabular data is read from: a source type, an ODBC connection string or the key
 * naming one, and optional database, schema and table names. The parameter constructor fills only
 * the type and the two ODBC fields. The copy constructor and Clone copy every field.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace Selvano.Utils
{
    public class DataSourceConfiguration
    {
        /// <summary>
        /// Serialized as the enum member's name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DataSourceTypeType Type;

        public string OdbcConnectionString;
        public string OdbcConnectionStringKey;
        public string TableName;
        public string SchemaName;
        public string DatabaseName;

        public DataSourceConfiguration()
        {
        }

        /// <summary>
        /// Parameters may be null. Absent keys leave the ODBC fields null.
        /// </summary>
        public DataSourceConfiguration(DataSourceTypeType dataSourceType, IDictionary<string, string> parameters = null)
        {
            Type = dataSourceType;
            OdbcConnectionStringKey = parameters.GetParameterValue("OdbcConnectionStringKey", null, true);
            OdbcConnectionString = parameters.GetParameterValue("OdbcConnectionString", null, true);
        }

        public DataSourceConfiguration(DataSourceConfiguration other)
        {
            Type = other.Type;
            OdbcConnectionString = other.OdbcConnectionString;
            OdbcConnectionStringKey = other.OdbcConnectionStringKey;
            TableName = other.TableName;
            SchemaName = other.SchemaName;
            DatabaseName = other.DatabaseName;
        }

        /// <summary>
        /// Virtual, so derived configurations can return copies of their own type.
        /// </summary>
        public virtual DataSourceConfiguration Clone()
        {
            return new DataSourceConfiguration(this);
        }
    }
}
