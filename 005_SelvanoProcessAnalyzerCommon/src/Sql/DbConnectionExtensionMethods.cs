using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Selvano.ProcessAnalyzer.Common.Sql;

public static class DbConnectionExtensionMethods
{
    /// <param name="identifierName">string - The unquoted identifier that is to be modified.</param>
    public static string SanitizeDbIdentifier(this DbConnection connection, string identifierName)
    {
        // Brackets the name as a SQL Server identifier, doubling any closing bracket inside it;
        // the connection argument is not used.
        return new SqlCommandBuilder().QuoteIdentifier(identifierName);
    }

    /// <summary>
    /// Microsoft.Data.SqlClient encrypts by default, which servers without a trusted certificate
    /// refuse; a connection string that does not say Encrypt keeps the unencrypted behaviour of
    /// the earlier clients. One that says it is left as given.
    /// </summary>
    public static string EvaluateEncryptForConnectionString(this string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        if (!connectionString.Contains("Encrypt", StringComparison.OrdinalIgnoreCase))
            builder.Encrypt = SqlConnectionEncryptOption.Optional;
        return builder.ConnectionString;
    }

    public static SqlCommand CreateCommand(this SqlConnection connection, string commandStr, CommandType commandType = CommandType.Text, int? timeout = null)
    {
        return connection.CreateCommand(null, commandStr, commandType, timeout);
    }

    /// <summary>
    /// A command on the connection in the given transaction; without a timeout it keeps the
    /// client's default.
    /// </summary>
    public static SqlCommand CreateCommand(this SqlConnection connection, SqlTransaction transaction, string commandStr, CommandType commandType = CommandType.Text, int? timeout = null)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = commandStr;
        command.CommandType = commandType;
        if (timeout != null)
            command.CommandTimeout = timeout.Value;
        return command;
    }

    /// <summary>
    /// The connection string without its password entries, as it may be written to the log.
    /// </summary>
    public static string RemoveRestrictedParametersFromConnectionString(this string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        foreach (var key in builder.Keys.Cast<string>().Where(key => key.Contains("password", StringComparison.OrdinalIgnoreCase) || key.Equals("pwd", StringComparison.OrdinalIgnoreCase)).ToList())
            builder.Remove(key);
        return builder.ConnectionString;
    }
}
