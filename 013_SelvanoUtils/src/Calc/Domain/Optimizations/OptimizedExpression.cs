/*
 * Base for nodes produced by the optimization rules. Each keeps the expression it replaced as
 * Original so subclasses can fall back to it, and dispatches visitors to
 * Visit(OptimizedExpression). By default it reports Original to evaluation visitors but itself to
 * serialization visitors.
 */
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public abstract partial class OptimizedExpression : LogicalExpression
{
    protected OptimizedExpression(OptimizedExpression from) : base(from)
    {
        // The copy shares the same Original reference rather than copying that expression.
        Original = from.Original;
    }

    /// <summary>
    /// Optimizes the original expression, which stays available as Original.
    /// </summary>
    protected OptimizedExpression(LogicalExpression original) : base(original)
    {
        Original = original;
    }

    public LogicalExpression Original;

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
