using System.Data;
using System.Data.Common;

namespace Selvano.Utils.Calc.Dialect
{
    public abstract partial class SqlDialect
    {
        /// <summary>
        /// The columns a query returns, read from its result schema without reading rows: each
        /// column's type in PA from its .NET type (String when unknown) and its type in the data
        /// source.
        /// </summary>
        public virtual List<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnsFromSqlQuery(string query, DbConnection connection, int commandTimeout)
        {
            using var command = connection.CreateCommand();
            command.CommandText = query;
            command.CommandTimeout = commandTimeout;
            using var reader = command.ExecuteReader(CommandBehavior.SchemaOnly);
            var result = new List<KeyValuePair<string, ColumnDataTypeConfiguration>>();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var typeInPa = Functions.GetColumnTypeForObject(reader.GetFieldType(i)?.FullName);
                result.Add(new KeyValuePair<string, ColumnDataTypeConfiguration>(reader.GetName(i),
                    new ColumnDataTypeConfiguration(typeInPa is null or ColumnDataType.Undefined ? ColumnDataType.String : typeInPa, reader.GetDataTypeName(i))));
            }
            return result;
        }
    }
}
