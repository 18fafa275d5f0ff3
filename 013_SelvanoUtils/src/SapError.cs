using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     An error from the SAP connector; additionalInfo tells how to fix the setup.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class SapError : ErrorContext
{
    public SapError(string message, Exception innerException, string additionalInfo)
        : base(message, innerException, additionalInfo, ExceptionCodes.ExternalException, null)
    {
    }

    public static Exception Make(string message, string reason = "SAP error.", Exception innerException = null,
        string additionalInfo = null)
    {
        return CreateException(new SapError(message, innerException, additionalInfo), reason);
    }
}
