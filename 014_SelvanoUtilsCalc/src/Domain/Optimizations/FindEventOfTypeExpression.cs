/*
 * Replaces first or last over eventsbytype(value), and max or min over
 * eventtimestampsbytype(value), with a single lookup call. The inner call must take one value
 * argument and have no child expressions. A context implementing
 * IFindEventOfTypeCalculationContext gets the argument value and the outer function name. Any
 * other context evaluates the original call.
 */
using Selvano.Utils.Calc.Domain.BuiltIn;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class FindEventOfTypeExpression : OptimizedExpression
    {
        /// <summary>
        /// The inner call's argument value, stored untyped because TryApply does not check its
        /// type.
        /// </summary>
        private readonly object _eventTypeNames;
        /// <summary>
        /// One of "first", "last", "max" or "min", passed to the context so it can tell which
        /// result to produce.
        /// </summary>
        private readonly string _functionName;

        public FindEventOfTypeExpression(LogicalExpression origFuncCall, string functionName, object eventTypeNames) : base(origFuncCall)
        {
            _eventTypeNames = eventTypeNames;
            _functionName = functionName;
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            if (expr is Function firstOrLast &&
                firstOrLast.Expressions.Length == 1 &&
                firstOrLast.Expressions[0] is Function eventsByType &&
                eventsByType.Expressions.Length == 1 &&
                !eventsByType.HasChildExpressions &&
                eventsByType.Expressions[0] is IValueExpression val &&
                !eventsByType.Expressions[0].HasChildExpressions)
            {
                // Outer and inner names must pair up: min(eventsbytype(x)) or
                // first(eventtimestampsbytype(x)) break out and return null.
                switch (firstOrLast.Identifier?.Name)
                {
                    case "last":
                    case "first":
                        if (eventsByType.Identifier?.Name == "eventsbytype")
                        {
                            return new FindEventOfTypeExpression(firstOrLast, firstOrLast.Identifier?.Name, val.Value);
                        }
                        break;
                    case "max":
                    case "min":
                        if (eventsByType.Identifier?.Name == "eventtimestampsbytype")
                        {
                            return new FindEventOfTypeExpression(firstOrLast, firstOrLast.Identifier?.Name, val.Value);
                        }
                        break;
                }
            }

            return null;
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            if (!(visitor.CurrentContext is IFindEventOfTypeCalculationContext finderCalc))
            {
                // The cast holds for nodes built by TryApply, which always passes the outer
                // Function as the original.
                visitor.Visit((Function)Original);
                return true;
            }

            visitor.Result = finderCalc.FindEventOfType(_eventTypeNames, _functionName);
            return true;
        }

        public override LogicalExpression MakeCopy()
        {
            return null;
        }

        /// <summary>
        /// Calculation context type implemented by inherited calculation contexts that can use eventsByType() optimization. This
        /// optimization calls FindEventOfType() function and typically uses the event context's eventsByType() finder function to speed up
        /// the call.
        /// </summary>
        public interface IFindEventOfTypeCalculationContext
        {
            /// <summary>
            /// The returned object becomes the visitor's Result unchanged.
            /// </summary>
            object FindEventOfType(object eventTypeNames, string functionName);
        }
    }
}
