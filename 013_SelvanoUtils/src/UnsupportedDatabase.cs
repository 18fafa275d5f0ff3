/*
 * Error detail for an unsupported database, built with the code ExceptionCodes.None.
 */
using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     Unsupported database encountered
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class UnsupportedDatabase : ErrorContext
{
    public UnsupportedDatabase(string message) : base(message, null, null, ExceptionCodes.None,
        null)
    {
    }

    public static Exception Make(string message)
    {
        // The exception text is fixed, while the caller's message stays in the detail.
        return CreateException(
            new UnsupportedDatabase(message), "Unsupported database.");
    }
}
