/*
 * Runs a table query against an SAP system over RFC and hands the result on as serialized chunk
 * streams. SapQueryImport builds a destination configuration from the import parameters plus
 * Settings.Default fallbacks and registers it with the static RfcDestinationManager. Under a
 * static lock it calls SapQuery, which invokes a table-reading function twice: once for column
 * metadata, then for data. SapQuery slices the fixed-width rows into columns, and AddRowToResult
 * serializes them into temporary streams. The streams then go to a target table or an import
 * callback. A static assembly resolver locates the connector DLLs and records its search in static
 * strings that later error messages report.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using Selvano.ProcessAnalyzer.Common.Integration.Properties;
using Selvano.Utils;
using SAP.Middleware.Connector;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
	/// <summary>
	/// Import source whose instances hold the destination and configuration of their last
	/// SapQueryImport call; the lock and resolver state are shared by all instances.
	/// </summary>
	public class Sap : ImportSource
	{
		/// <summary>
		/// Read from the SapQueryMode parameter; SapQuery treats 3 as describe-only and runs the
		/// data query for every other value, 1 included.
		/// </summary>
		public enum QueryMode
		{
			Query = 1,
			DescribeObject = 3
		}

		/// <summary>
		/// Destination configuration handed to RfcDestinationManager; it ignores the destination
		/// name, so every name gets the same parameters.
		/// </summary>
		private class SapSystemConnect : IDestinationConfiguration
		{
			public IDictionary<string, string> ConnectionParameters { get; }

			public SapSystemConnect(string sapPassword, IDictionary<string, string> connectionParameters)
			{
				ConnectionParameters = Functions.GetSafeParameters(connectionParameters);
				// An explicit password wins over any SapPW entry in the parameters; a null, empty
				// or blank password leaves that entry as it was.
				if (!string.IsNullOrWhiteSpace(sapPassword))
				{
					ConnectionParameters["SapPW"] = sapPassword;
				}
			}

			/// <summary>
			/// Returning false tells the manager not to expect change notifications, so
			/// ConfigurationChanged is never raised here.
			/// </summary>
			public bool ChangeEventsSupported()
			{
				return false;
			}

			public event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;

			/// <summary>
			/// Each setting comes from the parameters, falling back to Settings.Default where a
			/// default is named. At least one of the app server and message server hosts is
			/// required, and both are added when both are set. System number and system ID work the
			/// same way. User, password and client are mandatory and throw UnsupportedOperation
			/// when empty. The remaining settings are added as-is, even when empty.
			/// </summary>
			public RfcConfigParameters GetParameters(string destinationName)
			{
				var p = new RfcConfigParameters();

				var ap = Functions.GetParameterValue(ConnectionParameters, "SapAppServerHost",
					Settings.Default.SAP_AppServerHost);
				var mh = Functions.GetParameterValue(ConnectionParameters, "SapMessageServerHost", "");
				if (string.IsNullOrEmpty(ap) && string.IsNullOrEmpty(mh))
				{
					throw UnsupportedOperation.Make(
						"SapQuery: 'SapAppServerHost' or 'SapMessageServerHost' parameter missing",
						"Unsupported operation.");
				}
				if (!string.IsNullOrEmpty(ap)) { p.Add("ASHOST", ap); }
				if (!string.IsNullOrEmpty(mh)) { p.Add("MSHOST", mh); }

				var sn = Functions.GetParameterValue(ConnectionParameters, "SapSystemNumber",
					Settings.Default.SAP_SystemNumber);
				var si = Functions.GetParameterValue(ConnectionParameters, "SapSystemID", "");
				if (string.IsNullOrEmpty(sn) && string.IsNullOrEmpty(si))
				{
					throw UnsupportedOperation.Make(
						"SapQuery: 'SapSystemNumber' or 'SapSystemID' parameter missing",
						"Unsupported operation.");
				}
				if (!string.IsNullOrEmpty(sn)) { p.Add("SYSNR", sn); }
				if (!string.IsNullOrEmpty(si)) { p.Add("SYSID", si); }

				var usr = Functions.GetParameterValue(ConnectionParameters, "SapUser",
					Settings.Default.SAP_User);
				if (string.IsNullOrEmpty(usr))
				{
					throw UnsupportedOperation.Make("SapQuery: 'SapUser' parameter missing",
						"Unsupported operation.");
				}
				p.Add("USER", usr);

				var pw = Functions.GetParameterValue(ConnectionParameters, "SapPW",
					Settings.Default.SAP_Password);
				if (string.IsNullOrEmpty(pw))
				{
					throw UnsupportedOperation.Make("SapQuery: 'SapPW' parameter missing",
						"Unsupported operation.");
				}
				p.Add("PASSWD", pw);

				var client = Functions.GetParameterValue(ConnectionParameters, "SapClient",
					Settings.Default.SAP_Client);
				if (string.IsNullOrEmpty(client))
				{
					throw UnsupportedOperation.Make("SapQuery: 'SapClient' parameter missing",
						"Unsupported operation.");
				}
				p.Add("CLIENT", client);

				p.Add("SAPROUTER", Functions.GetParameterValue(ConnectionParameters, "SapRouter",
					Settings.Default.SAP_SAPRouter));
				p.Add("LANG", Functions.GetParameterValue(ConnectionParameters, "SapLanguage",
					Settings.Default.SAP_Language));

				p.Add("POOL_SIZE", Functions.GetParameterValue(ConnectionParameters, "SapPoolSize",
					Settings.Default.SAP_PoolSize));
				p.Add("MAX_POOL_SIZE", Functions.GetParameterValue(ConnectionParameters, "SapPeakConnectionsLimit",
					Settings.Default.SAP_PeakConnectionsLimit));
				p.Add("IDLE_TIMEOUT", Functions.GetParameterValue(ConnectionParameters, "SapConnectionIdleTimeout",
					Settings.Default.SAP_ConnectionIdleTimeout));
				// Logon group has no configured default, so it is an empty string unless
				// SapLogonGroup is given.
				p.Add("GROUP", Functions.GetParameterValue(ConnectionParameters, "SapLogonGroup", ""));

				return p;
			}
		}

		/// <summary>
		/// Serializes register, query and unregister across all instances, because the destination
		/// configuration lives in the static RfcDestinationManager.
		/// </summary>
		private static readonly object Mutex;
		private RfcDestination _rfcDest;
		private SapSystemConnect _sapCfg;
		/// <summary>
		/// Valid only after SapQueryImport has set _sapCfg; before that, reading it throws.
		/// </summary>
		private IDictionary<string, string> SapConnectionParameters => _sapCfg.ConnectionParameters;

		/// <summary>
		/// Hooks the resolver once per AppDomain, before any Sap member runs, so failed loads of
		/// the connector assemblies are routed to SapResolver.
		/// </summary>
		static Sap()
		{
			Mutex = new object();
			AppDomain.CurrentDomain.AssemblyResolve += SapResolver;
		}

		/// <summary>
		/// Handles only assembly names containing "sapnco" and returns null for all others. It
		/// searches the bitness folder, then the AppDomain base directory, then the current
		/// directory. While loading, it sets PATH to the folder where the DLL was found, so
		/// libraries that the connector finds through PATH resolve from that same folder. The
		/// previous PATH is restored in finally, even when the load throws.
		/// </summary>
		private static Assembly SapResolver(object sender, ResolveEventArgs args)
		{
			if (!args.Name.Contains("sapnco"))
			{
				return null;
			}
			// For example, a request for "sapnco_utils, Version=…" maps to sapnco_utils.dll, and
			// any other sapnco name maps to sapnco.dll.
			var dllName = args.Name.Contains("sapnco_utils") ? "sapnco_utils.dll" : "sapnco.dll";
			_resolverLogs += "Dll: " + args.Name + Environment.NewLine;
			_resolverLogs += "Dll directory: " + SapDllFolder() + Environment.NewLine;
			var dir = SapDllFolder();
			var dllPath = CheckDllFileExist(dir, dllName);
			if (dllPath == null)
			{
				dir = AppDomain.CurrentDomain.BaseDirectory;
				dllPath = CheckDllFileExist(dir, dllName);
				if (dllPath == null)
				{
					dir = Directory.GetCurrentDirectory();
					dllPath = CheckDllFileExist(dir, dllName);
					if (dllPath == null)
					{
						// Returning null lets the runtime report the load failure; SapQueryWrapper
						// turns the resulting exceptions into SapError with instructions.
						return null;
					}
				}
			}
			var path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", dir);
			try
			{
				return Assembly.LoadFrom(dllPath);
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		/// <summary>
		/// Appended to on every missed folder or file and never cleared by this class, so it grows
		/// across resolution attempts and is echoed into logs and error details.
		/// </summary>
		public static string ResolverErrors;
		private static string _resolverLogs;

		/// <summary>
		/// Returns the full path only when both the folder and the file exist; otherwise it records
		/// which one was missing and returns null. The path is joined with a backslash.
		/// </summary>
		private static string CheckDllFileExist(string folder, string dllName)
		{
			if (!Directory.Exists(folder))
			{
				ResolverErrors += "Directory for SAP Dll missing: " + folder + Environment.NewLine;
				return null;
			}
			var p = folder + @"\" + dllName;
			if (!File.Exists(p))
			{
				ResolverErrors += "SAP Dll file missing: " + p + Environment.NewLine;
				return null;
			}
			return p;
		}

		/// <summary>
		/// Picks x64 or x86 from the process bitness under the base directory. Under test runs the
		/// base is cut at "TestResults": for example, C:\src\TestResults\Run\Out\ becomes
		/// C:\src\x64 in a 64-bit process.
		/// </summary>
		private static string SapDllFolder()
		{
			var typesFolder = Environment.Is64BitProcess ? "x64" : "x86";
			var binFolder = AppDomain.CurrentDomain.BaseDirectory;
			if (binFolder.Contains("TestResults"))
			{
				binFolder = binFolder.Substring(0, binFolder.IndexOf("TestResults", StringComparison.Ordinal));
			}
			return Path.Combine(binFolder, typesFolder);
		}

		/// <summary>
		/// Writes the accumulated resolver logs and errors to the log first, then returns
		/// user-facing text naming the bitness and the folder to copy both DLLs into, followed by
		/// the resolver errors.
		/// </summary>
		private static string GetSapDllDetailInstruction(Action<string, ErrorCode> writeToLogAction)
		{
			writeToLogAction("ResolverLogs: " + _resolverLogs, ErrorCode.Error);
			writeToLogAction("ResolverErrors: " + ResolverErrors, ErrorCode.Error);
			return "Instructions for installing SAP Connector 3.0 are in <http://docs.example/wiki/Installing_ProcessAnalyzer#Installing_SAP_Connector_for_Microsoft_.NET_Version_3.0_Dll_Files>.\r\n" +
				"Copy " + (Environment.Is64BitProcess ? "x64" : "x86") + " sapnco_utils.dll and sapnco.dll SAP DLL's to " + SapDllFolder() + " and restart ProcessAnalyzer service\r\n" +
				"Errors: " + ResolverErrors + "\r\n";
		}

		public Sap(string logContextName, Action<string, ErrorCode> writeToLogAction) : base(logContextName, writeToLogAction)
		{
		}

		/// <summary>
		/// Registers the configuration and queries SAP under the lock, timing that phase, then
		/// delivers the streams and times the delivery. Any exception from the SAP phase is logged
		/// with its type and rethrown unchanged. The returned list is the same one passed to the
		/// target table or callback, so the caller owns its disposal.
		/// </summary>
		public DisposableList<Stream> SapQueryImport(string sapPassword, Action<DisposableList<Stream>, IDictionary<string, string>> importOperation,
			SqlDatabaseOperationBase sandboxOperation, bool allowNonTemporaryTables, bool enableStreamCompression,
			IDictionary<string, string> parameters, Action<string, Action<string>> getSapWhereClauseSelect)
		{
			DisposableList<Stream> serializedResults;
			double queryExecutionTime;
			// Importer type taken from the parameters, used as the prefix for this run's log
			// lines.
			var logContext = Functions.GetImporterType(parameters);
			using (var sapTimeSpan = new DebugTimer())
			{
				WriteToLog(logContext + " reading target SAP system configuration...", ErrorCode.Debug);
				if (!string.IsNullOrEmpty(ResolverErrors))
				{
					WriteToLog("Resolver Errors: " + ResolverErrors, ErrorCode.Debug);
				}
				WriteToLog("Resolver Logs: " + _resolverLogs, ErrorCode.Debug);
				try
				{
					_sapCfg = new SapSystemConnect(sapPassword, parameters);
					lock (Mutex)
					{
						RfcDestinationManager.RegisterDestinationConfiguration(_sapCfg);
						try
						{
							WriteConnectionParametersToLog();
							// The name is arbitrary, because GetParameters ignores it and returns
							// the just-registered configuration.
							_rfcDest = RfcDestinationManager.GetDestination("Production");

							var sapTraceLevel = Functions.GetParameterValue(parameters, "SapTraceLevel", 0);
							// Only levels 1 to 4 are applied. The value goes to the static
							// RfcTrace.DefaultTraceLevel, so it also stays in effect for later
							// queries in the process.
							if (sapTraceLevel > 0 && sapTraceLevel < 5)
							{
								var uiSapTraceLevel = _rfcDest.Parameters.GetTraceLevelAsUint();
								WriteToLog("Set SAP Trace level from " + uiSapTraceLevel + " to " + sapTraceLevel, ErrorCode.Debug);
								RfcTrace.DefaultTraceLevel = (uint)sapTraceLevel;
							}

							WriteToLog("Target SAP system configuration read successfully", ErrorCode.Debug);

							// Optional ping so connection failures surface before the function is
							// created.
							if (Functions.GetParameterValueAsBool(parameters, "SapQueryPing"))
							{
								WriteToLog("Ping SAP...", ErrorCode.Debug);
								_rfcDest.Ping();
							}
							WriteToLog(string.Format("SAP Parameters:'{0}'", _rfcDest.Parameters), ErrorCode.Debug);
							WriteToLog(logContext + " starting to query data from SAP...", ErrorCode.Debug);
							serializedResults = SapQuery(_rfcDest, getSapWhereClauseSelect, enableStreamCompression, parameters);
						}
						finally
						{
							// Unregistering in finally, while still inside the lock, frees the
							// manager for the next import even when the query fails.
							RfcDestinationManager.UnregisterDestinationConfiguration(_sapCfg);
						}
					}
				}
				catch (Exception exception)
				{
					WriteToLog(exception.GetType() + ": " + exception, ErrorCode.Error);
					throw;
				}
				// Captured before the timer is disposed so it can be added to the delivery
				// duration in the final log line.
				queryExecutionTime = sapTimeSpan.GetElapsedTime(1000000000);
				var logText = logContext + " query from SAP complete (duration " +
					TimeSpan.FromSeconds(sapTimeSpan.GetElapsedTime(1000000000)).ToString(@"h\:mm\:ss\.FF") + ".)";
				WriteToLog(logText, ErrorCode.Debug);
			}

			// With client-side execution enabled, the combined duration line is not logged.
			var clientSideExeEnabled = Functions.GetParameterValueAsBool(parameters, "ExecuteInClientSide");
			using (var paTimeSpan = new DebugTimer())
			{
				// A TargetTable parameter takes precedence over importOperation; when neither
				// applies, the streams are only returned.
				if (Functions.GetParameterValue(parameters, "TargetTable", (string)null) != null)
				{
					VerifyTargetAndWriteToDatabase(sandboxOperation, serializedResults,
						allowNonTemporaryTables, enableStreamCompression, parameters);
				}
				else if (importOperation != null)
				{
					importOperation(serializedResults, parameters);
				}
				if (!clientSideExeEnabled)
				{
					var logText =
						string.Format(
							"Query operation complete. (duration {0}. Import duration to PA {1})",
							TimeSpan.FromSeconds(queryExecutionTime + paTimeSpan.GetElapsedTime(1000000000)).ToString(
								@"h\:mm\:ss\.FF"),
							TimeSpan.FromSeconds(paTimeSpan.GetElapsedTime(1000000000)).ToString(
								@"h\:mm\:ss\.FF"));
					WriteToLog(logText, ErrorCode.Debug);
				}
			}
			return serializedResults;
		}

		/// <summary>
		/// Only the three assembly-loading exceptions are converted to SapError with install
		/// instructions; every other exception propagates unchanged.
		/// </summary>
		public static void SapQueryWrapper(Action queryAction, Action<string, ErrorCode> writeToLogAction)
		{
			try
			{
				queryAction();
			}
			catch (FileNotFoundException exception)
			{
				throw SapError.Make(
					AddLogEntryAndGetSapErrorMessage("File Not Found Error", writeToLogAction),
					"File Not Found Error",
					exception, GetSapDllDetailInstruction(writeToLogAction));
			}
			catch (FileLoadException exception)
			{
				throw SapError.Make(
					AddLogEntryAndGetSapErrorMessage("File Load Error (file missing)", writeToLogAction),
					"File Load Error (file missing)",
					exception, GetSapDllDetailInstruction(writeToLogAction));
			}
			catch (BadImageFormatException exception)
			{
				throw SapError.Make(
					AddLogEntryAndGetSapErrorMessage("Bad Image Format Error (possible x64 vs. x86 conflict)", writeToLogAction),
					"Bad Image Format Error (possible x64 vs. x86 conflict)",
					exception, GetSapDllDetailInstruction(writeToLogAction));
			}
		}

		/// <summary>
		/// Each wrapped failure writes the resolver logs twice: once here and once when the wrapper
		/// builds the error details.
		/// </summary>
		private static string AddLogEntryAndGetSapErrorMessage(string error, Action<string, ErrorCode> writeToLogAction)
		{
			var logError = error +
				"\r\nRequired files for SAP Connector for Microsoft .NET Version 3.0 not found, unable to execute #ImportSapQuery command. For installing instruction see details below.";
			writeToLogAction(logError + "\r\n" + GetSapDllDetailInstruction(writeToLogAction), ErrorCode.Error);
			return logError;
		}


		/// <summary>
		/// Sets QUERY_TABLE, the optional ROWCOUNT/ROWSKIPS, the OPTIONS where-clause lines and the
		/// FIELDS selection. A first call with NO_DATA set fills FIELDS with each column's offset
		/// and length. Describe mode turns those rows into the result. Otherwise a second call
		/// fills DATA, and each WA string is cut into columns by those offsets. Every row goes
		/// through AddRowToResult, and a final null row flushes the remainder.
		/// </summary>
		private DisposableList<Stream> SapQuery(RfcDestination destination, Action<string, Action<string>> getSapWhereClauseSelect, bool enableStreamCompression,
			IDictionary<string, string> parameters = null)
		{
			var serializedResults = new DisposableList<Stream>();

			// Helper variables to hold the query result
			int numFields;
			var offset = 0;
			var numColumn = 0;

			var repository = destination.Repository;
			// Defaults to RFC_READ_TABLE; any other function must accept the same parameter and
			// table names.
			var funcName = Functions.GetParameterValue(parameters, "SapFunction", "RFC_READ_TABLE");

			WriteToLog("Create SAP function '" + funcName + "'", ErrorCode.Debug);
			var sapFunc = repository.CreateFunction(funcName);

			// A helper dictionary for SAP function parameters, the keys are Strings, the values are IRfcTable objects
			IDictionary<string, IRfcTable> funcParameters = new Dictionary<string, IRfcTable>();

			// Set the function parameters
			var queryTable = Functions.GetParameterValue(parameters, "SapQueryTable", "");
			if (String.IsNullOrEmpty(queryTable))
			{
				throw UnsupportedOperation.Make(LogContextName + ": '" + "SapQueryTable" + "' parameter missing","Unsupported operation.");
			}
			WriteToLog("Set QUERY_TABLE: " + queryTable, ErrorCode.Debug);
			sapFunc.SetValue("QUERY_TABLE", queryTable);
			// Passed through as strings only when given, so leaving them out uses the function's
			// own defaults.
			var sapParameterValue = Functions.GetParameterValue(parameters, "SapRowcount", "");
			if (!string.IsNullOrEmpty(sapParameterValue))
			{
				WriteToLog("Set ROWCOUNT: " + sapParameterValue, ErrorCode.Debug);
				sapFunc.SetValue("ROWCOUNT", sapParameterValue);
			}
			sapParameterValue = Functions.GetParameterValue(parameters, "SapRowskips", "");
			if (!string.IsNullOrEmpty(sapParameterValue))
			{
				WriteToLog("Set ROWSKIPS: " + sapParameterValue, ErrorCode.Debug);
				sapFunc.SetValue("ROWSKIPS", sapParameterValue);
			}

			// Create SAP table for the 'OPTIONS' parameter,
			// used as a WHERE clause for the table to be queried from the SAP system
			var parameter = "OPTIONS";
			var sapTable = sapFunc.GetTable(parameter);
			funcParameters.Add(parameter, sapTable);

			var emptyTable = true;
			var sapWhereClause = Functions.GetParameterValue(parameters, "SapWhereClause", "");
			if (!string.IsNullOrEmpty(sapWhereClause))
			{
				WriteToLog("Set SapWhereClause: " + sapWhereClause, ErrorCode.Debug);
				// Only a warning; the clause is still sent in one OPTIONS row whatever its length.
				if (sapWhereClause.Length > 72)
				{
					WriteToLog("SapWhereClause maybe too long to SAP: " + sapWhereClause.Length + " (max 72)", ErrorCode.Warning);
				}
				sapTable.Append();
				sapTable.SetValue("TEXT", sapWhereClause);
				emptyTable = false;
			}
			var sapWhereClauseSelect = Functions.GetParameterValue(parameters, "SapWhereClauseSelect", "");
			var sapWhereClauseSelectParameters = new List<string>();
			if (!string.IsNullOrEmpty(sapWhereClauseSelect))
			{
				// Each non-empty value becomes one OPTIONS row in call order; empty strings are
				// dropped.
				Action<string> add = delegate (string value)
				{
					if (value.Length > 72)
					{
						WriteToLog("SapWhereClauseSelect maybe too long to SAP: " + value.Length + " (max 72) value:" + value, ErrorCode.Warning);
					}
					if (value.Length > 0)
					{
						sapTable.Append();
						sapTable.SetValue("TEXT", value);
						sapWhereClauseSelectParameters.Add(value);
						emptyTable = false;
					}
				};
				WriteToLog("Set SapWhereClauseSelect: " + sapWhereClauseSelect, ErrorCode.Debug);
				// The callback expands the SapWhereClauseSelect text and is expected to call add
				// once per clause line.
				getSapWhereClauseSelect(sapWhereClauseSelect, add);
				// Logs at most the first 10 clause lines to keep the log short.
				int row = 0;
				foreach (string param in sapWhereClauseSelectParameters)
				{
					row++;
					if (row < 11)
					{
						WriteToLog("SapWhereClause (" + row + "): '" + param + "'", ErrorCode.Debug);
					}
				}
			}
			if (emptyTable)
			{
				sapFunc.SetValue(parameter, funcParameters[parameter]);
			}

			// Create SAP table for the 'FIELDS' parameter, containing a subset selection of the queryTable columns for the result
			parameter = "FIELDS";
			sapTable = sapFunc.GetTable(parameter);
			funcParameters.Add(parameter, sapTable);

			emptyTable = true;
			var sapFields = Functions.GetParameterValue(parameters, "SapFieldNames", "");
			if (!string.IsNullOrEmpty(sapFields))
			{
				// All whitespace is removed before splitting, so "MANDT, VBELN" gives two rows,
				// MANDT and VBELN; a trailing comma adds an empty field name row.
				sapFields = Regex.Replace(sapFields, @"\s", "");
				foreach (var fieldName in sapFields.Split(','))
				{
					WriteToLog("Set FIELDNAME: " + fieldName, ErrorCode.Debug);
					sapTable.Append();
					sapTable.SetValue("FIELDNAME", fieldName);
					emptyTable = false;
				}
			}
			if (emptyTable)
			{
				sapFunc.SetValue(parameter, funcParameters[parameter]);
			}

			// Create SAP table for the 'DATA' parameter (result of the function call as a table)
			parameter = "DATA";
			sapTable = sapFunc.GetTable(parameter);
			funcParameters.Add(parameter, sapTable);
			sapFunc.SetValue(parameter, funcParameters[parameter]);

			var queryMode = Functions.GetParameterValue(parameters, "SapQueryMode", (int)QueryMode.Query);

			// (1) First make function call with parameter 'NO_DATA' set to 'X'
			// which is just used to discover the metadata (result structure) of the
			// function result table
			sapFunc.SetValue("NO_DATA", "X");
			// After this call FIELDS holds one row per result column with OFFSET and LENGTH, which
			// both branches read.
			sapFunc.Invoke(destination);

			var fieldsTbl = funcParameters["FIELDS"];
			numFields = fieldsTbl.RowCount;
			WriteToLog("FIELDS row count: " + numFields.ToString(CultureInfo.InvariantCulture), ErrorCode.Debug);

			// Create the PA data table to hold the results
			var resultTable = new SimpleDataTable();
			// Describe mode returns one row per field and never makes the data call.
			if (queryMode == (int)QueryMode.DescribeObject)
			{
				resultTable.Columns.Add("Field", ColumnSortMode.None, false, false, false, null, false, "NVARCHAR(255)");
				resultTable.Columns.Add("Type", ColumnSortMode.None, false, false, false, null, false, "NVARCHAR(255)");
				resultTable.Columns.Add("Description", ColumnSortMode.None, false, false, false, null, false, "NVARCHAR(255)");
				resultTable.Columns.Add("Length", ColumnSortMode.None, false, false, false, null, false, "INT");
				resultTable.Columns.Add("Offset", ColumnSortMode.None, false, false, false, null, false, "INT");
				foreach (IRfcStructure row in fieldsTbl)
				{
					object[] columnValues =
					{
					row.GetString("FIELDNAME"),
					row.GetString("TYPE"),
					row.GetString("FIELDTEXT"),
					row.GetInt("LENGTH"),
					row.GetInt("OFFSET")

					};
					AddRowToResult(columnValues, resultTable, serializedResults, enableStreamCompression);
				}
			}
			else
			{
				// (2) Now on with the actual 'normal' data call
				sapFunc.SetValue("NO_DATA", "");
				// Reuses the same function object, so FIELDS from the metadata call and the
				// OPTIONS rows stay in place.
				sapFunc.Invoke(destination);
				// Create result table columns corresponding to the SAP result fields
				foreach (IRfcStructure row in fieldsTbl)
				{
					var columnName = row.GetString("FIELDNAME");
					resultTable.Columns.Add(columnName, ColumnSortMode.None, false, false, false, null, false, "NVARCHAR(255)");
				}
				var rowCount = fieldsTbl.RowCount;
				// Result
				var data = funcParameters["DATA"];
				// Number of rows in the result
				var dataRowCount = data.RowCount;

				// Size estimate of all result rows
				var lastField = numFields - 1;
				// Estimates the row width from the last field's end. For example, offset 20 and
				// length 10 give 30; with 1000 rows that is 30000, logged as "29k". Below 2000 the
				// plain number is shown, and from 2,000,000 on it is shown in M.
				var rowLen = lastField >= 0
					? fieldsTbl[lastField].GetInt("OFFSET") + fieldsTbl[lastField].GetInt("LENGTH")
					: 0;
				var maxResultSize = dataRowCount * rowLen;
				var stringSizeK = maxResultSize < 2000 ? maxResultSize.ToString(CultureInfo.InvariantCulture) : (
					maxResultSize < 2000000 ? Math.Floor(maxResultSize / 1024.0) + "k" : Math.Floor(maxResultSize / (1024 * 1024.0)) + "M");
				var logText =
					string.Format(
						"DATA Rows: {0} Row length: {1} Size: {2}",
						dataRowCount.ToString(CultureInfo.InvariantCulture),
						rowLen.ToString(CultureInfo.InvariantCulture), stringSizeK);
				WriteToLog(logText, ErrorCode.Debug);
				// Go through each result row, cutting the fixed width row string into column values
				// using the offset and length of each field
				for (var i = 0; i < dataRowCount; i++)
				{
					var columnValues = new object[rowCount];
					var waResultRow = data[i].GetString("WA");
					// Add each column separately
					numColumn = 0;
					foreach (IRfcStructure row in fieldsTbl)
					{

						var container = row;

						// Get the offset and length information of the column value from the result metadata
						offset = container.GetInt("OFFSET");
						var length = container.GetInt("LENGTH");
						try
						{
							string columnValue = "";
							// Clamps the slice to the string. For example, a WA of length 25 with
							// offset 20 and length 10 gives min(25, 30) - 20 = 5.
							var substrLength = Math.Max(0, Math.Min(waResultRow.Length, offset + length) - offset);
							// Columns whose offset lies beyond the end of WA stay as empty
							// strings.
							if (numColumn == rowCount - 1)
							{
								// The last column also includes the trailing blanks that resulted from converting the
								// data table row structure to a string (ABAP rows are fixed width structures and column
								// contents are padded with trailing blanks in the result string to the width of the column)
								// Retaining the these blanks is important when querying the next page of results (off-sets
								// in the columns use character offsets, so we need to keep the string same length as in
								// the original SAP table row)
								if (waResultRow.Length > offset)
								{
									columnValue = waResultRow.Substring(offset);
								}
							}
							else
							{
								if (waResultRow.Length > offset)
								{
									columnValue = waResultRow.Substring(offset, substrLength);
								}
							}
							columnValues[numColumn] = columnValue;
							numColumn++;
						}
						catch (ArgumentOutOfRangeException exception)
						{
							var outOfRangeError = string.Format("Argument out of range. Column number: {0} Column offset: {1} Column length: {2} Row lenght: {3}", numColumn, offset, length, waResultRow.Length);
							WriteToLog(string.Format("PA result parsing error: {0}\r\n{1}", outOfRangeError, exception), ErrorCode.Error);
							var message = "PA result parsing error: " + outOfRangeError + "\r\n" + exception.Message;
							throw SapError.Make(message, "PA result parsing error:" + outOfRangeError, exception);
						}

					}
					AddRowToResult(columnValues, resultTable, serializedResults, enableStreamCompression);
				}
			}

			// A null row flushes the rows still buffered in the table as the last chunk.
			AddRowToResult(null, resultTable, serializedResults, enableStreamCompression);
			return serializedResults;
		}

		/// <summary>
		/// Chunking is checked before a row is added. With 10 columns, 20000 rows give 200001 &gt;
		/// 200000, so that chunk is serialized and cleared before row 20001 goes in. A table with
		/// no columns never triggers a chunk.
		/// </summary>
		private void AddRowToResult(object[] row, SimpleDataTable table, DisposableList<Stream> serializedResults, bool enableStreamCompression)
		{
			if (row == null)
			{
				// finished
				if (table.Rows.Count > 0)
				{
					// serialize the table first.
					var resultStream = table.Serialize(new TemporaryFileStream("SAP_LastChunk"), enableStreamCompression);
					// Rewound so consumers read each chunk from the start.
					resultStream.Position = 0;
					serializedResults.Add(resultStream);
					table.ClearRows();
				}
			}
			else
			{
				// Serialize to chunks when combined cell count is over 200K cells
				if ((table.Rows.Count * table.Columns.Count) + 1 > 200000)
				{
					// serialize the table first.
					var resultStream = table.Serialize(new TemporaryFileStream("SAP_Chunk"), enableStreamCompression);
					resultStream.Position = 0;
					serializedResults.Add(resultStream);
					table.ClearRows();
				}
				table.AddRow(row);
			}
		}

		/// <summary>
		/// Runs the command and calls add with the first column of each row, read as a string. Only
		/// SqlException is translated into a PasqlError naming the SapWhereClauseSelect parameter,
		/// with the failing line and the select text attached as context. Other failures, such as a
		/// non-text first column, propagate unchanged.
		/// </summary>
		public void GetSelectFirstColumnResult(string selectCommand, SqlDatabaseOperationBase sandboxOperation, Action<string> add)
		{
			var readingCommand = sandboxOperation.CreateCommand(selectCommand, System.Data.CommandType.Text, 10000);
			try
			{
				using (var reader = readingCommand.ExecuteReader())
				{
					while (reader.Read())
					{
						var v = reader.GetString(0);
						add(v);
					}
				}
			}
			catch (SqlException exception)
			{
				string queryText;
				int errorLineNumber;
				var sqlContext = ExceptionUtils.GetSqlExceptionContext(exception, out errorLineNumber, out queryText);
				queryText = string.Format("{1}{0}In line: {2} for parameter {3} in ImportSapQuery", Environment.NewLine, queryText,
					errorLineNumber - 1, "SapWhereClauseSelect");
				var context = new StringBuilder();
				context.Append("The sql query is expected to return a table with at least one column, as the contents from the rows in the first column of the table." + Environment.NewLine);
				context.Append(sqlContext);
				context.Append("SapWhereClauseSelect:\r\n" + selectCommand + "\r\n--------\r\n");
				var faultException = PasqlError.Make(queryText, queryText, exception);
				// Puts the assembled context into the fault's ErrorContext detail before it is
				// thrown.
				ExceptionUtils.HandleSubclassedFaultExceptionDetail<ErrorContext>(faultException, detail =>
				 {
					 detail.Context = context.ToString();
				 });
				throw faultException;
			}
		}

		/// <summary>
		/// Ignores selectCommand and forwards each given clause to add in list order.
		/// </summary>
		public void GetSelectFirstColumnResult(string selectCommand, IList<string> whereClauses, Action<string> add)
		{
			foreach (var whereClause in whereClauses)
			{
				add(whereClause);
			}
		}

		/// <summary>
		/// Logs the same resolved connection values as GetParameters, except the password. The
		/// fallbacks here must be kept in step with GetParameters, or the log will show values that
		/// were not used.
		/// </summary>
		private void WriteConnectionParametersToLog()
		{
			var ap = Functions.GetParameterValue(SapConnectionParameters, "SapAppServerHost",
				Settings.Default.SAP_AppServerHost);
			var mh = Functions.GetParameterValue(SapConnectionParameters, "SapMessageServerHost", "");
			if (!string.IsNullOrEmpty(ap))
			{
				WriteToLog("Set AppServerHost: " + ap, ErrorCode.Debug);
			}
			if (!string.IsNullOrEmpty(mh))
			{
				WriteToLog("Set MessageServerHost: " + mh, ErrorCode.Debug);
			}

			var sapSystemNumber = Functions.GetParameterValue(SapConnectionParameters, "SapSystemNumber",
				Settings.Default.SAP_SystemNumber);
			var sapSystemId = Functions.GetParameterValue(SapConnectionParameters, "SapSystemID", "");
			if (!string.IsNullOrEmpty(sapSystemNumber))
			{
				WriteToLog("Set SystemNumber: " + sapSystemNumber, ErrorCode.Debug);
			}
			if (!string.IsNullOrEmpty(sapSystemId))
			{
				WriteToLog("Set SystemID: " + sapSystemId, ErrorCode.Debug);
			}

			var sapUser = Functions.GetParameterValue(SapConnectionParameters, "SapUser",
				Settings.Default.SAP_User);
			WriteToLog("Set User: " + sapUser, ErrorCode.Debug);

			var sapClient = Functions.GetParameterValue(SapConnectionParameters, "SapClient",
				Settings.Default.SAP_Client);
			WriteToLog("Set Client: " + sapClient, ErrorCode.Debug);

			WriteToLog("Set SAPRouter: " + Functions.GetParameterValue(SapConnectionParameters, "SapRouter",
				Settings.Default.SAP_SAPRouter), ErrorCode.Debug);
			WriteToLog("Set Language: " + Functions.GetParameterValue(SapConnectionParameters, "SapLanguage",
				Settings.Default.SAP_Language), ErrorCode.Debug);
			WriteToLog("Set PoolSize: " + Functions.GetParameterValue(SapConnectionParameters, "SapPoolSize",
				Settings.Default.SAP_PoolSize), ErrorCode.Debug);
			WriteToLog("Set PeakConnectionsLimit: " + Functions.GetParameterValue(SapConnectionParameters, "SapPeakConnectionsLimit",
				Settings.Default.SAP_PeakConnectionsLimit), ErrorCode.Debug);
			WriteToLog("Set ConnectionIdleTimeout: " + Functions.GetParameterValue(SapConnectionParameters, "SapConnectionIdleTimeout",
				Settings.Default.SAP_ConnectionIdleTimeout), ErrorCode.Debug);
			WriteToLog("Set LogonGroup: " + Functions.GetParameterValue(SapConnectionParameters, "SapLogonGroup", ""), ErrorCode.Debug);
		}
	}
}
