using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net.NetworkInformation;

namespace Selvano.Utils.Integration
{
    /// <summary>
    /// Importer for ODBC connections.
    /// </summary>
    public class Odbc : ImportSource
    {
        /// <param name="logContextName">Description given to the importer and passed to debug messages</param>
        /// <param name="writeToLogAction">Functionality for writing logs related to imports executed with 
        /// OdbcQueryImport method</param>
        public Odbc(string logContextName, Action<string,  ErrorCode> writeToLogAction,
            IDictionary<string, string> parameters) 
            : base(logContextName, writeToLogAction, parameters) 
        {	
        }
        
        /// <summary>
        /// Connects to an ODBC compatible source using the configured connection string and query, 
        /// reads all rows of the returned data stream in chunks and serializes each chunk 
        /// to a temporary stream file.
        /// </summary>
        public DisposableList<Stream> OdbcQueryImport(string connectionString, bool enableStreamCompression,
            IDictionary<string, string> parameters)
        {
            DisposableList<Stream> serializedTables;
            // Elapsed time is logged only on success; when the query throws, no completion message
            // is written.
            using (var debug = new DebugTimer())
            {
                WriteToLog(ImporterType + " starting to query data from ODBC...", ErrorCode.Notification);
                
                // An explicit connection string takes precedence; the "OdbcConnectionString"
                // parameter is required only when none is passed.
                if (string.IsNullOrEmpty(connectionString))
                {
                    connectionString = GetMandatoryParameter(parameters, "OdbcConnectionString");
                }
                // The query parameter is always required, even when a connection string is given.
                var odbcQuery = GetMandatoryParameter(parameters, "OdbcQueryString");
                serializedTables = OdbcQuery(connectionString, odbcQuery, enableStreamCompression);
                var message = $"{ImporterType} query from ODBC completed. {debug.GetElapsedTimeString()}";
                WriteToLog(message, ErrorCode.Notification);
            }
            return serializedTables;
        }

        private DisposableList<Stream> OdbcQuery(string connectionString, string odbcQuery, 
            bool enableStreamCompression)
        {
            // The connection is disposed on return, after ReadData has fully read every row into
            // temporary streams.
            using (var conn = new System.Data.Odbc.OdbcConnection(connectionString))
            {
                conn.Open();
                // A timeout of 0 means the command waits indefinitely, so long-running queries are
                // not cut off.
                using (var command = new System.Data.Odbc.OdbcCommand(odbcQuery, conn) 
                { CommandTimeout = 0 })
                {
                    try
                    {
                        return ReadData(command, enableStreamCompression);
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged together with the query text and then rethrown
                        // unchanged, so callers still see the original exception.
                        WriteToLog("Odbc query failed: '" + command.CommandText + 
                            "' in error: " + ex.Message, ErrorCode.Error);
                        throw;
                    }
                }
            }
        }
    }
}
