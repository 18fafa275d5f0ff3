/*
 * Runs a SQL Server query named by the parameters and returns its result as a list of streams.
 * SqlQueryImport logs the start and the elapsed time around SqlQuery. SqlQuery opens the
 * connection, hands the command to the inherited ReadData, and turns SQL errors into a fault
 * holding the query text and the failing line.
 */
using Selvano.Utils;
using System;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Selvano.Utils.Integration
{
	public class SqlSource : ImportSource
	{
		public SqlSource(string logContextName, Action<string, ErrorCode> writeToLogAction, IDictionary<string, string> parameters) 
			: base(logContextName, writeToLogAction, parameters) { }

		public DisposableList<Stream> SqlQueryImport(bool enableStreamCompression, IDictionary<string, string> parameters)
		{
			DisposableList<Stream> dataStreams;
			using (var _ = new DebugTimer())
			{
				WriteToLog(ImporterType + " starting to query data from Sql Server...", ErrorCode.Notification);
				dataStreams = SqlQuery(enableStreamCompression, parameters);
				WriteToLog(ImporterType + " query from Sql Server completed. " + _.GetElapsedTimeString(), ErrorCode.Notification);
			}

			return dataStreams;
		}

		DisposableList<Stream> SqlQuery(bool enableStreamCompression, IDictionary<string, string> parameters)
		{
			// SqlConnectionString and SqlQueryString are both required; failures reading them or
			// opening the connection happen before the try below and skip its logging.
			using (var connection = Functions.CreateSqlConnection(GetMandatoryParameter(parameters, "SqlConnectionString"), MethodInfo.GetCurrentMethod(), null))
			{
				connection.Open();
				var sqlQuery = GetMandatoryParameter(parameters, "SqlQueryString");
				// CommandTimeout 0 means no time limit, instead of SqlCommand's 30-second default.
				using (var command = new SqlCommand(sqlQuery, connection) { CommandTimeout = 0 })
				{
					try
					{
						// return data
						return ReadData(command, enableStreamCompression);
					}
					catch (SqlException ex)
					{
						WriteToLog("Sql query failed: '" + command.CommandText + "'", ErrorCode.Error);

						int lineNumber;
						string messageString;
						string error = ExceptionUtils.GetSqlExceptionContext(ex, out lineNumber, out messageString);

						messageString = string.Format("{1}{0}In line: {2} for parameter {3} in ImportSqlQuery", Environment.NewLine, messageString, lineNumber, "SqlQueryString");
						StringBuilder context = new StringBuilder();
						context.Append(error);
						context.Append("SqlQuery:" + "\r\n" + sqlQuery + "\r\n" + "------------" + "\r\n");
						FaultException<PasqlError> exception = PasqlError.Make(messageString, messageString,
							ex, null);
						ExceptionUtils.HandleSubclassedFaultExceptionDetail<ErrorContext>(exception,
							detail => detail.Context = context.ToString());
						throw exception;
					}
					catch (Exception ex)
					{
						// Other errors are logged and rethrown as they are; the fault thrown above
						// is not caught here, because sibling catch clauses don't catch each
						// other's throws.
						WriteToLog("SqlQuery failed: '" + command.CommandText + "' in error: " + ex.Message, ErrorCode.Error);
						throw;
					}
				}
			}
		}
	}
}
