/*
 * Represents a failed calculation as an ErrorContext with the calculation exception code, and Make
 * turns it into an exception through CreateException.
 */
using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     A calculation failed; the inner exception tells where.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class CalculationError : ErrorContext
{
    public CalculationError(string message, Exception innerException)
        : base(message, innerException, null, ExceptionCodes.CalculationException, null)
    {
    }

    public static Exception Make(string message, Exception innerException = null)
    {
        // The same message goes into the error context and to CreateException.
        return CreateException(new CalculationError(message, innerException), message);
    }
}
