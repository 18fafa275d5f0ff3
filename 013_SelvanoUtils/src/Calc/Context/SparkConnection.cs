/*
 * Spark form of the distributed SQL connection, which supplies the Spark SQL dialect. When no
 * data-source configuration is passed, the constructor builds a Spark one from the raw parameters.
 * MakeCopy goes through the protected copy constructor, so a copy keeps the Spark type.
 */
#nullable enable

namespace Selvano.Utils.Calc.Context
{
	public class SparkConnection : DistributedSqlConnection
	{
		protected override Dialect.SqlDialect GetSupportedSqlDialect()
		{
			return Dialect.SparkSqlDialect.Instance;
		}

		public SparkConnection(
			IDictionary<string, string> parameters,
			Func<long, string, string> getSecureValueFunc,
			string defaultConnectionString,
			DataSourceConfiguration? sourceConfiguration,
			IUserContext? context,
			IDataTableConnectionProvider? dataTableConnectionProvider,
			long? projectId) : base(
				getSecureValueFunc,
				defaultConnectionString,
				sourceConfiguration ?? new DataSourceConfiguration(DataSourceTypeType.Spark, parameters),
				context,
				dataTableConnectionProvider,
				projectId)
		{
		}

		protected SparkConnection(SparkConnection other) : base(other)
		{ 
		}

		public override DistributedSqlConnection MakeCopy()
		{
			return new SparkConnection(this);
		}

	}
}
