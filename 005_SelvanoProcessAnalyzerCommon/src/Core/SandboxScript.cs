using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.SandboxScripting;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using GenericContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// One run of a script: its text and context, the log it writes, its start time and the
    /// analyses it returns. Expression scripts are evaluated by the calculation engine, SQL scripts
    /// are run in the sandbox database.
    /// </summary>
    public class SandboxScript
    {
        private readonly SqlCore _core;
        private readonly Script _scriptObject;
        private readonly ModelViewId _contextIds;

        public long? Id { get; set; }
        public string ScriptName { get; set; }
        public DateTime? LastModifiedDate { get; set; }
        public string ScriptText { get; set; }
        public string ScriptTextPath { get; set; }

        public DateTime StartTime { get; private set; }
        public StringBuilder Log { get; } = new StringBuilder();
        public List<GenericAnalysis> Analyses { get; } = new List<GenericAnalysis>();

        /// <summary>
        /// The project (and model) the run imports into.
        /// </summary>
        public ProjectIdContainer ModelImportContext { get; private set; }

        /// <summary>
        /// Set when the run continues in the background; null when it ended in the foreground.
        /// </summary>
        public Thread BackgroundWorker { get; private set; }

        // What a run hands back to its caller when run through a communication handler.
        public List<SandboxScriptCommunicationHandler.LogMessage> Logs { get; private set; }
        public List<GenericAnalysis> SubAnalyses => Analyses;
        public IDictionary<string, string> ReportingSettings { get; set; }
        public string Language { get; set; }
        public string LanguageCulture { get; set; }
        public string GUID { get; set; } = Guid.NewGuid().ToString("N");
        public bool IsCancellationRequested { get; set; }

        /// <summary>
        /// The error the run ended with; null when it succeeded.
        /// </summary>
        public SandboxError Error { get; private set; }

        /// <summary>
        /// The value the script returned when it is not a table or an analysis (the run's message).
        /// </summary>
        public string Message { get; private set; }

        public SandboxScript()
        {
        }

        public SandboxScript(SqlCore core, Script scriptObject, ModelViewId contextIds, long? projectRootContextProjectId = null, DateTime? startTime = null)
        {
            _core = core;
            _scriptObject = scriptObject;
            _contextIds = contextIds;
            Id = scriptObject?.Id;
            ScriptName = scriptObject?.Name;
            LastModifiedDate = scriptObject?.LastModifiedDate;
            ScriptText = scriptObject?.ScriptText;
            StartTime = startTime ?? DateTime.Now;
            ModelImportContext = contextIds ?? new ProjectIdContainer(projectRootContextProjectId);
        }

        /// <summary>
        /// Runs the given script text (SqlCore.RunScript).
        /// </summary>
        public void RunScript(string script, IDictionary<string, string> parameters)
        {
            ScriptText = script;
            Run(parameters, null);
        }

        /// <summary>
        /// Runs the script of the script object (ScriptManager.RunScript). A nested run (not the
        /// root script) writes its log lines through the given writer.
        /// </summary>
        public void RunScript(bool isRootScript, IDictionary<string, string> parameters, Func<string, ErrorCode, long?, string> logWriterFunc)
        {
            Run(parameters, isRootScript ? null : logWriterFunc ?? _scriptObject?.LogWriterOverrideFunc);
        }

        /// <summary>
        /// Runs the script and passes its log lines through the communication handler; returns
        /// this run with its log lines and analyses.
        /// </summary>
        public SandboxScript RunScript(SandboxScriptCommunicationHandler handler, ModelViewId contextIds, string script, IDictionary<string, string> parameters, int userId, string userName, long? operationId)
        {
            ScriptText = script;
            ModelImportContext = contextIds;
            Run(parameters, (message, code, id) =>
            {
                handler.Logs.Add(new SandboxScriptCommunicationHandler.LogMessage { Scope = ScriptName, Message = message });
                return message;
            });
            Logs = handler.Logs;
            return this;
        }

        private void Run(IDictionary<string, string> parameters, Func<string, ErrorCode, long?, string> logWriter)
        {
            if (StartTime == default) StartTime = DateTime.Now;
            var core = _core ?? (SqlCore)CoreInterface.Instance;
            WriteLog($"Script run started: {ScriptName ?? Id?.ToString()}", logWriter);

            try
            {
                if (_scriptObject?.Language == Script.ScriptLanguage.SQL)
                {
                    if (!core.IsSandboxAvailable)
                        throw UnsupportedOperation.Make("SQL scripts need the sandbox database, which is not available.");
                    SqlUtils.RunSqlScript(core.SandboxConnectionString, ScriptText, consumeExceptions: false, operationName: "RunScript " + ScriptName);
                }
                else
                {
                    var context = GenericContext.CreateGenericContext((InMemoryCore)core);
                    // WriteLog of the script writes to the run's log.
                    context.ScriptLogWriter = (message, errorCode, scriptId) =>
                    {
                        WriteLog(message, logWriter);
                        return message;
                    };
                    // The script's declared inputs are its variables, valued from the run's parameters.
                    var variables = _scriptObject?.Parameters
                        .Where(name => parameters != null && parameters.ContainsKey(name))
                        .ToDictionary(name => name, name => (object)parameters[name]);
                    AddResult(core, context.EvaluateExpression(ScriptText, variables), logWriter);
                }
            }
            catch (Exception exception)
            {
                // A failed or aborted run ends with its error in the log; the error is the run's result (EtlAnalysis.RunTimePasqlError).
                IsCancellationRequested = exception is FaultException<OperationAborted>;
                Error = new SandboxError(Id, new ErrorContext(exception.Message, exception), null);
                WriteLog(exception.Message, logWriter);
                return;
            }

            WriteLog("Script run finished.", logWriter);
        }

        /// <summary>
        /// Analyses the script returns become the run's analyses, a table it returns a row data
        /// analysis of them; any other value is the run's message and goes to the log.
        /// </summary>
        private void AddResult(SqlCore core, object result, Func<string, ErrorCode, long?, string> logWriter)
        {
            if (result is GenericAnalysis analysis) Analyses.Add(analysis);
            else if (result is IEnumerable items && result is not string && items.OfType<GenericAnalysis>().Any())
                Analyses.AddRange(items.OfType<GenericAnalysis>());
            else if (result is IDataFrame dataFrame)
                Analyses.Add(new AnalysisRowData(core, Translator.GetDefaultTranslator(), AnalysisType.Etl, null, new AnalysisSettings(AnalysisType.Etl)) { Contents = dataFrame.Collect() });
            else if (result != null)
            {
                Message = result.ToString();
                WriteLog("Result: " + result, logWriter);
            }
        }

        private void WriteLog(string message, Func<string, ErrorCode, long?, string> logWriter)
        {
            Log.AppendLine(message);
            logWriter?.Invoke(message, ErrorCode.Info, Id);
        }
    }

    /// <summary>
    /// Carries the log lines of a script run back to the caller that started it.
    /// </summary>
    public class SandboxScriptCommunicationHandler : IDisposable
    {
        public class LogMessage
        {
            public string Scope { get; set; }
            public string Message { get; set; }
        }

        public List<LogMessage> Logs { get; } = new List<LogMessage>();

        public void Dispose()
        {
        }
    }
}
