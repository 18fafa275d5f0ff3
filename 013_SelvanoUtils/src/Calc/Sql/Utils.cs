using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Selvano.Utils.Calc.Sql
{
    public static class Utils
    {
        /// <summary>
        /// Converts an IQFunction into an enumerable of strings without comments.
        /// </summary>
        /// <param name="obj">The IQFunction to convert.</param>
        /// <returns>Enumerable of strings without comments.</returns>
        public static IEnumerable<string> GetStringsFromObject(object obj)
        {
            // The result is lazy, so the conversion of each item only runs when the caller
            // enumerates it.
            return Functions.ConvertToArray(obj).Select((item) => Convert.ToString(item, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Converts an IQFunction into a string, which contains strings without comments separated with commas and with encoded identifiers.
        /// </summary>
        /// <param name="obj">Input IQFunction.</param>
        /// <param name="encodeFunc">Function to call to encode identifiers.</param>
        public static string GetAsCommaSeparatedListOfIdentifiers(object obj, Func<string, string> encodeFunc)
        {
            // Each item is turned into text with the invariant culture before encoding, so numbers
            // are formatted the same on every machine.
            var strings = Functions.ConvertToArray(obj).Select((item) =>
               encodeFunc(Convert.ToString(item, CultureInfo.InvariantCulture)));

            // An empty input array yields an empty string, not a pair of quotes or a lone comma.
            return string.Join(",", strings);
        }

        /// <summary>
        /// Converts an IQFunction into a string, which contains strings without comments separated with commas and with encoded identifiers.
        /// Also appends ordering names to the end of each string.
        /// </summary>
        /// <param name="obj">Input IQFunction.</param>
        /// <param name="useAscending">Ordering names appended to the items at the same index.</param>
        /// <param name="encodeFunc">Function to call to encode identifiers.</param>
        public static string GetAsCommaSeparatedListOfIdentifiersWithOrdering(object obj, string[] useAscending, Func<string, string> encodeFunc)
        {
            // The direction at the same index is appended to each item, so useAscending needs at
            // least as many entries as the array has items, or indexing throws during the join.
            var strings = Functions.ConvertToArray(obj).Select((item, index) =>
              encodeFunc(Convert.ToString(item, CultureInfo.InvariantCulture)) + " " + useAscending[index]);

            return string.Join(",", strings);
        }

        /// <summary>
        /// Encodes a column name by placing it between double quotes.
        /// </summary>
        /// <param name="columnName">Column name to encode.</param>
        public static string EncodeColumnName(string columnName)
        {
            // Each embedded double quote is doubled so the name cannot close the quoted identifier
            // early; for example, a"b becomes "a""b".
            return "\"" + columnName.Replace("\"", "\"\"") + "\"";
        }
    }
}
