/*
 * Defines the error details a service sends to clients as typed WCF faults, plus helpers for
 * reading them. ErrorContext is a data contract that holds a message, context, inner-exception
 * text, extra info, and the stack trace captured where it was built. Each subclass marks one kind
 * of failure, and most offer a static Make that wraps a new instance in FaultException<T> with a
 * reason for the client; callers throw the returned exception.
 * HandleSubclassedFaultExceptionDetail picks out a detail that derives from a chosen type, and
 * ErrorContext's own constructor uses it to carry over the Context of a wrapped fault.
 */
namespace Selvano.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    public static class ExceptionUtils
    {
        /// <summary>
        /// Runs the action on the fault detail of the exception when it is a T (or a subclass of T).
        /// </summary>
        public static void HandleSubclassedFaultExceptionDetail<T>(Exception exception, Action<T> action) where T : ErrorContext
        {
            // Both patterns must match: any exception that is not a fault, including null, and any
            // detail of another type leave the action unrun.
            if (exception is FaultException fault && fault.Detail is T detail)
            {
                action(detail);
            }
        }

        /// <summary>
        /// Text of each error of a SQL exception (number, procedure, line, message); gives the line of
        /// the first error and its message.
        /// </summary>
        public static string GetSqlExceptionContext(Microsoft.Data.SqlClient.SqlException exception, out int lineNumber, out string message)
        {
            lineNumber = exception.LineNumber;
            // When the error collection is empty, the message falls back to the exception's own
            // text, while the returned string is then empty.
            message = exception.Errors.Count > 0 ? exception.Errors[0].Message : exception.Message;
            var context = new System.Text.StringBuilder();
            foreach (Microsoft.Data.SqlClient.SqlError error in exception.Errors)
            {
                context.Append("Error " + error.Number + (string.IsNullOrEmpty(error.Procedure) ? "" : " in " + error.Procedure) + " at line " + error.LineNumber + ": " + error.Message + "\r\n");
            }

            return context.ToString();
        }
    }

    /// <summary>
    /// Base data contract for every fault detail in this file. Its members are serialized to the
    /// client, and all members except Context can only be set by its constructors or UpdateMessage.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class ErrorContext
    {
        public ErrorContext(string message = null, Exception exception = null, string additionalInfo = null)
        {
            // The trace is taken at construction, so it shows where this context was built, which
            // need not be where an exception is later thrown.
            this.ContextStackTrace = Environment.StackTrace;
            this.Message = message;
            this.AdditionalInfo = additionalInfo;
            // With no exception the property ends up as an empty string rather than null, and
            // ToString then leaves out its section.
            this.InnerException = (!string.IsNullOrEmpty(this.InnerException) ? this.InnerException + Environment.NewLine : "") + (exception != null ? exception.ToString() : null);
            // When the wrapped exception is itself a fault whose detail is an ErrorContext or
            // subclass, its Context is copied so the new detail keeps it.
            ExceptionUtils.HandleSubclassedFaultExceptionDetail<ErrorContext>(exception, detail => this.Context = detail.Context);
        }

        /// <summary>
        /// Gives the fault a code for the client and parameters that ToDictionary passes on with it.
        /// </summary>
        public ErrorContext(string message, Exception exception, string additionalInfo, ExceptionCodes exceptionCode, Dictionary<string, object> parameters)
            : this(message, exception, additionalInfo)
        {
            this.ExceptionCode = exceptionCode;
            this.Parameters = parameters;
        }

        /// <summary>
        /// Takes the inner exception as ready-made text. Unlike the Exception-taking constructor it
        /// copies nothing from a fault, and Parameters stays null.
        /// </summary>
        public ErrorContext(string message, string innerException, string context, string additionalInfo, ExceptionCodes exceptionCode)
            : this(message, innerException, context, additionalInfo)
        {
            this.ExceptionCode = exceptionCode;
        }

        public ErrorContext(string message, string innerException, string context, string additionalInfo)
        {
            this.ContextStackTrace = Environment.StackTrace;
            this.Message = message;
            this.AdditionalInfo = additionalInfo;
            this.InnerException = innerException;
            this.Context = context;
        }

        /// <summary>
        /// Copies every member, including the stored stack trace instead of taking a new one. The
        /// Parameters dictionary is shared with the source, not cloned.
        /// </summary>
        public ErrorContext(ErrorContext errorContext)
        {
            this.Message = errorContext.Message;
            this.Context = errorContext.Context;
            this.AdditionalInfo = errorContext.AdditionalInfo;
            this.ContextStackTrace = errorContext.ContextStackTrace;
            this.InnerException = errorContext.InnerException;
            this.ExceptionCode = errorContext.ExceptionCode;
            this.Parameters = errorContext.Parameters;
        }

        [DataMember]
        public ExceptionCodes ExceptionCode { get; private set; }

        [DataMember]
        public Dictionary<string, object> Parameters { get; private set; }

        /// <summary>
        /// The details a client gets with the fault: the message and the parameters.
        /// </summary>
        public virtual Dictionary<string, object> ToDictionary()
        {
            // Parameters are copied after Message, so a parameter keyed "Message" replaces the
            // message in the result; with neither set the dictionary is empty.
            var result = new Dictionary<string, object>();
            if (this.Message != null)
            {
                result["Message"] = this.Message;
            }

            if (this.Parameters != null)
            {
                foreach (var parameter in this.Parameters)
                {
                    result[parameter.Key] = parameter.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps the context in its fault; without a message the context's message is the fault's.
        /// </summary>
        protected static Exception CreateException<T>(T context, string message = null) where T : ErrorContext
        {
            return new FaultException<T>(context, message ?? context.Message);
        }

        [DataMember]
        public string Message { get; private set; }

        [DataMember]
        public string InnerException { get; private set; }

        /// <summary>
        /// Context alone has a public setter, so code may attach it after the object is built, as
        /// the constructor's fault handling does.
        /// </summary>
        [DataMember]
        public string Context { get; set; }

        [DataMember]
        public string AdditionalInfo { get; private set; }

        [DataMember]
        public string ContextStackTrace { get; private set; }

        /// <summary>
        /// ToString, or the message when that fails.
        /// </summary>
        public string SafeToString()
        {
            try
            {
                return this.ToString();
            }
            catch (Exception)
            {
                return this.Message;
            }
        }

        public void UpdateMessage(string message)
        {
            // Changes only the detail: a FaultException already built with the old text keeps its
            // own reason.
            this.Message = message;
        }

        public override string ToString()
        {
            // base.ToString() yields the runtime type name. Each non-empty section follows in a
            // fixed order (message, context, inner exception, additional info, stack trace),
            // wrapped in CRLFs, and empty or null sections are skipped.
            return base.ToString() + (string.IsNullOrEmpty(this.Message) ? "" : "\r\n" + this.Message + "\r\n") + (string.IsNullOrEmpty(this.Context) ? "" : "\r\n" + this.Context + "\r\n") + (string.IsNullOrEmpty(this.InnerException) ? "" : "\r\nInnerException:\r\n" + this.InnerException + "\r\n") + (string.IsNullOrEmpty(this.AdditionalInfo) ? "" : "\r\nAdditionalInfo:\r\n" + this.AdditionalInfo + "\r\n") + (string.IsNullOrEmpty(this.ContextStackTrace) ? "" : "\r\nContext stack trace:\r\n" + this.ContextStackTrace + "\r\n");
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class OperationAborted : ErrorContext
    {
        public static Exception Make()
        {
            // The detail has no message, so ToDictionary returns an empty dictionary and the
            // client sees only the fault reason.
            return new FaultException<OperationAborted>(new OperationAborted(), "The operation was aborted.");
        }

        public static Exception Make(string message, ExceptionCodes exceptionCode = ExceptionCodes.None)
        {
            // The same text becomes both the detail message and the fault reason; the code
            // defaults to None.
            return new FaultException<OperationAborted>(new OperationAborted(message, exceptionCode), message);
        }

        public OperationAborted(string message, ExceptionCodes exceptionCode)
            : base(message, null, null, exceptionCode, null)
        {
        }

        public OperationAborted()
            : base()
        {
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class UnsupportedClientVersion : ErrorContext
    {
        public UnsupportedClientVersion(string message)
            : base(message)
        {
        }

        public static Exception Make(string versionMessage, string clientVersion)
        {
            // The version message serves as both the detail message and the fault reason.
            return new FaultException<UnsupportedClientVersion>(new UnsupportedClientVersion(versionMessage), versionMessage);
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class UnsupportedClientType : ErrorContext
    {
        public static Exception Make(string clientType)
        {
            // The client type appears only in the fault reason; the detail carries no message.
            return new FaultException<UnsupportedClientType>(new UnsupportedClientType(), "Unsupported client type " + clientType + ".");
        }

        public UnsupportedClientType()
            : base()
        {
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class AuthenticationFailed : ErrorContext
    {
        public AuthenticationFailed(string message)
            : base(message)
        {
        }

        public static Exception Make(string message)
        {
            // A null or whitespace message gives the default reason, but the detail keeps the
            // caller's message as given.
            return new FaultException<AuthenticationFailed>(
                                                            new AuthenticationFailed(message),
                                                            string.Format(string.IsNullOrWhiteSpace(message) ? "Authentication failed." : message));
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class InvalidSession : ErrorContext
    {
        public static Exception Make()
        {
            return new FaultException<InvalidSession>(new InvalidSession(), "Invalid session.");
        }

        public InvalidSession()
            : base()
        {
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class SessionExpired : ErrorContext
    {
        public static Exception Make(string userIpAddress)
        {
            // The address goes only into the reason text, not into the detail.
            return new FaultException<SessionExpired>(new SessionExpired(), "Session expired. User IP address: " + userIpAddress);
        }

        public SessionExpired()
            : base()
        {
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class QuotaExceeded : ErrorContext
    {
        /// <summary>
        /// Make has its own text for the seven singular kinds, from Model to
        /// IntegrationTableColumn; the plural, Num and Max kinds get the generic message.
        /// </summary>
        public enum Type
        {
            Model,
            Event,
            CaseAttribute,
            EventAttribute,
            IntegrationTable,
            IntegrationTableRow,
            IntegrationTableColumn,
            Models,
            Events,
            EventAttributes,
            CaseAttributes,
            IntegrationTables,
            NumIntegrationTables,
            NumIntegrationTableColumns,
            NumIntegrationTableRows,
            MaxIntegrationTableColumns,
            MaxIntegrationTableRows
        };

        [DataMember]
        public long MaximumQuota { get; private set; }

        [DataMember]
        public Type QuotaType { get; private set; }

        public QuotaExceeded(Type quotaType, long maximumQuota)
            : base()
        {
            this.MaximumQuota = maximumQuota;
            this.QuotaType = quotaType;
        }

        public static Exception Make(QuotaExceeded.Type quotaType, long maximumComplexity, string messageTemplate = null, long? id = null, string name = null)
        {
            string message;
            if (!string.IsNullOrEmpty(messageTemplate))
            {
                // The template can use only placeholder {0}, which is filled with the enum name,
                // for example "Events"; id and name are not passed, and a {1} makes string.Format
                // throw.
                message = string.Format(messageTemplate, quotaType);
            }
            else
            {
                switch (quotaType)
                {
                    case Type.Model:
                        message = "Maximum amount of new models exceeded the user quota. Please contact SELVANO to upgrade.";
                        break;
                    case Type.Event:
                        // Name and id are inserted as given, so a call without them yields "Model
                        // '' (<id=>)".
                        message = $"Model '{name}' (<id={id}>) has been created by a user with limited data quota. Maximum amount of events exceeded. Please contact SELVANO to upgrade or create a new model.";
                        break;
                    case Type.EventAttribute:
                        message = $"Model '{name}' (<id={id}>) has been created by a user with limited data quota. Maximum amount of event attributes exceeded. Please contact SELVANO to upgrade or create a new model.";
                        break;
                    case Type.CaseAttribute:
                        message = $"Model '{name}' (<id={id}>) has been created by a user with limited data quota. Maximum amount of case attributes exceeded. Please contact SELVANO to upgrade or create a new model.";
                        break;
                    case Type.IntegrationTable:
                        message = "Maximum amount of new data tables exceeded the user quota. Please contact SELVANO to upgrade.";
                        break;
                    case Type.IntegrationTableRow:
                        message = $"Data Table '{name}' (<id={id}>) has been created by a user with limited data quota. Maximum amount of rows exceeded. Please contact SELVANO to upgrade or create a new Data Table.";
                        break;
                    case Type.IntegrationTableColumn:
                        message = $"Data Table '{name}' (<id={id}>) has been created by a user with limited data quota. Maximum amount of columns exceeded. Please contact SELVANO to upgrade or create a new Data Table.";
                        break;
                    // Also covers the plural, Num and Max kinds.
                    default:
                        message = "Maximum amount of data exceeded the user quota. Please contact SELVANO to upgrade.";
                        break;
                }
            }

            return new FaultException<QuotaExceeded>(new QuotaExceeded(quotaType, maximumComplexity), message);
        }

        /// <summary>
        /// Checks one scalar count from a reader against a limit and throws the quota fault when
        /// the count exceeds it.
        /// </summary>
        public static void Test(SqlDataStackReader reader, long? maxValue, Type quotaType, string messageTemplate, bool firstRead = false)
        {
            if (!firstRead)
            {
                // Advancing first lets a caller check several quotas in turn from one batch of
                // result sets, passing firstRead only for the first check.
                reader.NextResult();
            }

            reader.Read();
            object reply = reader.GetValue(0);
            // A null or DBNull value counts as 0.
            long value = reply != null && reply != DBNull.Value ? Convert.ToInt64(reply) : 0;
            // A null limit disables the check. Reaching the limit is allowed: with a limit of 100,
            // a value of 100 passes and 101 throws.
            if (maxValue.HasValue && maxValue < value)
            {
                // No id or name is passed here, so without a template the per-model and per-table
                // messages show them empty.
                throw Make(quotaType, maxValue.Value, messageTemplate);
            }
        }
    }

    /// <summary>
    /// Fault whose detail names an operation for the client to carry out, either an import with
    /// where-clause selections or a web service call.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class ClientSideExecution : ErrorContext
    {
        [DataMember]
        public string OperationId { get; private set; }

        /// <summary>
        /// A separate property from ErrorContext.Parameters, of a different type. ToDictionary
        /// reads the base one, so these entries never appear in its result.
        /// </summary>
        [DataMember]
        public System.Collections.Generic.IDictionary<string, string> Parameters { get; private set; }

        [DataMember]
        public System.Collections.Generic.IList<string> SapWhereClauseSelect { get; private set; }

        [DataMember]
        public ClientSideOperationType OperationType { get; private set; }

        public ClientSideExecution(string operationId, System.Collections.Generic.IList<string> whereClauses, System.Collections.Generic.IDictionary<string, string> parameters = null)
            : base()
        {
            // This constructor always marks the operation as an import; the other constructor
            // leaves SapWhereClauseSelect null.
            this.OperationType = ClientSideOperationType.Import;
            this.OperationId = operationId;
            this.Parameters = Functions.GetSafeParameters(parameters);
            this.SapWhereClauseSelect = whereClauses;
        }

        public ClientSideExecution(string operationId, ClientSideOperationType operationType, System.Collections.Generic.IDictionary<string, string> parameters = null)
            : base()
        {
            this.OperationType = operationType;
            this.OperationId = operationId;
            this.Parameters = Functions.GetSafeParameters(parameters);
        }

        public static Exception MakeImport(string operationId, System.Collections.Generic.IList<string> whereClauses, System.Collections.Generic.IDictionary<string, string> parameters = null)
        {
            return new FaultException<ClientSideExecution>(new ClientSideExecution(operationId, whereClauses, parameters), "Execute import operation in the client side.");
        }

        public static Exception MakeWebSericeCall(string operationId, System.Collections.Generic.IDictionary<string, string> parameters = null)
        {
            return new FaultException<ClientSideExecution>(new ClientSideExecution(operationId, ClientSideOperationType.CallWebService, parameters), "Execute web service call operation in the client side.");
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class DataSourceUnavailable : ErrorContext
    {
        public static Exception Make()
        {
            return new FaultException<DataSourceUnavailable>(new DataSourceUnavailable(), "Data source is unavailable.");
        }

        public DataSourceUnavailable()
            : base()
        {
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class UnauthorizedAccess : ErrorContext
    {
        public UnauthorizedAccess(string message)
            : base(message)
        {
        }

        public static Exception Make(string message = null)
        {
            // With no message, the detail says "Access denied."; the fault reason is that fixed
            // text whatever message is given.
            return new FaultException<UnauthorizedAccess>(new UnauthorizedAccess(message ?? "Access denied."), "Access denied.");
        }

        public static Exception Make(string message, ExceptionCodes exceptionCode)
        {
            // Same as the overload above, and the code is also stored for the client.
            return new FaultException<UnauthorizedAccess>(new UnauthorizedAccess(message ?? "Access denied.", exceptionCode), "Access denied.");
        }

        public UnauthorizedAccess(string message, ExceptionCodes exceptionCode)
            : base(message, null, null, exceptionCode, null)
        {
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class UnsupportedClientOperation : ErrorContext
    {
        public UnsupportedClientOperation(string message)
            : base(message)
        {
        }

        public static Exception Make(string message, string reason = "Unsupported operation.")
        {
            // The message goes into the detail and the reason into the fault, with a generic
            // reason as the default.
            return new FaultException<UnsupportedClientOperation>(new UnsupportedClientOperation(message), reason);
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class UserInputErrorOperation : ErrorContext
    {
        public UserInputErrorOperation(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// Returns the typed fault, so callers can reach its Detail without a cast.
        /// </summary>
        public static FaultException<UserInputErrorOperation> Make(string message, string reason = "User input error operation.", Exception exception = null)
        {
            return new FaultException<UserInputErrorOperation>(new UserInputErrorOperation(message, exception), reason);
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class PasqlError : ErrorContext
    {
        public PasqlError(string message, Exception exception, string additionalInfo)
            : base(message, exception, additionalInfo)
        {
        }

        public static FaultException<PasqlError> Make(string message, string reason = "Pasql error.", Exception exception = null, string additionalInfo = null)
        {
            // The exception's text is stored in InnerException and additionalInfo in
            // AdditionalInfo; the reason defaults to a generic text.
            return new FaultException<PasqlError>(new PasqlError(message, exception, additionalInfo), reason);
        }
    }

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class DatabaseLimitsExceeded : ErrorContext
    {
        public static Exception Make()
        {
            // The detail has no message, so the client sees only the fixed reason.
            return new FaultException<DatabaseLimitsExceeded>(new DatabaseLimitsExceeded(), "Database Limits Exceeded");
        }

        public DatabaseLimitsExceeded()
            : base()
        {
        }
    }
}
