using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// The core is the user context and the data table connection provider of the distributed SQL
    /// connections it creates (PaContextFactoryFor*, DataTableSqlConnection).
    /// </summary>
    public partial class InMemoryCore : DistributedSqlConnection.IUserContext, DistributedSqlConnection.IDataTableConnectionProvider
    {
        public string DatabaseIdStringForExternalSystems => DatabaseId.ToString("N");

        public bool TryRestoreCacheTable(DistributedSqlConnection connection, string tableName, bool force) =>
            ModelFilterCache.TryRestoreCacheTable(connection, tableName, force);

        public string GetCacheTableNamePrefix(long? modelId = null, string hashValue = null) =>
            ModelFilterCache.GetCacheTableNamePrefix(modelId, hashValue);

        /// <summary>
        /// The prefix of the names of the database objects of a type this server creates, e.g. PA_CACHE.
        /// </summary>
        public string GetTypedDatabaseObjectNamePrefix(string objectType) => "PA_" + objectType.ToUpperInvariant();

        public object GetSession() => SessionManager.CurrentSession;

        public void SetSessionForChildThread(object session) =>
            SessionManager.SetSessionForChildThread((Session.Session)session);

        /// <summary>
        /// The key the data source configuration names, otherwise the one the project's
        /// configuration gives for the dialect.
        /// </summary>
        public string GetConnectionStringKey(DataSourceTypeType dialect, long? projectId, DataSourceConfiguration configuration)
        {
            if (!string.IsNullOrEmpty(configuration?.OdbcConnectionStringKey) || projectId == null)
                return configuration?.OdbcConnectionStringKey;

            var configurationJson = PaContext.OperationWrapper(this, dbContext =>
                dbContext.Projects.Where(project => project.Id == projectId).Select(project => project.ConfigurationJson).FirstOrDefault());
            var keys = string.IsNullOrEmpty(configurationJson) ? null : JsonConvert.DeserializeObject<ProjectConfiguration>(configurationJson)?.ConnectionStringKeys;

            return dialect switch
            {
                DataSourceTypeType.Snowflake => keys?.Snowflake,
                DataSourceTypeType.SqlServer => keys?.SqlServer,
                _ => null
            };
        }
    }
}
