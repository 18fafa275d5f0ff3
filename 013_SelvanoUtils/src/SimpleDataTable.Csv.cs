using System.Text;

namespace Selvano.Utils
{
    public partial class SimpleDataTable
    {
        /// <summary>
        /// Reads delimited text into a table of strings (an empty cell is null). Parameters:
        /// CSVDelimiter (default ","; "\t" or "tab" for a tab), CSVQualifier (default '"'),
        /// CSVHeaderIncluded (default true), CSVStartImportFromLine (the line the data starts on,
        /// 1 for the first) and CSVTimeFormat, which rowMapper gets with each row and its number.
        /// Without a header, the first columns take the names in missingColumns and the others
        /// "Column n". A row with fewer than minColumns cells is an input error.
        /// </summary>
        public static SimpleDataTable CreateFromCsv(Stream stream, IDictionary<string, string> parameters,
            Action<object[], int, string> rowMapper, string[] missingColumns, int minColumns)
        {
            var delimiterText = parameters.GetParameterValue("CSVDelimiter", ",", true);
            var delimiter = delimiterText == "\\t" || string.Equals(delimiterText, "tab", StringComparison.OrdinalIgnoreCase) ? '\t' : delimiterText[0];
            var qualifierText = parameters.GetParameterValue("CSVQualifier", "\"", true);
            var qualifier = qualifierText[0];
            var headerIncluded = parameters.GetParameterValueAsBool("CSVHeaderIncluded", true);
            var startLine = parameters.GetParameterValue("CSVStartImportFromLine", 1L, true);
            var timeFormat = parameters.GetParameterValue("CSVTimeFormat", "", true);

            var table = new SimpleDataTable();
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 65536, leaveOpen: true);
            for (var line = 1L; line < startLine && reader.ReadLine() != null; ++line)
            {
            }

            var rowNumber = 0;
            string[] cells;
            while ((cells = ReadCsvRecord(reader, delimiter, qualifier)) != null)
            {
                if (table.Columns.Count == 0)
                {
                    if (headerIncluded)
                    {
                        foreach (var cell in cells) table.AddColumn(cell);
                        continue;
                    }

                    for (var i = 0; i < cells.Length; ++i)
                        table.AddColumn(missingColumns != null && i < missingColumns.Length ? missingColumns[i] : "Column " + (i + 1));
                }

                ++rowNumber;
                if (cells.Length < minColumns)
                    throw UserInputErrorOperation.Make($"Row {rowNumber} has {cells.Length} columns, at least {minColumns} are needed.", "Import Error: Invalid import data");
                var row = new object[table.Columns.Count];
                for (var i = 0; i < row.Length && i < cells.Length; ++i) row[i] = cells[i].Length == 0 ? null : cells[i];
                rowMapper?.Invoke(row, rowNumber, timeFormat);
                table._rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// One record of delimited text: cells split at the delimiter; a cell starting with the
        /// qualifier runs to the closing one and may hold delimiters, line breaks and doubled
        /// qualifiers. Null at the end of the text.
        /// </summary>
        private static string[] ReadCsvRecord(TextReader reader, char delimiter, char qualifier)
        {
            if (reader.Peek() < 0) return null;
            var cells = new List<string>();
            var cell = new StringBuilder();
            var quoted = false;
            var atCellStart = true;
            while (true)
            {
                var next = reader.Read();
                if (next < 0) break;
                var c = (char)next;
                if (quoted)
                {
                    if (c == qualifier)
                    {
                        if (reader.Peek() == qualifier)
                        {
                            cell.Append(qualifier);
                            reader.Read();
                        }
                        else
                        {
                            quoted = false;
                        }
                    }
                    else
                    {
                        cell.Append(c);
                    }

                    continue;
                }

                if (c == qualifier && atCellStart)
                {
                    quoted = true;
                    atCellStart = false;
                }
                else if (c == delimiter)
                {
                    cells.Add(cell.ToString());
                    cell.Clear();
                    atCellStart = true;
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && reader.Peek() == '\n') reader.Read();
                    break;
                }
                else
                {
                    cell.Append(c);
                    atCellStart = false;
                }
            }

            cells.Add(cell.ToString());
            return cells.ToArray();
        }
    }
}
