/*
 * Turns CSV text into a SimpleDataTable. ReadRows splits the text into rows of string values,
 * handling quoting and line breaks. The first row gives the column labels, and each later row is
 * fitted to the label count. Empty text gives an empty table.
 */
using System.Text;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Creates the built-in function CsvToDataFrame(csv, parameters?): the CSV text as a data
    /// frame whose columns are named by the first line. Parameters: Separator (default ",").
    /// Values may be quoted with ", a quote inside a quoted value being written "".
    /// </summary>
    public class CsvToDataFrameFunction : IFunctionCreateFactory
    {
        public BuiltInFunction Create()
        {
            return BaseContext.Function("CsvToDataFrame",
                [BaseContext.StringArg("csv"), BaseContext.ExpressionArg("parameters", false)],
                (context, args) =>
                {
                    var csv = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    var parameters = args.Parameters.Length > 1
                        ? Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[1]))
                        : new Dictionary<string, string>();
                    var separator = parameters.GetParameterValue("Separator", ",");
                    // An empty separator falls back to a comma, and only the first character of a
                    // longer separator is used.
                    var rows = ReadRows(csv, string.IsNullOrEmpty(separator) ? ',' : separator[0]);
                    if (rows.Count == 0)
                        return new SimpleDataTable();
                    var labels = rows[0].Select(label => (string)label).ToList();
                    // Each row is padded with nulls or cut to the label count. With labels A,B,C,
                    // the row 1,2 becomes [1,2,null] and 1,2,3,4 becomes [1,2,3]. Values stay
                    // strings.
                    return new SimpleDataTable(rows.Skip(1).Select(row => row.Concat(Enumerable.Repeat<object>(null, Math.Max(0, labels.Count - row.Length))).Take(labels.Count).ToArray()), labels);
                });
        }

        private static List<object[]> ReadRows(string csv, char separator)
        {
            var rows = new List<object[]>();
            var row = new List<object>();
            var value = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < csv.Length; i++)
            {
                var c = csv[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote adds one quote and skips its partner, and a
                    // lone quote ends the quoting. Text after the closing quote still joins the
                    // value, so "ab"c gives abc.
                    if (c == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { value.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else value.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == separator) { row.Add(value.ToString()); value.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    // \r\n counts as one line break. A blank line yields a row holding one empty
                    // value.
                    if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                    row.Add(value.ToString());
                    value.Clear();
                    rows.Add(row.ToArray());
                    row = new List<object>();
                }
                else value.Append(c);
            }
            // Keeps a last row that has no line break after it, while text ending in a line break
            // adds no extra row.
            if (value.Length > 0 || row.Count > 0)
            {
                row.Add(value.ToString());
                rows.Add(row.ToArray());
            }
            return rows;
        }
    }
}
