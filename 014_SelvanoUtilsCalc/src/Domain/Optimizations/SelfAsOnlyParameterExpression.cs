/*
 * Replaces a call to a single optimized built-in function whose only argument is the bare "_"
 * property with a node that passes the context root straight to that function. TryApply inspects a
 * parsed expression and returns the replacement node, or null when any part of the pattern is
 * missing. Evaluate then skips evaluating the argument expression: it reads the current context's
 * Root and hands it to OptimizedEvaluate as the self value.
 */
using Selvano.Utils.Calc.Context;
using System.Linq;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class SelfAsOnlyParameterExpression : OptimizedExpression
    {
        private OptimizedBuiltInFunction _functionDefinition;

        public SelfAsOnlyParameterExpression(Function origFuncCall, OptimizedBuiltInFunction funcDef) : base(origFuncCall)
        {
            _functionDefinition = funcDef;
        }

        /// <summary>
        /// The call must have exactly one argument and resolve to exactly one built-in, and that
        /// built-in must be an OptimizedBuiltInFunction.
        /// </summary>
        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            if (expr is Function fun)
            {
                if (fun.Expressions.Length == 1)
                {
                    if (fun.MatchingBuiltInFunctions?.Length == 1)
                    {
                        if (fun.MatchingBuiltInFunctions?[0] is OptimizedBuiltInFunction oBif)
                        {
                            if (fun.Expressions[0] is Property prop)
                            {
                                // A "_" with a chained child or any lookup would not be the plain
                                // root, so such calls are left unoptimized.
                                if (prop.Name == "_" && prop.ChildInContext == null && (prop.LookupExpressions == null || !prop.LookupExpressions.Any()))
                                {
                                    return new SelfAsOnlyParameterExpression(fun, oBif);
                                }
                            }

                        }
                    }
                }
            }
            return null;
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            var curContext = visitor.CurrentContext;
            object self = curContext.Root;
            visitor.Result = _functionDefinition.OptimizedEvaluate(curContext, self);
            return true;
        }

        public override LogicalExpression MakeCopy()
        {
            return null;
        }
    }
}
