using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace Selvano.Utils.Integration
{
    /// <summary>
    /// Base for all import sources.
    /// </summary>
    public class ImportSource : IDisposable
    {
        /// <summary>
        /// Default logging function to write messages to import data source log.
        /// </summary>
        public readonly Action<string, ErrorCode> WriteToLogAction;

        /// <summary>
        /// <para>Description given to the importer and passed to debug messages.</para>
        /// </summary>
        public readonly string LogContextName;

        /// <summary>
        /// <para>Details the operating mode of the importer. The value should be one of 
        /// "Client" or "Server"</para>
        /// </summary>
        public readonly string ImporterType;


        /// <param name="logContextName">Description given to the importer and passed to debug messages</param>
        /// <param name="writeToLogAction">Functionality for writing logs related to imports executed with 
        /// OdbcQueryImport method</param>
        public ImportSource(string logContextName, Action<string, ErrorCode> writeToLogAction, 
            IDictionary<string, string> parameters)
        {
            LogContextName = logContextName;
            // A null action falls back to the shared Log, so WriteToLog never needs a null check.
            WriteToLogAction = writeToLogAction ?? ((msg, errorCode) => Log.WriteLogEntry(msg, errorCode));
            ImporterType = GetImporterType(parameters);
        }

        /// <summary>
        /// The finalizer and Dispose both route through Dispose(bool) so derived classes release
        /// resources in one place; Dispose suppresses finalization once done.
        /// </summary>
        ~ImportSource()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        private static string GetImporterType(IDictionary<string, string> parameters)
        {
            // A missing "ExecuteInClientSide" parameter defaults to false, so the importer reports
            // itself as "Server".
            var executeInClientSide = Functions.GetParameterValueAsBool(parameters, "ExecuteInClientSide", false);
            return executeInClientSide ? "Client" : "Server";
        }

        /// <summary>
        /// <para>Writes a log message through the pre-defined Action.</para>
        /// </summary>
        /// <param name="message">Log message to write.</param>
        /// <param name="error">Error code. Use ErrorCode.Notification to write normal event messages to logs.</param>
        public void WriteToLog(string message, ErrorCode error)
        {
            WriteToLogAction(LogContextName + ": " + message, error);
        }

        /// <summary>
        /// <para>Reads a specific mandatory parameter value from parameters Dictionary. Value cannot be empty.</para>
        /// </summary>
        public string GetMandatoryParameter(IDictionary<string, string> parameters, string parameterName)
        {
            // The value is read with canBeEmpty so this method raises its own errors, with
            // separate messages for a missing key and an empty value.
            var parameterValue = 
                Functions.GetParameterValue(parameters, parameterName, "", canBeEmpty: true);
            // The key check runs after the read, so any exception the read itself throws for a
            // missing key would come before this message.
            if (!parameters.ContainsKey(parameterName))
            {
                throw UnsupportedOperation.Make(LogContextName +
                    $": '{parameterName}' parameter is missing", "Unsupported operation.");
            }
            if (string.IsNullOrEmpty(parameterValue))
            {
                throw UnsupportedOperation.Make(LogContextName +
                    $": '{parameterName}' is empty", "Unsupported operation.");
            }
            return parameterValue;
        }

        /// <summary>
        /// Executes an already prepared SQL command and reads all rows.
        /// </summary>
        public static DisposableList<Stream> ReadData(DbCommand command, bool enableCompression)
        {
            // SqlCommand is read through ExecuteStackReader; every other provider, including ODBC
            // and OLE DB, uses the standard ExecuteReader.
            IDataReader reader = command is Microsoft.Data.SqlClient.SqlCommand
                ? ((Microsoft.Data.SqlClient.SqlCommand)command).ExecuteStackReader()
                : command.ExecuteReader();
            // The reader is disposed when ReadData returns, so the returned streams must hold all
            // row data and none may reference the reader.
            using (reader)
            {
                return ReadData(reader, enableCompression);
            }
        }

        public static DisposableList<Stream> ReadData(IDataReader reader, bool enableCompression)
        {
            // The table takes its column layout from the reader once and is reused for every
            // chunk.
            var tempTable = new SimpleDataTable(reader, withTypes: false);
            var serializedTables = new DisposableList<Stream>();

            // Each pass reads up to 200000 rows, so for example 450000 rows give three chunks of
            // 200000, 200000 and 50000. An empty result yields an empty list.
            try
            {
                while (tempTable.ReadChunk(
                    reader, 200000, false, null, 0))
                {
                    // Checked once per chunk, so an abort takes effect only between chunks, not during
                    // a chunk read.
                    ProgressHelper.CheckOperationAborted();
                    var serializedTable = tempTable.Serialize(
                        new TemporaryFileStream("ImportSource_Chunk"), enableCompression);
                    // Rewound so that consumers read each chunk from its start rather than from where
                    // serialization stopped.
                    serializedTable.Position = 0;
                    serializedTables.Add(serializedTable);
                    // Rows are cleared so the next chunk does not append to the previous one and
                    // memory stays bounded to one chunk.
                    tempTable.ClearRows();
                }
            }
            catch
            {
                serializedTables.Dispose();
                throw;
            }
            return serializedTables;
        }
    }
}
