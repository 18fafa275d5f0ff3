using System;
using System.Collections.Generic;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
	/// <summary>
	/// Integration core interface: all methods throw an exception in case of failure.
	/// </summary>
	public interface IIntegrationCore
	{
		/// <summary>
		/// Get integration tables by ids
		/// </summary>
		/// <param name="integrationTableIds">Data table ids</param>
		/// <param name="parameters"></param>
		/// <param name="getProjectIdsFunc">If not null, the delegate is called to get the project ids of the returned data tables. 
		/// This is in order to not resend the project ids over web service.</param>
		/// <returns></returns>
		IEnumerable<IntegrationTable> GetIntegrationTables(IEnumerable<long> integrationTableIds,
			IDictionary<string, string> parameters = null, Func<IEnumerable<long>> getProjectIdsFunc = null);

		/// <summary>
		/// Import rows to the integration table
		/// </summary>
		/// <param name="projectId">Project id</param>
		/// <param name="tableName">Data table name. If the table does not exist, it is created</param>
		/// <param name="rows">Rows to import</param>
		/// <returns>Id of the integration table</returns>
		long ImportRows(long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null);

		/// <summary>
		/// Validate database quotas
		/// </summary>
		/// <param name="quotas"></param>
		void ValidateDatabaseQuotas(DatabaseQuotaDefinitions quotas);

		/// <summary>
		/// Delete integration tables by their ids
		/// </summary>
		/// <param name="tableIds">Integration table ids</param>
		void DeleteDataTables(IEnumerable<long> tableIds, IDictionary<string, string> parameters = null);
	}
}
