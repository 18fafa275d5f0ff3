using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Antlr4.Runtime;
using Newtonsoft.Json;
using Selvano.Utils.Calc;

namespace Selvano.Utils.Calc
{
    public static class SqlUtils
    {
        /// <summary>
        /// Transforms input object to an array of strings, null values are changed to <code>""</code>
        /// </summary>
        /// <param name="obj">array or a null value</param>
        /// <returns>array of strings</returns>
        public static IEnumerable<string> GetStringsFromObject(object obj)
        {
            // The invariant culture keeps the formatting of numbers and dates the same whatever
            // the machine locale is.
            return Functions.ConvertToArray(obj).Select(item => Convert.ToString(item, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Encodes a list of columns and separates the names with commas
        /// </summary>
        public static string GetAsCommaSeparatedListOfIdentifiers(object obj, Func<string, string> encodeFunc)
        {
            var items = Functions.ConvertToArray(obj).Select(item => encodeFunc(Convert.ToString(item, CultureInfo.InvariantCulture)));
            return string.Join(",", items);
        }

        /// <summary>
        /// Encodes a list of columns with an specified ordering and separates the names with commas
        /// </summary>
        public static string GetAsCommaSeparatedListOfIdentifiersWithOrdering(object obj, string[] useAscending, Func<string, string> encodeFunc)
        {
            // useAscending is indexed per item and must have at least as many entries as there are
            // columns, or an IndexOutOfRangeException is thrown. Each entry is appended verbatim
            // after a space. For example, ["a","b"] with ["ASC","DESC"] gives "\"a\" ASC,\"b\"
            // DESC" when EncodeColumnName is used.
            var items = Functions.ConvertToArray(obj).Select((item, index) => encodeFunc(Convert.ToString(item, CultureInfo.InvariantCulture)) + " " + useAscending[index]);
            return string.Join(",", items);
        }

        /// <summary>
        /// Encode the column name for use in an sql statement.
        /// </summary>
        /// <param name="columnName">The column name.</param>
        public static string EncodeColumnName(string columnName)
        {
            // Embedded double quotes are doubled per standard SQL identifier quoting. For example,
            // a"b becomes "a""b". A null columnName throws.
            return "\"" + columnName.Replace("\"", "\"\"") + "\"";
        }
    }
}
