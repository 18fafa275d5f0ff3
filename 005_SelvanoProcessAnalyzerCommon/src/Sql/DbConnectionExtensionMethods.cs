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
}
