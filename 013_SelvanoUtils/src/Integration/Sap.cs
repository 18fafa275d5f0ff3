/*
 * Runs table reads against an SAP system through the SAP .NET connector and turns the returned
 * rows into serialized table chunks. A static assembly-resolve hook, installed by
 * InitializeAssemblies, finds the connector DLLs in a platform subfolder or in fallback folders.
 * It records what it tried in shared static log strings, which later imports and the error wrapper
 * print. SapQueryImport builds a destination configuration from the parameters and registers it
 * under a process-wide lock. SapQuery then creates the remote function, fills its input tables,
 * invokes it and slices each fixed-width result line into columns. AddRowToResult buffers rows and
 * spills them to temporary file streams, so large results come back as a list of chunks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using SAP.Middleware.Connector;


namespace Selvano.Utils.Integration
{
    /// <remarks>
    /// Install SAP connector as additional Dll's with - 'Manually copy SAP DLL's to Selvano.Utils directory'.
    /// Note, that building this project needs path to SAP NCo connector.
    ///
    /// See SAP Reference Manuals:
    /// - <http://help.sap.com/saphelp_ewm70/helpdata/EN/40/f88f2a993c4cfa8b8131cc73e46225/frameset.htm?current_toc=/de/f9/ed14da421b4046ad97194e65469f36/plain.htm&node_id=8>
    /// - <http://www.sapdatasheet.org/abap/programs/rfcreadtable.html>
    /// - <ftp://ftp.saptools.net/AB_ABAP/sap_keywords/SAP_Keyword_14.pdf>
    /// </remarks>
    public class Sap : ImportSource
    {
        public Sap(string logContextName, Action<string, ErrorCode> writeToLogAction, IDictionary<string, string> parameters)
            : base(logContextName, writeToLogAction, parameters)
        {

        }

        /// <summary>
        /// Process-wide lock around registering, using and unregistering the destination
        /// configuration, so no two imports in this process have their configurations registered at
        /// the same time.
        /// </summary>
        private static readonly object Mutex = new object();
        /// <summary>
        /// Accumulated text for every missing folder or file the resolver met; it is shared by all
        /// instances, only grows, and is shown in import logs and in the install guidance.
        /// </summary>
        private static string _resolverErrors;
        /// <summary>
        /// Accumulated trace of the DLL directory and of each file the resolver loaded, printed at
        /// the start of every import.
        /// </summary>
        private static string _resolverLogs;

        /// <summary>
        /// Chosen from the bitness of the running process, since a 64-bit process can load only x64
        /// native code and a 32-bit process only x86.
        /// </summary>
        private static readonly string SubFolder = Environment.Is64BitProcess ? "x64" : "x86";
        private static readonly string DllFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SubFolder);

        //for example on Production Server, running exe from PS core-bin, depended dll found from PS core-bin/x64 or /x86

        public static void InitializeAssemblies()
        {
            // The platform DLL folder is logged once here and also kept in the resolver trace, so
            // each later import repeats it in its own log.
            var s = "Sap DLL directory " + DllFolder;
            Log.WriteLogEntry(s, ErrorCode.Success, null, 1);
            _resolverLogs += s + Environment.NewLine;

            // The handler runs only when normal probing fails to find an assembly; returning null
            // for any other name leaves that failure to other handlers or to the default error.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // The sapnco_utils test must come first because "sapnco" is also a substring of
                // that name; in the other order, a request for the utilities assembly would load
                // sapnco.dll. Names are lowered so the match ignores case.
                if (args.Name.ToLower().Contains("sapnco_utils"))
                {
                    return LoadDllFile("sapnco_utils.dll");
                }

                if (args.Name.ToLower().Contains("sapnco"))
                {
                    return LoadDllFile("sapnco.dll");
                }

                return null;
            };

        }

        /// <summary>
        /// Looks for the file in three folders in turn: the platform subfolder under the
        /// application base, the application base itself, then the current working directory. The
        /// first hit wins, and each miss adds a line to the resolver errors. Returns null when all
        /// three miss, which leaves the runtime to raise its load failure.
        /// </summary>
        private static Assembly LoadDllFile(string dllFile)
        {

            var folder = DllFolder;
            var dll = CheckDllFileExist(folder, dllFile);
            if (dll == null)
            {
                folder = AppDomain.CurrentDomain.BaseDirectory;
                dll = CheckDllFileExist(folder, dllFile);
                if (dll == null)
                {
                    folder = Directory.GetCurrentDirectory();
                    dll = CheckDllFileExist(folder, dllFile);
                    if (dll == null)
                    {
                        return null;
                    }
                }

            }

            // PATH is replaced by only the found folder while the assembly loads, so any native
            // library looked up through PATH during the load is searched in that folder. The
            // finally block restores the old value even if LoadFrom throws.
            var oldPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", folder);

            try
            {
                _resolverLogs += "Load " + dll + Environment.NewLine;

                return Assembly.LoadFrom(dll);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }

        }

        /// <summary>
        /// Returns the full path when both the folder and the file exist. Otherwise it returns null
        /// after noting which of the two was missing. Folder and file name are joined with a
        /// backslash.
        /// </summary>
        private static string CheckDllFileExist(string folder, string dllName)
        {
            if (!Directory.Exists(folder))
            {
                _resolverErrors += "Directory for SAP Dll missing: " + folder + Environment.NewLine;

                return null;
            }

            var file = folder + @"\" + dllName;
            if (!File.Exists(file))
            {
                _resolverErrors += "SAP Dll file missing: " + file + Environment.NewLine;

                return null;
            }

            return file;
        }


        /// <summary>
        /// Writes the current resolver trace and errors to the given log as errors. Returns install
        /// guidance that names the process bitness, the two DLLs and the target folder, with the
        /// resolver errors appended.
        /// </summary>
        private static string GetSapDllDetailInstruction(Action<string, ErrorCode> writeToLogAction)
        {

            writeToLogAction("ResolverLogs: " + _resolverLogs, ErrorCode.Error);
            writeToLogAction("ResolverErrors: " + _resolverErrors, ErrorCode.Error);

            return
"Instructions for installing SAP Connector 3.0 are in <http://docs.example/wiki/index.php/Installing_ProcessAnalyzer#Installing_SAP_Connector_for_Microsoft_.NET_Version_3.0_Dll_Files>.\r\nCopy " + (Environment.Is64BitProcess ? "x64" : "x86") +
" sapnco_utils.dll and sapnco.dll SAP DLL's to " + DllFolder + " and restart ProcessAnalyzer service\r\nErrors: " + _resolverErrors + "\r\n";
        }

        /// <summary>
        /// Runs one import: it logs the resolver state, builds the connection configuration,
        /// connects, runs SapQuery and returns its list of serialized chunks, which the caller then
        /// owns. Any exception is logged with its type and rethrown unchanged, so the completion
        /// message with the duration is written only on success.
        /// </summary>
        public DisposableList<Stream> SapQueryImport(string sapPassword, bool enableStreamCompression, IDictionary<string, string> parameters, Action<string, Action<string>> getSapWhereClauseSelect, bool chunking = true)
        {
            DisposableList<Stream> serializedResults;
            using (var timer = new DebugTimer("", true))
            {
                WriteToLog(ImporterType + " reading target SAP system configuration...", ErrorCode.Notification);


                if (!string.IsNullOrEmpty(_resolverErrors))
                {
                    WriteToLog("Resolver Errors: " + _resolverErrors, ErrorCode.Notification);
                }

                WriteToLog("Resolver Logs: " + _resolverLogs, ErrorCode.Notification);

                try
                {
                    // Building the configuration checks nothing. Host, system, user, password and
                    // client are validated only when the connector asks for the parameters, and
                    // that happens inside the lock below.
                    _sapCfg = new SapSystemConnect(sapPassword, parameters);

                    // Registration, lookup, query and unregistration all happen inside one lock.
                    // The finally block unregisters even when the query throws, so the next import
                    // can register its own configuration.
                    lock (Mutex)
                    {
                        RfcDestinationManager.RegisterDestinationConfiguration(_sapCfg);
                        try
                        {
                            WriteConnectionParametersToLog();

                            // GetParameters ignores the destination name, so this name only serves
                            // as the lookup key and any name would get the same settings.
                            _rfcDest = RfcDestinationManager.GetDestination("Production");

                            // Only levels 1 to 4 are applied; 0, which is the default, and any
                            // value outside that range leave tracing as it is. The new level goes
                            // to the connector's global default, so it also holds for later
                            // imports in this process. The old level shown in the log is read from
                            // this destination.
                            var t = Functions.GetParameterValue(parameters, "SapTraceLevel", 0);
                            if ((t > 0) && (t < 5))
                            {
                                var ot = _rfcDest.Parameters.GetTraceLevelAsUint();
                                WriteToLog("Set SAP Trace level from " + ot + " to " + t, ErrorCode.Notification);
                                RfcTrace.DefaultTraceLevel = (uint)t;
                            }
                            WriteToLog("Target SAP system configuration read successfully", ErrorCode.Notification);
                            // The optional ping makes a connection problem show up here, before
                            // the query starts.
                            if (Functions.GetParameterValueAsBool(parameters, "SapQueryPing", false))
                            {
                                WriteToLog("Ping SAP...", ErrorCode.Notification);
                                _rfcDest.Ping();
                            }
                            WriteToLog(string.Format("SAP Parameters:'{0}'", _rfcDest.Parameters), ErrorCode.Notification);

                            WriteToLog(ImporterType + " starting to query data from SAP...", ErrorCode.Notification);
                            serializedResults = SapQuery(_rfcDest, getSapWhereClauseSelect, enableStreamCompression, chunking, parameters);
                        }
                        finally
                        {
                            RfcDestinationManager.UnregisterDestinationConfiguration(_sapCfg);
                        }
                    }
                }
                catch (Exception e)
                {
                    WriteToLog(string.Format("{0}: {1}", e.GetType(), e), ErrorCode.Error);
                    throw;
                }

                // The elapsed time is shown as hours, minutes, seconds and at most two fraction
                // digits, with trailing zeros dropped, for example 0:03:07.5.
                var completion = ImporterType + " query from SAP complete (duration " + TimeSpan.FromSeconds(timer.GetElapsedTime(1000000000)).ToString(@"h\:mm\:ss\.FF") + ".)";
                WriteToLog(completion, ErrorCode.Notification);
            }

            return serializedResults;
        }

        /// <summary>
        /// Connector configuration built from the import parameters. It serves the same settings
        /// for any destination name and reports that it does not support change events.
        /// </summary>
        private class SapSystemConnect : IDestinationConfiguration
        {
            /// <summary>
            /// A password argument that is not blank overrides any SapPW entry in the parameters;
            /// otherwise the parameter, or the settings default, is used when the connector reads
            /// the configuration.
            /// </summary>
            public SapSystemConnect(string sapPassword, IDictionary<string, string> connectionParameters)
            {
                ConnectionParameters = Functions.GetSafeParameters(connectionParameters);
                if (!string.IsNullOrWhiteSpace(sapPassword))
                    ConnectionParameters["SapPW"] = sapPassword;
            }

            public IDictionary<string, string> ConnectionParameters { get; }

            public bool ChangeEventsSupported()
            {
                return false;
            }

            /// <summary>
            /// Required by the interface; nothing in this class raises it.
            /// </summary>
            public event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
            /// <summary>
            /// Each value comes from the parameters, with a settings default where one exists. At
            /// least one of app server host or message server host is required, and at least one of
            /// system number or system ID; when both values of a pair are set, both are passed on.
            /// User, password and client must be non-empty, or an UnsupportedOperation is thrown.
            /// Router, language, pool sizes, idle timeout and logon group are added even when
            /// empty.
            /// </summary>
            public RfcConfigParameters GetParameters(string destinationName)
            {
                var cfg = new RfcConfigParameters();


                var appServerHost = Functions.GetParameterValue(ConnectionParameters, "SapAppServerHost",
                    Selvano.Utils.Properties.Settings.Default.SAP_AppServerHost);
                var messageServerHost = Functions.GetParameterValue(ConnectionParameters, "SapMessageServerHost", "");
                if (string.IsNullOrEmpty(appServerHost) && string.IsNullOrEmpty(messageServerHost))
                {
                    throw UnsupportedOperation.Make("SapQuery: 'SapAppServerHost' or 'SapMessageServerHost' parameter missing", "Unsupported operation.");
                }
                if (!string.IsNullOrEmpty(appServerHost))
                    cfg.Add(RfcConfigParameters.AppServerHost, appServerHost);
                if (!string.IsNullOrEmpty(messageServerHost))
                    cfg.Add(RfcConfigParameters.MessageServerHost, messageServerHost);



                var systemNumber = Functions.GetParameterValue(ConnectionParameters, "SapSystemNumber", Selvano.Utils.Properties.Settings.Default.SAP_SystemNumber);
                var systemID = Functions.GetParameterValue(ConnectionParameters, "SapSystemID", "");
                if (string.IsNullOrEmpty(systemNumber) && string.IsNullOrEmpty(systemID))
                {
                    throw UnsupportedOperation.Make("SapQuery: 'SapSystemNumber' or 'SapSystemID' parameter missing", "Unsupported operation.");
                }
                if (!string.IsNullOrEmpty(systemNumber))
                    cfg.Add(RfcConfigParameters.SystemNumber, systemNumber);
                if (!string.IsNullOrEmpty(systemID))
                    cfg.Add(RfcConfigParameters.SystemID, systemID);

                var user = Functions.GetParameterValue(ConnectionParameters, "SapUser", Selvano.Utils.Properties.Settings.Default.SAP_User);
                if (string.IsNullOrEmpty(user))
                {
                    throw UnsupportedOperation.Make("SapQuery: 'SapUser' parameter missing", "Unsupported operation.");
                }
                cfg.Add(RfcConfigParameters.User, user);

                var password = Functions.GetParameterValue(ConnectionParameters, "SapPW", Selvano.Utils.Properties.Settings.Default.SAP_Password);
                if (string.IsNullOrEmpty(password))
                {
                    throw UnsupportedOperation.Make("SapQuery: 'SapPW' parameter missing", "Unsupported operation.");
                }
                cfg.Add(RfcConfigParameters.Password, password);
                var client = Functions.GetParameterValue(ConnectionParameters, "SapClient", Selvano.Utils.Properties.Settings.Default.SAP_Client);
                if (string.IsNullOrEmpty(client))
                {
                    throw UnsupportedOperation.Make("SapQuery: 'SapClient' parameter missing", "Unsupported operation.");
                }
                cfg.Add(RfcConfigParameters.Client, client);
                cfg.Add(RfcConfigParameters.SAPRouter, Functions.GetParameterValue(ConnectionParameters, "SapRouter", Selvano.Utils.Properties.Settings.Default.SAP_SAPRouter));
                cfg.Add(RfcConfigParameters.Language, Functions.GetParameterValue(ConnectionParameters, "SapLanguage", Selvano.Utils.Properties.Settings.Default.SAP_Language));
                cfg.Add(RfcConfigParameters.PoolSize, Functions.GetParameterValue(ConnectionParameters, "SapPoolSize", Selvano.Utils.Properties.Settings.Default.SAP_PoolSize));
                // MAX_POOL_SIZE and GROUP are passed as raw key strings rather than named
                // constants; they carry the peak connection limit and the logon group.
                cfg.Add("MAX_POOL_SIZE", Functions.GetParameterValue(ConnectionParameters, "SapPeakConnectionsLimit", Selvano.Utils.Properties.Settings.Default.SAP_PeakConnectionsLimit));
                cfg.Add(RfcConfigParameters.IdleTimeout, Functions.GetParameterValue(ConnectionParameters, "SapConnectionIdleTimeout", Selvano.Utils.Properties.Settings.Default.SAP_ConnectionIdleTimeout));
                cfg.Add("GROUP", Functions.GetParameterValue(ConnectionParameters, "SapLogonGroup", ""));
                return cfg;
            }
        }
        /// <summary>
        /// Both are set per import by SapQueryImport. SapConnectionParameters and
        /// WriteConnectionParametersToLog dereference the configuration, so they may run only after
        /// it is assigned.
        /// </summary>
        private SapSystemConnect _sapCfg;
        private RfcDestination _rfcDest;


        private IDictionary<string, string> SapConnectionParameters => _sapCfg.ConnectionParameters;

        /// <summary>
        /// Values of the SapQueryMode parameter. Only DescribeObject is tested, so any value other
        /// than 3 runs a normal data query.
        /// </summary>
        public enum QueryMode
        {
            Query = 1,
            DescribeObject = 3
        }

        /// <summary>
        /// Runs the query and turns the three assembly loading failures caused by missing or
        /// mismatched connector DLLs into a SapError with install guidance. Every other exception
        /// passes through unchanged.
        /// </summary>
        public static void SapQueryWrapper(Action queryAction, Action<string, ErrorCode> writeToLogAction)
        {
            try
            {
                queryAction();
            }
            catch (FileNotFoundException dllNotFoundException)
            {
                var message = AddLogEntryAndGetSapErrorMessage("File Not Found Error", writeToLogAction);
                throw SapError.Make(message, "File Not Found Error", dllNotFoundException,
                    GetSapDllDetailInstruction(writeToLogAction));
            }
            catch (FileLoadException fileLoadException)
            {
                var detailText =
                    AddLogEntryAndGetSapErrorMessage("File Load Error (file missing)", writeToLogAction);
                throw SapError.Make(detailText, "File Load Error (file missing)", fileLoadException,
                    GetSapDllDetailInstruction(writeToLogAction));
            }
            catch (BadImageFormatException badImageFormatException)
            {
                var message = AddLogEntryAndGetSapErrorMessage(
                    "Bad Image Format Error (possible x64 vs. x86 conflict)", writeToLogAction);
                throw SapError.Make(message, "Bad Image Format Error (possible x64 vs. x86 conflict)", badImageFormatException,
                    GetSapDllDetailInstruction(writeToLogAction));
            }
        }


        /// <summary>
        /// Builds the short error message, logs it together with the full install guidance, and
        /// returns only the short message for use as the exception text.
        /// </summary>
        private static string AddLogEntryAndGetSapErrorMessage(string error, Action<string, ErrorCode> writeToLogAction)
        {
            var message = error +
                          "\r\nRequired files for SAP Connector for Microsoft .NET Version 3.0 not found, unable to execute #ImportSapQuery command. For installing instruction see details below.";

            writeToLogAction(message + "\r\n" + GetSapDllDetailInstruction(writeToLogAction), ErrorCode.Error);

            return message;
        }

        /// <summary>
        /// In data mode, calls the remote table reader twice. The first call, with NO_DATA set,
        /// fetches only field metadata; the second fetches rows, each a single fixed-width string
        /// in the WA column of DATA. In describe mode only the first call is made, and the metadata
        /// rows themselves are returned. All rows go through AddRowToResult, and a final null row
        /// flushes whatever is left.
        /// </summary>
        private DisposableList<Stream> SapQuery(RfcDestination destination, Action<string, Action<string>> getSapWhereClauseSelect, bool enableStreamCompression, bool chunking, IDictionary<string, string> parameters = null)
        {
            var serializedResults = new DisposableList<Stream>();

            var repository = destination.Repository;

            {
                // The function name can be overridden, but the code below always uses the
                // QUERY_TABLE, OPTIONS, FIELDS, DATA and NO_DATA parameters, so any other function
                // must expose those same names.
                var functionName = Functions.GetParameterValue(parameters, "SapFunction", "RFC_READ_TABLE");

                WriteToLog("Create SAP function '" + functionName + "'", ErrorCode.Notification);

                var rfcFunction = repository.CreateFunction(functionName);
                // Keeps the function's tables by name so they can be read back after Invoke.
                var tables = new Dictionary<string, IRfcTable>();

                {
                    var queryTable = Functions.GetParameterValue(parameters, "SapQueryTable", "");
                    if (string.IsNullOrEmpty(queryTable))
                    {
                        throw UnsupportedOperation.Make(string.Format(LogContextName + ": '{0}' parameter missing", "SapQueryTable"), "Unsupported operation.");
                    }

                    WriteToLog("Set QUERY_TABLE: " + queryTable, ErrorCode.Notification);
                    rfcFunction.SetValue("QUERY_TABLE", queryTable);
                }

                {
                    // Row count and row skips are passed on as the given strings without parsing,
                    // and are left out when empty.
                    var rowCount = Functions.GetParameterValue(parameters, "SapRowcount", "");
                    if (!string.IsNullOrEmpty(rowCount))
                    {
                        WriteToLog("Set ROWCOUNT: " + rowCount, ErrorCode.Notification);
                        rfcFunction.SetValue("ROWCOUNT", rowCount);
                    }
                }

                {
                    var rowSkips = Functions.GetParameterValue(parameters, "SapRowskips", "");
                    if (!string.IsNullOrEmpty(rowSkips))
                    {
                        WriteToLog("Set ROWSKIPS: " + rowSkips, ErrorCode.Notification);
                        rfcFunction.SetValue("ROWSKIPS", rowSkips);
                    }
                }

                // OPTIONS holds the where condition as text lines: the plain where clause comes
                // first, then each line from SapWhereClauseSelect, in order.
                var sapWhereClauseTableName = "OPTIONS";
                var sapTable = rfcFunction.GetTable(sapWhereClauseTableName);
                tables.Add(sapWhereClauseTableName, sapTable);

                var sapWhereClauseTableIsEmpty = true;

                {
                    var sapWhereClause = Functions.GetParameterValue(parameters, "SapWhereClause", "");
                    if (!string.IsNullOrEmpty(sapWhereClause))
                    {
                        WriteToLog("Set SapWhereClause: " + sapWhereClause, ErrorCode.Notification);

                        // Lines longer than 72 characters only draw a warning and are still sent
                        // unchanged.
                        if (sapWhereClause.Length > 72)
                        {
                            WriteToLog("SapWhereClause maybe too long to SAP: " + sapWhereClause.Length + " (max 72)", ErrorCode.Warning);
                        }

                        sapTable.Append();
                        sapTable.SetValue("TEXT", sapWhereClause);
                        sapWhereClauseTableIsEmpty = false;
                    }
                }

                {
                    var sapWhereClauseSelect = Functions.GetParameterValue(parameters, "SapWhereClauseSelect", "");
                    var sapWhereClauseSelectParameters = new List<string>();
                    if (!string.IsNullOrEmpty(sapWhereClauseSelect))
                    {
                        WriteToLog("Set SapWhereClauseSelect: " + sapWhereClauseSelect, ErrorCode.Notification);
                        // The callback supplies where-clause lines one at a time; with the SQL
                        // overload, each line is the first column of one result row. Empty lines
                        // are skipped, and every other line becomes its own OPTIONS row.
                        getSapWhereClauseSelect(sapWhereClauseSelect, value =>
                        {
                            if (value.Length > 72)
                            {
                                WriteToLog(string.Format("{0} maybe too long to SAP: {1} (max 72) value: '{2}'", "SapWhereClauseSelect", value.Length, value), ErrorCode.Warning);
                            }

                            if (value.Length > 0)
                            {
                                sapTable.Append();
                                sapTable.SetValue("TEXT", value);
                                sapWhereClauseSelectParameters.Add(value);
                                sapWhereClauseTableIsEmpty = false;
                            }
                        });
                        // Only the first ten lines are logged, numbered from 1, so long condition
                        // lists do not flood the log.
                        var s = 0;
                        foreach (var value in sapWhereClauseSelectParameters)
                        {
                            s += 1;
                            if (s < 11)
                            {
                                WriteToLog(string.Format("SapWhereClause ({0}): '{1}'", s, value), ErrorCode.Notification);
                            }
                        }
                    }
                }

                // When no condition line was added, the empty OPTIONS table is still set on the
                // function explicitly.
                if (sapWhereClauseTableIsEmpty)
                    rfcFunction.SetValue(sapWhereClauseTableName, tables[sapWhereClauseTableName]);

                var sapFieldsTableName = "FIELDS";
                sapTable = rfcFunction.GetTable(sapFieldsTableName);
                tables.Add(sapFieldsTableName, sapTable);
                                
                var sapFieldNamesTableIsEmpty = true;

                {
                    var sapFieldNames = Functions.GetParameterValue(parameters, "SapFieldNames", "");
                    if (!string.IsNullOrEmpty(sapFieldNames))
                    {
                        // All whitespace is removed before splitting on commas, so "MANDT, BUKRS"
                        // gives MANDT and BUKRS. An empty entry from a doubled or trailing comma
                        // is still sent as an empty field name.
                        sapFieldNames = Regex.Replace(sapFieldNames, @"\s", "");
                        foreach (var i in sapFieldNames.Split(','))
                        {
                            WriteToLog("Set FIELDNAME: " + i, ErrorCode.Notification);
                            sapTable.Append();
                            sapTable.SetValue("FIELDNAME", i);
                            sapFieldNamesTableIsEmpty = false;
                        }
                    }
                }

                // With no names given, FIELDS goes out empty, and the metadata read back after the
                // call decides which columns come back.
                if (sapFieldNamesTableIsEmpty)
                    rfcFunction.SetValue(sapFieldsTableName, tables[sapFieldsTableName]);

                var queryModeDataHeader = "DATA";
                {
                    sapTable = rfcFunction.GetTable(queryModeDataHeader);
                    tables.Add(queryModeDataHeader, sapTable);
                }
                rfcFunction.SetValue(queryModeDataHeader, tables[queryModeDataHeader]);

                // Read before the first call: 3 selects describe mode, and any other value takes
                // the data path.
                var queryMode = Functions.GetParameterValue(parameters, "SapQueryMode", 1);

                // The first call is made with NO_DATA set in both modes, and only FIELDS is read
                // from its result.
                rfcFunction.SetValue("NO_DATA", "X");

                rfcFunction.Invoke(destination);

                var fields = tables[sapFieldsTableName];

                WriteToLog("FIELDS row count: " + fields.RowCount.ToString(CultureInfo.InvariantCulture), ErrorCode.Notification);

                var table = new SimpleDataTable();

                // Describe mode returns one row per field, holding its name, type, text, length
                // and offset taken straight from the metadata.
                if (queryMode == ( int )QueryMode.DescribeObject)
                {
                    table.Columns.Add("Field", ColumnSortMode.None, false, false, false, null, false, "NVARCHAR(255)");
                    table.Columns.Add("Type", ColumnSortMode.None, false, false, false, null, false, "NVARCHAR(255)");
                    table.Columns.Add("Description", ColumnSortMode.None, false, false, false, null, false, "NVARCHAR(255)");
                    table.Columns.Add("Length", ColumnSortMode.None, false, false, false, null, false, "INT");
                    table.Columns.Add("Offset", ColumnSortMode.None, false, false, false, null, false, "INT");

                    foreach (IRfcStructure row in fields)
                    {
                        var fieldData = new object[] {
                                    row.GetString("FIELDNAME"),
                                    row.GetString("TYPE"),
                                    row.GetString("FIELDTEXT"),
                                    row.GetInt("LENGTH"),
                                    row.GetInt("OFFSET")
                            };
                        AddRowToResult(fieldData, table, serializedResults, enableStreamCompression, chunking);
                    }


                }
                else
                {
                    // The second call runs without NO_DATA. FIELDS as filled by this call is what
                    // the loops below read, and column order follows its rows.
                    rfcFunction.SetValue("NO_DATA", "");
                    rfcFunction.Invoke(destination);
                    foreach (IRfcStructure i in fields)
                    {
                        table.Columns.Add(i.GetString("FIELDNAME"), ColumnSortMode.None, false, false, false, null, false, "NVARCHAR(255)");
                    }

                    var numColumns = fields.RowCount;
                    var records = tables["DATA"];
                    var numRowResults = records.RowCount;
                    // Row length is the end of the last field, its offset plus its length, or 0
                    // when there are no fields; it is used only for this log line. For 1000 rows
                    // whose last field has offset 4 and length 10, size is 14000. That lies
                    // between 2000 and 2000000, so it is shown as floor(14000/1024) = 13k.
                    var lastRow = ((ICollection)fields).Count - 1;
                    var rowLength = lastRow < 0 ? 0 : fields[lastRow].GetInt("OFFSET") + fields[lastRow].GetInt("LENGTH");
                    var size = numRowResults * rowLength;
                    var str = string.Format("DATA Rows: {0} Row length: {1} Size: {2}", numRowResults.ToString(CultureInfo.InvariantCulture), rowLength.ToString(CultureInfo.InvariantCulture), size < 2000 ? size.ToString(CultureInfo.InvariantCulture) : (size < 2000000 ? (Math.Floor(size / 1024d) + "k") : (Math.Floor(size / (1024d * 1024)) + "M")));
                    WriteToLog(str, ErrorCode.Notification);

                    // Each DATA row is one string holding all columns side by side; every field
                    // takes the slice given by its offset and length.
                    for (var r = 0; r < numRowResults; r++)
                    {
                        var rowData = new object[numColumns];
                        var r1 = records[r].GetString("WA");

                        var columnIndex = 0;
                        foreach (IRfcStructure fieldObject in fields)
                        {
                            var columnOffset = fieldObject.GetInt("OFFSET");
                            var columnLength = fieldObject.GetInt("LENGTH");
                            try
                            {
                                var columnText = "";
                                // Clamps the slice to the actual string. For the 7-character row
                                // "ABCDxyz" and a field at offset 4 with length 10, the length
                                // becomes min(7, 14) - 4 = 3. A field that starts at or past the
                                // end of the string gets an empty value.
                                var rowLengthToOffsetAndColumnLength = Math.Max(0, Math.Min(r1.Length, columnOffset + columnLength) - columnOffset);
                                // The last column takes everything from its offset to the end of
                                // the row instead of a fixed length. With fields at offset 0
                                // length 4 and at offset 4, "ABCDxyz" gives "ABCD" and "xyz".
                                if (columnIndex == numColumns - 1)
                                {
                                    if (r1.Length > columnOffset)
                                        columnText = r1.Substring(columnOffset);
                                }
                                else
                                {
                                    if (r1.Length > columnOffset)
                                        columnText = r1.Substring(columnOffset, rowLengthToOffsetAndColumnLength);
                                }
                                rowData[columnIndex++] = columnText;
                            }
                            catch (ArgumentOutOfRangeException ex)
                            {
                                // Any slicing failure stops the whole import; the message carries
                                // the column, offset, length and row length.
                                var msg = string.Format("Argument out of range. Column number: {0} Column offset: {1} Column length: {2} Row length: {3}", columnIndex, columnOffset, columnLength, r1.Length);
                                WriteToLog(string.Format("PA result parsing error: {0}\r\n{1}", msg, ex), ErrorCode.Error);
                                throw SapError.Make("PA result parsing error: " + msg + "\r\n" + ex.Message, "PA result parsing error:" + msg, ex, null);
                            }
                        }
                        AddRowToResult(rowData, table, serializedResults, enableStreamCompression, chunking);
                    }

                }

                // A null row flushes the rows still buffered. If the query returned no rows,
                // nothing is added and the result list stays empty.
                AddRowToResult(null, table, serializedResults, enableStreamCompression, chunking);

            }

            return serializedResults;
        }

        /// <summary>
        /// Buffers rows in the shared table. With chunking on, it serializes the table to a
        /// temporary file stream and clears it before the cell count would pass 200000. With 5
        /// columns, adding a row to a table of 40000 rows gives 40000*5+1 = 200001, so those 40000
        /// rows are written out first and each full chunk holds 40000 rows. Without chunking,
        /// everything stays in memory until the final flush.
        /// </summary>
        private void AddRowToResult(object[] row, SimpleDataTable table, DisposableList<Stream> serializedResults, bool enableStreamCompression, bool chunking)
        {
            if (row != null)
            {
                if (chunking && (table.Rows.Count * table.Columns.Count) + 1 > 200000)
                {
                    var ms = table.Serialize(new TemporaryFileStream("SAP_Chunk"), enableStreamCompression);
                    // Rewound so the consumer reads the chunk from its start.
                    ms.Position = 0;
                    serializedResults.Add(ms);
                    table.ClearRows();
                }

                table.AddRow(row);
            }
            else
            {
                if (table.Rows.Count > 0)
                {
                    var ms = table.Serialize(new TemporaryFileStream("SAP_LastChunk"), enableStreamCompression);
                    ms.Position = 0;
                    serializedResults.Add(ms);
                    table.ClearRows();
                }
            }
        }

        /// <summary>
        /// Runs the given SQL and passes the first column of each row, as a string, to the callback
        /// in reader order. On a SqlException it throws a PasqlError whose highlight names the
        /// failing line, reported one lower than the line from the exception context. Its context
        /// carries the SQL text and a note on the expected result shape.
        /// </summary>
        public void GetSelectFirstColumnResult(string selectCommand, ISqlDatabaseOperation sandboxOperation, Action<string> add)
        {
            var sqlSapInput = sandboxOperation.CreateCommand(selectCommand,
                CommandType.Text, 10000);
            try
            {
                using (var readerSapInput = sqlSapInput.ExecuteReader())
                {
                    while (readerSapInput.Read())
                    {
                        var columnText = readerSapInput.GetString(0);

                        add(columnText);
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                var detailText = ExceptionUtils.GetSqlExceptionContext(sqlEx, out var errLine, out var highlight);
                highlight = string.Format("{1}{0}In line: {2} for parameter {3} in ImportSapQuery", Environment.NewLine, highlight, errLine - 1, "SapWhereClauseSelect");

                var context = new StringBuilder();
                context.Append("The sql query is expected to return a table with at least one column, as the contents from the rows in the first column of the table." + Environment.NewLine);
                context.Append(detailText);
                context.Append("SapWhereClauseSelect:\r\n" + selectCommand + "\r\n--------\r\n");
                var e = PasqlError.Make(highlight, highlight, sqlEx, null);
                
                ExceptionUtils.HandleSubclassedFaultExceptionDetail<ErrorContext>(e, detail => { detail.Context = context.ToString(); });

                throw e;
            }
        }

        /// <summary>
        /// Feeds where-clause lines that are already known to the callback in list order; the
        /// select command text is not used.
        /// </summary>
        public void GetSelectFirstColumnResult(string selectCommand, IList<string> whereClauses, Action<string> add)
        {
            foreach (var columnText in whereClauses)
            {
                add(columnText);
            }
        }

        /// <summary>
        /// Logs the same connection settings and defaults that GetParameters resolves, except the
        /// password, so the log shows what the connector was given. It must run after the
        /// configuration is created.
        /// </summary>
        private void WriteConnectionParametersToLog()
        {
            var appServerHost = Functions.GetParameterValue(SapConnectionParameters, "SapAppServerHost",
                Selvano.Utils.Properties.Settings.Default.SAP_AppServerHost);
            var messageServerHost = Functions.GetParameterValue(SapConnectionParameters, "SapMessageServerHost", "");

            if (!string.IsNullOrEmpty(appServerHost))
                WriteToLog("Set AppServerHost: " + appServerHost, ErrorCode.Notification);
            if (!string.IsNullOrEmpty(messageServerHost))
                WriteToLog("Set MessageServerHost: " + messageServerHost, ErrorCode.Notification);


            var systemNumber = Functions.GetParameterValue(SapConnectionParameters, "SapSystemNumber", Selvano.Utils.Properties.Settings.Default.SAP_SystemNumber);
            var systemID = Functions.GetParameterValue(SapConnectionParameters, "SapSystemID", "");
            if (!string.IsNullOrEmpty(systemNumber))
                WriteToLog("Set SystemNumber: " + systemNumber, ErrorCode.Notification);
            if (!string.IsNullOrEmpty(systemID))
                WriteToLog("Set SystemID: " + systemID, ErrorCode.Notification);


            var user = Functions.GetParameterValue(SapConnectionParameters, "SapUser", Selvano.Utils.Properties.Settings.Default.SAP_User);
            WriteToLog("Set User: " + user, ErrorCode.Notification);
            var client = Functions.GetParameterValue(SapConnectionParameters, "SapClient", Selvano.Utils.Properties.Settings.Default.SAP_Client);
            WriteToLog("Set Client: " + client, ErrorCode.Notification);
            WriteToLog("Set SAPRouter: " + Functions.GetParameterValue(SapConnectionParameters, "SapRouter", Selvano.Utils.Properties.Settings.Default.SAP_SAPRouter), ErrorCode.Notification);
            WriteToLog("Set Language: " + Functions.GetParameterValue(SapConnectionParameters, "SapLanguage", Selvano.Utils.Properties.Settings.Default.SAP_Language), ErrorCode.Notification);
            WriteToLog("Set PoolSize: " + Functions.GetParameterValue(SapConnectionParameters, "SapPoolSize", Selvano.Utils.Properties.Settings.Default.SAP_PoolSize), ErrorCode.Notification);
            WriteToLog("Set PeakConnectionsLimit: " + Functions.GetParameterValue(SapConnectionParameters, "SapPeakConnectionsLimit", Selvano.Utils.Properties.Settings.Default.SAP_PeakConnectionsLimit), ErrorCode.Notification);
            WriteToLog("Set ConnectionIdleTimeout: " + Functions.GetParameterValue(SapConnectionParameters, "SapConnectionIdleTimeout", Selvano.Utils.Properties.Settings.Default.SAP_ConnectionIdleTimeout), ErrorCode.Notification);
            WriteToLog("Set LogonGroup: " + Functions.GetParameterValue(SapConnectionParameters, "SapLogonGroup", ""), ErrorCode.Notification);

        }

    }
}
