/*
 * Manages the scripts of an in-memory core, covering built-in system scripts, the sandbox
 * database, script runs, cached result streams, and script storage. At construction it reads an
 * embedded project snapshot, fills in a few named scripts with resource text, and keeps the
 * resulting DbScripts. The sandbox connection string is held in one field:
 * UpdateSandboxAvailability compares it with settings, and CheckAndSetSandboxAvailability tries a
 * connection and publishes the outcome on the core. A run starts in the public RunScript, which
 * loads the Script and calls the private RunScript for permission checks, run-log start and
 * finish, execution, and background handoff. It can also cache row results that GetStream later
 * writes out as CSV.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.Sql.DataServices;
using Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.Utils;
using Selvano.Utils.Instrumentation.Scripts;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using DbScript = Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    /// <summary>
    /// Holds no database state of its own; every call goes through the shared InMemoryCore for
    /// sessions, settings, cache, operations and database contexts.
    /// </summary>
    public class ScriptManager
    {
        /// <summary>
        /// Stamped as ProjectId on every Script returned by SystemScripts and used as the id of
        /// SystemProject.
        /// </summary>
        public const long SYSTEM_PROJECT_ID = -1;
        public const string SYSTEM_PROJECT_NAME = "_System";

        /// <summary>
        /// Replaced on every InitializeBuiltInScripts call, even when the built-in scripts end up
        /// empty.
        /// </summary>
        public Project SystemProject { get; private set; }

        private readonly InMemoryCore _inMemoryCore;

        /// <summary>
        /// Starts empty and is replaced only by InitializeBuiltInScripts; any missing resource or
        /// failure there leaves it empty rather than partly filled.
        /// </summary>
        private IReadOnlyList<DbScript> _systemDbScripts = Array.Empty<DbScript>();

        /// <summary>
        /// Raw value from settings, without the fixed options SandboxConnectionString merges in.
        /// UpdateSandboxAvailability compares it against settings to detect a change, and the same
        /// field is the lock object there.
        /// </summary>
        internal string configuredSandboxDatabaseConnectionString = "";

        /// <summary>
        /// The core is stored before InitializeBuiltInScripts runs, because that method reads its
        /// settings; failures inside are logged, so construction does not throw for them.
        /// </summary>
        public ScriptManager(InMemoryCore inMemoryCore)
        {
            this._inMemoryCore = inMemoryCore;
            this.InitializeBuiltInScripts();
        }

        /// <summary>
        /// Builds a new list of Script objects on every access, each with ProjectId set to
        /// SYSTEM_PROJECT_ID.
        /// </summary>
        public IReadOnlyList<Script> SystemScripts => _systemDbScripts.Select(dbScript => new Script(dbScript)
        {
            ProjectId = SYSTEM_PROJECT_ID
        }).ToList();

        /// <summary>
        /// Builds SystemProject and parses the embedded snapshot. It patches the generic query
        /// scripts with schema and description resources, then either patches or removes the MEA
        /// query script depending on settings. The surviving scripts are converted to DbScripts
        /// through the snapshotting service, filtered by the enabled MCP primitives.
        /// </summary>
        internal void InitializeBuiltInScripts()
        {
            // SystemProject is created before the resource check, so it exists even when no
            // scripts are loaded.
            SystemProject = new Project(SYSTEM_PROJECT_ID, null, SYSTEM_PROJECT_NAME, "", DateTime.Now, 0, DateTime.Now, 0, null, null, 0, "{}");
            string serialized = Resources.SystemProjectJson;

            // A missing or whitespace resource is logged as an error and yields an empty script
            // list, without throwing.
            if (string.IsNullOrWhiteSpace(serialized))
            {
                Log.WriteLogEntry("Built-in system project resource 'systemProject.json' not found.", ErrorCode.Error, context: nameof(InitializeBuiltInScripts));
                _systemDbScripts = Array.Empty<DbScript>();
                return;
            }

            try
            {
                var snapshot = JsonConvert.DeserializeObject<ProjectSnapshot>(serialized, new CustomJsonConverter());

                // Scripts are matched by exact name; if several share a name, only the first is
                // patched.
                var genericQueryScript = snapshot.Scripts.FirstOrDefault(script => script.Name == "SELVANO ProcessAnalyzer Generic Query");
                // A missing script, a null configuration or a configuration that is not a
                // string-keyed dictionary all throw here. The catch below turns that into an empty
                // script list.
                if (genericQueryScript?.Configuration is not IDictionary<string, object> genericQueryConfigurationDictionary)
                {
                    throw new InvalidOperationException("The built-in generic query script configuration is missing.");
                }

                if (string.IsNullOrWhiteSpace(Resources.GenericQueryInputSchema))
                {
                    throw new InvalidOperationException("The built-in generic query input schema resource is missing.");
                }

                var genericQueryInstructionScript = snapshot.Scripts.FirstOrDefault(script => script.Name == "SELVANO ProcessAnalyzer Generic Query - Instructions");
                // The instruction script and the configuration description resource are checked
                // together because the description becomes the instruction script's code.
                if (genericQueryInstructionScript == null || string.IsNullOrWhiteSpace(Resources.GenericQueryQueryConfigurationDescription))
                {
                    throw new InvalidOperationException("The built-in generic query configuration description resource is missing.");
                }

                if (string.IsNullOrWhiteSpace(Resources.GenericQueryDescription))
                {
                    throw new InvalidOperationException("The built-in generic query description is missing.");
                }

                var genericQueryInputSchema = JObject.Parse(Resources.GenericQueryInputSchema);
                // Walks properties.queryConfiguration in the input schema; the null-conditional
                // indexer makes a missing "properties" node land in the same error as a missing
                // queryConfiguration.
                var querySchemaNode = genericQueryInputSchema["properties"]?["queryConfiguration"];
                if (querySchemaNode == null)
                {
                    throw new InvalidOperationException("The built-in generic query input schema is missing the 'queryConfiguration' property.");
                }

                // Appends the description resource to the schema's existing text, so a schema
                // description "A" and resource text "B" give "AB".
                querySchemaNode["description"] += Resources.GenericQueryQueryConfigurationDescription;
                // The parsed JObject is stored, not the raw resource string.
                genericQueryConfigurationDictionary["InputSchema"] = genericQueryInputSchema;
                genericQueryScript.Description = Resources.GenericQueryDescription;
                // The description is serialized as a JSON string literal, so the instruction
                // script's code is the quoted, escaped text.
                genericQueryInstructionScript.Code = JsonConvert.SerializeObject(Resources.GenericQueryQueryConfigurationDescription);

                // Comparing with != false treats a null core, null settings or a null flag as
                // enabled. Only an explicit false takes the removal branch.
                if (_inMemoryCore?.CoreSettings?.Current?.MeaMcpToolsEnabled != false)
                {
                    var meaQueryScript = snapshot.Scripts.FirstOrDefault(script => script.Name == "SELVANO ProcessDesigner Generic Query");
                    if (meaQueryScript?.Configuration is not IDictionary<string, object> meaQueryConfigurationDictionary)
                    {
                        throw new InvalidOperationException("The built-in MEA query script configuration is missing.");
                    }

                    if (string.IsNullOrWhiteSpace(Resources.MeaQueryInputSchema))
                    {
                        throw new InvalidOperationException("The built-in MEA query input schema resource is missing.");
                    }

                    if (string.IsNullOrWhiteSpace(Resources.MeaQueryDescription))
                    {
                        throw new InvalidOperationException("The built-in MEA query description is missing.");
                    }

                    if (string.IsNullOrWhiteSpace(Resources.MeaQueryCode))
                    {
                        throw new InvalidOperationException("The built-in MEA query code resource is missing.");
                    }

                    meaQueryConfigurationDictionary["InputSchema"] = JObject.Parse(Resources.MeaQueryInputSchema);
                    meaQueryScript.Description = Resources.MeaQueryDescription;
                    meaQueryScript.Code = Resources.MeaQueryCode;
                }
                else
                {
                    // When MEA tools are disabled, every script whose required product feature is
                    // Mea is dropped instead of patched.
                    snapshot.Scripts = snapshot.Scripts.Where(script => script.BuiltInScriptRequiredProductFeature != ScriptSnapshot.BuiltInScriptRequiredProductFeatureType.Mea).ToArray();
                }

                Log.WriteLogEntry($"Initializing system project with {snapshot.Scripts.Length} scripts", ErrorCode.Trace);

                // Reads settings with GetCoreSettings(true). A null primitive list gives a null
                // filter; otherwise names are matched case-sensitively through the ordinal set.
                var toolFilter = _inMemoryCore?.CoreSettings?.GetCoreSettings(true)?.McpServerConfigurationObject?.EnabledPrimitives;
                var sqlToolsForFilter = toolFilter != null ? new System.Collections.Generic.HashSet<string>(toolFilter, StringComparer.Ordinal) : null;
                // Extracted with no connection, project id 0 and only System permission. The final
                // true flag and the tool filter decide which scripts survive.
                var extractedDbObjects = MetadataSnapshottingService.ExtractDbObjectsFromSnapshot(null, 0, snapshot, new HashSet<PermissionType> { PermissionType.System }, true, sqlToolsForFilter);
                _systemDbScripts = extractedDbObjects.Scripts;
            }
            catch (Exception e)
            {
                Log.WriteLogEntry($"Failed to initialize built-in system scripts.{e}", ErrorCode.Critical, context: nameof(InitializeBuiltInScripts));
                _systemDbScripts = Array.Empty<DbScript>();
            }
        }

        /// <summary>
        /// This is public 
        /// </summary>
        public string SandboxConnectionString
        {
            get
            {
                // Every sandbox connection gets a 120-second connection timeout, MARS and
                // Encrypt=no merged with the configured string.
                return global::Selvano.Utils.Functions.MergeConnectionStrings(configuredSandboxDatabaseConnectionString, "Connection Timeout=120;MultipleActiveResultSets=True;Encrypt=no");
            }
        }

        /// <summary>
        /// Returns the configured value without the merged options, as last copied from settings.
        /// </summary>
        public string ConfiguredSandboxConnectionString
        {
            get
            {
                return configuredSandboxDatabaseConnectionString;
            }
        }

        public int SandboxBulkCopyTimeout { get; internal set; }

        public int SandboxBulkCopyBatchSize { get; internal set; }

        public bool AllowNonTemporaryETLTargetTable { get; internal set; }

        /// <summary>
        /// Only acts while the sandbox is marked unavailable, and only retries the connection when
        /// the settings string differs from the stored one. Repeated calls with an unchanged
        /// failing string do not reconnect, and once the sandbox is available, later setting
        /// changes are not picked up here.
        /// </summary>
        public void UpdateSandboxAvailability()
        {
            lock (configuredSandboxDatabaseConnectionString)
            {
                if (!_inMemoryCore.IsSandboxAvailable)
                {
                    CoreSettings paSettings = _inMemoryCore.CoreSettings.GetCoreSettings(true);

                    // check if connection string has changed:
                    if (!configuredSandboxDatabaseConnectionString.Equals(paSettings.SandboxDatabaseConnectionString))
                    {
                        configuredSandboxDatabaseConnectionString = paSettings.SandboxDatabaseConnectionString;

                        // Runs after the new string is stored, because the check reads that field.
                        CheckAndSetSandboxAvailability();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the run log inside a database operation wrapper with a command timeout of 1000.
        /// startFromPosition and current are passed through to Script.GetScriptRunLog.
        /// </summary>
        public Script.ScriptRunLog GetScriptRunLog(long id, bool current = false, int? startFromPosition = null)
        {
            return PaContext.OperationWrapper(_inMemoryCore, dbContext =>
            {
                return Script.GetScriptRunLog(dbContext, id, current, startFromPosition);

            }, methodNameForLogging: nameof(GetScriptRunLog), commandTimeout: 1000);
        }

        /// <summary>
        /// Uses the same wrapper and 1000 timeout as GetScriptRunLog; the result may be null, which
        /// GetScriptOperationId relies on.
        /// </summary>
        public ScriptRunIdentifier GetCurrentRunIdentifier(long id)
        {
            return PaContext.OperationWrapper(_inMemoryCore, dbContext =>
            {
                return Script.GetCurrentRunIdentifier(dbContext, id);

            }, methodNameForLogging: nameof(GetCurrentRunIdentifier), commandTimeout: 1000);
        }

        /// <summary>
        /// The operation of the script's run that has not ended; null when the script is not running.
        /// </summary>
        public long? GetScriptOperationId(long id) => GetCurrentRunIdentifier(id)?.OperationId;

        /// <summary>
        /// Publishes the result twice: as the core flag and as an invariant "True"/"False" string
        /// under SandboxAvailable in the core parameters.
        /// </summary>
        internal void CheckAndSetSandboxAvailability()
        {
            _inMemoryCore.IsSandboxAvailable = CheckSandboxAvailability();
            _inMemoryCore.Parameters["SandboxAvailable"] = _inMemoryCore.IsSandboxAvailable.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false without any attempt when no string is configured. Otherwise it opens and
        /// disposes one connection, and any exception, including a parse failure while masking, is
        /// logged and gives false.
        /// </summary>
        private bool CheckSandboxAvailability()
        {
            string sandboxConnectionString;
            if (!string.IsNullOrWhiteSpace(configuredSandboxDatabaseConnectionString))
            {
                try
                {
                    // Only the masked form goes to the log; the connection itself uses the
                    // unmasked merged string.
                    sandboxConnectionString = MaskSecretsInConnectionString(SandboxConnectionString);
                    Log.WriteLogEntry("Try connect to sandbox database: " + sandboxConnectionString, ErrorCode.Info);
                    using (var connection = Functions.CreateSqlConnection(SandboxConnectionString, MethodBase.GetCurrentMethod()))
                    {
                        connection.Open();
                        Log.WriteLogEntry("Succeeded connect to sandbox database.");
                    }
                    return true;
                }
                catch (Exception e)
                {
                    Log.WriteLogEntry($"Unable to connect to sandbox database.{e}", ErrorCode.Error, context: nameof(CheckSandboxAvailability));
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the string and removes both Password and Pwd. The non-short-circuit | makes both
        /// removals run even when the first key is found. If either key was present, a single
        /// Password=&lt;removed&gt; entry is written and the rebuilt string is returned. A string
        /// with neither key is returned unchanged, not rebuilt.
        /// </summary>
        internal static string MaskSecretsInConnectionString(string sandboxConnectionString)
        {
            var builder = new DbConnectionStringBuilder();
            builder.ConnectionString = sandboxConnectionString;
            if (builder.Remove("Password") | builder.Remove("Pwd"))
            {
                builder["Password"] = "<removed>";
                return builder.ToString();
            }
            return sandboxConnectionString;
        }

        /// <summary>
        /// Requires a nonzero ScriptId and throws UnsupportedOperation otherwise. When
        /// SelectedAnalysisResult is set, the loop visits every child and the last one whose
        /// SheetName matches wins. With no match, or no children, the whole analysis is returned.
        /// </summary>
        internal GenericAnalysis GetRunScriptAnalysis(AnalysisType analysisType, IDictionary<string, string> parameters)
        {
            var mid = Functions.GetNullableParameterValue<long>(parameters, "ScriptId");
            if (!mid.HasValue || mid == 0)
            {
                string message = $"ScriptId not set or 0: Analysis type '{analysisType}' ";
                Log.WriteLogEntry(message);
                throw UnsupportedOperation.Make(message, message);
            }
            var analysis = RunScript(mid.Value, parameters);

            GenericAnalysis ret = analysis;
            var selectedResult = Functions.GetParameterValue(parameters, "SelectedAnalysisResult", "");
            if (!string.IsNullOrEmpty(selectedResult) && analysis != null && analysis.ChildAnalyses != null)
            {
                foreach (var childAnalysis in analysis.ChildAnalyses)
                {
                    var sheetName = Functions.GetParameterValue(childAnalysis.Parameters, "SheetName", "");
                    if (selectedResult == sheetName)
                    {
                        ret = childAnalysis;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The DebugTimer is disposed when the wrapped call returns.
        /// </summary>
        public IEnumerable<Script> GetScripts(IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null, bool forInternalUse = false)
        {
            using (new DebugTimer())
            {
                return PaContext.OperationWrapper(_inMemoryCore, dbContext =>
                {
                    return Script.GetScripts(_inMemoryCore, dbContext, scriptIds, parameters, forInternalUse);

                }, methodNameForLogging: nameof(GetScripts));
            }
        }

        /// <summary>
        /// Does one run inside an implicit operation when needed. It resolves the root project id,
        /// checks permissions for non-expression scripts, records run start for root scripts, runs
        /// the SandboxScript, builds the ETL analysis, hands off to a background worker if one
        /// exists, and records run finish. isRootScript is false when the caller supplied a log
        /// writer.
        /// </summary>
        private EtlReportIdContainer RunScript(Script scriptObject, ModelViewId contextIds, IDictionary<string, string> parameters, Action<long> onScriptRun, bool isRootScript)
        {
            using var timer = new DebugTimer();
            return _inMemoryCore.OperationManager.CreateImplicitOperationIfNeeded(() =>
            {
                // Reassigns the captured parameter variable inside the lambda. The
                // executionParameters argument below was already evaluated, so it still refers to
                // the caller's dictionary.
                parameters = parameters.GetSafeParameters();

                // Root scripts store their own project id in ScriptRootContextProjectId so nested
                // runs inherit it. For example, a root in project 5 writes "5", and a nested run
                // whose own context is project 7 then uses 5.
                var sanitizedContextIds = _inMemoryCore.SanitizeModelViewId(null, parameters, false, false, false);
                long? projectRootContextProjectId = sanitizedContextIds?.ProjectId;
                var scriptRootContextProjectId = Functions.GetNullableParameterValue<long>(parameters, "ScriptRootContextProjectId");
                if (isRootScript && projectRootContextProjectId.HasValue)
                {
                    parameters["ScriptRootContextProjectId"] = projectRootContextProjectId.HasValue ? projectRootContextProjectId.ToString() : null;
                }
                else if (!isRootScript && scriptRootContextProjectId.HasValue)
                {
                    projectRootContextProjectId = scriptRootContextProjectId;
                }


                // Expression scripts skip these checks. A model context needs ReadWrite or
                // SuperUser on the model and sets TargetModelId. A project-only context needs it
                // on the project. No project or no context needs global SuperUser.
                if (scriptObject.Language != Script.ScriptLanguage.Expression)
                {
                    // We shouldn't get here unless current permission level is either superUser or composer. Previously this was checked only when "IsSandbox" was true, but .NET code can
                    // also write to db so we apply this check always.
                    if (contextIds != null)
                    {
                        if (contextIds.ProjectId.HasValue)
                        {
                            if (contextIds.ModelId.HasValue)
                            {
                                // check also for permission for existing model:
                                _inMemoryCore.SessionManager.CheckUserPermissionForModel(new[] { PermissionType.ReadWrite, PermissionType.SuperUser }, contextIds.ModelId.Value);
                                parameters["TargetModelId"] = contextIds.ModelId.Value.ToString(CultureInfo.InvariantCulture);

                            }
                            else
                            {
                                _inMemoryCore.SessionManager.CheckUserPermissionForProject(new[] { PermissionType.ReadWrite, PermissionType.SuperUser }, contextIds.ProjectId.Value);
                            }
                        }
                        else
                        {
                            _inMemoryCore.SessionManager.CheckGlobalUserPermission(PermissionType.SuperUser);
                        }
                    }
                    else
                    {
                        _inMemoryCore.SessionManager.CheckGlobalUserPermission(PermissionType.SuperUser);
                    }
                }

                // Defaults to now, but uses the current operation's start time when one is found,
                // so the run's start matches its operation.
                DateTime startTime = DateTime.Now;

                var sessionManager = _inMemoryCore.SessionManager;
                if (sessionManager.CurrentOperationId.HasValue)
                {
                    var operation = _inMemoryCore.GetOperationStatus(sessionManager.CurrentSessionId, sessionManager.CurrentOperationId.Value);
                    if (operation != null)
                    {
                        startTime = operation.StartTime;
                    }
                }

                SandboxScript script = new SandboxScript(_inMemoryCore, scriptObject, contextIds, projectRootContextProjectId, startTime);

                // Only root runs record a run start; nested runs share the root's run log.
                if (isRootScript)
                {
                    PaContext.OperationWrapper(_inMemoryCore, dbContext =>
                    {
                        scriptObject.OnScriptRunStarted(dbContext, startTime, parameters, sessionManager.CurrentOperationId ?? ProgressHelper.Handler?.GetCurrentOperationId(), sessionManager.CurrentUserId);

                    }, methodNameForLogging: nameof(RunScript) + " (RunStarted)");
                }

                // Called after run-start recording, so the callback receives RunLogId as it stands
                // after that step.
                onScriptRun?.Invoke(scriptObject.RunLogId);

                script.RunScript(isRootScript, parameters, null);

                EtlReportIdContainer ret;
                // A missing user name is reported as "<unknown>".
                var etlAnalysis = _inMemoryCore.AnalysisManager.GetEtlAnalysis(script, contextIds, scriptObject.ScriptText, parameters, timer, _inMemoryCore.SessionManager.CurrentUserId, _inMemoryCore.SessionManager.CurrentUserName ?? "<unknown>", _inMemoryCore.SessionManager.CurrentOperationId);

                // The worker gets a callback and an event. This thread waits on the event with no
                // timeout, then reports the operation and session ids the worker passed back.
                if (script.BackgroundWorker != null)
                {
                    long? operationId = null;
                    string sessionId = "";
                    ManualResetEvent manualResetEvent = new ManualResetEvent(false);
                    script.BackgroundWorker.Start(new Tuple<Action<long?, string>, ManualResetEvent>((opeId, sesId) =>
                    {
                        operationId = opeId;
                        sessionId = sesId;
                    }, manualResetEvent));
                    manualResetEvent.WaitOne();
                    etlAnalysis.Result["MessageText"] = "Script execution continues in background. OperationId: " + operationId;
                    etlAnalysis.Result["BackgroundOperationId"] = operationId.ToString();
                    etlAnalysis.Result["BackgroundSesssionId"] = sessionId;
                }

                ret = new EtlReportIdContainer(script.ModelImportContext, etlAnalysis);
                // Run finish is recorded only for foreground runs with no log writer override and
                // a non-null analysis; background runs leave it to the worker.
                if (script.BackgroundWorker == null)
                {
                    if (scriptObject.LogWriterOverrideFunc == null && etlAnalysis != null)
                    {
                        PaContext.OperationWrapper(_inMemoryCore, dbContext =>
                        {
                            var isExpression = scriptObject?.Language == Script.ScriptLanguage.Expression;
                            scriptObject.OnScriptRunFinished(dbContext, etlAnalysis, parameters, isExpression);
                        }, methodNameForLogging: nameof(RunScript) + " (RunFinished)");
                    }
                }

                return ret;

            }, methodNameForLogging: MethodInfo.GetCurrentMethod().GetMethodNameForLogging(), executionParameters: parameters);
        }


        /// <summary>
        /// Loads the script with the caller's parameters, runs it as root unless a log writer is
        /// given, and optionally moves row results into the cache. The running count and duration
        /// are updated in finally, so they stay balanced when the run throws.
        /// </summary>
        public EtlAnalysis RunScript(long scriptId, IDictionary<string, string> parameters, Func<string, ErrorCode, long?, string> logWriterFunc = null, Action<long> onScriptRun = null)
        {
            var tags = new ScriptTags(scriptId);
            ScriptsInstrumentation.RunningCount.Add(1, tags);
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Context ids are sanitized from the original parameters with all three flags set,
                // while the safe copy is what the run receives.
                var contextIds = _inMemoryCore.SanitizeModelViewId(null, parameters, true, true, true);
                var safeParameters = parameters.GetSafeParameters();

                var scriptObject = PaContext.OperationWrapper(_inMemoryCore, dbContext =>
                {
                    return Script.GetScripts(_inMemoryCore, dbContext, new long[] { scriptId }, parameters, true).FirstOrDefault();
                }, methodNameForLogging: nameof(RunScript) + " (GetScripts)");

                // A script that GetScripts does not return, with forInternalUse set, is reported
                // as missing permission rather than as not found.
                if (scriptObject == null)
                {
                    throw UnauthorizedAccess.Make($"You don't have permissions to script {scriptId} (user id: {_inMemoryCore.SessionManager.CurrentUserId})");
                }

                if (scriptObject.ScriptText == null)
                {
                    throw UnsupportedOperation.Make("Script code missing: ScriptId: " + scriptId, "Unsupported operation.");
                }

                scriptObject.LogWriterOverrideFunc = logWriterFunc;

                var container = RunScript(scriptObject, contextIds, safeParameters, onScriptRun, logWriterFunc == null);

                // Each row-data child is cached under the session and a fresh stream id, and
                // listed in StreamResults. Only unnamed children use the counter, so two unnamed
                // sheets become ScriptRunResult-1.csv and ScriptRunResult-2.csv. Other child types
                // are logged and then lost, since ChildAnalyses is cleared afterwards.
                if (safeParameters.GetParameterValueAsBool("StoreResultsAsStream", false))
                {
                    int counter = 1;
                    var sessionId = _inMemoryCore.SessionManager.CurrentSession.Id;
                    foreach (var child in container.EtlAnalysis.ChildAnalyses)
                    {
                        var dataChild = child as AnalysisRowData;
                        if (dataChild != null)
                        {
                            var childSheetName = dataChild.Settings != null ? dataChild.Settings.SheetName : Functions.GetParameterValue(dataChild.Parameters, "SheetName", "");
                            if (string.IsNullOrEmpty(childSheetName)) 
                                childSheetName = "ScriptRunResult-" + (counter++);
                            // ".csv" is appended before sanitizing, so the extension goes through
                            // the same file-name rules.
                            childSheetName = Functions.SanitizeFileName(childSheetName + ".csv");

                            Log.WriteLogEntry("Store to '" + childSheetName + "' in memory.");
                            string streamId = Guid.NewGuid().ToString("N");
                            _inMemoryCore.CoreCache.CacheSet(CoreCache.CacheTypes.ScriptResults, CoreCache.GetScriptResultsCacheKey(sessionId, streamId), new Tuple<string, AnalysisRowData>(childSheetName, dataChild));

                            if (container.EtlAnalysis.StreamResults == null)
                                container.EtlAnalysis.StreamResults = new List<StreamResult>();
                            container.EtlAnalysis.StreamResults.Add(new StreamResult(childSheetName, streamId));
                        }
                        else
                        {
                            Log.WriteLogEntry("Script run results included analysis of type " + child.Parameters["AnalysisType"] + " which is not supported type for storing.", ErrorCode.Critical);
                        }
                    }
                    container.EtlAnalysis.ChildAnalyses = Enumerable.Empty<GenericAnalysis>();
                }
                return container?.EtlAnalysis;
            }
            finally
            {
                ScriptsInstrumentation.RunningCount.Add(-1, tags);
                ScriptsInstrumentation.Duration.Record(stopwatch.ElapsedMilliseconds, tags);
            }
        }


        /// <summary>
        /// Writes a cached result as CSV into the caller's stream, gzip-compressed unless Compress
        /// is false. Returns null and writes nothing when the id is not cached. Otherwise it
        /// returns the sanitized sheet name.
        /// </summary>
        internal string GetStream(Stream oStream, string streamId, IDictionary<string, string> parameters = null)
        {
            // leaveOpen is true, so closing the gzip wrapper at the end writes its trailer without
            // closing the caller's stream.
            var gzipStream = parameters.GetParameterValueAsBool("Compress", true) ? new GZipStream(oStream, CompressionMode.Compress, true) : oStream;
            string sessionId = _inMemoryCore.SessionManager.CurrentSession.Id.ToString(CultureInfo.InvariantCulture);
            var value = _inMemoryCore.CoreCache.CacheGetIfAvailable<Tuple<string, AnalysisRowData>>("RunScriptResults_" + sessionId + "_" + streamId, true);
            if (value == null)
            {
                Log.WriteLogEntry("Stream not found '" + streamId + "'");
                return null;
            }
            value.Item2.Contents.ExportAsCsv(gzipStream, true);

            string sheetName = Functions.SanitizeFileName(value.Item1);
            Log.WriteLogEntry("Get Stream " + sheetName);

            // Results are removed after one read unless KeepResultsAfterReadingStream is true.
            if (!parameters.GetParameterValueAsBool("KeepResultsAfterReadingStream", false))
            {
                _inMemoryCore.CoreCache.RemoveCachedStreamObject(sessionId, streamId);
            }

            // Only the wrapper created here is closed; the caller still owns oStream.
            if (gzipStream != oStream)
            {
                gzipStream.Close();
            }

            return sheetName;
        }

        /// <summary>
        /// Requires global SuperUser. An empty id list returns null. If fewer scripts come back
        /// than ids requested, it throws UnauthorizedAccess naming the ids not returned.
        /// </summary>
        internal string ExportScripts(IEnumerable<long> ids, IDictionary<string, string> parameters = null)
        {
            _inMemoryCore.SessionManager.CheckGlobalUserPermission(PermissionType.SuperUser);

            // Avoids enumerating the input twice by reusing a list when one is passed.
            List<long> idList = ids as List<long> ?? ids.ToList();

            if (idList.Count == 0)
            {
                return null;
            }

            var scripts = GetScripts(idList).ToList();

            if (idList.Count != scripts.Count)
            {
                var missingIds = idList.Except(scripts.Where(sc => sc.Id != null).Select(s => s.Id.Value));
                throw UnauthorizedAccess.Make($"You don't have permissions to scripts {string.Join(", ", missingIds)} (user id: {_inMemoryCore.SessionManager.CurrentUserId})");
            }

            return Script.Export(_inMemoryCore, scripts);
        }

        /// <summary>
        /// Requires global SuperUser and returns null when the export text yields no scripts.
        /// Imports through a new context on the core's connection string and returns the ids
        /// afterwards, with 0 for any script still lacking one.
        /// </summary>
        internal IEnumerable<long> ImportScripts(string serialized, IDictionary<string, string> parameters = null)
        {
            _inMemoryCore.SessionManager.CheckGlobalUserPermission(PermissionType.SuperUser);

            var scripts = Script.CreateFromExport(serialized, parameters);
            if (scripts == null)
            {
                return null;
            }

            PaContext.OperationWrapper(() => PaContext.CreateContextForConnectionString(_inMemoryCore.ConnectionString), dbContext =>
            {
                Script.Import(_inMemoryCore, dbContext, scripts, parameters);

            }, methodNameForLogging: nameof(ImportScripts));

            return scripts.Select(item => item.Id.GetValueOrDefault());
        }

        /// <summary>
        /// Writes the script through a new context on the core connection string and returns its Id
        /// as it stands after the write.
        /// </summary>
        public long? SetScript(Script script, IDictionary<string, string> parameters = null)
        {
            return PaContext.OperationWrapper(() => PaContext.CreateContextForConnectionString(_inMemoryCore.ConnectionString), dbContext =>
            {
                script.WriteToDatabase(_inMemoryCore, dbContext, true);

                return script.Id;

            }, methodNameForLogging: "SetScript");
        }

        /// <summary>
        /// Deletes the given ids inside the core's standard database operation wrapper.
        /// </summary>
        public void DeleteScripts(IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null)
        {
            PaContext.OperationWrapper(_inMemoryCore, dbContext =>
            {
                Script.Delete(_inMemoryCore, dbContext, scriptIds);

            }, methodNameForLogging: "DeleteScripts");
        }
    }
}
