using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     The database user may not change the schema that an operation needs to change.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class InsufficientPrivilegesToOperateOnDatabaseSchema : ErrorContext
{
    public InsufficientPrivilegesToOperateOnDatabaseSchema(string message, Exception innerException)
        : base(message, innerException, null, ExceptionCodes.Unauthorized, null)
    {
    }
}
