/*
 * Runs a SQL string against an external database over ODBC and returns the rows as a
 * SimpleDataTable. Process logs the query, gets the connection string from
 * GetOdbcConnectionString, opens the connection and then calls ReadChunk repeatedly. The
 * connection string comes from the constructor's parameter dictionary. It is taken from a
 * secure-value key resolved through the supplied function, or else from a literal parameter, or
 * else from the default string. Subclasses only supply the SqlDialect, whose Name appears in the
 * log entry and the error messages.
 */
using System;
using System.Collections.Generic;
using Selvano.Utils;
using System.Data.Odbc;

namespace Selvano.Utils.Calc
{
  public abstract class DistributedSqlConnection
  {
    /// <summary>
    /// Timeout for establishing external database connections such as Redshift and Spark (currently 24 hours)
    /// </summary>
    public const int EXTERNAL_SQL_CONNECTION_TIMEOUT = 24 * 3600;

    /// <summary>
    /// Timeout for executing queries on external database connections such as Redshift and Spark (currently 24 hours)
    /// </summary>
    public const int EXTERNAL_SQL_COMMAND_TIMEOUT = 24 * 3600;

    /// <summary>
    /// DBMS types that are used with DistributedSqlConnection.
    /// </summary>
    public enum ExternalDbmsType
    {
      Redshift,
      Spark,
      Snowflake
    }

    private readonly IDictionary<string, string> _parameters;
    private readonly Func<long, string, string> _getSecureValueFunc;
    private readonly string _defaultConnectionString;

    protected abstract SqlDialect GetSupportedSqlDialect();

    /// <summary>
    /// Calls the abstract method on every access rather than caching the dialect.
    /// </summary>
    public SqlDialect SupportedSqlDialect => GetSupportedSqlDialect();

    public DistributedSqlConnection(
      IDictionary<string, string> parameters,
      Func<long, string, string> getSecureValueFunc,
      string defaultConnectionString)
    {
      _parameters = parameters;
      _getSecureValueFunc = getSecureValueFunc;
      _defaultConnectionString = defaultConnectionString;
    }

    /// <summary>
    /// Run the given <paramref name="sqlQueryString"/> by the connected DBMS description and return a result set as a SimpleDataTable.
    /// <returns>SimpleDataTable</returns>
    /// </summary>
    public object Process(string sqlQueryString)
    {
      Log.WriteLogEntry("Running script in " + SupportedSqlDialect.Name + ": " + sqlQueryString, ErrorCode.EventComputerExternalSQL);
      using (OdbcConnection connection = new OdbcConnection(GetOdbcConnectionString()))
      {
        connection.ConnectionTimeout = EXTERNAL_SQL_CONNECTION_TIMEOUT;
        connection.Open();

        using (OdbcCommand command = connection.CreateCommand())
        {
          command.CommandText = sqlQueryString;
          command.CommandTimeout = EXTERNAL_SQL_COMMAND_TIMEOUT;
          // The using blocks dispose the reader, the command and the connection as the table is
          // returned, so every row has to be read inside the loop below.
          using (OdbcDataReader reader = command.ExecuteReader())
          {
            Dictionary<string, string> invalidNameReplacements = new Dictionary<string, string>();

            SimpleDataTable x = new SimpleDataTable(reader);
            // ReadChunk is called until it returns false, with
            // ProgressHelper.CheckOperationAborted run between the calls.
            while (x.ReadChunk(reader, 200000, invalidNameReplacements, false, null, 0, null, 0))
            {
              ProgressHelper.CheckOperationAborted();
            }

            return x;
          }
        }
      }
    }

    private string GetOdbcConnectionString()
    {
      string projectSecureValueKey = Functions.GetParameterValue(_parameters, "OdbcConnectionStringKey", null, true);
      string odbcConnectionString;
      // A non-empty OdbcConnectionStringKey takes precedence, so the literal OdbcConnectionString
      // and the default are not consulted, and ProjectId becomes mandatory.
      if (!string.IsNullOrEmpty(projectSecureValueKey))
      {
        long? projectId = Functions.GetNullableParameterValue<long>(_parameters, "ProjectId");
        if (!projectId.HasValue)
          throw UnsupportedOperation.Make("Value for parameter ProjectId is required when using OdbcConnectionStringKey",
            "Unsupported operation.");

        odbcConnectionString = _getSecureValueFunc(projectId.Value, projectSecureValueKey);
      }
      else
      {
        // The ?? operator only falls back on null, so an OdbcConnectionString parameter set to an
        // empty string is kept instead of the default and is then rejected by the check below.
        odbcConnectionString = Functions.GetParameterValue(_parameters, "OdbcConnectionString", null, true) ?? _defaultConnectionString;
      }

      // Both branches end here, so a null or empty result from either one, including an empty
      // secure value, throws with the dialect name.
      if (string.IsNullOrEmpty(odbcConnectionString))
      {
        throw UnsupportedOperation.Make("Unable to process external SQL query as ODBC connection string was not given for the used " + SupportedSqlDialect.Name + " connection object",
            "Unsupported operation.");
      }

      return odbcConnectionString;
    }
  }
}
