/*
 * Exposes a script run log as a dictionary. The run result is stored as the name of its enum value
 * and parsed back on each read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Script;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class ScriptRunLog : Dictionary<string, object>
    {
        public string Log { get => Convert.ToString(this["log"], CultureInfo.InvariantCulture); set => this["log"] = value; }
        /// <summary>
        /// Enum.Parse throws when the stored text is not a RunResult name.
        /// </summary>
        public RunResult RunResult { get => (RunResult)Enum.Parse(typeof(RunResult), Convert.ToString(this["runResult"], CultureInfo.InvariantCulture) ?? "<unknown>"); set => this["runResult"] = value.ToString(); }
        public string AdditionalInformation { get => Convert.ToString(this["additionalInformation"], CultureInfo.InvariantCulture); set => this["additionalInformation"] = value; }
        public Int64 OperationId { get => Convert.ToInt64(this["operationId"]); set => this["operationId"] = value; }

        public ScriptRunLog() { }
        public ScriptRunLog(Common.CoreObject.Script.ScriptRunLog scriptRunLog) {
            this["log"] = scriptRunLog.Log;
            // Any exception text marks the run as Error, even if the run was also aborted.
            // Otherwise Aborted takes precedence over Success.
            this["runResult"] = (string.IsNullOrEmpty(scriptRunLog.Exceptions) ? (scriptRunLog.Aborted ? RunResult.Aborted : RunResult.Success) : RunResult.Error).ToString();
            this["additionalInformation"] = scriptRunLog.AdditionalInformation;
            this["operationId"] = scriptRunLog.OperationId;
        }
    }
}
