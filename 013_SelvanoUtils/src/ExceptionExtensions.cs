/*
 * Formats an exception as error text, giving full details only when the
 * IncludeExceptionDetailsInErrors setting allows them.
 */
using Selvano.Utils.Properties;

// ReSharper disable once CheckNamespace
namespace Selvano.Utils;

public static class ExceptionExtensions
{
    public static string ToSafeString(this Exception exception)
    {
        if (exception == null) return string.Empty;

        // Without that setting, the text holds only the type and the message, with no stack trace.
        if (!Settings.Default.IncludeExceptionDetailsInErrors)
            return $"{exception.GetType()}: {exception.Message}";

        return exception.ToString();
    }
}
