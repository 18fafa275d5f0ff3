/*
 * Specialises the distributed SQL connection for Redshift. It supplies the Redshift dialect,
 * builds a default source configuration from the raw parameters when none is given, copies itself
 * through a protected copy constructor, and truncates tables inside a committed database
 * operation.
 */
using Selvano.Utils.Calc.Dialect;
using System;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Context
{
    public class RedshiftConnection : DistributedSqlConnection
    {
        protected override SqlDialect GetSupportedSqlDialect()
        {
            return RedshiftSqlDialect.Instance;
        }

        /// <summary>
        /// A null sourceConfiguration is replaced by a Redshift configuration built from
        /// parameters, so the base always receives one.
        /// </summary>
        public RedshiftConnection(IDictionary<string, string> parameters, Func<long, string, string> getSecureValueFunc, string defaultConnectionString, DataSourceConfiguration sourceConfiguration, IUserContext context, IDataTableConnectionProvider dataTableConnectionProvider, long? projectId)
            : base(getSecureValueFunc, defaultConnectionString, sourceConfiguration ?? new DataSourceConfiguration(DataSourceTypeType.Redshift, parameters), context, dataTableConnectionProvider, projectId) { }

        /// <summary>
        /// Used only by MakeCopy to duplicate the base connection state.
        /// </summary>
        protected RedshiftConnection(RedshiftConnection other) : base(other) { }

        /// <summary>
        /// Returns without executing or committing anything when the schema or table is absent, so
        /// truncating a missing table is a no-op.
        /// </summary>
        public override void TruncateTable(DataSourceTableReference tableRef)
        {
            using var dbOperation = BeginDbOperation(true);
            {
                // Check that the schema and the table exist
                if (!CheckIfTableExistsInExternalSystem(tableRef, dbOperation))
                {
                    return;
                }

                dbOperation.ExecuteNonQuery($"truncate table {tableRef.FullName}");

                // The truncate takes effect only on this commit, after the statement succeeds.
                dbOperation.Commit();
            }
        }

        public override DistributedSqlConnection MakeCopy()
        {
            return new RedshiftConnection(this);
        }
    }
}
