namespace Selvano.ProcessAnalyzer.Common.Integration
{
	/// <summary>
	/// Common integration constants
	/// </summary>
	public static class Constants
	{
		#region Constants

		/// <summary>
		/// Integration name parameter
		/// </summary>
		public const string PARAMETER_INTEGRATION_NAME = "IntegrationName";

		/// <summary>
		/// Integration id parameter
		/// </summary>
		public const string PARAMETER_INTEGRATION_ID = "IntegrationId";

		/// <summary>
		/// Data table name parameter
		/// </summary>
		public const string PARAMETER_INTEGRATION_TABLE_NAME = "DataTableName";

		/// <summary>
		/// Default name for the created integration 
		/// </summary>
		public const string DEFAULT_INTEGRATION_TABLE_NAME = "DataTable";

		/// <summary>
		/// Default name template for the created integration. Format parameters are current date and time.
		/// </summary>
		public const string DEFAULT_INTEGRATION_NAME_TEMPLATE = "Integration {0}";

		/// <summary>
		/// Date time format for the generated integration name
		/// </summary>
		public const string DEFAULT_INTEGRATION_NAME_DATE_TIME_FORMAT = "yyyy'-'MM'-'dd' 'HH':'mm':'ss";

		/// <summary>
		/// Integration database table name.
		/// </summary>
		public const string INTEGRATION_TABLE_TABLE = "PA_INTEGRATION_TABLE";

		/// <summary>
		/// Template for data table names. Format parameter is data table id.
		/// </summary>
		public const string INTEGRATION_DATA_TABLE_NAME_TEMPLATE = "PA_INTEGRATION_DATA_{0}";

		/// <summary>
		/// Data table column name limitation
		/// </summary>
		public const int DATA_TABLE_COLUMN_MAX = 300;

		/// <summary>
		/// View type for the integration views
		/// </summary>
		public const string DATATABLES_ANALYSIS_VIEW_TYPE = "Data Table Report";

		/// <summary>
		/// Parameter for getting the logs for the integration
		/// </summary>
		public const string GET_INTEGRATION_TABLES_PARAMETER_INCLUDE_LOGS = "IncludeLogs";

		#endregion
	}
}
