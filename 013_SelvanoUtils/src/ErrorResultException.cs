using System.Net;

namespace Selvano.Utils;

/// <summary>
///     Result exception
/// </summary>
public class ErrorResultException : Exception
{
    public HttpStatusCode StatusCode;

    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="statusCode"></param>
    /// <param name="reasonPhrase"></param>
    public ErrorResultException(HttpStatusCode statusCode, string reasonPhrase = null) : base(reasonPhrase)
    {
        StatusCode = statusCode;
    }
}
