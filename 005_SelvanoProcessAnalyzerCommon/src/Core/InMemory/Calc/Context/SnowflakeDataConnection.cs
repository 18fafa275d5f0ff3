/*
 * Runs calculations against Snowflake through the Snowflake .NET client, inheriting all behaviour
 * from SnowflakeConnection except BeginDbOperation. That override opens a SnowflakeDbConnection
 * from the data-source connection string and wraps it, already open, in a DbOperation with null as
 * its second argument.
 */
using Selvano.Utils;
using System;
using System.Collections.Generic;
using Snowflake.Data.Client;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    public class SnowflakeDataConnection : SnowflakeConnection
    {
        public SnowflakeDataConnection(IDictionary<string, string> parameters, Func<long, string, string> getSecureValueFunc, string defaultConnectionString, DataSourceConfiguration sourceConfiguration, DistributedSqlConnection.IUserContext context, DistributedSqlConnection.IDataTableConnectionProvider dataTableConnectionProvider, long? projectId)
			: base(parameters, getSecureValueFunc, defaultConnectionString, sourceConfiguration, context, dataTableConnectionProvider, projectId)
        {
        }

        public override DbOperation BeginDbOperation(bool beginTransaction)
        {
            var connection = new SnowflakeDbConnection(GetDataSourceConnectionString(true));
            connection.Open();
            return new DbOperation(connection, null);
        }
    }
}
