using System.Data.Common;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Selvano.Utils
{
    /// <summary>
    /// Helpers for the parameters of requests and operations (name-value pairs of strings) and for
    /// logging and connections.
    /// </summary>
    public static partial class Functions
    {
        /// <summary>
        /// The value of the named parameter, or defaultValue when there is none. An empty value is
        /// returned as it is, except that an optional parameter which can not be empty gives the default.
        /// </summary>
        public static string GetParameterValue(this IDictionary<string, string> parameters, string name, string defaultValue = null, bool optional = false, bool canBeEmpty = false, bool removeAfterClaimed = false)
        {
            if (parameters == null || name == null || !parameters.TryGetValue(name, out var value) || value == null) return defaultValue;
            // A claimed parameter is read once: later readers see it missing.
            if (removeAfterClaimed) parameters.Remove(name);
            if (optional && !canBeEmpty && string.IsNullOrWhiteSpace(value)) return defaultValue;
            return value;
        }

        /// <summary>
        /// The value of the named parameter converted to T (invariant culture), or defaultValue when
        /// there is none or it is empty. A value that does not convert is an error.
        /// </summary>
        public static T GetParameterValue<T>(this IDictionary<string, string> parameters, string name, T defaultValue = default, bool optional = false, bool canBeEmpty = false, bool removeAfterClaimed = false)
        {
            if (parameters == null || name == null || !parameters.TryGetValue(name, out var value) || value == null) return defaultValue;
            if (typeof(T) == typeof(string)) return (T)(object)GetParameterValue(parameters, name, (string)(object)defaultValue, optional, canBeEmpty, removeAfterClaimed);
            if (removeAfterClaimed) parameters.Remove(name);
            if (string.IsNullOrWhiteSpace(value)) return defaultValue;
            return (T)ConvertParameterValue(value, typeof(T), name);
        }

        public static T? GetNullableParameterValue<T>(this IDictionary<string, string> parameters, string name, T? defaultValue = null) where T : struct
        {
            if (parameters == null || name == null || !parameters.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value)) return defaultValue;
            return (T)ConvertParameterValue(value, typeof(T), name);
        }

        public static T GetParameterValueAsEnum<T>(this IDictionary<string, string> parameters, string name, T defaultValue) where T : struct, Enum
        {
            return GetParameterValue(parameters, name, defaultValue);
        }

        /// <summary>
        /// The named parameter as a boolean (StringToBool), or defaultValue when there is none or it is empty.
        /// </summary>
        public static bool GetParameterValueAsBool(this IDictionary<string, string> parameters, string name, bool defaultValue = false)
        {
            if (parameters == null || name == null || !parameters.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value)) return defaultValue;
            return StringToBool(value);
        }

        private static object ConvertParameterValue(string value, Type type, string name)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (type == typeof(bool)) return StringToBool(value);
                if (type.IsEnum) return Enum.Parse(type, value, true);
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                throw UnsupportedOperation.Make($"Invalid value '{value}' for parameter '{name}'.", "Unsupported operation.", ExceptionCodes.InvalidParameterValue, e);
            }
        }

        /// <summary>
        /// "true", "1", "yes" and "on" are true, "false", "0", "no" and "off" false (any case); other text is an error.
        /// </summary>
        public static bool StringToBool(string value)
        {
            switch (value?.Trim().ToLowerInvariant())
            {
                case "true":
                case "1":
                case "yes":
                case "on":
                    return true;
                case "false":
                case "0":
                case "no":
                case "off":
                    return false;
                default:
                    throw new FormatException($"'{value}' is not a boolean value.");
            }
        }

        /// <summary>
        /// A copy of the parameters that the caller may change; an empty one for none.
        /// </summary>
        public static Dictionary<string, string> GetSafeParameters(this IDictionary<string, string> parameters)
        {
            return parameters != null ? new Dictionary<string, string>(parameters) : new Dictionary<string, string>();
        }

        /// <summary>
        /// A copy of the parameters without those that must not show up in logs or results
        /// (passwords, secrets, tokens, connection strings).
        /// </summary>
        public static Dictionary<string, string> RemoveRestrictedParameters(this IDictionary<string, string> parameters)
        {
            var restricted = new[] { "password", "secret", "token", "connectionstring", "apikey" };
            return GetSafeParameters(parameters).Where(item => !restricted.Any(part => item.Key.Contains(part, StringComparison.OrdinalIgnoreCase)))
                .ToDictionary(item => item.Key, item => item.Value);
        }

        public static long GetFilterIdParameterValue(this IDictionary<string, string> parameters, long defaultValue)
        {
            return parameters.GetParameterValue("FilterId", defaultValue);
        }

        public static string GetFilterNameParameterValue(this IDictionary<string, string> parameters)
        {
            return parameters.GetParameterValue("FilterName", null);
        }

        /// <summary>
        /// JSON of the value with the properties of every object in name order, so that equal contents
        /// give equal text (as cache keys need).
        /// </summary>
        public static string JsonSerializeAlphabetically(this object value, Newtonsoft.Json.Formatting formatting = Newtonsoft.Json.Formatting.None)
        {
            return Sort(Newtonsoft.Json.Linq.JToken.FromObject(value)).ToString(formatting);

            static Newtonsoft.Json.Linq.JToken Sort(Newtonsoft.Json.Linq.JToken token) => token switch
            {
                Newtonsoft.Json.Linq.JObject obj => new Newtonsoft.Json.Linq.JObject(obj.Properties().OrderBy(property => property.Name, StringComparer.Ordinal)
                    .Select(property => new Newtonsoft.Json.Linq.JProperty(property.Name, Sort(property.Value)))),
                Newtonsoft.Json.Linq.JArray array => new Newtonsoft.Json.Linq.JArray(array.Select(Sort)),
                _ => token
            };
        }

        /// <summary>
        /// The first connection string with the options of the second added or replacing its own.
        /// </summary>
        public static string MergeConnectionStrings(string connectionString, string additionalOptions)
        {
            var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString ?? "" };
            var additional = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = additionalOptions ?? "" };
            foreach (string key in additional.Keys) builder[key] = additional[key];
            return builder.ConnectionString;
        }

        /// <summary>
        /// The name with the characters that file names may not hold replaced by '_'.
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            var invalid = System.IO.Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
            return new string(fileName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        public static bool IsBinaryMimeType(string mimeType)
        {
            return !(mimeType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || mimeType.EndsWith("json", StringComparison.OrdinalIgnoreCase) ||
                     mimeType.EndsWith("xml", StringComparison.OrdinalIgnoreCase) || mimeType.EndsWith("javascript", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Identifier of an object unique over all object types, e.g. "DataTable:42".
        /// </summary>
        public static string CreateUniqueId(ObjectQuery.ObjectType objectType, long id)
        {
            return objectType + ":" + id;
        }

        /// <summary>
        /// Logs a database error met where the database may be gone (e.g. on shutdown); the caller goes on.
        /// </summary>
        public static void CheckIfDatabaseAccessible(DbException exception)
        {
            Log.WriteLogEntryForException(exception, "Database is not accessible: " + exception.Message, ErrorCode.Warning);
        }

        /// <summary>
        /// Class and method name of the caller skipFrames frames up from the caller of this method.
        /// </summary>
        public static string ExtractCallingMethodName(int skipFrames = 1)
        {
            return new StackFrame(skipFrames + 1).GetMethod().GetMethodNameForLogging();
        }

        /// <summary>
        /// Runs action; a failure that retryDecider accepts is retried after retryWaitMilliseconds, up to
        /// numRetries times. Any other failure, or the one after the last retry, is thrown.
        /// </summary>
        public static void RetryAction(Action action, int numRetries, int retryWaitMilliseconds, Func<Exception, bool> retryDecider)
        {
            for (var retry = 0; ; retry++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex) when (retryDecider(ex) && retry < numRetries)
                {
                    Thread.Sleep(retryWaitMilliseconds);
                }
            }
        }

        /// <summary>
        /// The value of a "-name value" command line argument, else the setting of that name, else defaultValue.
        /// </summary>
        public static string GetApplicationParameter(ApplicationSettingsBase applicationConfiguration, string name, string defaultValue)
        {
            var args = Environment.GetCommandLineArgs();
            for (var i = 0; i < args.Length - 1; ++i)
            {
                if (string.Equals(args[i], "-" + name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            }

            return applicationConfiguration?[name]?.ToString() ?? defaultValue;
        }

        /// <summary>
        /// The name as an identifier usable in scripts: letters, digits and underscores; any other
        /// character becomes an underscore, and a leading digit gets one before it.
        /// </summary>
        public static string ConvertToScriptName(string prettyName)
        {
            if (string.IsNullOrEmpty(prettyName)) return prettyName;
            var sb = new StringBuilder(prettyName.Length + 1);
            if (char.IsDigit(prettyName[0])) sb.Append('_');
            foreach (var c in prettyName) sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// A new, closed SQL Server connection; the creating method is named in the debug log.
        /// </summary>
        public static Microsoft.Data.SqlClient.SqlConnection CreateSqlConnection(string connectionString, MethodBase createdBy, string context = null)
        {
            var connection = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
#if DEBUG
            if (Properties.ApplicationOptions.ReportSqlConnectionCreationAndDisposalOnDebugBuild)
            {
                var name = createdBy.GetMethodNameForLogging() + (context != null ? " (" + context + ")" : "");
                Log.WriteLogEntry("SQL connection created by " + name, ErrorCode.Debug);
                connection.Disposed += (sender, args) => Log.WriteLogEntry("SQL connection disposed, created by " + name, ErrorCode.Debug);
            }
#endif
            return connection;
        }
    }
}
