/*
 * Base for rewritten nodes that keep the replaced expression in Original for fallback evaluation.
 * Subclasses supply Evaluate. By default, evaluation notifications report Original, while
 * serialization notifications report this node.
 */
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public abstract class OptimizedExpression : LogicalExpression
    {
        public LogicalExpression Original;

        protected OptimizedExpression(OptimizedExpression from) : base(from)
        {
            Original = from.Original;
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public abstract bool Evaluate(EvaluationVisitor visitor);

        public virtual void OnLogicalExpressionVisited(EvaluationVisitor visitor)
        {
            visitor.OnLogicalExpressionVisited(Original);
        }

        public virtual void OnLogicalExpressionVisited(AstSerializationVisitor visitor)
        {
            visitor.OnLogicalExpressionVisited(this);
        }
    }
}
