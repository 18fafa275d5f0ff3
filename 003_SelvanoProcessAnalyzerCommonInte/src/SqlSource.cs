/*
 * Runs a SQL Server query taken from the parameters, reads the result into a list of streams
 * through the base ImportSource, and passes them on to ImportData for the import or sandbox write.
 * Connection string and query text are both mandatory parameters.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.ServiceModel;
using System.Reflection;
using Selvano.Utils;
using System.IO;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
  public class SqlSource : Integration.ImportSource
  {
    public SqlSource(string logContextName, Action<string, ErrorCode> writeToLogAction) : base(logContextName, writeToLogAction)
    {
    }

    /// <summary>
    /// The timer covers only the query and read; that duration is handed to ImportData, and the
    /// same stream list is returned to the caller afterwards.
    /// </summary>
    public DisposableList<Stream> SqlQueryImport(Action<DisposableList<Stream>, IDictionary<string, string>> importOperation, SqlDatabaseOperationBase sandboxOperation, bool allowNonTemporaryTables, bool enableStreamCompression, IDictionary<string, string> parameters)
    {
      DisposableList<Stream> dataStreamList;
      double duration;
      using (DebugTimer importTimer = new DebugTimer(""))
      {
        string importerType = Functions.GetImporterType(parameters);
        WriteToLog(importerType + " starting to query data from Sql Server...", ErrorCode.INFO_NONE);
        dataStreamList = SqlQuery(enableStreamCompression, parameters);
        duration = importTimer.GetElapsedTime();
        WriteToLog(importerType + " query from Sql Server completed. " + importTimer.GetElapsedTimeString(), ErrorCode.INFO_NONE);
      }
      ImportData(dataStreamList, duration, importOperation, sandboxOperation, allowNonTemporaryTables, enableStreamCompression, parameters);
      return dataStreamList;
    }

    private DisposableList<Stream> SqlQuery(bool enableStreamCompression, IDictionary<string, string> parameters)
    {
      using (var conn = Functions.CreateSqlConnection(GetMandatoryParameter(parameters, "SqlConnectionString"), MethodBase.GetCurrentMethod()))
      {
        conn.Open();
        var sqlQueryString = GetMandatoryParameter(parameters, "SqlQueryString");
        // A CommandTimeout of 0 lets the command run with no time limit.
        using (var command = new SqlCommand(sqlQueryString, conn) {CommandTimeout = 0})
        {
          try
          {
            return ReadData(command, enableStreamCompression);
          }
          catch (SqlException ex)
          {
            WriteToLog("Sql query failed: '" + command.CommandText + "'", ErrorCode.ERROR_NONE);
            int errorLine;
            string proceduceName;
            string sqlErrorAsString = ExceptionUtils.GetSqlExceptionContext(ex, out errorLine, out proceduceName);
            proceduceName = $"{proceduceName}{Environment.NewLine}In line: {errorLine} for parameter SqlQueryString in ImportSqlQuery";
            var context = new System.Text.StringBuilder();
            context.Append(sqlErrorAsString);
            context.Append("SqlQuery:\r\n" + sqlQueryString + "\r\n------------\r\n");
            var detail = PasqlError.Make(proceduceName, proceduceName, ex, null);
            ExceptionUtils.HandleSubclassedFaultExceptionDetail<ErrorContext>(detail, errorContext => errorContext.Context = context.ToString());
            throw detail;
          }
          catch (Exception ex)
          {
            WriteToLog("SqlQuery failed: '" + command.CommandText + "' in error: " + ex.Message, ErrorCode.ERROR_NONE);
            throw;
          }
        }
      }
    }
  }
}
