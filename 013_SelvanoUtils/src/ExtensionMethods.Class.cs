using System.Data;
using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Selvano.Utils
{
    /// <summary>
    /// Extension methods shared by the code of all parts.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Depth of nesting while ToPrettyString writes nested collections.
        /// </summary>
        [ThreadStatic] public static int PrettyPrintIndentLevel;

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items) action(item);
        }

        public static void Each<T>(this IEnumerable<T> items, Action<T, int> action)
        {
            var index = 0;
            foreach (var item in items) action(item, index++);
        }

        /// <summary>
        /// The value of the key, or the default of the type when there is none.
        /// </summary>
        public static TValue TryGet<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return key != null && dictionary.TryGetValue(key, out var value) ? value : default;
        }

        /// <summary>
        /// Puts the value into the dictionary under the key (keeping a value already there unless
        /// overwrite) and returns the dictionary.
        /// </summary>
        public static T CopyTo<T>(this string value, string key, T target, bool overwrite = true) where T : IDictionary<string, string>
        {
            if (overwrite || !target.ContainsKey(key)) target[key] = value;
            return target;
        }

        public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> items)
        {
            return items ?? Enumerable.Empty<T>();
        }

        public static IEnumerable<T> Yield<T>(this T item)
        {
            yield return item;
        }

        public static IEnumerable<T> TakeLong<T>(this IEnumerable<T> items, long count)
        {
            foreach (var item in items)
            {
                if (count-- <= 0) yield break;
                yield return item;
            }
        }

        public static IEnumerable<T> SkipLong<T>(this IEnumerable<T> items, long count)
        {
            foreach (var item in items)
            {
                if (count > 0)
                {
                    --count;
                    continue;
                }

                yield return item;
            }
        }

        public static bool IsNumber(this object value)
        {
            return value is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;
        }

        public static bool IsFloat(this object value)
        {
            return value is float or double or decimal;
        }

        public static DateTime ConvertToDateTime(this object value)
        {
            return value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the text as a date and time as ConvertToDateTime does; false when it is none.
        /// </summary>
        public static bool TryConvertToDateTime(this string value, out DateTime result)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

        /// <summary>
        /// The text in the user's language; key names the text among the translations.
        /// </summary>
        public static string Ln(this string text, string key)
        {
            return Translator.DefaultTranslate(text);
        }

        /// <summary>
        /// The given text when this string is not empty, else the otherwise text.
        /// </summary>
        public static string IfNotEmptyReturn(this string value, string result, string otherwise = "")
        {
            return string.IsNullOrEmpty(value) ? otherwise : result;
        }

        /// <summary>
        /// Adds or replaces the given entries.
        /// </summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items, bool replaceExisting = true)
        {
            foreach (var item in items)
                if (replaceExisting || !dictionary.ContainsKey(item.Key)) dictionary[item.Key] = item.Value;
        }

        public static string GetIndentString(int level)
        {
            return new string(' ', 2 * level);
        }

        /// <summary>
        /// The value as readable text: collections with their items, dictionaries with their keys.
        /// </summary>
        public static string ToPrettyString(this object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string s:
                    return s;
                case IDictionary dictionary:
                {
                    var sb = new StringBuilder("{");
                    PrettyPrintIndentLevel++;
                    try
                    {
                        foreach (DictionaryEntry entry in dictionary)
                            sb.Append(Environment.NewLine).Append(GetIndentString(PrettyPrintIndentLevel)).Append(entry.Key.ToPrettyString()).Append(": ").Append(entry.Value.ToPrettyString());
                    }
                    finally
                    {
                        PrettyPrintIndentLevel--;
                    }

                    return sb.Append(dictionary.Count > 0 ? Environment.NewLine + GetIndentString(PrettyPrintIndentLevel) : "").Append('}').ToString();
                }
                case IEnumerable enumerable:
                    return "[" + string.Join(", ", enumerable.Cast<object>().Select(ToPrettyString)) + "]";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// key="value" pairs separated by ", ", each value encoded as the string overload does.
        /// </summary>
        public static string ToStringWithEncodedContent(this IDictionary<string, string> dictionary, int? maxValueLength = null, bool skipEmptyValues = false)
        {
            if (dictionary == null) return "";
            return string.Join(", ", dictionary
                .Where(pair => !skipEmptyValues || !string.IsNullOrEmpty(pair.Value))
                .Select(pair => pair.Key + "=\"" + pair.Value.ToStringWithEncodedContent(maxValueLength) + "\""));
        }

        /// <summary>
        /// The text as it is written between double quotes: backslash, quote and line breaks
        /// escaped with a backslash. A text longer than maxLength is cut there and ends in "...".
        /// </summary>
        public static string ToStringWithEncodedContent(this string value, int? maxLength)
        {
            if (value == null) return "";
            if (maxLength != null && value.Length > maxLength) value = value.Substring(0, maxLength.Value) + "...";
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }

            return sb.ToString();
        }

        public static string GetMethodNameForLogging(this MethodBase method)
        {
            return method == null ? "" : (method.DeclaringType != null ? method.DeclaringType.Name + "." : "") + method.Name;
        }

        private static Microsoft.Extensions.Logging.LogLevel ToLogLevel(ErrorCode errorCode)
        {
            switch (errorCode)
            {
                case ErrorCode.FatalError:
                case ErrorCode.Critical:
                    return Microsoft.Extensions.Logging.LogLevel.Critical;
                case ErrorCode.Error:
                case ErrorCode.UnknownError:
                    return Microsoft.Extensions.Logging.LogLevel.Error;
                case ErrorCode.Warning:
                case ErrorCode.WARNING:
                case ErrorCode.WarningExclamation:
                    return Microsoft.Extensions.Logging.LogLevel.Warning;
                case ErrorCode.Debug:
                case ErrorCode.Debug1:
                case ErrorCode.DebugInfo:
                case ErrorCode.DebugInformation:
                case ErrorCode.DebugMessage:
                case ErrorCode.DebuggingInfo:
                    return Microsoft.Extensions.Logging.LogLevel.Debug;
                case ErrorCode.Trace:
                case ErrorCode.Verbose:
                    return Microsoft.Extensions.Logging.LogLevel.Trace;
                default:
                    return Microsoft.Extensions.Logging.LogLevel.Information;
            }
        }

        /// <summary>
        /// Writes the message to the logger at the level of the error code; nothing without a logger.
        /// </summary>
        public static void WriteLogEntry(this Microsoft.Extensions.Logging.ILogger logger, string message, ErrorCode errorCode = ErrorCode.Information)
        {
            logger?.Log(ToLogLevel(errorCode), "{Message}", message);
        }

        /// <summary>
        /// Writes the exception to the logger as an error (as a warning unless logAsError), with the
        /// message and the given context values before it.
        /// </summary>
        public static void WriteLogEntryForException(this Microsoft.Extensions.Logging.ILogger logger, Exception exception, string message = null,
            bool logAsError = true, string module = null, string userName = null, string operationName = null, string methodName = null)
        {
            var text = string.Join(": ", new[] { methodName, module, userName, operationName, message ?? exception?.Message }.Where(part => !string.IsNullOrEmpty(part)));
            logger?.Log(logAsError ? Microsoft.Extensions.Logging.LogLevel.Error : Microsoft.Extensions.Logging.LogLevel.Warning, exception, "{Message}", text);
        }

        public static SqlDataStackReader ExecuteStackReader(this DbCommand command)
        {
            return new SqlDataStackReader(command.ExecuteReader());
        }

        /// <summary>
        /// Messages of the exception and of all its inner exceptions, one a line.
        /// </summary>
        public static string GetFullExceptionText(this Exception exception)
        {
            var messages = new List<string>();
            for (var current = exception; current != null; current = current.InnerException) messages.Add(current.Message);
            return string.Join(Environment.NewLine, messages);
        }

        /// <summary>
        /// Runs the command; cancelling the current operation (ProgressHelper) cancels the command.
        /// </summary>
        public static int ExecuteCancelableNonQuery(this DbCommand command)
        {
            return command.ExecuteNonQueryAsync(ProgressHelper.CancellationToken).GetAwaiter().GetResult();
        }

        public static object ExecuteCancelableScalar(this DbCommand command)
        {
            return command.ExecuteScalarAsync(ProgressHelper.CancellationToken).GetAwaiter().GetResult();
        }

        public static void ExecuteCancelableStackReader(this DbCommand command, Action<SqlDataStackReader> readerAction)
        {
            using var reader = new SqlDataStackReader(command.ExecuteReaderAsync(ProgressHelper.CancellationToken).GetAwaiter().GetResult());
            readerAction(reader);
        }

        /// <summary>
        /// Reads without registering for cancellation of the current operation.
        /// </summary>
        public static SqlDataStackReader ExecuteSynchronousStackReader(this DbCommand command)
        {
            return command.ExecuteStackReader();
        }

        /// <summary>
        /// Runs the operation (on a thread of its own when useOwnThread) until it ends or the current
        /// operation is cancelled; then onCancel runs and OperationCanceledException is thrown.
        /// </summary>
        public static T ExecuteCancelableOperation<T>(string operationName, Func<T> operation, Action onCancel, bool useOwnThread = true)
        {
            var token = ProgressHelper.CancellationToken;
            if (!useOwnThread)
            {
                using (token.Register(onCancel)) return operation();
            }
            // The operation's thread reports to the progress handler of the calling one, through which it also finds
            // that the operation was cancelled (ProgressHelper.CheckOperationAborted).
            var handler = ProgressHelper.Handler;
            var task = Task.Run(() =>
            {
                ProgressHelper.Handler = handler;
                try
                {
                    return operation();
                }
                finally
                {
                    ProgressHelper.Handler = null;
                }
            });
            try
            {
                task.Wait(token);
            }
            catch (OperationCanceledException)
            {
                Log.WriteLogEntry($"Operation {operationName} canceled.", ErrorCode.Warning);
                onCancel();
                throw;
            }
            catch (AggregateException)
            {
                // The operation's own exception is thrown below.
            }
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Copies all rows of the reader to the destination table of the bulk copy.
        /// </summary>
        public static void BulkCopyToDatabase(this Microsoft.Data.SqlClient.SqlBulkCopy bulkCopy, IDataReader reader)
        {
            bulkCopy.WriteToServerAsync(reader, ProgressHelper.CancellationToken).GetAwaiter().GetResult();
        }
    }
}
