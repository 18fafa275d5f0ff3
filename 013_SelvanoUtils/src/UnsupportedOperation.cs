using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     The operation can't be done as asked; the message tells why.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class UnsupportedOperation : ErrorContext
{
    public UnsupportedOperation(string message, Exception innerException, ExceptionCodes exceptionCode,
        Dictionary<string, object> parameters) : base(message, innerException, null, exceptionCode, parameters)
    {
    }

    /// <summary>
    /// The thrown message is the reason; the given message stays in the context.
    /// </summary>
    public static Exception Make(string message, string reason = "Unsupported operation.",
        ExceptionCodes exceptionCode = ExceptionCodes.None, Exception innerException = null,
        Dictionary<string, object> parameters = null)
    {
        return CreateException(new UnsupportedOperation(message, innerException, exceptionCode, parameters), reason);
    }

    public static Exception Make(string message, ExceptionCodes exceptionCode)
    {
        return Make(message, "Unsupported operation.", exceptionCode);
    }
}
