/*
 * Combines an already rewritten attribute equality filter with an attribute call chained directly
 * after it. The filter and the call are then evaluated in one step. Evaluate runs the filter and,
 * unless it yields EmptyResult, makes that result the context root and evaluates the attribute
 * call on it. Both notification overrides report ChildInContext instead of Original.
 */
namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class SimpleAttributeEqualityFilterWithAttributeChainingExpression : OptimizedExpression
    {
        internal AttributeFunctionCallExpression ChildAttributeExpression;

        public SimpleAttributeEqualityFilterWithAttributeChainingExpression(
            LogicalExpression origExpression, AttributeFunctionCallExpression childAttributeExpression
            ) : base(origExpression)
        {   
            ChildAttributeExpression = childAttributeExpression;
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            LogicalExpression ret = null;
            // Only matches nodes produced by the SimpleAttributeEqualityFilterExpression rewrite,
            // so it depends on that rewrite running first.
            if (expr.ChildInContext != null &&
                expr.ChildInContextChainType == ContextChainType.Normal &&
                expr is SimpleAttributeEqualityFilterExpression)
            {
                if (expr.ChildInContext is AttributeFunctionCallExpression childAttributeExpression)
                {
                    if (!expr.HasLookupExpressions)
                    {
                        ret = new SimpleAttributeEqualityFilterWithAttributeChainingExpression(expr,
                            childAttributeExpression);
                    }
                }
            }

            return ret;
        }

        // evaluate through this node for these
        public override void OnLogicalExpressionVisited(EvaluationVisitor visitor)
        {
            // Reports ChildInContext rather than Original, which is what the base would report.
            visitor.OnLogicalExpressionVisited(ChildInContext);
        }

        public override void OnLogicalExpressionVisited(AstSerializationVisitor visitor)
        {
            visitor.OnLogicalExpressionVisited(ChildInContext);
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            ((SimpleAttributeEqualityFilterExpression) Original).Evaluate(visitor);

            // On EmptyResult the attribute call is skipped and the empty result is left as Result.
            if (visitor.Result != EmptyResult.Instance)
            {
                // The root is overwritten with the filter result so that the attribute call reads
                // from it.
                visitor.CurrentContext.Root = visitor.Result;
                ChildAttributeExpression.Evaluate(visitor);
            }
            return true;
        }

        public override LogicalExpression MakeCopy()
        {
            return null;
        }
    }
}
