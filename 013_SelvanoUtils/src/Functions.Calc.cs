using System.Globalization;
using System.Reflection;
using System.Text;

namespace Selvano.Utils
{
    /// <summary>
    /// Conversions and parallel helpers that the expression language (Calc) calls.
    /// </summary>
    public static partial class Functions
    {
        /// <summary>
        /// A DateTime as is, a DateTimeOffset as its date and time, a string parsed with the
        /// invariant culture, anything else through Convert.
        /// </summary>
        public static DateTime ConvertToDateTime(object value)
        {
            return value switch
            {
                DateTime dt => dt,
                DateTimeOffset dto => dto.DateTime,
                string s => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                _ => Convert.ToDateTime(value, CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Splits the items into consecutive segments of at most segmentSize items.
        /// </summary>
        public static IEnumerable<T[]> CreateSegments<T>(this IEnumerable<T> items, int segmentSize)
        {
            return items.Chunk(Math.Max(1, segmentSize));
        }

        /// <summary>
        /// Segment size for sharing totalNumElements items among the processors, at most
        /// maxSegmentSize.
        /// </summary>
        public static int GetParallelTaskSize(int totalNumElements, int maxSegmentSize)
        {
            var size = (int)Math.Ceiling((double)totalNumElements / Environment.ProcessorCount);
            return Math.Max(1, Math.Min(size, maxSegmentSize));
        }

        public static void ParallelForEach<T>(this IEnumerable<T> segments, Action<T> segmentAction)
        {
            Parallel.ForEach(segments, new ParallelOptions { CancellationToken = ProgressHelper.CancellationToken }, segmentAction);
        }

        /// <summary>
        /// The action gets each segment with its index.
        /// </summary>
        public static void ParallelForEach<T>(this IEnumerable<T> segments, Action<T, long> segmentAction)
        {
            Parallel.ForEach(segments, new ParallelOptions { CancellationToken = ProgressHelper.CancellationToken },
                (segment, _, index) => segmentAction(segment, index));
        }

        /// <summary>
        /// Runs the action on the thread pool without waiting for it; its failure is written to the log
        /// under the task's name.
        /// </summary>
        public static Task RunBackgroundTask(Action action, string taskName = null)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    Log.WriteLogEntry($"Background task {taskName} failed: " + exception.Message, ErrorCode.Error, exception);
                }
            });
        }

        /// <summary>
        /// A timer for the calling block, named after the calling method.
        /// </summary>
        public static DebugTimer StartDebugTimer([System.Runtime.CompilerServices.CallerMemberName] string nameOfCaller = null)
        {
            return new DebugTimer(nameOfCaller, nameOfCaller: nameOfCaller);
        }

        /// <summary>
        /// Throws the operation's abort error when the current operation has been cancelled (ProgressHelper.CheckOperationAborted).
        /// </summary>
        public static void CheckForCancellation()
        {
            ProgressHelper.CheckOperationAborted(ProgressHelper.CancellationToken);
        }

        /// <summary>
        /// Encodes the string for use inside a JSON string literal delimited by quote (" or ').
        /// </summary>
        public static string JsonStringEncode(string value, char quote = '"')
        {
            if (value == null)
                return "";
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c == quote) sb.Append('\\').Append(c);
                        else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Moves count randomly chosen items to the start of the list (Fisher-Yates, stopped after
        /// count steps).
        /// </summary>
        public static void PartialShuffle<T>(this IList<T> items, int count, Random random)
        {
            for (var i = 0; i < Math.Min(count, items.Count); i++)
            {
                var j = random.Next(i, items.Count);
                (items[i], items[j]) = (items[j], items[i]);
            }
        }

        /// <summary>
        /// Creates the object of type typeName (a T) from the assembly in the file at path
        /// (relative paths are taken from the application directory unless told otherwise).
        /// </summary>
        public static T LoadDllObject<T>(string path, string typeName, bool relativeToApplicationDirectory = true)
        {
            var fullPath = relativeToApplicationDirectory && !Path.IsPathRooted(path) ? Path.Combine(AppContext.BaseDirectory, path) : path;
            var type = Assembly.LoadFrom(fullPath).GetType(typeName, true);
            return (T)Activator.CreateInstance(type);
        }

        /// <summary>
        /// The value converted to the .NET type of the column type: null, DBNull and empty text
        /// (for other than string columns) give null; text is read with the invariant culture, a
        /// date with timeFormat when given. Without boolean literals booleans are stored as 1/0.
        /// Any and Variant columns keep the value as is.
        /// </summary>
        public static object CoerceValueToColumnDataType(object value, ColumnDataTypeConfiguration dataType, bool supportsBooleanLiterals = true, string timeFormat = null)
        {
            if (value == null || value is DBNull)
                return null;
            var type = dataType?.TypeInPa ?? ColumnDataType.Any;
            if (value is string s && s.Length == 0 && type != ColumnDataType.String && type != ColumnDataType.ShortString)
                return null;
            switch (type)
            {
                case ColumnDataType.String:
                case ColumnDataType.ShortString:
                    return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                case ColumnDataType.Integer:
                    return value is string si ? long.Parse(si, NumberStyles.Integer, CultureInfo.InvariantCulture) : Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case ColumnDataType.Float:
                    return value is string sf ? double.Parse(sf, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case ColumnDataType.Boolean:
                    var b = value is string sb ? StringToBool(sb) : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    return supportsBooleanLiterals ? b : (object)(b ? 1L : 0L);
                case ColumnDataType.DateTime:
                    return value is string sd && !string.IsNullOrEmpty(timeFormat)
                        ? DateTime.ParseExact(sd, timeFormat, CultureInfo.InvariantCulture)
                        : ConvertToDateTime(value);
                case ColumnDataType.DateTimeOffset:
                    return value is string so ? DateTimeOffset.Parse(so, CultureInfo.InvariantCulture) : value is DateTimeOffset ? value : new DateTimeOffset(ConvertToDateTime(value));
                case ColumnDataType.Duration:
                    return value switch
                    {
                        TimeSpan => value,
                        string st => TimeSpan.Parse(st, CultureInfo.InvariantCulture),
                        _ => TimeSpan.FromSeconds(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
                    };
                default:
                    return value;
            }
        }

        /// <summary>
        /// The value as text for an SQL literal (without quotes): dates as yyyy-MM-dd HH:mm:ss.fff,
        /// numbers in invariant culture, booleans as true/false or, without boolean literals, 1/0.
        /// </summary>
        public static string ConvertValueToStringForDatabase(object value, ColumnDataTypeConfiguration dataType, bool supportsBooleanLiterals)
        {
            if (dataType?.TypeInPa is ColumnDataType.Integer or ColumnDataType.Float or ColumnDataType.Boolean or ColumnDataType.DateTime)
                value = CoerceValueToColumnDataType(value, dataType, supportsBooleanLiterals);
            return value switch
            {
                null => "null",
                bool b => supportsBooleanLiterals ? (b ? "true" : "false") : (b ? "1" : "0"),
                DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss.fffzzz", CultureInfo.InvariantCulture),
                double d => d.ToString("R", CultureInfo.InvariantCulture),
                float f => f.ToString("R", CultureInfo.InvariantCulture),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture),
            };
        }
    }
}
