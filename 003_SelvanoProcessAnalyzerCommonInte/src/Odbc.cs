/*
 * Runs a query over an ODBC connection, spools its rows into temporary file chunks through the
 * base class ReadData, and passes them to ImportData, which writes them to a target table or hands
 * them to a caller-supplied import delegate. OdbcQueryImport takes the connection string and query
 * from the parameters when needed, times the query, logs its start and end, and returns the chunk
 * list without disposing it. OdbcQuery keeps the connection open only for the read and logs any
 * failure before rethrowing it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
	public class Odbc : ImportSource
	{
		public Odbc(string logContextName, Action<string, ErrorCode> writeToLogAction)
			: base(logContextName, writeToLogAction)
		{

		}

		#region Import
        
        

		/// <summary>
		/// Executes an odbc query and imports the data.
		/// </summary>
		/// <param name="importOperation">Given process Ids, process attributes and the data are imported.</param>
		/// <param name="parameters">Specify the connection string, query strings, column data types and encoding.</param>
        /// <param name="sandboxOperation">Workspace to create a temporary import target table in</param>
        /// <param name="allowNonTemporaryTables">Allow the import target to be non-temorary tables</param>
        public DisposableList<System.IO.Stream> OdbcQueryImport(string connectionString, Action<DisposableList<System.IO.Stream>, IDictionary<string, string>> importOperation, SqlDatabaseOperationBase sandboxOperation, bool allowNonTemporaryTables, bool enableStreamCompression, IDictionary<string, string> parameters)
        {

            // Seconds spent connecting and reading; ImportData adds its own elapsed time to this
            // for the total in its completion log.
            double queryDuration = 0;

            DisposableList<System.IO.Stream> results;

            using (var importDataTimer = new DebugTimer("", true))
            {
                var importerType = parameters.GetImporterType();
                WriteToLog($"{importerType} starting to query data from ODBC...", ErrorCode.RecalculationProgressInfo);
                // A null or empty argument falls back to the OdbcConnectionString parameter, which
                // must then exist and be non-empty or GetMandatoryParameter throws.
                if (String.IsNullOrEmpty(connectionString))
                {
                    connectionString = GetMandatoryParameter(parameters, "OdbcConnectionString");
                }
                string query = GetMandatoryParameter(parameters, "OdbcQueryString");

                results = OdbcQuery(connectionString, query, enableStreamCompression);

                // Read inside the using block, so the import that follows is not counted as query
                // time.
                queryDuration = importDataTimer.GetElapsedTime();
                string queryCompletedText = $"{importerType} query from ODBC completed. {importDataTimer.GetElapsedTimeString()}";
                WriteToLog(queryCompletedText, ErrorCode.RecalculationProgressInfo);
            }

            // The same chunk list is imported here and then returned to the caller.
            ImportData(results, queryDuration, importOperation, sandboxOperation, allowNonTemporaryTables, enableStreamCompression, parameters);

            return results;
        }

        private DisposableList<System.IO.Stream> OdbcQuery(string connectionString, string odbcQuery, bool enableStreamCompression)
        {
            // Open the ODBC connection
            using (System.Data.Odbc.OdbcConnection connection = new System.Data.Odbc.OdbcConnection(connectionString))
            {
                connection.Open();


                // Read all source rows and import them
                using (System.Data.Odbc.OdbcCommand command = new System.Data.Odbc.OdbcCommand(odbcQuery, connection) { CommandTimeout = 0 })
                {

                    try
                    {
                        
                        // The chunks are already written to temporary files, so they stay readable
                        // after the command and connection are disposed on return.
                        return ReadData(command, enableStreamCompression);
                    }
                    catch (Exception ex)
                    {
                        // The log names the failing query text; throw rethrows the original
                        // exception with its stack trace.
                        WriteToLog("Odbc query failed: '" + command.CommandText + "' in error: " + ex.Message, ErrorCode.RecalculationError);
                        throw;
                    }


                }
            }
        }
		#endregion
    }
}
