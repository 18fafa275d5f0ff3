/*
 * SQL Server connection whose tables use the "PA_INTEGRATION_DATA_" prefix and which connects with
 * the core's own connection string, not one from the data source configuration. The protected copy
 * constructor backs MakeCopy, which returns a new instance of this same type.
 */
using Selvano.Utils;
using Selvano.Utils.Calc.Context;
using static Selvano.Utils.Calc.Context.DistributedSqlConnection;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    public class DataTableSqlConnection : SqlServerConnection
    {
        public DataTableSqlConnection(InMemoryCore core, DataSourceConfiguration sourceConfiguration, IUserContext context, long? projectId) 
            : base(core, sourceConfiguration, context, core, projectId, null)
        {
        }

        protected DataTableSqlConnection(
            DataTableSqlConnection other) : base(other)
        {            
        }

        public override string GetDatabaseTableNamePrefix() => "PA_INTEGRATION_DATA_";

        public override string GetDataSourceConnectionString(bool forConnection = false) => Core.ConnectionString;

        public override DistributedSqlConnection MakeCopy() => new DataTableSqlConnection(this);
    }
}
