/*
 * Replaces _[0].rest, where rest follows through a normal, non-null-conditional chain, with a node
 * that evaluates rest directly against the first root object. It does this instead of indexing the
 * root array. Evaluate visits the original property when no root array is available, when it is
 * empty, or when its first item is itself an array.
 */
using System;
using Selvano.Utils.Calc.Context;
using Selvano.Utils;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public class ExpressionForFirstElementInArrayExpression : OptimizedExpression
{
    ExpressionForFirstElementInArrayExpression(ExpressionForFirstElementInArrayExpression copyFrom) : base(copyFrom)
    {
    }

    public ExpressionForFirstElementInArrayExpression(Property origProperty) : base(origProperty)
    {
    }

    public static LogicalExpression TryApply(LogicalExpression expr)
    {
        LogicalExpression result = null;
        if (expr is Property p && p.Name == "_" && p.LookupExpressions?.Count == 1)
        {
            // The single lookup must be a numeric value that converts to 0, and the _ property
            // must have a following step to evaluate.
            if (p.LookupExpressions[0]?.Expression is IValueExpression v && ExtensionMethods.IsNumber(v.Value)
                && Convert.ToInt32(v.Value) == 0 && !p.ChildInContextNullConditional && p.ChildInContext != null 
                && p.ChildInContextChainType == ContextChainType.Normal)
            {
                result = new ExpressionForFirstElementInArrayExpression(p);
            }
        }

        return result;
    }

    public override bool Evaluate(EvaluationVisitor visitor)
    {
        // Fast-path for evaluating "_[0].somethingElse"
        if (Functions.GetContextArray(visitor.CurrentContext.Root, out var roots, out _) 
            && roots.Length > 0 && !Functions.IsAnArray(roots[0]))
        {
            // PrepareContextForRootObject points the context at roots[0] inside
            // WrapPossibleContextSwitching, and only the chain after _[0] is visited there.
            return visitor.WrapPossibleContextSwitching(() =>
                {
                    visitor.PrepareContextForRootObject(roots[0]);
                    Original.ChildInContext.Accept(visitor);
                    return true;
                });
        }
            
        Original.Accept(visitor);
            
        return true;
    }
        
    public override void OnLogicalExpressionVisited(EvaluationVisitor visitor)
    {
        // No need to push to value chain here since these are always single-value
    }

    public override LogicalExpression MakeCopy()
    {
        return new ExpressionForFirstElementInArrayExpression(this);
    }
}
