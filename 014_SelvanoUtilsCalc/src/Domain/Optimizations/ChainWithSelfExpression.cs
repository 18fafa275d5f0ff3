/*
 * Wraps a "_" property that has no lookups and a normal, non-null-conditional child, so evaluation
 * can skip the "_" step when the context root is not an array. In that case Evaluate visits only
 * the child against the current context. When the root is an array, the whole original property is
 * visited as usual.
 */
namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class ChainWithSelfExpression : OptimizedExpression
    {
        public ChainWithSelfExpression(Property origProperty)
            : base(origProperty)
        {
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            return expr is Property p && p.Name == "_" && (p.LookupExpressions?.Count ?? 0) == 0 && !p.ChildInContextNullConditional && p.ChildInContext != null && 
                p.ChildInContextChainType == ContextChainType.Normal ? new ChainWithSelfExpression(p) : null;
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            if (!Functions.IsAnArray(visitor.CurrentContext.Root))
            {
                base.Original.ChildInContext.Accept(visitor);
            }
            else
            {
                base.Original.Accept(visitor);
            }

            return true;
        }

        /// <summary>
        /// Overridden with an empty body, so visiting this wrapper raises no visit notification of
        /// its own.
        /// </summary>
        public override void OnLogicalExpressionVisited(EvaluationVisitor visitor)
        {
            
        }

        public override LogicalExpression MakeCopy()
        {
            return null;
        }
    }
}
