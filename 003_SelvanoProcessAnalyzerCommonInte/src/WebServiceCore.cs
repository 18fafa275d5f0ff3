using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;
using TServerIntegrationTable = Selvano.ProcessAnalyzer.Service.Client.IntegrationServiceReference.IntegrationTable;
using TServerSimpleDataTable = Selvano.ProcessAnalyzer.Service.Client.IntegrationServiceReference.SimpleDataTable;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
    /// <summary>
    /// WebService implementation of the integration core. All methods throw an exception in case of failure.
    /// </summary>
    [DataContractAttribute(Namespace = "http://www.vendor.example/ns/")]
    public class WebServiceCore : IIntegrationCore
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public WebServiceCore(IWebServiceCore mainCore)
        {
            // Every service call goes through this core's wrapper, which supplies the connection
            // and session id.
            this.mainCore = mainCore;
        }

        #endregion

        #region Methods

        #region IIntegrationCore Members

        /// <summary>
        /// Get integration tables by ids
        /// </summary>
        public IEnumerable<IntegrationTable> GetIntegrationTables(IEnumerable<long> integrationTableIds, IDictionary<string, string> parameters = null,
            Func<IEnumerable<long>> getProjectIdsFunc = null)
        {
            // A null id list is passed through as null rather than an empty array, so the server
            // decides what null means; an empty sequence becomes an empty array.
            var r = mainCore.TopLevelServiceCallWrapper(parameters,
                (connection, p) =>
                    connection.IntegrationClient.GetIntegrationTables(connection.ServerSessionId,
                        integrationTableIds == null ? null : integrationTableIds.ToArray(), p));

            // The result is materialized with ToList so the service response is converted once;
            // callers enumerating it repeatedly never redo the conversion. getProjectIdsFunc is
            // accepted but not used by this implementation.
            return r.Select(table => IntegrationTable.CreateFromServiceObject(table)).ToList();
        }

        /// <summary>
        /// Import rows to the integration table
        /// </summary>
        /// <param name="projectId">Project id</param>
        /// <param name="tableName">Data table name. If the table does not exist, it is created</param>
        /// <param name="rows">Rows to import</param>
        /// <returns>Id of the integration table</returns>
        public long ImportRows(long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null)
        {
            // The rows are forwarded as given. Any failure inside the wrapper surfaces as an
            // exception, and the returned value is the integration table id.
            var r = mainCore.TopLevelServiceCallWrapper(parameters,
                (connection, p) => connection.IntegrationClient.ImportRows(connection.ServerSessionId, projectId,
                    tableName, rows, p));

            return r;
        }

        /// <summary>
        /// Validate database quotas
        /// </summary>
        /// <param name="quotas"></param>
        public void ValidateDatabaseQuotas(DatabaseQuotaDefinitions quotas)
        {
        }

        /// <summary>
        /// Delete integration tables by their ids
        /// </summary>
        /// <param name="tableIds">Integration table ids</param>
        public void DeleteDataTables(IEnumerable<long> tableIds, IDictionary<string, string> parameters = null)
        {
            // The wrapper needs a return value, so the delegate returns true, which is discarded.
            // tableIds must not be null, because ToArray is called on it directly.
            mainCore.TopLevelServiceCallWrapper(parameters,
                (connection, p) => { connection.IntegrationClient.DeleteDataTables(connection.ServerSessionId, tableIds.ToArray(), p); return true; });
        }

        #endregion

        #endregion

        #region Member Variables

        private readonly IWebServiceCore mainCore;

        #endregion
    }
}
