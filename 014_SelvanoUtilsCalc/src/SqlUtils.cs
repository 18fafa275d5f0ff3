/*
 * Helpers that flatten a value into strings for SQL text. Each helper first converts the input
 * with Functions.ConvertToArray, then converts items using the invariant culture. Identifier lists
 * are encoded by a caller-supplied function, value lists quote non-numbers, and column names are
 * double-quoted.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#endregion

namespace Selvano.Utils.Calc {
    public static class SqlUtils {
        public static IEnumerable<string> GetStringsFromObject(object obj) {
            var arr = Functions.ConvertToArray(obj);
            // The sequence is lazy, so items are converted only when it is enumerated.
            return arr.Select(item => Convert.ToString(item, CultureInfo.InvariantCulture));
        }

        public static string GetAsCommaSeparatedListOfIdentifiers(object obj,
            Func<string, string> encodeFunc) {
            var arr = Functions.ConvertToArray(obj);
            var strings = arr.Select(item => encodeFunc(Convert.ToString(item, CultureInfo.InvariantCulture)));
            // An empty array yields an empty string.
            return string.Join(",", strings);
        }


        public static string GetAsCommaSeparatedListOfValues(object origObj) {
            var arr = Functions.ConvertToArray(origObj);
            // Numbers stay unquoted, while any other item is wrapped in single quotes. Both kinds
            // pass through Functions.EscapeString first.
            return string.Join(",", arr.Select(obj => obj.IsNumber() ? Functions.EscapeString(Convert.ToString(obj, CultureInfo.InvariantCulture)) : "'" + Functions.EscapeString(Convert.ToString(obj, CultureInfo.InvariantCulture)) + "'"));
        }


        public static string EncodeColumnName(string columnName) {
            // Embedded double quotes are doubled before wrapping, so a"b becomes "a""b".
            var doubleDelims = columnName.Replace("\"", "\"\"");
            var result = "\"" + doubleDelims + "\"";
            return result;
        }
    }
}
