/*
 * Enumerates object kinds in a data source: table, view, data table or event log.
 */
namespace Selvano.Utils
{
	public enum DataSourceObjectTypeType
	{
		Table,
		View,
		DataTable,
		EventLog,
	}
}
