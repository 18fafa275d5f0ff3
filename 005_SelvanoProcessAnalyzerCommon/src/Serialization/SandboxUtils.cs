/*
 * Builds the pieces of a SQL script run against a parameter table and formats errors raised while
 * such a script runs. AddParameterRowToScript emits a DECLARE/SET pair that reads one parameter
 * from the table, and AddParameterRowToTable fills the matching row, so both must agree on which
 * value column is used. The count of lines the script prefix adds is kept so that
 * BuildSqlExceptionErrorTitle can map SQL Server's reported line back to the user's script line.
 * That line number then drives the numbered script listing in the detail context.
 */
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Service.Client;
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using FaultException = Selvano.Utils.FaultException;

namespace Selvano.ProcessAnalyzer.Common.Serialization {
	static class SandboxUtils {
		public static string AddParameterRowToScript(string targetTable, string parameter, string type, ref int linesAddedToBeginOfScript, bool useNvarcharValue = false) {
			var declareScript =
			$@"
DECLARE @_{parameter} {type};
SET @_{parameter} =  (SELECT CONVERT({type}, {(useNvarcharValue ? "NVARCHAR_VALUE" : "VALUE")}) FROM {targetTable} WHERE PARAMETER = '{parameter?.Replace("'", "''")}');
";
			// The generated text holds three line breaks (leading, after DECLARE, after SET), so
			// the counter stays aligned with the real prefix length.
			linesAddedToBeginOfScript += 3; //lines added in Declare statement

			return declareScript;
		}

		/// <summary>
		/// Assumes column order name, VALUE, NVARCHAR_VALUE and at least three columns; exactly one
		/// of the two value cells is set, matching the column the SET statement reads.
		/// </summary>
		public static void AddParameterRowToTable(SimpleDataTable tableData, string parameterName, object value, bool useNvarcharValue = false) {
			var row = new object[tableData.Columns.Count];
			row[0] = parameterName;
			row[1] = useNvarcharValue ? null : value;
			row[2] = useNvarcharValue ? value : null;
			tableData.AddRow(row);
		}
		/// <summary>
		/// Prefers the detail's own message; only when no message remains is "Unknown Error" used
		/// and the fault text put ahead of the additional info that is returned.
		/// </summary>
		internal static string BuildPrettyErrorMessage(ref string message, ErrorContext detail, FaultException fex) {
			if(!string.IsNullOrEmpty(detail.Message))
				message = detail.Message;
			var exceptionType = "";
			if(string.IsNullOrEmpty(message)) {
				message = "Unknown Error";
				exceptionType = (fex?.ToString() ?? "") + Environment.NewLine;
			}
			return exceptionType + detail.AdditionalInfo;
		}

		internal static string BuildSqlExceptionErrorTitle(SqlException e, int linesAddedToBeginOfScript, long? scriptId, string currentScript, string currentPaOperation, out string context,
			string scriptTitle, int currentLinesFromBegin, int additionalLinesBeforeGo, bool exceptionDuringPaOperation) {
			string message;
			int lineNo;
			var contextDetails = ExceptionUtils.GetSqlExceptionContext(e, out lineNo, out message);
			if(exceptionDuringPaOperation)
				lineNo = Regex.Split(currentScript, "\r\n|\r|\n").Length + currentLinesFromBegin;
			else
				lineNo = lineNo - linesAddedToBeginOfScript -2 + currentLinesFromBegin + additionalLinesBeforeGo;
			message = $"{message}{Environment.NewLine}In line: {lineNo}";
			context = BuildPrettyErrorMessageDetailContext(scriptId, currentScript, currentPaOperation, contextDetails, scriptTitle, e.StackTrace, currentLinesFromBegin, lineNo);
			return message;
		}

		internal static string BuildPrettyErrorMessageDetailContext(long? scriptId, string script, string paOperation, string contextDetails, string scriptTitle, string stackStrace,
			int currentLinesFromBegin, int errorInLine) {
			StringBuilder detailErrorMessage = new StringBuilder();
			detailErrorMessage.Append(contextDetails);
			// The stack trace section is appended only when a trace exists.
			var extraStackTrace = string.IsNullOrEmpty(stackStrace) ? "" : "\r\nETL Stack trace:\r\n" + stackStrace;
			detailErrorMessage.Append($"Script: '{scriptTitle}' (Id={scriptId})\r\nError in line: {errorInLine}\r\n\r\nScript section being executed:\r\n{PrettyScriptWithLineNumbers(script, paOperation, currentLinesFromBegin)}\r\n{extraStackTrace}");
			return detailErrorMessage.ToString();
		}
		
		/// <summary>
		/// Lines are numbered from the section's start line; "NoOperation" suppresses the trailing
		/// operation marker line.
		/// </summary>
		private static string PrettyScriptWithLineNumbers(string script, string paOperation, int currentLinesFromBegin) {
			string prettyScript = "";
			var lines = Regex.Split(script, "\r\n|\r|\n");
			int currentLine = currentLinesFromBegin;
			foreach(var scriptLine in lines) {
				prettyScript += $"{currentLine}: {scriptLine}\r\n";
				++currentLine;
			}
			if(paOperation != "NoOperation")
				prettyScript += $"{currentLine}: --#{paOperation}";
			return prettyScript;
		}

		/// <summary>
		/// Appends new context on its own line instead of replacing earlier context.
		/// </summary>
		public static string UpdateExpectionDetailContext(ErrorContext detail, string context) {
			if(string.IsNullOrEmpty(detail.Context)) {
				detail.Context = context;
			} else {
				detail.Context += Environment.NewLine + context;
			};
			return detail.Context;
		}

		/// <summary>
		/// Both string types map to NVARCHAR(MAX); other types use the enum name, e.g. Int gives
		/// "Int".
		/// </summary>
		public static string GetSqlType(System.Data.SqlDbType sqlDbType) {
			if(sqlDbType == System.Data.SqlDbType.NVarChar || sqlDbType == System.Data.SqlDbType.VarChar)
				return "NVARCHAR(MAX)";
			else
				return sqlDbType.ToString();
		}

		/// <summary>
		/// String types use the already-formatted sqlValue with quotes doubled; the other cases
		/// format the raw value, and unlisted types return sqlValue unchanged.
		/// </summary>
		internal static string FixValueStringQuotations(System.Data.SqlDbType sqlDbType, string sqlValue, object value) {
			switch(sqlDbType) {
				case System.Data.SqlDbType.Char:
				case System.Data.SqlDbType.NChar:
				case System.Data.SqlDbType.NText:
				case System.Data.SqlDbType.NVarChar:
				case System.Data.SqlDbType.Text:
				case System.Data.SqlDbType.VarChar:
				case System.Data.SqlDbType.Xml:
					return $"'{sqlValue.Replace("'", "''")}'";
				case System.Data.SqlDbType.BigInt:
				case System.Data.SqlDbType.Int:
				case System.Data.SqlDbType.SmallInt:
				case System.Data.SqlDbType.TinyInt:
					return value.ToString(); // no quotations
				case System.Data.SqlDbType.Decimal:
				case System.Data.SqlDbType.Float:
				case System.Data.SqlDbType.Money:
				case System.Data.SqlDbType.Real:
				case System.Data.SqlDbType.SmallMoney:
					// Invariant culture keeps a dot separator, so 1.5 becomes "1.5" on any locale.
					return Convert.ToDouble(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
				case System.Data.SqlDbType.UniqueIdentifier:
					return $"CONVERT (uniqueidentifier, '{value}')";
				case System.Data.SqlDbType.DateTime:
				case System.Data.SqlDbType.SmallDateTime:
				case System.Data.SqlDbType.Date:
				case System.Data.SqlDbType.Time:
				case System.Data.SqlDbType.DateTime2:
					// The date and the time of day are both kept; a time value held as a time span
					// is placed on the base date.
					var dateValue = value is TimeSpan ? new DateTime(1900, 1, 1).Add((TimeSpan)value) : (DateTime)value;
					// Style 126 reads the ISO 8601 text; fractional seconds are not written, and a
					// TimeSpan of 01:30 becomes 1900-01-01T01:30:00.
					return $"CONVERT (DATETIME, '{ dateValue.ToString(@"yyyy-MM-ddTHH\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)}', 126)";
				default:
					return sqlValue;
			}
		}
	}
}
