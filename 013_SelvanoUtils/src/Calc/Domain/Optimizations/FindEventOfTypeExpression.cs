/*
 * Replaces first/last over eventsbytype(x) and min/max over eventtimestampsbytype(x) with a node
 * that lets the calculation context find the event or timestamp in one call. TryApply keeps the
 * outer function name and the raw value of x. Evaluate passes both to a context implementing
 * IFindEventOfTypeCalculationContext, and with any other context it evaluates the original nested
 * call.
 */
using System.Runtime.CompilerServices;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain.Optimizations;
using Selvano.Utils;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public class FindEventOfTypeExpression : OptimizedExpression
{
    public interface IFindEventOfTypeCalculationContext
    {
        /// <summary>
        /// As built by TryApply, eventTypeNames is the raw value of the inner argument and
        /// functionName is "first", "last", "min" or "max".
        /// </summary>
        object FindEventOfType(object eventTypeNames, string functionName);
    }
    readonly object _eventTypeNames;
    readonly string _functionName;

    public FindEventOfTypeExpression(FindEventOfTypeExpression copyFrom) : base(copyFrom)
    {
        _eventTypeNames = copyFrom._eventTypeNames;
        _functionName = copyFrom._functionName;
    }

    public FindEventOfTypeExpression(LogicalExpression origFuncCall, string functionName, object eventTypeNames) : base(origFuncCall)
    {
        _eventTypeNames = eventTypeNames;
        _functionName = functionName;
    }

    public static LogicalExpression TryApply(LogicalExpression expr)
    {

        if (expr is Function fun1 && fun1.Expressions.Length == 1 && !fun1.HasChildExpressions)
        {
            if (fun1.Expressions[0] is Function fun2 && fun2.Expressions.Length == 1 && !fun2.HasChildExpressions)
            {
                // The inner argument must be a plain value with no child expressions. Each when
                // clause pairs the outer names with the one inner function they may wrap, so
                // max(eventsbytype(x)) is not rewritten.
                if (fun2.Expressions[0] is IValueExpression iv && !fun2.Expressions[0].HasChildExpressions)
                {
                    var funcName = fun1.Identifier?.Name;
                    switch (funcName)
                    {
                        case "last" or "first" when fun2.Identifier?.Name == "eventsbytype":
                        case "max" or "min" when fun2.Identifier?.Name == "eventtimestampsbytype":
                            return new FindEventOfTypeExpression(fun1, funcName, iv.Value);
                    }
                }
            }
        }

        return null;
    }

    public override bool Evaluate(EvaluationVisitor visitor)
    {
        if (visitor.CurrentContext is IFindEventOfTypeCalculationContext ec)
        {
            visitor.Result = ec.FindEventOfType(_eventTypeNames, _functionName);
        }
        else
            visitor.Visit((Function)Original);

        return true;
    }

    public override LogicalExpression MakeCopy()
    {
        return new FindEventOfTypeExpression(this);
    }
}
