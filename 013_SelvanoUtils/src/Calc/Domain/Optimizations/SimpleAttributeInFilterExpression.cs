/*
 * Replaces where(attribute-call.in(constants)) with a node that evaluates the attribute call once.
 * It keeps the current root when the value equals any listed constant and yields
 * EmptyResult.Instance otherwise. Data frame contexts still evaluate the original where call.
 */
using System.Linq;
using Selvano.Utils.Calc.Context;
using Selvano.Utils;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public class SimpleAttributeInFilterExpression : OptimizedExpression
{
    private SimpleAttributeInFilterExpression(SimpleAttributeInFilterExpression copyFrom) : base(copyFrom)
    {
        AttributeValueExpression = (AttributeFunctionCallExpression)copyFrom.AttributeValueExpression.MakeCopy();
        // The copy gets its own array and attribute expression, while the array elements
        // themselves are shared.
        AcceptedValues = copyFrom.AcceptedValues.ToArray();
    }

    public SimpleAttributeInFilterExpression(Function origFuncCall, AttributeFunctionCallExpression attValExpression, object[] acceptedValues) : base(origFuncCall)
    {
        AttributeValueExpression = attValExpression;
        AcceptedValues = acceptedValues;
    }

    public AttributeFunctionCallExpression AttributeValueExpression;
    public object[] AcceptedValues;

    public static LogicalExpression TryApply(LogicalExpression expr)
    {
        // The where call's only argument must be a lookup-free attribute call that is not chained
        // null-conditionally.
        if (expr is not Function { Identifier.Name: "where", Expressions.Length: 1 } f || f.Expressions[0] is not AttributeFunctionCallExpression af || af.HasLookupExpressions || af.ChildInContextNullConditional)
            return null;

        // The attribute call must end in in(...) with one constant argument whose value is an
        // object[], and nothing may be chained after it.
        if (af.ChildInContext is not Function { Identifier.Name: "in", Expressions.Length: 1, HasLookupExpressions: false, ChildInContext: null } inFunc ||
            inFunc.Expressions[0] is not ConstantExpression co || co.HasLookupExpressions || co.ChildInContext != null || co.Value is not object[] values)
        {
            return null;
        }

        LogicalExpression result = new SimpleAttributeInFilterExpression(f, af, values);

        return result;
    }

    public override bool Evaluate(EvaluationVisitor visitor)
    {
        var cur = visitor.CurrentContext;

        if (cur is DataFrameCalculationContext)
        {
            visitor.Visit(Original);
            return true;
        }

        AttributeValueExpression.Evaluate(visitor); // modifies current context
        var attVal = visitor.Result;
        // Accepted values are compared until one returns 0. With in("A","B") and attribute value
        // "B", the second comparison keeps the root, and an empty list never matches.
        visitor.Result = this.AcceptedValues.Any(acceptedValue => visitor.CompareUsingMostPreciseType(attVal, acceptedValue) == 0) ? cur.Root : EmptyResult.Instance;

        return true;
    }

    public override LogicalExpression MakeCopy()
    {
        return new SimpleAttributeInFilterExpression(this);
    }
}
