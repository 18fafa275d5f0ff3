using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     An exception that may be thrown by the MeaInterface.
///     Should be used to wrap exceptions of JCap client.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class MeaInterfaceError : ErrorContext
{
    /// <summary>
    /// A null message is replaced with a default text, and the code is always ErrorInMeaInterface.
    /// </summary>
    public MeaInterfaceError(string message, Exception innerException) : base(
        message ?? "Error while performing SELVANO MEA operation", innerException, null,
        ExceptionCodes.ErrorInMeaInterface, null)
    {
    }

    public static Exception Make(string message, Exception innerException = null)
    {
        // Passes a null exception message, so the message shown comes from CreateException and the
        // context.
        return CreateException(new MeaInterfaceError(message, innerException), null);
    }
}
