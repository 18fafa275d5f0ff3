using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Service.Api.Integration;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service
{
	/// <summary>
	/// Service for data integration: fetching integration tables, importing rows into data tables
	/// and deleting data tables.
	/// </summary>
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	[ServiceBehavior(Name = "QPRPAIntegrationService", Namespace = "http://www.processanalyzer.example/ns/", ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.PerCall, AddressFilterMode = AddressFilterMode.Any)]
	public class IntegrationService : GenericService, IIntegrationService
	{
        /// <summary>
        /// Get Integration tables from provided DB.
        /// </summary>
        /// <param name="sessionId">SessionID for connection.</param>
        /// <param name="integrationTableIds">List of integration tableIds to fetch.</param>
        /// <param name="parameters">Additional parameters needed for the integration. The parameters related to the used database mount</param>
        /// <returns>List of tables with content.</returns>
        public IEnumerable<IntegrationTable> GetIntegrationTables(string sessionId, IEnumerable<long> integrationTableIds, IDictionary<string, string> parameters = null)
        {
            // Arguments are evaluated left to right, so ValidateSession runs before the parameters
            // are copied. The fetch itself runs only inside the lambda.
            return ProcessReplayableCoreInterfaceCall(p => CoreInterface.Instance.Integration.GetIntegrationTables(integrationTableIds, p), ValidateSession(sessionId), ExtensionMethods.CopyTo(integrationTableIds, "integrationTableIds", Functions.GetSafeParameters(parameters)));
        }
        /// <summary>
        /// Imports given SimpleDataTable to given target table.
        /// </summary>
        /// <param name="sessionId">SessionID for connection.</param>
        /// <param name="projectId">Destination projectId.</param>
        /// <param name="tableName">Name of the new imported table in the destination database. If the given name is used in the mount, the table will be replaced.</param>
        /// <param name="rows">Input data table.</param>
        /// <param name="parameters">Dictionary with parameters to be used to do the import. For example the information is it layout or Event mode.</param>
        /// <returns>Created table ID, or 0 if no data table was created.</returns>
        public long ImportRows(string sessionId, long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null)
        {
            // The table name check sits inside the lambda, so it runs after ValidateSession has
            // already been called.
            return ProcessReplayableCoreInterfaceCall(p =>
            {
                // Invariant culture keeps the id as plain digits whatever the server culture is.
                // The indexer overwrites any existing entry with the same key.
                p["ProjectId"] = projectId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Null and empty names are rejected, but a name made only of spaces passes this
                // check.
                if (string.IsNullOrEmpty(tableName))
                    throw UnsupportedOperation.Make($"Invalid TableName '{tableName ?? "<null>"}' was given as parameter.");
                p["DataTableName"] = tableName;
                // The enum is sent as its integer value, not its name.
                p["ImportMode"] = ((int)ImportMode.ToTable).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A null DataTableId becomes 0, the documented result when no data table was
                // created.
                return CoreInterface.Instance.Import(rows, p).DataTableId ?? 0;
            }, ValidateSession(sessionId), ExtensionMethods.CopyTo(projectId, "projectId", ExtensionMethods.CopyTo(tableName, "tableName", Functions.GetSafeParameters(parameters))));
        }
        /// <summary>
        /// Delete mounted data tables from the DB
        /// </summary>
        /// <param name="sessionId">SessionID for connection.</param>
        /// <param name="tableIds">List of data tables in database to delete.</param>
        /// <param name="parameters">Additional parameters needed for the integration.</param>
        public void DeleteDataTables(string sessionId, IEnumerable<long> tableIds, IDictionary<string, string> parameters = null)
        {
            // As in the other calls, ValidateSession runs before tableIds are copied into the
            // parameters.
            ProcessReplayableCoreInterfaceCall(p =>
            {
                CoreInterface.Instance.Integration.DeleteDataTables(tableIds, p);
            }, ValidateSession(sessionId), ExtensionMethods.CopyTo(tableIds, "TableIds", Functions.GetSafeParameters(parameters)));
        }
    }
}
