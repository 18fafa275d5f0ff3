using System.Text;
using Newtonsoft.Json.Linq;

namespace Selvano.Utils;

/// <summary>
///     WrappedExceptions are wrappers of some other exceptions received from the WebService.
///     Each wrapper is based on a JSON structure at the end of which the original exception is located.
///     The exception can or cannot be known in this WebService and perhaps can even not be reconstructed
///     using only the information of the JSON.
///     To extract any other original exceptions, one need to traverse through the inner exceptions
///     in this object.
/// </summary>
public class WrappedException : Exception
{
    private readonly string? _innerExceptionMessage;

    private readonly string? _innerExceptionType;
    public ErrorCode MaximumSeverity;

    /// <summary>
    ///     Constructor wrapping an existing exception
    /// </summary>
    /// <param name="innerException">The wrappee.</param>
    /// <param name="maximumSeverity">The maximum severity.</param>
    public WrappedException(Exception innerException, ErrorCode maximumSeverity = ErrorCode.Warning)
        : base(innerException.Message, innerException)
    {
        // Only this constructor sets MaximumSeverity; the JSON constructor leaves the default
        // ErrorCode value.
        MaximumSeverity = maximumSeverity;
    }

    /// <summary>
    ///     Constructor wrapping an exception described by a JSON structure
    /// </summary>
    /// <param name="json">The JSON structure.</param>
    public WrappedException(JObject json)
        : base((string)json["ExceptionMessage"]! ?? "")
    {
        // Only the first entry of InnerExceptions is kept; the cast throws if the key is absent or
        // not an array, and indexing fails on an empty array.
        var innerException = ((JArray)json["InnerExceptions"]!)[0];
        _innerExceptionMessage = (string)innerException["ExceptionMessage"]!;
        _innerExceptionType = (string)innerException["ExceptionType"]!;
    }

    public override string ToString()
    {
        // A wrapped live exception is formatted under the detail setting; the JSON form has no
        // InnerException, so it falls through to the stored type and message.
        if (InnerException != null) return InnerException.ToSafeString();

        var sb = new StringBuilder();
        sb.AppendLine($"Exception type: {_innerExceptionType}");
        sb.AppendLine($"Message: {_innerExceptionMessage}");
        return sb.ToString();
    }
}
