/*
 * Turns an exception into a JSON-friendly wrapper and rebuilds exceptions from such JSON.
 * Initialize stores the exception, wraps inner exceptions recursively through
 * CreateForInnerException and gathers detail entries. The other public properties are computed
 * from the stored exception each time they are read, so Initialize must run before any of them is
 * accessed. ConvertJsonToException goes the other way: it reads ExceptionType, the message and
 * ExceptionCode, picks a matching exception to build, and recurses through
 * ParseAggregationException for aggregates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Selvano.Utils.Calc;

using Selvano.Utils.Properties;

namespace Selvano.Utils
{
    public class ExceptionWrapper
    {
        /// <summary>
        /// For ErrorResultException this is the status code as text, for FaultException the short
        /// type name of its Detail, and otherwise the full type name, such as
        /// "System.FormatException", which is a string the switch in ConvertJsonToException
        /// matches.
        /// </summary>
        public string ExceptionType {
            get
            {
                if (Exception is ErrorResultException)
                    return ((ErrorResultException) Exception).StatusCode.ToString();
                if(Exception is FaultException)
                    return ((FaultException) Exception).Detail.GetType().Name;

                return Exception.GetType().FullName;
            }
        }
        Dictionary<string, object> _details;
        public Dictionary<string, object> Details
        {
            get
            {
                // A fault builds a new dictionary from _details plus the fault detail's entries,
                // so callers never get _details itself in this case.
                if (Exception is FaultException)
                {
                    var all = _details != null ? new Dictionary<string, object>(_details) : new Dictionary<string, object>();
                    all.AddRange(((FaultException)Exception).Detail.ToDictionary());
                    return all;
                }

                // Null when Initialize found no details.
                return _details;
            }
        }
        
        public string ExceptionMessage => Exception.Message;
        /// <summary>
        /// Evaluated on every read in round-trip "O" format, so it records when the wrapper is
        /// serialized, not when the exception was thrown.
        /// </summary>
        public string Timestamp => $"{DateTime.Now:O}";

        /// <summary>
        /// Returns null unless the IncludeExceptionDetailsInErrors setting is on.
        /// </summary>
        public string StackTrace => !Settings.Default.IncludeExceptionDetailsInErrors ? null : Exception.StackTrace;

        /// <summary>
        /// Gated by the same setting as StackTrace.
        /// </summary>
        public string ExceptionString => Settings.Default.IncludeExceptionDetailsInErrors ? Exception.ToString() : null;

        public object ThrownObject { get; set; }

        /// <summary>
        /// Left null when there is no inner exception, or when an aggregate has an empty list.
        /// </summary>
        public List<ExceptionWrapper> InnerExceptions;
        public int? ExceptionCode
        {
            get
            {
                // ExceptionCodes.None maps to null, so only a real code appears in the output.
                var code = ExceptionCodes.None;
                if (Exception is CalculationException)
                    code = ((CalculationException)Exception).ExceptionCode;
                else if (Exception is FaultException)
                    code = ((FaultException)Exception).Detail.ExceptionCode;
                return code != ExceptionCodes.None ? (int?)(int)code : null;
            }
        }

        /// <summary>
        /// The raw exception is left out of JSON; only the computed properties above describe it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Exception Exception;

        /// <summary>
        /// An aggregate gets one wrapper per inner exception. A UserCalculationException stores its
        /// UserException in ThrownObject and has its InnerException left unwrapped. Any other
        /// exception wraps its single InnerException. Recursion follows the whole inner chain.
        /// </summary>
        public void Initialize(Exception exception)
        {
            Exception = exception;
            if (exception is AggregateException aggregate)
                InnerExceptions = aggregate.InnerExceptions.Any()
                    ? aggregate.InnerExceptions.Select(CreateForInnerException).ToList()
                    : null;
            else if (exception is UserCalculationException)
            {
                var uce = (UserCalculationException)exception;
                ThrownObject = uce.UserException;
            }
            else
                InnerExceptions = exception.InnerException == null
                    ? null
                    : new List<ExceptionWrapper> {CreateForInnerException(exception.InnerException)};

            // Details from IExceptionWithDetails are taken first, and the fault detail's entries
            // are added to them after that.
            if (exception is IExceptionWithDetails detailsEx)
                _details = detailsEx.GetDetails();

            if (Exception is FaultException fex)
            {
                if (_details == null) _details = new Dictionary<string, object>();
                _details.AddRange(fex.Detail.ToDictionary());
            }
                
        }

        /// <summary>
        /// Virtual, so a subclass can make inner exceptions use its own wrapper type.
        /// </summary>
        protected virtual ExceptionWrapper CreateForInnerException(Exception exception)
        {
            var ex = new ExceptionWrapper();
            ex.Initialize(exception);
            return ex;
        }

        /// <summary>
        /// Falls back to a plain CalculationError when InnerExceptions is missing, is not an array,
        /// is empty, or has a first element that is not an object. Each element is then converted
        /// with its type and message discarded.
        /// </summary>
        private static Exception ParseAggregationException(JObject exception, string message)
        {
            var v = exception["InnerExceptions"];
            if (v == null || v.Type != JTokenType.Array)
                return CalculationError.Make(message);
            var arr = (JArray)v;
            if (arr.Count <= 0)
                return CalculationError.Make(message);
            var builder = arr.First();
            if (builder == null || builder.Type != JTokenType.Object)
                return CalculationError.Make(message);
            return new AggregateException(arr.Select(ex => ConvertJsonToException(ex, out var _, out var _)).ToList());
        }

        /// <summary>
        /// Because the parameter is dynamic, member names are resolved at runtime, so a missing
        /// field reads as null rather than failing to compile.
        /// </summary>
        public static Exception ConvertJsonToException(dynamic exception, out string exceptionType, out string message) //convert json to exception and set exceptionType and message
        {
            if (exception == null)
            {
                exceptionType = null;
                message = null;
                return null;
            }

            message = exception.Message;
            // ExceptionMessage is the name ExceptionWrapper serializes, so wrapper JSON without
            // Message still yields its text.
            if (string.IsNullOrEmpty(message))
                message = exception.ExceptionMessage;

            exceptionType = exception.ExceptionType;

            // A missing ExceptionCode becomes None.
            ExceptionCodes code = exception.ExceptionCode != null ? (ExceptionCodes)exception.ExceptionCode : ExceptionCodes.None;
            switch (exceptionType)
            {
                case "TimeOutException":
                    // The operation id comes from the Details object, which must be present for
                    // this case.
                    return TimeOutException.Make((string)exception.Details.OperationId, code, message);
                case "UnauthorizedAccess":
                    return UnauthorizedAccess.Make(message);
                case "UnsupportedOperation":
                    string msg = exception.Details?.Message;
                    // A message inside Details is used first, with the top-level message as the
                    // fallback.
                    return UnsupportedOperation.Make(string.IsNullOrEmpty(msg) ? message : msg);
                case "UserInputErrorOperation":
                    return UserInputErrorOperation.Make(message);
                case "OperationAborted":
                    // The incoming message and code are replaced by a fixed text and
                    // ExceptionCodes.Abort.
                    return OperationAborted.Make("Operation was cancelled by a user.", ExceptionCodes.Abort);
                case "CalculationError":
                    return CalculationError.Make(message);
                case "Newtonsoft.Json.JsonSerializationException":
                    return new Newtonsoft.Json.JsonSerializationException(message);
                case "System.ApplicationException":
                    return new ApplicationException(message);
                case "System.FormatException":
                    return new FormatException(message);
                case "System.AggregateException":
                    return ParseAggregationException(exception, message);
                case "Selvano.Utils.WrappedException":
                    return new WrappedException((JObject)exception);
                default:

                    // The calculation exception types rebuild themselves from the full JSON
                    // object.
                    if (exceptionType == "Selvano.Utils.Calc.CalculationException")
                    {
                        return new CalculationException((JObject)exception);
                    }
                    if (exceptionType == "Selvano.Utils.Calc.ParseException")
                    {
                        return new ParseException((JObject)exception);
                    }
                    if (exceptionType == "Selvano.Utils.Calc.FilesystemAccessException")
                    {
                        return new FilesystemAccessException((JObject)exception);
                    }
                    if (exceptionType == "Selvano.Utils.Calc.DivideByZeroException")
                    {
                        return new Calc.DivideByZeroException((JObject)exception);
                    }
                    if (exceptionType == "Selvano.Utils.Calc.InvalidArithmeticOperationException")
                    {
                        return new InvalidArithmeticOperationException((JObject)exception);
                    }
                    if (exceptionType == "Selvano.Utils.Calc.AccessOcelModelException")
                    {
                        return new AccessOcelModelException((JObject)exception);
                    }
                    // Both "Forbidden" and "NotFound" produce UnauthorizedAccess.
                    if (exceptionType == "Forbidden")
                    {
                        return UnauthorizedAccess.Make(message);
                    }
                    if (exceptionType == "NotFound")
                    {
                        return UnauthorizedAccess.Make(message);
                    }
                    if (exceptionType == "Microsoft.Data.SqlClient.SqlException")
                    {
                        // The SQL exception is not rebuilt; its type name is prefixed to the
                        // message inside a WebServiceCoreException.
                        return new WebServiceCoreException($"Microsoft.Data.SqlClient.SqlException: {message}", "Microsoft.Data.SqlClient.SqlException");
                    }
                    // An unknown type is returned, not thrown, as NotImplementedException carrying
                    // the type, message and code.
                    return new NotImplementedException($"JSON to Exception conversion missing for '{exceptionType}'. Message: {message} Code: {code}");
            }
        }

        /// <summary>
        /// Serializes through Calc.Functions.ToJson, so the result is the same JSON that
        /// ConvertJsonToException reads.
        /// </summary>
        public override string ToString()
        {
            return Calc.Functions.ToJson(this);
        }

    }

}
