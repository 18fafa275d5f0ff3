using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace Selvano.ProcessAnalyzer.Common
{
    public static partial class Utils
    {
        /// <summary>
        /// Names of the values (parameter or JSON property names, compared without case) that never
        /// go into logs or the operation status table.
        /// </summary>
        private static readonly string[] SensitiveNameParts = ["password", "secret", "token", "apikey", "connectionstring"];

        /// <summary>
        /// Whether the database refused a row because it repeats the key of a unique index
        /// (SQL Server errors 2601/2627, PostgreSQL 23505).
        /// </summary>
        public static bool IsUniqueIndexViolation(this Exception exception)
        {
            return exception switch
            {
                Microsoft.Data.SqlClient.SqlException sqlException => sqlException.Number == 2601 || sqlException.Number == 2627,
                PostgresException postgresException => postgresException.SqlState == PostgresErrorCodes.UniqueViolation,
                _ => false
            };
        }

        /// <summary>
        /// The JSON as text with the value of every property whose name holds one of
        /// SensitiveNameParts replaced by "***"; null stays null. The given token is not changed.
        /// </summary>
        public static string RemoveSensitiveData(JToken data)
        {
            if (data == null)
                return null;

            var copy = data.DeepClone();
            foreach (var property in (copy as JContainer)?.DescendantsAndSelf().OfType<JProperty>().ToList() ?? [])
            {
                if (SensitiveNameParts.Any(part => property.Name.Contains(part, StringComparison.OrdinalIgnoreCase)))
                    property.Value = "***";
            }
            return copy.ToString(Formatting.None);
        }
    }
}
