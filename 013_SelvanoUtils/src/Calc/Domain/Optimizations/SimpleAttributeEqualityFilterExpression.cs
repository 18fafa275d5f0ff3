/*
 * Replaces where(attribute-call == value), with the operands in either order, by a node that
 * evaluates the attribute call once. It yields the current root when the attribute equals the
 * stored value and EmptyResult.Instance when it does not. Data frame contexts still evaluate the
 * original where call.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain.Optimizations;
using Selvano.Utils;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public class SimpleAttributeEqualityFilterExpression : OptimizedExpression
{
    public AttributeFunctionCallExpression AttributeValueExpression;
    public object Value;

    public SimpleAttributeEqualityFilterExpression(Function origFuncCall, AttributeFunctionCallExpression attValExpression, object value) : base(origFuncCall)
    {
        AttributeValueExpression = attValExpression;
        Value = value;
    }

    public SimpleAttributeEqualityFilterExpression(SimpleAttributeEqualityFilterExpression from) : base(from)
    {
        // The copy gets its own attribute expression but shares Value.
        AttributeValueExpression = (AttributeFunctionCallExpression)from.AttributeValueExpression.MakeCopy();
        Value = from.Value;
    }

    public static LogicalExpression TryApply(LogicalExpression expr)
    {
        LogicalExpression? result = null;
        if (expr is Function { Identifier.Name: "where", Expressions.Length: 1, HasLookupExpressions: false } f2 && f2.Expressions[0] is BinaryExpression { Type: BinaryExpressionType.Equal } be)
        {
            LogicalExpression? valueExpr;
            // The left operand is tried first, so when both sides are attribute calls the left one
            // is taken as the attribute and the right one must be a value expression.
            var att = be.LeftExpression as AttributeFunctionCallExpression;

            if (att == null)
            {
                att = be.RightExpression as AttributeFunctionCallExpression;
                valueExpr = be.LeftExpression;
            }
            else
            {
                valueExpr = be.RightExpression;
            }

            // Neither operand may carry child expressions, so a chained attribute call or chained
            // value is not rewritten.
            if (att is { HasChildExpressions: false } && valueExpr is { HasChildExpressions: false})
            {
                if (valueExpr is IValueExpression val)
                {
                    result = new SimpleAttributeEqualityFilterExpression(f2, att, val.Value);
                }
            }
        }

        return result;
    }

    public override bool Evaluate(EvaluationVisitor visitor)
    {
        // The context is captured before the attribute call runs, and its Root is what a match
        // returns.
        var cur = visitor.CurrentContext;
        if (cur is DataFrameCalculationContext)
        {
            visitor.Visit(Original);
            return true;
        }

        this.AttributeValueExpression.Evaluate(visitor); // modifies current context
        var attVal = visitor.Result;
        // With Value "X", an attribute value "X" compares as 0 and yields the root, while "Y"
        // yields EmptyResult.Instance.
        visitor.Result = visitor.CompareUsingMostPreciseType(attVal, this.Value) == 0 ? cur.Root : EmptyResult.Instance;

        return true;
    }

    public override LogicalExpression MakeCopy()
    {
        return new SimpleAttributeEqualityFilterExpression(this);
    }
}
