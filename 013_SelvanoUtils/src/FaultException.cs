using Newtonsoft.Json;

namespace Selvano.Utils;

/// <summary>
/// Exception wrapping an ErrorDetail fault
/// </summary>
/// <seealso cref="System.Exception" />
[Serializable]
public abstract class FaultException : Exception
{
    /// <summary>
    /// Detail keeps the untyped context so callers can read it without knowing T.
    /// </summary>
    protected FaultException(ErrorContext detail, string message)
        : base(message)
    {
        Detail = detail;
    }

    public ErrorContext Detail { get; }
}

[Serializable]
public class FaultException<T> : FaultException where T : ErrorContext
{
    public FaultException(T detail, string message)
        : base(detail, message)
    {
        ErrorContext = detail;
    }

    /// <summary>
    /// Excluded from Json.NET output so the context is not written twice alongside Detail.
    /// </summary>
    [JsonIgnore] public T ErrorContext { get; }

    /// <summary>
    /// The detail as its own type, as callers of a typed fault read it.
    /// </summary>
    [JsonIgnore] public new T Detail => ErrorContext;
}
