/*
 * Builds the exception for a failed expression-language function, recording the function name and
 * error type together with the caller's parameters.
 */
using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     An expression language function failed; the error type and parameters tell how.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class ExceptionLanguageFunctionError : ErrorContext
{
    public ExceptionLanguageFunctionError(string message, Exception innerException, Dictionary<string, object> parameters)
        : base(message, innerException, null, ExceptionCodes.CalculationException, parameters)
    {
    }

    public static Exception Make(string functionName, string errorType, Dictionary<string, object> parameters = null,
        Exception innerException = null)
    {
        // The caller's dictionary is copied and left unchanged; any entry of its own named
        // FunctionName or ErrorType is overwritten.
        var data = parameters != null ? new Dictionary<string, object>(parameters) : new Dictionary<string, object>();
        data["FunctionName"] = functionName;
        data["ErrorType"] = errorType;
        // For example, "Left" and "InvalidArgument" give: Function 'Left' failed: InvalidArgument.
        var message = $"Function '{functionName}' failed: {errorType}";
        return CreateException(new ExceptionLanguageFunctionError(message, innerException, data), message);
    }
}
