namespace Selvano.Utils;

/// <summary>
/// A GenericCalculationException is expected to be thrown by the Calculation Engine when a calculation cannot be finished properly.
/// </summary>
public class GenericCalculationException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GenericCalculationException"/> class.
    /// </summary>
    public GenericCalculationException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GenericCalculationException"/> class.
    ///
    /// </summary>
    /// <param name="message"></param>
    public GenericCalculationException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GenericCalculationException"/> class.
    ///
    /// </summary>
    /// <param name="ex"></param>
    public GenericCalculationException(Exception ex)
        : base(ex.Message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GenericCalculationException"/> class.
    ///
    /// </summary>
    /// <param name="message"></param>
    public GenericCalculationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
