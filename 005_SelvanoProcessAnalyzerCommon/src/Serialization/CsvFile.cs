/*
 * Reads CSV data from a stream into a SimpleDataTable and imports it as process events, as case
 * attributes or as rows of a named data table. CreateSimpleDataTableFromStream chooses a row
 * mapper, assumed column names and a minimum column count for each mode. ImportFromStream then
 * sends the table to the matching importer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Core;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Serialization
{
    public class CsvFile
    {
        private readonly SqlCore core;
        public CsvFile(SqlCore core)
        {
            this.core = core;
        }

        public void ImportFromStream(SqlImportDatabaseOperation operation, Stream iStream, IDictionary<string, string> parameters = null)
        {
            // Attribute id maps start empty on every call and are shared by the event and case
            // paths of XesLike.ImportTables.
            var customEventAttributeIdMap = new Dictionary<string, int>();
            var customCaseAttributeIdMap = new Dictionary<string, int>();
            using (new DebugTimer("", true))
            {
                ImportMode importMode;
                var incomingTable = CreateSimpleDataTableFromStream(iStream, out importMode, parameters);
                switch (importMode)
                {
                    case ImportMode.Events:
                        XesLike.ImportTables(operation, incomingTable, null, customEventAttributeIdMap, customCaseAttributeIdMap, true);
                        break;
                    case ImportMode.CaseData:
                        // Case data needs the case name column plus at least one attribute column,
                        // so a one-column table is rejected before anything is imported.
                        if (incomingTable.Columns.Count() < 2)
                            throw UserInputErrorOperation.Make("Data for Case Attributes import should contain at least one case attribute column", "Import Error: Invalid import data", null);
                        XesLike.ImportTables(operation, null, incomingTable, customEventAttributeIdMap, customCaseAttributeIdMap, true);
                        break;
                    case ImportMode.Table:
                        // The table name comes from the DataTableName parameter and falls back to
                        // DataTable when that parameter is absent.
                        var dataTableName = Functions.GetParameterValue(parameters, "DataTableName", "DataTable", true);
                        core.Integration.ImportRows(operation.ProjectId.Value,dataTableName,incomingTable,parameters);
                        break;
                }
            }

        }

        public static SimpleDataTable CreateSimpleDataTableFromStream(Stream iStream, out ImportMode importMode, IDictionary<string, string> parameters)
        {
            // A missing ImportMode parameter gives 0, cast to ImportMode. CSVHeaderIncluded
            // defaults to true, so a header row is expected unless the caller turns it off.
            importMode = (ImportMode)Functions.GetParameterValue(parameters, "ImportMode", 0, true);
            Action<object[], int, string> rowMapper = null;
            string[] missingColumns = null;
            int minColumns = 0;
            bool csvHeaderIncluded = Functions.GetParameterValueAsBool(parameters, "CSVHeaderIncluded", true);
            // Modes not listed here, such as Table, read the CSV with no row mapper, no assumed
            // column names and no minimum column count.
            switch (importMode)
            {
                case ImportMode.Events:
                    rowMapper = MapEventRow;
                    if (!csvHeaderIncluded)
                    {
                        // Without a header the first three columns are taken as case name, event
                        // type and start time, which matches the indexes MapEventRow reads (0 and
                        // 2).
                        missingColumns = new[] { "Case Name", "Event Type", "Start Time" };
                    }
                    minColumns = 3;
                    break;
                case ImportMode.CaseData:
                    if (!csvHeaderIncluded) missingColumns = new[] { "Case Name" };
                    minColumns = 2;
                    break;
                    
            }
            var incomingTable = SimpleDataTable.CreateFromCsv(iStream, parameters, rowMapper, missingColumns, minColumns);
            return incomingTable;
        }

        public static void MapEventRow(object[] rowData, int rowNumber, string importTimeFormat)
        {
            try
            {
                // Column 2 is parsed with the exact format given, in invariant culture. The
                // resulting DateTime replaces the text in the row array, so later stages receive a
                // date instead of a string.
                var date = DateTime.ParseExact(Convert.ToString(rowData[2], System.Globalization.CultureInfo.InvariantCulture), importTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
                rowData[2] = date;
            }

            catch (FormatException)
            {
                // A parse failure becomes a user input error that names the row number, the case
                // from column 0, the raw value and the format.
                throw UserInputErrorOperation.Make("Unknown time format:"
                    + Environment.NewLine
                    + "Row: " + rowNumber
                    + Environment.NewLine
                    + "Case: " + rowData[0]
                    + Environment.NewLine
                    + "Date: " + rowData[2]
                    + Environment.NewLine
                    + "Format: " + importTimeFormat, "Unknown time format", null);
            }
        }
    }
}
