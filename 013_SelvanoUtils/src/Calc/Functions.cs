using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;
using Selvano.Utils.Calc.Context;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using YamlDotNet.Serialization;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// The expression language's helpers that 014's Functions.cs lacks.
    /// </summary>
    public static partial class Functions
    {
        /// <summary>
        /// The value as an array, as ConvertToArray gives it; false (and null) when it is not one, unless
        /// a single value may be wrapped into a one-element array.
        /// </summary>
        public static bool TryConvertToArray(object value, out object[] result, bool convertObjectToArrayAutomatically = true)
        {
            var primitive = SafeGetPrimitiveObject(value);
            result = primitive is object[] or SimpleDataTable or IEnumerable<object> || (convertObjectToArrayAutomatically && primitive != null)
                ? ConvertToArray(primitive, true) : null;
            return result != null;
        }

        /// <summary>
        /// A column of a select: its name in the result and the source column it comes from.
        /// </summary>
        public class SelectColumnSpecification
        {
            public string Name;
            public string SourceName;
            /// <summary>
            /// Name of the column's type (a ColumnDataType), when given.
            /// </summary>
            public object DataType;
        }

        /// <summary>
        /// Compares rows by their first columnCount values.
        /// </summary>
        public class ObjectArrayComparer : IEqualityComparer<object[]>
        {
            private readonly int _columnCount;

            public ObjectArrayComparer(int columnCount)
            {
                _columnCount = columnCount;
            }

            public bool Equals(object[] x, object[] y)
            {
                for (var i = 0; i < _columnCount; i++)
                {
                    if (!object.Equals(x[i], y[i])) return false;
                }
                return true;
            }

            public int GetHashCode(object[] row)
            {
                var hash = new HashCode();
                for (var i = 0; i < _columnCount; i++) hash.Add(row[i]);
                return hash.ToHashCode();
            }
        }

        /// <summary>
        /// A new unique name: prefix, underscore and 32 hex digits.
        /// </summary>
        public static string GetVariableName(string prefix) => string.Format(CultureInfo.InvariantCulture, "{0}_{1:N}", prefix, Guid.NewGuid());

        /// <summary>
        /// The text for use inside a single-quoted SQL string literal (quotes doubled).
        /// </summary>
        public static string EscapeString(this string value) => value?.Replace("'", "''");

        /// <summary>
        /// The label encoded for use inside a double-quoted JSON string.
        /// </summary>
        public static string EncodeLabel(this string label) => Selvano.Utils.Functions.JsonStringEncode(label, '"');

        /// <summary>
        /// The context's type (without "CalculationContext") and its root, e.g. "DataFrame: df_...".
        /// </summary>
        public static string CalculationContextToString(BaseContext context)
        {
            if (context == null) return "<none>";
            var typeName = context.GetType().Name.FormatContextTypeForCalculationContext() ?? "Base";
            var root = context.Root;
            return root == null || root == EmptyResult.Instance ? typeName : typeName + ": " + Convert.ToString(root, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The common name of a date part (year, quarter, month, week, day, hour, minute, second,
        /// millisecond) from its abbreviations and plurals, e.g. "yy" and "years" give "year".
        /// </summary>
        public static string ConvertDatePartToCommonDatePart(string datePart)
        {
            switch (datePart?.Trim().ToLowerInvariant())
            {
                case "year": case "years": case "yy": case "yyyy": return "year";
                case "quarter": case "quarters": case "qq": case "q": return "quarter";
                case "month": case "months": case "mm": case "m": return "month";
                case "week": case "weeks": case "wk": case "ww": return "week";
                case "day": case "days": case "dd": case "d": return "day";
                case "hour": case "hours": case "hh": return "hour";
                case "minute": case "minutes": case "mi": case "n": return "minute";
                case "second": case "seconds": case "ss": case "s": return "second";
                case "millisecond": case "milliseconds": case "ms": return "millisecond";
                default: throw new CalculationException($"Unsupported date part: {datePart}", ExceptionCodes.CalculationException);
            }
        }

        /// <summary>
        /// True for arrays and lists, not for strings and dictionaries.
        /// </summary>
        public static bool IsAnArray(object obj) => obj is IList && !(obj is string) && !(obj is IDictionary);

        /// <summary>
        /// A dictionary (or an array of key-value HierarchicalArrays) with string keys.
        /// </summary>
        public static Dictionary<string, object> ConvertToStringObjectDictionary(object obj, bool convertArrayOfLength1ToScalar = true,
            IEqualityComparer<string> comparer = null)
        {
            var result = new Dictionary<string, object>(comparer ?? StringComparer.Ordinal);
            if (obj is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                    result[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = entry.Value;
                return result;
            }
            foreach (var pair in ConvertToObjectDictionary(obj, convertArrayOfLength1ToScalar))
                result[Convert.ToString(pair.Key, CultureInfo.InvariantCulture)] = pair.Value == EmptyResult.Instance ? null : pair.Value;
            return result;
        }

        /// <summary>
        /// The string dictionary with object values; with ignoreCase the keys are compared without
        /// case, and keys equal that way are an error when throwExceptionIfDuplicateKey, else the
        /// last one wins.
        /// </summary>
        public static Dictionary<string, object> ConvertToObjectDictionary(this IDictionary<string, string> dictionary, bool ignoreCase,
            bool throwExceptionIfDuplicateKey = true)
        {
            if (dictionary == null) return null;
            var result = new Dictionary<string, object>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach (var pair in dictionary)
            {
                if (throwExceptionIfDuplicateKey && result.ContainsKey(pair.Key))
                    throw new CalculationException($"Duplicate key: {pair.Key}", ExceptionCodes.CalculationException);
                result[pair.Key] = pair.Value;
            }
            return result;
        }

        /// <summary>
        /// Same as <see cref="ConvertToDictionary(object)"/>: array values are joined with commas,
        /// so a single-element array gives its only value either way.
        /// </summary>
        public static Dictionary<string, string> ConvertToDictionary(this object obj, bool convertArrayOfLength1ToScalar) => ConvertToDictionary(obj);

        /// <summary>
        /// Name-source pairs from a dictionary (name: source) or an array of names (each its own
        /// source).
        /// </summary>
        public static ICollection<KeyValuePair<string, string>> ConvertToKeyValuePairs(this object obj)
        {
            if (obj is IEnumerable<KeyValuePair<string, string>> pairs)
                return pairs.ToList();
            if (obj is IDictionary || ConvertToArray(obj).Any(item => item is HierarchicalArray))
                return ConvertToStringObjectDictionary(obj)
                    .Select(pair => new KeyValuePair<string, string>(pair.Key, Convert.ToString(pair.Value is object[] a && a.Length == 1 ? a[0] : pair.Value, CultureInfo.InvariantCulture)))
                    .ToList();
            return ConvertToArray(obj).Select(item => Convert.ToString(item, CultureInfo.InvariantCulture))
                .Select(name => new KeyValuePair<string, string>(name, name)).ToList();
        }

        public static IReadOnlyList<SelectColumnSpecification> ConvertToSelectColumnSpecifications(this object obj)
        {
            return ConvertToKeyValuePairs(obj).Select(pair => new SelectColumnSpecification { Name = pair.Key, SourceName = pair.Value }).ToList();
        }

        /// <summary>
        /// The column type of values of the given .NET type; Undefined for other types.
        /// </summary>
        public static ColumnDataType? GetColumnTypeForObject(string typeFullName)
        {
            switch (typeFullName)
            {
                case null: return null;
                case "System.String": case "System.Char": return ColumnDataType.String;
                case "System.Boolean": return ColumnDataType.Boolean;
                case "System.Byte": case "System.SByte": case "System.Int16": case "System.UInt16":
                case "System.Int32": case "System.UInt32": case "System.Int64": case "System.UInt64": return ColumnDataType.Integer;
                case "System.Single": case "System.Double": case "System.Decimal": return ColumnDataType.Float;
                case "System.DateTime": return ColumnDataType.DateTime;
                case "System.DateTimeOffset": return ColumnDataType.DateTimeOffset;
                case "System.TimeSpan": return ColumnDataType.Duration;
                default: return ColumnDataType.Undefined;
            }
        }

        public static object CoerceValueToColumnDataType(object value, ColumnDataTypeConfiguration dataType, bool supportsBooleanLiterals = true, string timeFormat = null) =>
            Selvano.Utils.Functions.CoerceValueToColumnDataType(value, dataType, supportsBooleanLiterals, timeFormat);

        public static string ConvertValueToStringForDatabase(object value, ColumnDataTypeConfiguration dataType, bool supportsBooleanLiterals) =>
            Selvano.Utils.Functions.ConvertValueToStringForDatabase(value, dataType, supportsBooleanLiterals);

        /// <summary>
        /// The value written as an expression-language literal: strings quoted and escaped,
        /// numbers in invariant culture, null as null, booleans as true/false.
        /// </summary>
        public static string ToStringExpression(object value)
        {
            switch (value)
            {
                case null: return "null";
                case string s: return "\"" + Selvano.Utils.Functions.JsonStringEncode(s, '"') + "\"";
                case bool b: return b ? "true" : "false";
                case DateTime dt: return "DateTime(\"" + dt.ToString("o", CultureInfo.InvariantCulture) + "\")";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The object as JSON written with the converters; indented overrides formatting, and with
        /// nullValuesToEmptyStrings null values are written as "".
        /// </summary>
        public static string ToJson(object obj, Formatting formatting, bool indented, bool nullValuesToEmptyStrings, params JsonConverter[] converters)
        {
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = converters.ToList() });
            var token = obj == null ? JValue.CreateNull() : JToken.FromObject(obj, serializer);
            if (nullValuesToEmptyStrings)
            {
                var values = token is JContainer container ? container.DescendantsAndSelf().OfType<JValue>() : new[] { (JValue)token };
                foreach (var value in values.Where(value => value.Type == JTokenType.Null).ToList())
                {
                    if (value.Parent == null) token = new JValue("");
                    else value.Replace(new JValue(""));
                }
            }
            return token.ToString(indented ? Formatting.Indented : formatting, converters);
        }

        /// <summary>
        /// A copy made by writing the object as JSON and reading it back, so it shares no objects
        /// with the original; members the JSON does not carry are not copied.
        /// </summary>
        public static T DeepCopy<T>(this T obj) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));

        /// <summary>
        /// The object as YAML.
        /// </summary>
        public static string ToYaml(object obj) => new SerializerBuilder().Build().Serialize(obj);

        /// <summary>
        /// Lets a long calculation notice cancellation.
        /// </summary>
        public static void Tick() => Selvano.Utils.Functions.CheckForCancellation();

        /// <summary>
        /// Throws the exception again with its original stack trace.
        /// </summary>
        public static void ReThrow(Exception exception) => ExceptionDispatchInfo.Capture(exception).Throw();

        public static void ParallelForEach<T>(IEnumerable<T> segments, Action<T, long> segmentAction) =>
            Selvano.Utils.Functions.ParallelForEach(segments, segmentAction);

        /// <summary>
        /// The items as a parallel query using at most the processor count of threads, keeping
        /// their order when ordered.
        /// </summary>
        public static ParallelQuery<T> AsLimitedParallel<T>(this IEnumerable<T> items, bool ordered)
        {
            var query = items.AsParallel().WithDegreeOfParallelism(Environment.ProcessorCount).WithCancellation(ProgressHelper.CancellationToken);
            return ordered ? query.AsOrdered() : query;
        }
    }
}
