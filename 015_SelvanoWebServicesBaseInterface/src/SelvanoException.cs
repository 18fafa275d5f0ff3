using System.Runtime.Serialization;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// Fault detail of every operation of <see cref="IService"/>. The fault's reason carries the
    /// message; the severity tells the client whether the user or the server is to blame.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class SelvanoException
    {
        [DataMember]
        public ExceptionSeverity Severity { get; set; }
    }

    /// <summary>
    /// How bad a <see cref="SelvanoException"/> is.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public enum ExceptionSeverity
    {
        [EnumMember]
        Warning,
        [EnumMember]
        UserError
    }
}
