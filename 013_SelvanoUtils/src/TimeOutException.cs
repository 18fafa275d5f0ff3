using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     The operation did not finish in the time given; it goes on and can be polled by its id.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class TimeOutException : ErrorContext
{
    public TimeOutException(string operationId, ExceptionCodes exceptionCode, string message)
        : base(message, null, null, exceptionCode, null)
    {
        OperationId = operationId;
    }

    [DataMember] public string OperationId { get; private set; }

    public static Exception Make(string operationId, ExceptionCodes exceptionCode = ExceptionCodes.None,
        string message = null)
    {
        var msg = message ?? "Operation timed out. Operation id: " + operationId;
        return CreateException(new TimeOutException(operationId, exceptionCode, msg), msg);
    }

    public override Dictionary<string, object> ToDictionary()
    {
        var dict = base.ToDictionary();
        dict["OperationId"] = OperationId;
        return dict;
    }
}
