/*
 * Enumerates data source kinds, from local and manual sources to database and Spark backends.
 */
namespace Selvano.Utils
{
	public enum DataSourceTypeType
	{
		Local,
		Redshift,
		Snowflake,
		Spark,
		SqlServer,
		Default,
		Manual,
		SqlArguments,
		Table,
		Unspecified,
	}
}
