/*
 * Helpers for writing Python source text: escaping string contents, rendering values as Python
 * string or boolean literals or lists of them, and making unique variable names. Strings are
 * rendered on their own; any other value is converted to an array and rendered element by element.
 */
using System;
using System.Globalization;
using System.Linq;
using Selvano.Utils;

namespace Selvano.Utils.Calc
{
    public static class PythonUtils
    {
        public static string EscapeString(string str)
        {
            return str.ToStringWithEncodedContent((int?)null);
        }

        public static string GetAsPythonStringOrArrayOfStrings(object obj, bool returnAsCommaSeparatedStrings = false)
        {
            if (obj is string)
            {
                var result = Convert.ToString(obj, CultureInfo.InvariantCulture);
                // Only a string input becomes a single quoted literal; for example, abc gives
                // "abc" with the contents escaped.
                return "\"" + EscapeString(result) + "\"";
            }
            else
            {
                // Every element is converted to text with the invariant culture and quoted, so the
                // numbers 1 and 2 give ["1","2"], or "1","2" when comma-separated output is
                // requested.
                var parameterStrings = Functions.ConvertToArray(obj).Select((item) => "\"" + EscapeString(Convert.ToString(item, CultureInfo.InvariantCulture)) + "\"");
                if (returnAsCommaSeparatedStrings)
                    return String.Join(",", parameterStrings);
                else
                    return "[" + String.Join(",", parameterStrings) + "]";
            }
        }

        public static string GetAsPythonBooleanOrArrayOfBoolean(object obj)
        {
            if (obj is string)
            {
                // A string must be a recognised boolean text such as true or False; any other text
                // makes Convert.ToBoolean throw.
                if (!Convert.ToBoolean(obj, CultureInfo.InvariantCulture))
                    return "False";
                else
                    return "True";
            }
            else
            {
                var parameterStrings = Functions.ConvertToArray(obj).Select((item) => Convert.ToBoolean(item, CultureInfo.InvariantCulture) ? "True" : "False");
                return "[" + String.Join(",", parameterStrings) + "]";
            }
        }

        public static string GetVariableName(string prefix)
        {
            // The N format writes the GUID as 32 hex digits with no hyphens, so the result, such
            // as df_ followed by those digits, stays an identifier and differs on every call.
            return String.Format("{0}_{1:N}", prefix, Guid.NewGuid());
        }
    }
}
