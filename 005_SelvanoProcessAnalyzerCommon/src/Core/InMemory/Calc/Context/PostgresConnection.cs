/*
 * Runs calculations against PostgreSQL by reusing the Redshift connection and dialect, overriding
 * only the dialect object, table creation, truncation, column discovery and the opening of the
 * physical connection. GetSupportedSqlDialect hands out a single shared nested dialect, and that
 * dialect's column lookup runs on the DbOperation objects produced by BeginDbOperation, which
 * opens an Npgsql connection.
 */
using Npgsql;
using Selvano.Utils;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Dialect;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	public class PostgresConnection : RedshiftConnection
	{
		public PostgresConnection(IDictionary<string, string> parameters, Func<long, string, string> getSecureValueFunc, string defaultConnectionString, DataSourceConfiguration sourceConfiguration, DistributedSqlConnection.IUserContext context, DistributedSqlConnection.IDataTableConnectionProvider dataTableConnectionProvider, long? projectId)
			: base(parameters, getSecureValueFunc, defaultConnectionString, sourceConfiguration, context, dataTableConnectionProvider, projectId)
		{
		}

		/// <summary>
		/// MakeCopy builds its copy through this constructor, so the copy is again a
		/// PostgresConnection with the same overrides.
		/// </summary>
		protected PostgresConnection(PostgresConnection other) : base(other)
		{
		}

		protected override SqlDialect GetSupportedSqlDialect() => PostgresSqlDialect.Instance;

		public override DistributedSqlConnection MakeCopy() => new PostgresConnection(this);

		/// <summary>
		/// PostgreSQL has no "create or replace table": a table that is replaced is dropped first.
		/// </summary>
		protected override IEnumerable<string> GetTableCreationSql(DataSourceTableReference tableRef,
			ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columns, bool temporary = false, bool replaceIfExists = true)
		{
			// The drop statement is yielded first, and the base is then asked for creation
			// statements with replaceIfExists false, so the statements come out in the order drop,
			// then create.
			if (replaceIfExists)
				yield return SupportedSqlDialect.GetTableDropQuery(tableRef);
			foreach (var sql in base.GetTableCreationSql(tableRef, columns, temporary, false))
				yield return sql;
		}

		/// <summary>
		/// PostgreSQL's truncate has no "if exists" (the table is there when this runs).
		/// </summary>
		protected override string GetTruncateTableQuery(DataSourceTableReference tableRef) => $"truncate table {tableRef.FullName}";

		/// <summary>
		/// The Redshift dialect, reading the columns of a table from PostgreSQL's information schema
		/// (Redshift's pg_table_def is not there).
		/// </summary>
		private sealed class PostgresSqlDialect : RedshiftSqlDialect
		{
			/// <summary>
			/// The new modifier hides the Redshift Instance, so this class's static property
			/// returns one shared PostgreSQL dialect object.
			/// </summary>
			public static new PostgresSqlDialect Instance { get; } = new PostgresSqlDialect();

			public override IList<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnDataTypesFromExternalSystem(DbOperation operation, DataSourceTableReference tableRef)
			{
				// The query filters on table name alone and orders by ordinal_position, so the
				// returned list follows the table's column order.
				var command = operation.CreateCommand("select column_name, data_type from information_schema.columns where table_name = @tableName order by ordinal_position");
				var parameter = command.CreateParameter();
				parameter.ParameterName = "tableName";
				parameter.Value = tableRef.TableName;
				command.Parameters.Add(parameter);
				using var reader = command.ExecuteReader();
				var columns = new List<KeyValuePair<string, ColumnDataTypeConfiguration>>();
				while (reader.Read())
				{
					var type = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture);
					// Example: "numeric" maps to Float and "timestamp with time zone" maps to
					// DateTime, while any type not listed, such as "character varying" or "date",
					// falls to String; the raw type text is kept as nativeTypeName in every case.
					var columnDataType = type switch
					{
						"smallint" or "integer" or "bigint" => ColumnDataType.Integer,
						"real" or "double precision" or "numeric" => ColumnDataType.Float,
						"boolean" => ColumnDataType.Boolean,
						"timestamp without time zone" or "timestamp with time zone" => ColumnDataType.DateTime,
						_ => ColumnDataType.String
					};
					columns.Add(new KeyValuePair<string, ColumnDataTypeConfiguration>(reader.GetString(0), new ColumnDataTypeConfiguration(columnDataType, nativeTypeName: type)));
				}
				return columns;
			}
		}

		public override DbOperation BeginDbOperation(bool beginTransaction)
		{
			// The connection is opened before it is handed over, and the DbOperation receives it
			// with null as its second argument.
			var conn = new NpgsqlConnection(GetDataSourceConnectionString(true));
			conn.Open();
			return new DbOperation(conn, null);
		}
	}
}
