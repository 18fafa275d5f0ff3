namespace Selvano.Utils;

/// <summary>
///     Exceptions thrown by web methods
/// </summary>
public class WebServiceCoreException
    : Exception
{
    /// <summary>
    ///     The exception type raised on the server side
    /// </summary>
    public string ExceptionType;

    /// <summary>
    ///     Constructor
    /// </summary>
    public WebServiceCoreException(string message, string exceptionType = null)
        : base(message)
    {
        // Null when the server-side type is unknown.
        ExceptionType = exceptionType;
    }
}
