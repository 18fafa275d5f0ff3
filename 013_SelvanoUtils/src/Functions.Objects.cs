using System.Globalization;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Selvano.Utils
{
    /// <summary>
    /// Helpers that the process analyzer's objects and analyses call: settings text encoding,
    /// flat XML maps, enum range checks, statistics and display formatting.
    /// </summary>
    public static partial class Functions
    {
        /// <summary>
        /// How many items a pretty list shows when the caller gives no limit.
        /// </summary>
        public const int DefaultPrettyListLength = 10;

        public static long GetParameterValueAs64bit(this IDictionary<string, string> parameters, string name, long defaultValue)
        {
            return parameters.GetParameterValue(name, defaultValue, true);
        }

        /// <summary>
        /// An id out of a benchmark setting; name tells which setting in the error.
        /// </summary>
        public static long ParseSelectedBenchmarkSettingId(this string id, string name)
        {
            if (long.TryParse(id?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)) return result;
            throw new FormatException($"Invalid id '{id}' in benchmark setting {name}.");
        }

        /// <summary>
        /// True when the value is one of the values T defines.
        /// </summary>
        public static bool IsInEnum<T>(this int value) where T : struct, Enum
        {
            return Enum.IsDefined(typeof(T), Enum.ToObject(typeof(T), value));
        }

        /// <summary>
        /// True when the value lies between the smallest and the largest value T defines.
        /// </summary>
        public static bool IsInEnumRange<T>(int value) where T : struct, Enum
        {
            var values = Enum.GetValues(typeof(T)).Cast<object>().Select(Convert.ToInt64).ToList();
            return values.Count > 0 && value >= values.Min() && value <= values.Max();
        }

        /// <summary>
        /// The ids as text through idConverterFunc, listed as <see cref="ToPrettyString{T}(IEnumerable{T}, string, int, int, string)"/> does.
        /// </summary>
        public static string IdListToString(Type objectType, IEnumerable<long> ids, string moreTemplate, Func<Type, long, string> idConverterFunc, int maxCount)
        {
            return ids.Select(id => idConverterFunc(objectType, id)).ToPrettyString(moreTemplate, 0, maxCount);
        }

        /// <summary>
        /// The items separated by ", ": at most maxCount of them (DefaultPrettyListLength when 0),
        /// followed by moreTemplate filled with the number left out. totalCount is the number of
        /// items there are (0: count them). Each item is written between the quotes.
        /// </summary>
        public static string ToPrettyString<T>(this IEnumerable<T> items, string moreTemplate, int totalCount, int maxCount, string quote = "")
        {
            var list = items.Select(item => quote + Convert.ToString(item, CultureInfo.InvariantCulture) + quote).ToList();
            if (totalCount <= 0) totalCount = list.Count;
            if (maxCount <= 0) maxCount = DefaultPrettyListLength;
            var result = string.Join(", ", list.Take(maxCount));
            if (totalCount > maxCount) result += ", " + string.Format(CultureInfo.InvariantCulture, moreTemplate, totalCount - maxCount);
            return result;
        }

        #region Encoded settings text

        // A backslash makes the next character plain text; line breaks and tabs are written as \r, \n, \t.

        /// <summary>
        /// The text with a backslash before each backslash and each of the special characters.
        /// </summary>
        public static string ToStringWithEncodedContent(this string value, string specialCharacters)
        {
            if (value == null) return "";
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\r': sb.Append(specialCharacters.Contains(c) ? "\\r" : "\r"); break;
                    case '\n': sb.Append(specialCharacters.Contains(c) ? "\\n" : "\n"); break;
                    case '\t': sb.Append(specialCharacters.Contains(c) ? "\\t" : "\t"); break;
                    default:
                        if (c == '\\' || specialCharacters.Contains(c)) sb.Append('\\');
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The items joined by the separator, each encoded so that it holds no plain separator.
        /// Read back with <see cref="ToStringList"/>.
        /// </summary>
        public static string ToStringWithEncodedContent(this IEnumerable<string> items, char separator = ',')
        {
            return string.Join(separator.ToString(), items.Select(item => item.ToStringWithEncodedContent(separator.ToString())));
        }

        /// <summary>
        /// The items of a list written by <see cref="ToStringWithEncodedContent(IEnumerable{string}, char)"/>.
        /// </summary>
        public static List<string> ToStringList(this string value, char separator = ',')
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(value)) return result;
            var rest = value;
            while (true)
            {
                rest = rest.ExtractEncodedString(out var item, separator.ToString());
                result.Add(item);
                if (rest.Length == 0) return result;
                rest = rest.Substring(1);
            }
        }

        /// <summary>
        /// Reads encoded text up to the first plain character of terminators into decoded and
        /// returns the rest, starting at that terminator ("" when there is none).
        /// </summary>
        public static string ExtractEncodedString(this string value, out string decoded, string terminators)
        {
            var sb = new StringBuilder();
            var i = 0;
            for (; i < value.Length; i++)
            {
                var c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    i++;
                    sb.Append(DecodeEscapedCharacter(value[i]));
                }
                else if (terminators.Contains(c)) break;
                else sb.Append(c);
            }
            decoded = sb.ToString();
            return value.Substring(i);
        }

        /// <summary>
        /// The text of an encoded string (<see cref="ToStringWithEncodedContent(string, string)"/>) with its escapes read back.
        /// </summary>
        public static string ToDecodedString(this string value)
        {
            if (value == null) return null;
            value.ExtractEncodedString(out var decoded, "");
            return decoded;
        }

        /// <summary>
        /// The pairs of a dictionary written by ExtensionMethods.ToStringWithEncodedContent
        /// (key="value", ...) or of key=value;key=value text, where a plain value runs to the next ';'.
        /// </summary>
        public static Dictionary<string, string> ToStringDictionary(this string value)
        {
            var result = new Dictionary<string, string>();
            var rest = value ?? "";
            while (true)
            {
                rest = rest.TrimStart(' ', ',', ';', '\r', '\n', '\t');
                if (rest.Length == 0) return result;
                var equals = rest.IndexOf('=');
                if (equals < 0) throw new FormatException($"Missing '=' in \"{value}\".");
                var key = rest.Substring(0, equals).Trim();
                rest = rest.Substring(equals + 1);
                string item;
                if (rest.StartsWith('"'))
                {
                    rest = rest.Substring(1).ExtractEncodedString(out item, "\"");
                    if (rest.Length > 0) rest = rest.Substring(1);
                }
                else
                {
                    var end = rest.IndexOf(';');
                    item = end < 0 ? rest : rest.Substring(0, end);
                    rest = end < 0 ? "" : rest.Substring(end);
                }
                result[key] = item;
            }
        }

        private static char DecodeEscapedCharacter(char c)
        {
            switch (c)
            {
                case 'r': return '\r';
                case 'n': return '\n';
                case 't': return '\t';
                default: return c;
            }
        }

        #endregion

        #region Flat XML maps

        /// <summary>
        /// Writes each pair as an item element with key and value attributes.
        /// </summary>
        public static void WriteToFlatXml<TKey, TValue>(this IDictionary<TKey, TValue> items, XmlWriter writer)
        {
            foreach (var item in items)
            {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("key", Convert.ToString(item.Key, CultureInfo.InvariantCulture));
                if (item.Value != null) writer.WriteAttributeString("value", Convert.ToString(item.Value, CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads the items that <see cref="WriteToFlatXml"/> wrote into the element the reader is
        /// on, adds them to target and leaves the reader on the content after that element.
        /// </summary>
        public static Dictionary<TKey, TValue> ReadFromFlatXml<TKey, TValue>(this Dictionary<TKey, TValue> target, XmlReader reader)
        {
            var isEmpty = reader.IsEmptyElement;
            var depth = reader.Depth;
            reader.Read();
            if (!isEmpty)
            {
                while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1 && reader.Name == "item")
                    {
                        var value = reader.GetAttribute("value");
                        target[ConvertFromXml<TKey>(reader.GetAttribute("key"))] = value == null ? default : ConvertFromXml<TValue>(value);
                    }
                    reader.Read();
                }
                reader.Read();
            }
            reader.MoveToContent();
            return target;
        }

        private static T ConvertFromXml<T>(string value)
        {
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }

        #endregion

        /// <summary>
        /// The value as JSON text.
        /// </summary>
        public static string ToJson(this object value, Newtonsoft.Json.Formatting formatting)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(value, formatting);
        }

        /// <summary>
        /// The JSON object overlay merged into the JSON object original (either may be empty).
        /// </summary>
        public static string MergeJson(string original, string overlay)
        {
            var result = string.IsNullOrWhiteSpace(original) ? new JObject() : JObject.Parse(original);
            if (!string.IsNullOrWhiteSpace(overlay))
                result.Merge(JObject.Parse(overlay), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Duration statistics of the values: [0] mean, [1] median, [2] standard deviation,
        /// [3] average (the mean again); all 0 for no values.
        /// </summary>
        public static double[] CalculateDurationStatistics(IEnumerable<double> durations)
        {
            var values = durations.OrderBy(item => item).ToArray();
            if (values.Length == 0) return new double[4];
            var mean = values.Average();
            var median = values.Length % 2 == 1 ? values[values.Length / 2] : (values[values.Length / 2 - 1] + values[values.Length / 2]) / 2;
            var deviation = Math.Sqrt(values.Sum(item => (item - mean) * (item - mean)) / values.Length);
            return new[] { mean, median, deviation, mean };
        }

        /// <summary>
        /// Runs the action for each item, in parallel segments of the items.
        /// </summary>
        public static void ParallelForEachSegmented<T>(IEnumerable<T> items, Action<T> itemAction, int maxSegmentSize = 1000)
        {
            var list = items as ICollection<T> ?? items.ToList();
            ParallelForEach(list.CreateSegments(GetParallelTaskSize(list.Count, maxSegmentSize)), segment =>
            {
                foreach (var item in segment) itemAction(item);
            });
        }

        /// <summary>
        /// A duration in days as text: days and hours, hours and minutes, minutes and seconds, or seconds.
        /// </summary>
        public static string FormatTime(this double days)
        {
            var time = TimeSpan.FromDays(days);
            if (time.TotalDays >= 1) return $"{(int)time.TotalDays}d {time.Hours}h";
            if (time.TotalHours >= 1) return $"{time.Hours}h {time.Minutes}m";
            if (time.TotalMinutes >= 1) return $"{time.Minutes}m {time.Seconds}s";
            return $"{time.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture)}s";
        }

        /// <summary>
        /// Red, green and blue (0-255) of a colour given as hue (degrees), saturation and value (0-1).
        /// </summary>
        public static int[] GetRgbFromHsvForRedAndBlue(double hue, double saturation, double value)
        {
            var sector = (int)Math.Floor(hue / 60) % 6;
            var fraction = hue / 60 - Math.Floor(hue / 60);
            var p = value * (1 - saturation);
            var q = value * (1 - fraction * saturation);
            var t = value * (1 - (1 - fraction) * saturation);
            var rgb = sector switch
            {
                0 => new[] { value, t, p },
                1 => new[] { q, value, p },
                2 => new[] { p, value, t },
                3 => new[] { p, q, value },
                4 => new[] { t, p, value },
                _ => new[] { value, p, q }
            };
            return rgb.Select(item => (int)Math.Round(Math.Max(0, Math.Min(1, item)) * 255)).ToArray();
        }
    }
}
