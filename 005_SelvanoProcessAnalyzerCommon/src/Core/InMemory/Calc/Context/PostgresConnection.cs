using Npgsql;
using Selvano.Utils;
using Selvano.Utils.Calc.Context;
using System;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	/// <summary>
	/// PostgreSQL variant that reuses the Redshift connection logic but opens Npgsql connections.
	/// </summary>
	public class PostgresConnection : RedshiftConnection
	{
		public PostgresConnection(IDictionary<string, string> parameters, Func<long, string, string> getSecureValueFunc, string defaultConnectionString, DataSourceConfiguration sourceConfiguration, DistributedSqlConnection.IUserContext context, DistributedSqlConnection.IDataTableConnectionProvider dataTableConnectionProvider, long? projectId)
			: base(parameters, getSecureValueFunc, defaultConnectionString, sourceConfiguration, context, dataTableConnectionProvider, projectId)
		{
		}

		/// <summary>
		/// The beginTransaction flag is ignored; the operation has an open connection and no
		/// transaction.
		/// </summary>
		public override DbOperation BeginDbOperation(bool beginTransaction)
		{
			var conn = new NpgsqlConnection(GetDataSourceConnectionString(true));
			conn.Open();
			return new DbOperation(conn, null);
		}
	}
}
