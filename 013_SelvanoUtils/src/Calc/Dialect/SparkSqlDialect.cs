/*
 * Adapts SQL generation and schema discovery to Spark SQL. Date-part functions map to Spark
 * built-ins, row limits become a trailing limit clause, labels are backtick-quoted, and list
 * aggregation is built from collect_list. Column types are mapped in both directions: internal
 * types to Spark type names, and "desc" output back to internal types. A query's columns are found
 * by wrapping it in a temporary view, describing that view and then dropping it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Dialect
{
    public class SparkSqlDialect : SqlDialect
    {
	    public static SparkSqlDialect Instance { get; } = new SparkSqlDialect();

	    protected override string GetDialectName()
        {
            return "SparkSql";
        }

        /// <summary>
        /// Only these six date parts are handled here, with "day" becoming dayofmonth. Any other
        /// name falls through to the base dialect. {0} in the template stands for the function's
        /// argument.
        /// </summary>
        public override bool AppendFunction(SqlSerializationVisitor visitor, string functionName, Domain.Function function, out string template)
        {
            switch (functionName)
            {
                case "second":
                    template = "second({0})";
                    return true;
                case "minute":
                    template = "minute({0})";
                    return true;
                case "hour":
                    template = "hour({0})";
                    return true;
                case "day":
                    template = "dayofmonth({0})";
                    return true;
                case "month":
                    template = "month({0})";
                    return true;
                case "year":
                    template = "year({0})";
                    return true;
            }
            return base.AppendFunction(visitor, functionName, function, out template);
        }

        public override void ApplyLimits(long? skip, long? take, bool isOrdered, out string topPart, out string limitPart)
        {
            // Any skip value throws, even zero, because no offset clause is produced.
            if (skip.HasValue)
            {
                throw new CalculationException("Skip function not supported for Spark database");
            }

            if (take.HasValue)
            {
                topPart = "";
                // topPart is always empty and isOrdered is ignored; for example, take 10 appends
                // "\r\nlimit 10" to the query.
                limitPart = $"\r\nlimit {take}";
            }
            else
            {
                topPart = "";
                limitPart = "";
            }

        }

        public override string EncodeColumnLabel(string label)
        {
            // Embedded backticks are doubled, so a`b becomes `a``b`.
            return "`" + label.Replace("`", "``") + "`";
        }

        public override string GetListAggregationTemplate(ICollection<string>? orderColumns, string separator, bool isDistinct, bool useArrayAggregation)
        {
            if (useArrayAggregation)
            {
                throw UnsupportedOperation.Make($"Array aggregation function is not supported in {Name} SQL dialect");
            }
            if (orderColumns is { Count: > 0 })
            {
	            // Each value {0} is paired with its sort key {1} in a struct whose first field is
	            // k, so sort_array orders by key; transform then keeps only the values before
	            // joining. Only the count of orderColumns is checked, and a single key placeholder
	            // is emitted. Doubled braces survive interpolation as {0} and {1} for later
	            // formatting.
	            return $"concat_ws('{separator}', transform(sort_array(collect_list(named_struct('k', {{1}}, 'v', {{0}}))), x -> x.v))";
            }
            else
            {
                return $"concat_ws('{separator}', collect_list({{0}}))";
            }
        }

		public override string GetColumnTypeAsString(ColumnDataTypeConfiguration type)
		{
			// A null configuration or a null TypeInPa falls back to DefaultColumnDataType.
			// Unlisted types map to string.
			var paType = type?.TypeInPa ?? DefaultColumnDataType;
			switch (paType)
			{
				case ColumnDataType.Integer:
					return "bigint";
				case ColumnDataType.Boolean:
					return "boolean";
				case ColumnDataType.Float:
					return "float";
				case ColumnDataType.DateTime:
					return "timestamp";
				case ColumnDataType.Duration:
					return "bigint";
				default:
					return "string";
			}
		}

		public override ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnsForQuery(DbOperation operation, string query)
		{
			var tableName = Functions.GetVariableName("view");
			operation.ExecuteNonQuery($"create temporary view {this.EncodeTableName(tableName)} as ({query})");
			var columnTypes = this.GetColumnDataTypesFromExternalSystem(operation, new DataSourceTableReference { TableName = tableName });
			// The column list is already built when the view is dropped.
			operation.ExecuteNonQuery($"drop view {this.EncodeTableName(tableName)}");
			return columnTypes;
		}

		public override IList<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnDataTypesFromExternalSystem(DbOperation operation, DataSourceTableReference tableRef)
		{
			return operation.ExecuteReader("desc " + this.EncodeTableName(tableRef.TableName), reader =>
			{
				var result = new List<KeyValuePair<string, ColumnDataTypeConfiguration>>();
				// Requires the describe result to expose col_name and data_type columns.
				var nameOrdinal = reader.GetOrdinal("col_name");
				var typeOrdinal = reader.GetOrdinal("data_type");
				while (reader.Read())
				{
					var name = Convert.ToString(reader.GetValue(nameOrdinal), CultureInfo.InvariantCulture);
					// Lowercasing makes the match case-insensitive. A parameterised type such as
					// decimal(10,2) hits the default case and becomes String, but keeps its text
					// as the source type.
					var sourceType = Convert.ToString(reader.GetValue(typeOrdinal), CultureInfo.InvariantCulture)?.ToLower();
					// Rows with a null or empty type are skipped and add no column.
					if (!string.IsNullOrEmpty(sourceType))
					{
						ColumnDataType type;
						switch(sourceType)
						{
							case "int":
							case "bigint":
								type = ColumnDataType.Integer;
								break;
							case "float":
							case "double":
								type = ColumnDataType.Float;
								break;
							case "boolean":
								type = ColumnDataType.Boolean;
								break;
							case "timestamp":
								type = ColumnDataType.DateTime;
								break;
							default:
								type = ColumnDataType.String;
								break;
						}
						result.Add(new KeyValuePair<string, ColumnDataTypeConfiguration>(name, new ColumnDataTypeConfiguration(type, sourceType)));
					}
				}
				return result;
			});
		}
	}
}
