using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;

namespace Selvano.Utils.Integration
{
    /// <summary>
    /// OleDb importer
    /// </summary>
    public class OleDb : ImportSource
    {
        public OleDb(string logContextName, Action<string, ErrorCode> writeToLogAction,
            IDictionary<string, string> parameters) : base(logContextName, writeToLogAction, parameters)
        { }

        /// <summary>
        /// Connects to an OLE DB compatible source using the configured connection string and query,
        /// reads all rows of the returned data stream in chunks and serializes each chunk
        /// to a temporary stream file.
        /// </summary>
        public DisposableList<Stream> OleDbQueryImport(bool enableStreamCompression,
            IDictionary<string, string> parameters)
        {
            DisposableList<Stream> serializedTables;
            using (var debug = new DebugTimer())
            {
                WriteToLog(ImporterType + " starting to query data from OleDb...", ErrorCode.Notification);

                // Both mandatory parameters are read inside OleDbQuery, so a missing one throws
                // after the start message has been logged.
                serializedTables = OleDbQuery(enableStreamCompression, parameters);

                var message = $"{ImporterType} query from OleDb completed. {debug.GetElapsedTimeString()}";
                WriteToLog(message, ErrorCode.Notification);
            }
            return serializedTables;
        }

        /// <summary>
        /// Connects to an OleDb compatible source using the configured connection string and query
        /// </summary>
        private DisposableList<Stream> OleDbQuery(bool enableStreamCompression,
            IDictionary<string, string> parameters)
        {
            // The connection string has no override here; it always comes from
            // "OleDbConnectionString".
            using (var conn = new OleDbConnection(GetMandatoryParameter(parameters, "OleDbConnectionString")))
            {
                conn.Open();
                // A timeout of 0 means no command timeout, so large imports are not aborted.
                using (var command = new OleDbCommand(GetMandatoryParameter(parameters, "OleDbQueryString"), conn)
                { CommandTimeout = 0 })
                {
                    try
                    {
                        return ReadData(command, enableStreamCompression);
                    }
                    catch (Exception ex)
                    {
                        // The error is logged with the query text and the exception is rethrown,
                        // preserving its stack trace.
                        WriteToLog("OleDb query failed: '" + command.CommandText + 
                            "' in error: " + ex.Message, ErrorCode.Error);
                        throw;
                    }
                }
            }
        }
    }
}
