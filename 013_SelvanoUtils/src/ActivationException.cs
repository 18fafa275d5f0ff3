namespace Selvano.Utils;

/// <summary>
///     Thrown when a subscription has failed activation
/// </summary>
[Serializable]
public class ActivationException : ApplicationException
{
    public ActivationException(string message) : base(message)
    {
    }

    /// <summary>
    /// Never returns: it throws, so the return type only allows use in expression position.
    /// </summary>
    public static ActivationException Make(string message)
    {
        throw new ActivationException(message);
    }
}
