using System;
using System.Runtime.Serialization;

namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    /// <summary>
    /// Represents errors that occur during web service client session.
    /// </summary>
    [Serializable]
    public class SelvanoWebServiceException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SelvanoWebServiceException"/> class.
        /// </summary>
        public SelvanoWebServiceException()
        {
            // Every constructor that takes no type sets UnspecifiedError, so ExceptionType is
            // never left at the enum default.
            ExceptionType = WebServiceExceptionType.UnspecifiedError;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SelvanoWebServiceException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">A message that describes the error.</param>
        public SelvanoWebServiceException(string message)
            : base(message)
        {
            ExceptionType = WebServiceExceptionType.UnspecifiedError;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SelvanoWebServiceException"/> class
        /// with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public SelvanoWebServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
            ExceptionType = WebServiceExceptionType.UnspecifiedError;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SelvanoWebServiceException"/> class
        /// with a specified type, a specified error message and a reference to the original exception.
        /// </summary>
        /// <param name="exceptionType">The type of the exception.</param>
        /// <param name="message">The error message.</param>
        /// <param name="originalException">The original exception leading to this one.</param>
        public SelvanoWebServiceException(WebServiceExceptionType exceptionType, string message, Exception originalException)
            : base(message, originalException)
        {
            ExceptionType = exceptionType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SelvanoWebServiceException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"></see> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"></see> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">The info parameter is null.</exception>
        /// <exception cref="T:System.Runtime.Serialization.SerializationException">The class name is null or <see cref="P:System.Exception.HResult"></see> is zero.</exception>
        protected SelvanoWebServiceException(SerializationInfo info, StreamingContext context)
           : base(info, context)
        {
            // Reads the value written by GetObjectData; the "exceptionType" key has to match in
            // both places, or deserialization throws.
            ExceptionType = (WebServiceExceptionType)Enum.ToObject(typeof(WebServiceExceptionType), info.GetInt32("exceptionType"));
        }

        /// <summary>
        /// Gets the type of the exception.
        /// </summary>
        public WebServiceExceptionType ExceptionType { get; private set; }

        /// <summary>
        /// When overridden in a derived class, sets the <see cref="T:System.Runtime.Serialization.SerializationInfo"></see> with information about the exception.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"></see> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"></see> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">The info parameter is a null reference (Nothing in Visual Basic).</exception>
        /// <exception cref="T:System.Security.Permissions.SecurityPermission">
        /// The immediate caller does not have infrastructure permission.
        /// Associated enumeration: <see cref="F:System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter"></see></exception>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored as an int so that the enum value survives serialization across boundaries.
            info.AddValue("exceptionType", (int)ExceptionType);
        }
    }
}
