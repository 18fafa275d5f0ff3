/*
 * Extends an already rewritten equality filter that is followed by an attribute call, as in
 * where(att("a") == "x").att("b"), so the attribute is read only from a root that passed the
 * filter. Evaluate runs the wrapped filter. When it matched, the matched object becomes the
 * context root and the child attribute call is evaluated on it; otherwise EmptyResult.Instance
 * stays the result. Visiting for evaluation and for serialization reports the child attribute
 * rather than Original.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain.Optimizations;
using Selvano.Utils;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public class SimpleAttributeEqualityFilterWithAttributeChainingExpression : OptimizedExpression
{
    internal AttributeFunctionCallExpression ChildAttributeExpression;

    SimpleAttributeEqualityFilterWithAttributeChainingExpression(SimpleAttributeEqualityFilterWithAttributeChainingExpression copyFrom) : base(copyFrom)
    {
        ChildAttributeExpression =(AttributeFunctionCallExpression)copyFrom.ChildAttributeExpression.MakeCopy();
    }

    public SimpleAttributeEqualityFilterWithAttributeChainingExpression(LogicalExpression origExpression, AttributeFunctionCallExpression childAttributeExpression) : base(origExpression)
    {
        ChildAttributeExpression = childAttributeExpression;
    }

    public static LogicalExpression TryApply(LogicalExpression expr)
    {
        LogicalExpression? result = null;

        // If this has a ChildInContext which is normal (i.e. not null conditional or flow)
        // we will optimize (because we know these are indeed attributes)
        if (expr.ChildInContext != null && expr.ChildInContextChainType == ContextChainType.Normal
            && expr is SimpleAttributeEqualityFilterExpression)
        {
            // The attribute call must follow directly through a normal chain, and the filter
            // itself must have no lookups.
            if (expr.ChildInContext is AttributeFunctionCallExpression attFunc && !expr.HasLookupExpressions)
            {
                result = new SimpleAttributeEqualityFilterWithAttributeChainingExpression(expr, attFunc);
            }
        }

        return result;
    }

    public override void OnLogicalExpressionVisited(EvaluationVisitor visitor)
    {
        visitor.OnLogicalExpressionVisited(ChildInContext); // Note: have to omit the "Original" here
    }

    public override void OnLogicalExpressionVisited(AstSerializationVisitor visitor)
    {
        visitor.OnLogicalExpressionVisited(ChildInContext); // Note: have to omit the "Original" here
    }

    /// <summary>
    /// The cast holds because TryApply accepts only a SimpleAttributeEqualityFilterExpression,
    /// which becomes Original.
    /// </summary>
    public override bool Evaluate(EvaluationVisitor visitor)
    {
        ((SimpleAttributeEqualityFilterExpression) Original).Evaluate(visitor);

        if (visitor.Result != EmptyResult.Instance)
        {
            // The root is overwritten in place so the child attribute call reads from the object
            // the filter returned.
            visitor.CurrentContext.Root = visitor.Result;
            ChildAttributeExpression.Evaluate(visitor);
        }

        return true;
    }

    public override LogicalExpression MakeCopy()
    {
        return new SimpleAttributeEqualityFilterWithAttributeChainingExpression(this);
    }
}
