using Selvano.Utils;
using System;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
    /// <summary>
    /// Constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Integration name.
        /// </summary>
        public const string PARAMETER_INTEGRATION_NAME = "IntegrationName";

        /// <summary>
        /// Integration id.
        /// </summary>
        public const string PARAMETER_INTEGRATION_ID = "IntegrationId";

        /// <summary>
        /// Integration table name.
        /// </summary>
        public const string PARAMETER_INTEGRATION_TABLE_NAME = "DataTableName";

        /// <summary>
        /// Default table name.
        /// </summary>
        public const string DEFAULT_INTEGRATION_TABLE_NAME = "DataTable";

        /// <summary>
        /// Default integration name template, formatted with integration date and time.
        /// </summary>
        public const string DEFAULT_INTEGRATION_NAME_TEMPLATE = "Integration {0}";

        /// <summary>
        /// Default integration name date time format.
        /// </summary>
        public const string DEFAULT_INTEGRATION_NAME_DATE_TIME_FORMAT = "yyyy'-'MM'-'dd' 'HH':'mm':'ss";

        /// <summary>
        /// Integration table table name.
        /// </summary>
        public const string INTEGRATION_TABLE_TABLE = "PA_INTEGRATION_TABLE";

        /// <summary>
        /// Data table name template, formatted with table id.
        /// </summary>
        public const string INTEGRATION_DATA_TABLE_NAME_TEMPLATE = "PA_INTEGRATION_DATA_{0}";

        /// <summary>
        /// Maximum count of columns for data tables.
        /// </summary>
        public const int DATA_TABLE_COLUMN_MAX = 300;

        /// <summary>
        /// Data tables analysis view type.
        /// </summary>
        public const string DATATABLES_ANALYSIS_VIEW_TYPE = "Data Table Report";

        /// <summary>
        /// Parameter for includint ETL run logs in "Get Integration tables" command.
        /// </summary>
        public const string GET_INTEGRATION_TABLES_PARAMETER_INCLUDE_LOGS = "IncludeLogs";
    }

    /// <summary>
    /// Core handling for SQL implementations.
    /// </summary>
    public interface IIntegrationCore
    {
        /// <summary>
        /// Gets integration tables.
        /// </summary>
        IEnumerable<IntegrationTable> GetIntegrationTables(IEnumerable<long> integrationTableIds, IDictionary<string, string> parameters = null, Func<IEnumerable<long>> getProjectIdsFunc = null);

        /// <summary>
        /// Imports rows.
        /// </summary>
        long ImportRows(long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Validates database quotas.
        /// </summary>
        void ValidateDatabaseQuotas(DatabaseQuotaDefinitions quotas);

        /// <summary>
        /// Deletes data tables.
        /// </summary>
        void DeleteDataTables(IEnumerable<long> tableIds, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Gets the number of rows in the table.
        /// </summary>
        /// <param name="tableId"></param>
        /// <returns></returns>
        long GetNumRowsInTable(long tableId);
    }
}
