/*
 * Serializable error record for sandboxed script runs: an ErrorContext plus the script id, an ETL
 * stack trace and SQL error details. Constructors build it from raw strings, copy another
 * SandboxError or a ServiceSandboxError member by member, or wrap a script result's error text.
 * ToString adds the SQL and ETL sections only when they are non-empty, while SafeToString uses
 * only the ErrorContext.
 */
using System;
using System.Runtime.Serialization;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc;
using Selvano.Utils.Integration;

using System.Xml.Serialization;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Sql;
using System.Data.Common;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.SandboxScripting
{
    [DataContract (Namespace = "http://www.selvano.com/ns/")]
    public class SandboxError
    {

        [DataMember ]
        public ErrorContext ErrorContext { get; set; }        
        [DataMember ]
        public long? ScriptId { get; set; }        
        [DataMember ]
        public string EtlStackTrace { get; set; }
        [DataMember]
        public string SqlErrorDetails { get; set; }
        /// <summary>
        /// The optional ETL stack trace and SQL details default to null, which leaves their
        /// sections out of ToString.
        /// </summary>
        public SandboxError(string message, long? scriptId, string innerException, string context, string additionalInfo, string etlStackTrace = null, string sqlErrorDetails = null, ExceptionCodes exceptionCode = 0)
        {
            ErrorContext = new ErrorContext(message, innerException, context, additionalInfo, exceptionCode);
            ScriptId = scriptId;
            EtlStackTrace = etlStackTrace;
            SqlErrorDetails = sqlErrorDetails;

        }
        public SandboxError(SandboxError sandboxError)
        {
            ErrorContext = sandboxError.ErrorContext;
            ScriptId = sandboxError.ScriptId;
            EtlStackTrace = sandboxError.EtlStackTrace;
            SqlErrorDetails = sandboxError.SqlErrorDetails;
        }
        public SandboxError(ServiceSandboxError sandboxError)
        {
            ErrorContext = sandboxError.ErrorContext;
            ScriptId = sandboxError.ScriptId;
            EtlStackTrace = sandboxError.EtlStackTrace;
            SqlErrorDetails = sandboxError.SqlErrorDetails;
        }
        /// <summary>
        /// SqlErrorDetails stays null, so ToString omits the SQL section.
        /// </summary>
        public SandboxError(long? scriptId, ErrorContext errorContext, string etlStackTrace)
        {
            ErrorContext = errorContext;
            ScriptId = scriptId;
            EtlStackTrace = etlStackTrace;
        }
        /// <summary>
        /// The result's error text is stored both in the ErrorContext, as its third argument, and
        /// in SqlErrorDetails.
        /// </summary>
        public SandboxError(long scriptId, CoreObject.Script.ScriptResult result)
        {
            ErrorContext = new ErrorContext(null, null, result.Error);
            ScriptId = scriptId;
            EtlStackTrace = null;
            SqlErrorDetails = result.Error;
        }
        /// <summary>
        /// Example: with SqlErrorDetails "x" and no stack trace, the result is the ErrorContext
        /// text, a newline, "SQL error details:x" and a newline.
        /// </summary>
        public override string ToString()
        {
            return $"{ErrorContext}" +
                (string.IsNullOrEmpty(SqlErrorDetails) ? "" : $"{Environment.NewLine}SQL error details:{SqlErrorDetails}{Environment.NewLine}") +
                (string.IsNullOrEmpty(EtlStackTrace) ? "" : $"{Environment.NewLine}Etl stack trace:{Environment.NewLine}{EtlStackTrace}{Environment.NewLine}");
        }

        /// <summary>
        /// Leaves out the SQL details and the stack trace and relies on the ErrorContext's own
        /// SafeToString.
        /// </summary>
        public string SafeToString()
        {
            return ErrorContext.SafeToString();
        }
    }
}
