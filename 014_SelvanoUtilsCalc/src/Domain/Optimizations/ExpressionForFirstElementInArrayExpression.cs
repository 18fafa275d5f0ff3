/*
 * Recognises a property named "_" with exactly one lookup equal to 0, followed in a normal,
 * non-null-conditional chain by a child. At evaluation, when the root's context array is non-empty
 * and its first element is not itself an array, that element is prepared as the root object and
 * only the chained child runs. This skips the index lookup. Otherwise the original property is
 * evaluated.
 */
using System;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class ExpressionForFirstElementInArrayExpression : OptimizedExpression
    {
        public ExpressionForFirstElementInArrayExpression(Property origProperty) : base(origProperty)
        {
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            LogicalExpression ret = null;

            if (expr is Property propery)
            {
                if (propery.Name == "_")
                {
                    if (propery.LookupExpressions?.Count == 1)
                    {
                        // Any value that Convert.ToInt32 turns into 0, such as 0 or "0", counts as
                        // index zero.
                        if (propery.LookupExpressions[0]?.Expression is IValueExpression val &&
                            Convert.ToInt32(val.Value) == 0)
                        {
                            if (propery.ChildInContextNullConditional == false &&
                                propery.ChildInContext != null &&
                                propery.ChildInContextChainType == ContextChainType.Normal)
                            {
                                ret = new ExpressionForFirstElementInArrayExpression(propery);
                            }
                        }
                    }
                }
            }

            return ret;
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            if (Functions.GetContextArray(visitor.CurrentContext.Root, out var contextArr, out _) &&
                contextArr.Length > 0)
            {
                if (!Functions.IsAnArray(contextArr[0]))
                {
                    // The child chain runs with the first element as root, so the lookup on "_" is
                    // never evaluated here.
                    return visitor.WrapPossibleContextSwitching(() =>
                    {
                        visitor.PrepareContextForRootObject(contextArr[0]);
                        Original.ChildInContext.Accept(visitor);
                        return true;
                    });
                }
            }

            // An empty array, a failed array fetch or a nested array as first element all fall
            // back to the original expression.
            Original.Accept(visitor);
            return true;
        }

        /// <summary>
        /// Empty, whereas the base forwards Original to the visitor's OnLogicalExpressionVisited.
        /// </summary>
        public override void OnLogicalExpressionVisited(EvaluationVisitor visitor)
        {
            // eval through
        }

        public override LogicalExpression MakeCopy()
        {
            return null;
        }
    }
}
