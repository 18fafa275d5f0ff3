using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
	/// <summary>
	/// OLE DB importer. Unlike the ODBC importer, the connection string always comes from the
	/// OleDbConnectionString parameter.
	/// </summary>
	public class OleDb : ImportSource
	{
		public OleDb(string logContextName, Action<string, ErrorCode> writeToLogAction)
			: base(logContextName, writeToLogAction)
		{
		}
        
		#region Import
		/// <summary>
		/// Executes an oledb query and imports the data.
		/// </summary>
		/// <param name="importOperation">Given process Ids, process attributes and the data are imported.</param>
		/// <param name="parameters">Specify the connection string, query strings, column data types and encoding.</param>
        /// <param name="sandboxOperation">Workspace to create a temporary import target table in</param>
        /// <param name="allowNonTemporaryTables">Allow the import target to be non-temorary tables</param>
        public DisposableList<System.IO.Stream> OleDbQueryImport(Action<DisposableList<System.IO.Stream>, IDictionary<string, string>> importOperation, SqlDatabaseOperationBase sandboxOperation, bool allowNonTemporaryTables, bool enableStreamCompression, IDictionary<string, string> parameters)
        {
            DisposableList<System.IO.Stream> results;
            double queryDuration;
            using (var importDataTimer = new DebugTimer("", true))
            {
                var importerType = parameters.GetImporterType();          
                WriteToLog($"{importerType} starting to query data from OleDb...", ErrorCode.RecalculationProgressInfo);
                // Rows are fully spooled to chunk files and the connection is closed before
                // ImportData runs.
                results = OleDbQuery(enableStreamCompression, parameters);

                queryDuration = importDataTimer.GetElapsedTime();
                string queryCompletedText = $"{importerType} query from OleDb completed. {importDataTimer.GetElapsedTimeString()}";
                WriteToLog(queryCompletedText, ErrorCode.RecalculationProgressInfo);
            }

            // Timer scope has ended, so import time is measured separately and added to
            // queryDuration only in the log.
            ImportData(results, queryDuration, importOperation, sandboxOperation, allowNonTemporaryTables, enableStreamCompression, parameters);

            // The caller owns the returned streams and must dispose them after the import.
            return results;

        }

        private DisposableList<System.IO.Stream> OleDbQuery(bool enableStreamCompression, IDictionary<string, string> parameters)
        {
            // Open the OleDb connection
            using (System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(GetMandatoryParameter(parameters, "OleDbConnectionString")))
            {
                connection.Open();

                // Read all source rows and import them
                using (var command = new System.Data.OleDb.OleDbCommand(GetMandatoryParameter(parameters, "OleDbQueryString"), connection) { CommandTimeout = 0 })
                {
                    try
                    {
                        return ReadData(command, enableStreamCompression);
                    }
                    catch (Exception ex)
                    {
                        // The error is logged with the query text and then rethrown unchanged.
                        WriteToLog("OleDb query failed: '" + command.CommandText + "' in error: " + ex.Message, ErrorCode.RecalculationError);
                        throw;
                    }
                }

            }
        }

		  
		#endregion
	}
	
	
	

}
