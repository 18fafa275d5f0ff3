/*
 * A dictionary-based record of one script run. It holds the log, the run result stored as its enum
 * name, additional information and an operation id. When built from the core run log, any
 * exception text turns the result from Success into Warnings; the exception text itself is not
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CoreScript = Selvano.ProcessAnalyzer.Common.CoreObject.Script;

namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class ScriptRunLog : Dictionary<string, object>
    {
        public string Log
        {
            get { return Convert.ToString(this["log"], CultureInfo.InvariantCulture); }
            set { this["log"] = value; }
        }

        public CoreScript.RunResult RunResult
        {
            // The result is stored as a string so it serializes as a name, and it is parsed back
            // into the enum on each get.
            get { return (CoreScript.RunResult) Enum.Parse(typeof (CoreScript.RunResult), Convert.ToString(this["runResult"], CultureInfo.InvariantCulture) ?? "<unknown>"); }
            set { this["runResult"] = value.ToString(); }
        }

        public string AdditionalInformation
        {
            get { return Convert.ToString(this["additionalInformation"], CultureInfo.InvariantCulture); }
            set { this["additionalInformation"] = value; }
        }

        public long OperationId
        {
            get { return Convert.ToInt64(this["operationId"]); }
            set { this["operationId"] = value; }
        }

        public ScriptRunLog()
        {
        }

        public ScriptRunLog(CoreScript.ScriptRunLog scriptRunLog)
        {
            this["log"] = scriptRunLog.Log;
            // This constructor only produces Success or Warnings. Null or empty Exceptions give
            // Success, and any text gives Warnings.
            this["runResult"] = string.IsNullOrEmpty(scriptRunLog.Exceptions) ? CoreScript.RunResult.Success.ToString() : CoreScript.RunResult.Warnings.ToString();
            this["additionalInformation"] = scriptRunLog.AdditionalInformation;
            this["operationId"] = scriptRunLog.OperationId;
        }
    }
}
