/*
 * Supplies the Spark SQL dialect to the shared distributed SQL connection logic. When no source
 * configuration is passed, the constructor builds a Spark data table configuration from the
 * connection parameters.
 */
using System;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Spark database connection.
    /// </summary>
    public class SparkConnection : DistributedSqlConnection
    {
        #region Public methods

        /// <inheritdoc />
        protected override global::Selvano.Utils.Calc.Dialect.SqlDialect GetSupportedSqlDialect()
        {
            // Every Spark connection returns the same shared dialect instance rather than creating
            // its own.
            return global::Selvano.Utils.Calc.Dialect.SparkSqlDialect.Instance;
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public SparkConnection(IDictionary<string, string> parameters,
            Func<long, string, string> getSecureValueFunc, string defaultConnectionString,
            DataTableConfiguration sourceConfiguration,
            string databaseId, long projectId) :
            base(parameters, getSecureValueFunc, defaultConnectionString,
                sourceConfiguration ?? new DataTableConfiguration(DataSourceTypeType.Spark, parameters),
                databaseId, projectId)
        {
            
        }
        #endregion
    }
}
