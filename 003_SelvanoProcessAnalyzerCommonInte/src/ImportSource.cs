using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Data;
using System.Linq;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
    /// <summary>
    /// Base for query importers: spools a query's rows to temporary chunk streams, then writes them
    /// to a target table or passes them to a supplied import step. Log messages are prefixed with
    /// LogContextName.
    /// </summary>
    public class ImportSource : IDisposable
    {
        public readonly Action<string, ErrorCode> WriteToLogAction;
        public readonly string LogContextName;

        public ImportSource(string logContextName, Action<string, ErrorCode> writeToLogAction)
		{
            this.LogContextName = logContextName;
			this.WriteToLogAction = writeToLogAction;
            
        }
        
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

        /// <summary>
        /// Writes given chunks of data into a temporary target table or to a permanent table, depending on parameter settings.
        /// </summary>
        /// <param name="chunks">Chunks of data to be imported.</param>
        /// <param name="allowNonTemporaryTables">If false only writes to temporary tables. Tables starting with # or ##.</param>
        /// <param name="parameters">Parameters from the source tab</param>
        public void VerifyTargetAndWriteToDatabase(SqlDatabaseOperationBase operation, DisposableList<System.IO.Stream> chunks, bool allowNonTemporaryTables, bool enableStreamCompression, IDictionary<string,string> parameters)
		{
			
			// TargetTable defaults to "#AnalysisResult" when absent. ImportData only calls this
			// method when the parameter is present, so the default is used only by direct callers.
			string targetTable = parameters.GetParameterValue("TargetTable", "#AnalysisResult", true);

            // Validate target table
            if (targetTable.Length < 2 || (!allowNonTemporaryTables && (targetTable[0] != '#' || targetTable.StartsWith("##"))))
                throw UnsupportedOperation.Make($"{LogContextName}: Unsupported target table name: {targetTable}", "Unsupported operation.");

			// Append defaults to true. When false, an existing table is dropped and the first
			// chunk is written without append.
			bool append = parameters.GetParameterValue("Append", true, true);

            // A temporary table is looked up in tempdb, a permanent one in the current database.
            var objectIdPrefix = targetTable.StartsWith("#") ? "tempdb.." : "";
            if (!append)
            {
                // Drop the current analysis result table
                operation.CreateCommand($@"
IF OBJECT_ID('{objectIdPrefix}{operation.SanitizeDbIdentifier(targetTable)}', N'U') IS NOT NULL
	DROP TABLE {operation.SanitizeDbIdentifier(targetTable)};
").ExecuteNonQuery();
            }

            // Null chunks still let the drop above take effect, leaving no table behind.
            if(chunks == null)
            {
                return;
            }

            foreach (System.IO.Stream chunk in chunks)
            {
                SimpleDataTable table = SimpleDataTable.Deserialize(chunk, enableStreamCompression);
                
                table.WriteTableToDatabase(operation, targetTable, append, true);
                // Only the first chunk honours the Append setting. Every later chunk must add to
                // the table that the first chunk created or extended.
                append = true;
            }


        }

        public void WriteToLog(string message, ErrorCode error)
        {
            WriteToLogAction($"{LogContextName}: {message}", error);
        }

        public void ImportData(DisposableList<System.IO.Stream> results, double queryDuration, Action<DisposableList<System.IO.Stream>,IDictionary<string,string>> importOperation, SqlDatabaseOperationBase sandboxOperation, bool allowNonTemporaryTables, bool enableStreamCompression, IDictionary<string,string> parameters)
        {
            // Client-side execution suppresses the completion log line below.
            bool executeInClientSide = parameters.GetParameterValueAsBool("ExecuteInClientSide", false);
            using (var importDataTimer = new DebugTimer("", true))
            {
                // A TargetTable parameter takes priority over importOperation. With neither
                // present the rows are read but not imported anywhere.
                if (parameters.GetParameterValue("TargetTable", (string)null, true) != null)
                {
                    VerifyTargetAndWriteToDatabase(sandboxOperation, results, allowNonTemporaryTables, enableStreamCompression, parameters);
                }
                else if (importOperation != null)
                {
                    importOperation(results, parameters);
                }
                if (!executeInClientSide)
                {
                    // The total duration adds the earlier query time to this import time, e.g.
                    // 12.5 s query + 3.25 s import gives "0:00:15.75".
                    string queryCompletedText = $"Query operation completed. (duration {TimeSpan.FromSeconds(queryDuration + importDataTimer.GetElapsedTime()).ToString(@"h\:mm\:ss\.FF")}. Import duration to PA {TimeSpan.FromSeconds(importDataTimer.GetElapsedTime()).ToString(@"h\:mm\:ss\.FF")})";
                    WriteToLog(queryCompletedText, ErrorCode.RecalculationProgressInfo);
                }


            }
        }

        /// <summary>
        /// A missing parameter and an empty value are reported with separate messages. Both throw,
        /// so a returned value is never empty.
        /// </summary>
        public string GetMandatoryParameter(IDictionary<string, string> parameters, string parameterName)
        {
            string parameter = parameters.GetParameterValue(parameterName, "", true);
            if (!parameters.ContainsKey(parameterName))
            {
                throw UnsupportedOperation.Make($"{LogContextName}: '{parameterName}' parameter is missing", "Unsupported operation.");
            }
            else if (String.IsNullOrEmpty(parameter))
            {
                throw UnsupportedOperation.Make($"{LogContextName}: '{parameterName}' is empty", "Unsupported operation.");
            }
            return parameter;
        }

        /// <summary>
        /// Reads all data from a query and dumps it to a temporary file. The file is split into smaller chunks to avoid out of memory related exceptions
        /// and to allow the data to be transferred even when it would exceed the 4 GB file size limit.
        /// To conserve memory, the results are read in chunks and those chunks are serialized to files and freed after each chunk.
        /// </summary>
        /// <param name="command">Command to be executed.</param>
        public DisposableList<System.IO.Stream> ReadData(DbCommand command, bool enableCompression)
		{
			// Rows per chunk. A 450,000-row result becomes three chunk files holding 200,000,
			// 200,000 and 50,000 rows.
			const int chunkSize = 200000;

            // SqlCommand goes through ExecuteStackReader. Every other provider uses the standard
            // ExecuteReader.
            using (IDataReader reader = (command is Microsoft.Data.SqlClient.SqlCommand) ? ((Microsoft.Data.SqlClient.SqlCommand)command).ExecuteStackReader() : command.ExecuteReader())
            {
                // The table is built once from the reader's schema and reused for every chunk, so
                // all chunks share the same columns.
                SimpleDataTable table = new SimpleDataTable(reader, false);

                var resultFiles = new DisposableList<System.IO.Stream>();


                try
                {
                // Read the table in chunks to conserve memory
                while (table.ReadChunk(reader, chunkSize, false, null, 0, null, null))
                {
                    // Checked once per chunk, so an abort stops reading between chunks and the
                    // already spooled files are disposed.
                    ProgressHelper.CheckOperationAborted();
                    // Serialize data to a temporary file
                    var resultFile = table.Serialize(new TemporaryFileStream("ImportSource_Chunk"), enableCompression);
                    // Rewound so consumers deserialize from the start of the file without seeking
                    // themselves.
                    resultFile.Position = 0;
                    resultFiles.Add(resultFile);
                    // Free memory
                    table.ClearRows();
                }
                }
                catch
                {
                    resultFiles.Dispose();
                    throw;
                }

                // The caller owns the returned streams and must dispose the list. The reader is
                // closed on return, but the files remain.
                return resultFiles;
            }
        }
    }
	

}
