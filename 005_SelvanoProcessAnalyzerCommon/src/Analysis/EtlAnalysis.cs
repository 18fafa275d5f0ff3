/*
 * Holds the outcome of one script run: the script, its log, start, end and duration, the result
 * values, an error, and the analyses or stream results it returned. It can be built from a core
 * and translator with parameters, from a REST script result, from a service-side analysis, or by
 * copying another instance; a finished sandbox run is then loaded with CopyScriptRunData.
 * MakeShallowCopy builds a bare instance and fills it through ShallowCopyFrom, which runs the base
 * copy first and then CopyRunDataFrom, the same run-data copy the copy constructor uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.SandboxScripting;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Result of a script run: the script text, its log and timing, the result values
    /// (Result["MessageText"], Result["OperationId"] ...), the error of a failed run, and the
    /// analyses the script returned, as child analyses or as stored result streams.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class EtlAnalysis : GenericAnalysis
    {
        [DataMember] public string Script { get; set; }
        [DataMember] public string Log { get; set; }
        [DataMember] public DateTime? StartTime { get; set; }
        [DataMember] public DateTime? EndTime { get; set; }
        /// <summary>
        /// Seconds between StartTime and EndTime, as set by CopyScriptRunData; a run from 10:00:00
        /// to 10:00:02.5 gives 2.5.
        /// </summary>
        [DataMember] public double? Duration { get; set; }
        /// <summary>
        /// Starts empty so the MessageText writes below can index it directly; CopyRunDataFrom
        /// still treats a null Result as empty.
        /// </summary>
        [DataMember] public Dictionary<string, string> Result { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Its absence alone decides RunSuccessful.
        /// </summary>
        [DataMember] public SandboxError RunTimePasqlError { get; set; }
        [DataMember] public List<StreamResult> StreamResults { get; set; }
        [DataMember] public string Language { get; set; }
        [DataMember] public string LanguageCulture { get; set; }
        [DataMember] public string GUID { get; set; }
        [DataMember] public bool IsCancellationRequested { get; set; }
        [DataMember] public IDictionary<string, string> ReportingSettings { get; set; }

        /// <summary>
        /// A run succeeded when it left no error.
        /// </summary>
        public bool RunSuccessful => RunTimePasqlError == null;

        /// <summary>
        /// Parameters pass through Functions.GetSafeParameters before reaching the base, and the
        /// analysis type is always Etl with no object counts.
        /// </summary>
        public EtlAnalysis(ICoreInterface contextCore, Translator translator, IDictionary<string, string> parameters = null, string script = null,
            IEnumerable<GenericAnalysis> childAnalyses = null, IDictionary<string, string> reportingSettings = null)
            : base(contextCore, translator, AnalysisType.Etl, null, Functions.GetSafeParameters(parameters), childAnalyses)
        {
            Script = script;
            ReportingSettings = reportingSettings;
        }

        public EtlAnalysis(ICoreInterface core, string scriptText = null, IEnumerable<GenericAnalysis> analyses = null)
            : this(core, Translator.GetDefaultTranslator(), null, scriptText, analyses)
        {
        }

        /// <summary>
        /// The result of a script run through the REST service (api/scripts/runsync): its log, its
        /// message and, for a failed run, its error.
        /// </summary>
        public EtlAnalysis(ICoreInterface core, long scriptId, CoreObject.Script.ScriptResult scriptResult, IDictionary<string, string> parameters)
            : this(core, Translator.GetDefaultTranslator(), parameters, null, scriptResult?.Data?.Cast<GenericAnalysis>().ToList())
        {
            Log = scriptResult?.Log;
            // A null message leaves MessageText out of Result instead of storing null.
            if (scriptResult?.ScriptMessage != null) Result["MessageText"] = scriptResult.ScriptMessage;
            // Only a non-empty Error marks the run as failed; an empty string counts as success.
            if (!string.IsNullOrEmpty(scriptResult?.Error)) RunTimePasqlError = new SandboxError(scriptId, scriptResult);
        }

        public EtlAnalysis(ICoreInterface core, ServiceReference.GenericAnalysis analysis) : base(core, analysis)
        {
            // The cast throws if the service object is not an EtlAnalysis.
            var etl = (ServiceReference.EtlAnalysis)analysis;
            Script = etl.Script;
            StartTime = etl.StartTime;
            EndTime = etl.EndTime;
            Duration = etl.Duration;
            // Copied into a new dictionary so later writes to Result do not reach the service
            // object's map.
            Result = etl.Result != null ? new Dictionary<string, string>(etl.Result) : new Dictionary<string, string>();
            RunTimePasqlError = etl.RunTimePasqlError == null ? null : new SandboxError(null, etl.RunTimePasqlError, null);
            StreamResults = etl.StreamResults?.ToList();
        }

        /// <summary>
        /// A copy sharing the child analyses and stream results of the source.
        /// </summary>
        public EtlAnalysis(ICoreInterface core, EtlAnalysis copyFrom)
            : this(core, copyFrom.Translator, copyFrom.Parameters, copyFrom.Script, copyFrom.ChildAnalyses, copyFrom.ReportingSettings)
        {
            // Runs after the chained constructor, so the run data here overrides anything that
            // constructor set.
            CopyRunDataFrom(copyFrom);
        }

        private void CopyRunDataFrom(EtlAnalysis other)
        {
            Log = other.Log;
            StartTime = other.StartTime;
            EndTime = other.EndTime;
            Duration = other.Duration;
            // A new dictionary, so editing the copy's Result leaves the source's untouched; a null
            // source map becomes empty.
            Result = new Dictionary<string, string>(other.Result ?? new Dictionary<string, string>());
            RunTimePasqlError = other.RunTimePasqlError;
            // The list itself is shared, not copied, so adding to it on one instance shows on the
            // other.
            StreamResults = other.StreamResults;
            Language = other.Language;
            LanguageCulture = other.LanguageCulture;
            GUID = other.GUID;
            IsCancellationRequested = other.IsCancellationRequested;
        }

        /// <summary>
        /// Takes the log, the start time, the error and the message of a finished sandbox run; the run ends now.
        /// </summary>
        public void CopyScriptRunData(SandboxScript script)
        {
            Log = script.Log?.ToString();
            RunTimePasqlError = script.Error;
            IsCancellationRequested = script.IsCancellationRequested;
            if (script.Message != null) Result["MessageText"] = script.Message;
            StartTime = script.StartTime;
            EndTime = DateTime.Now;
            // StartTime comes from the sandbox and EndTime is taken now, so Duration includes any
            // time between the run ending and this call.
            Duration = (EndTime.Value - StartTime.Value).TotalSeconds;
        }

        public override GenericAnalysis MakeShallowCopy()
        {
            // Child analyses are passed as null; everything else the copy keeps comes from
            // ShallowCopyFrom below.
            var result = new EtlAnalysis(Core, Translator, Parameters, Script, null, ReportingSettings);
            result.ShallowCopyFrom(this);
            return result;
        }

        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);
            // The cast throws if other is not an EtlAnalysis; the base part is copied first, then
            // the run data.
            CopyRunDataFrom((EtlAnalysis)other);
        }
    }
}
