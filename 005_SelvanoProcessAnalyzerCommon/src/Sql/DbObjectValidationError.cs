using System;
using System.Runtime.Serialization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Sql
{
    /// <summary>
    /// An entity failed its validation (PaContext.Validate) before it was saved; the message is the
    /// validation attribute's (for LimitedLengthString a JSON object naming the property).
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    public class DbObjectValidationError : ErrorContext
    {
        [DataMember]
        public string ObjectType { get; private set; }

        public DbObjectValidationError(string message, string objectType)
            : base(message)
        {
            ObjectType = objectType;
        }

        public static Exception Make(object dbObject, string message)
        {
            return new FaultException<DbObjectValidationError>(new DbObjectValidationError(message, dbObject?.GetType().Name), message);
        }
    }
}
