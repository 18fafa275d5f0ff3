/*
 * Wraps a "_" property that has a plain, non-null-conditional child chain and no lookups, so that
 * evaluation can skip the "_" step. Evaluate marks the current context as being in object scope.
 * Then, unless the context root is an array, it evaluates only the child chain; with an array root
 * it evaluates the whole original property.
 */
using System.Runtime.CompilerServices;
using log4net;
using log4net.Util;

using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using System.Reflection.Metadata;


namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class ChainWithSelfExpression : OptimizedExpression
    {
        private ChainWithSelfExpression(ChainWithSelfExpression copyFrom)
            : base(copyFrom)
        {
        }
        public ChainWithSelfExpression(Property origProperty)
            : base(origProperty)
        {
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {

            if (expr is Property property)
            {
                if (property.Name == "_")
                {
                    if ((property.LookupExpressions?.Count ?? 0) == 0
                        && property.ChildInContextNullConditional == false && property.ChildInContext != null
                        && property.ChildInContextChainType == ContextChainType.Normal)
                    {
                        return new ChainWithSelfExpression(property);
                    }
                }
            }
            return null;
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            var ctx = visitor.CurrentContext;
            // The flag remains set on the context after this call returns.
            ctx.IsInObjectScope = true;
            if (!Functions.IsAnArray(ctx.Root))
            {
                Original.ChildInContext.Accept(visitor);
            }
            else
            {
                // Evaluation always reports success, whichever branch ran.
                Original.Accept(visitor);
            }

            return true;
        }

        public override void OnLogicalExpressionVisited(EvaluationVisitor visitor)
        {
            // Do nothing.
        }

        public override LogicalExpression MakeCopy()
        {
            return new ChainWithSelfExpression(this);
        }
    }
}
