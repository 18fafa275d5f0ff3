/*
 * Exposes a caught exception, held as the context's root object, to expressions through named
 * properties registered with the shared FunctionLibrary under this context type. Each property
 * lambda casts the root through GetExceptionWrapper and reads one member of the wrapper. The
 * source position and evaluation-trail properties apply only when the wrapped exception is a
 * CalculationException; otherwise they yield null or an empty string.
 */
using System;
using System.Text;

namespace Selvano.Utils.Calc.Context
{
    public class ExceptionCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            FunctionLibrary.Instance.RegisterProperties<ExceptionCalculationContext>(
                Property("Message", context => GetExceptionWrapper(context).ExceptionMessage),
                Property("Type", context => GetExceptionWrapper(context).ExceptionType),
                Property("Details", context => GetExceptionWrapper(context).Details),
                Property("InnerExceptions", context => GetExceptionWrapper(context).InnerExceptions),
                Property("ExceptionCode", context => GetExceptionWrapper(context).ExceptionCode.ToString()),
                Property("ThrownObject", context => GetExceptionWrapper(context).ThrownObject),
                Property("TimeStamp", context => GetExceptionWrapper(context).Timestamp),
                Property("SourceLine", context => GetExceptionWrapper(context).Exception is CalculationException ce ? (long?)ce.SourceLine : null),
                Property("SourceColumn", context => GetExceptionWrapper(context).Exception is CalculationException ce ? (long?)ce.SourceColumn : null),
                Property("Context", context =>
                {
                    // A non-calculation exception has no evaluation trail, so Context returns an
                    // empty string rather than null.
                    if (!(GetExceptionWrapper(context).Exception is CalculationException ce))
                    {
                        return "";
                    }
                    var sb = new StringBuilder();
                    // Each trail entry becomes its own line, so an entry "X" followed by "Y" gives
                    // "While evaluating X" and "While evaluating Y", each ending in a newline.
                    ce.Context.Each(line => sb.AppendLine($"While evaluating {line}"));
                    return sb.ToString();
                })
            );
        }
        public ExceptionCalculationContext(BaseContext parent) : base(parent) { }

        public static BaseContext Create(BaseContext parent) => new ExceptionCalculationContext(parent);

        /// <summary>
        /// The cast throws InvalidCastException if the root is not an ExceptionWrapper, and every
        /// property above depends on it.
        /// </summary>
        internal static ExceptionWrapper GetExceptionWrapper(BaseContext context) => (ExceptionWrapper)context.Root;
    }
}
