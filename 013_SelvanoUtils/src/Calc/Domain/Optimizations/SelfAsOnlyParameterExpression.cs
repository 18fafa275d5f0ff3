/*
 * Replaces a call f(_) with a node that calls OptimizedEvaluate on the current context and its
 * root, skipping evaluation of the _ argument. This applies when the call's single matching
 * built-in is an OptimizedBuiltInFunction.
 */
using System.Linq;
using Selvano.Utils.Calc.Context;
using Selvano.Utils;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public class SelfAsOnlyParameterExpression : OptimizedExpression
{
    private OptimizedBuiltInFunction _functionDefinition;

    public SelfAsOnlyParameterExpression(SelfAsOnlyParameterExpression copyFrom) : base(copyFrom)
    {
        _functionDefinition = copyFrom._functionDefinition;
    }

    public SelfAsOnlyParameterExpression(Function origFuncCall, OptimizedBuiltInFunction funcDef) : base(origFuncCall)
    {
        _functionDefinition = funcDef;
        //Optimize away _ property lookup child expression as we know the child is always root
        ChildInContext = null; // Must set this as this will do some magic for flow mining etc., perhaps not needed
        ChildInContextChainType = ContextChainType.Normal;
        ChildInContextNullConditional = false;
    }

    public static LogicalExpression TryApply(LogicalExpression expr)
    {
        LogicalExpression result = null;
        if (expr is Function f && f.Expressions.Length == 1)
        {
            // Exactly one candidate built-in must match, and it must be an
            // OptimizedBuiltInFunction.
            if (f.MatchingBuiltInFunctions is { Length: 1 } && f.MatchingBuiltInFunctions[0] is OptimizedBuiltInFunction optimized)
            {
                // The argument must be a bare _ with no following chain and no lookups, e.g. f(_)
                // but not f(_.x) or f(_[0]).
                if (f.Expressions[0] is Property p && p.Name == "_" && (p.ChildInContext == null))
                {
                    if (p.LookupExpressions==null || !p.LookupExpressions.Any())
                    {
                        result = new SelfAsOnlyParameterExpression(f, optimized);
                    }
                }
            }
        }

        return result;
    }

    public override bool Evaluate(EvaluationVisitor visitor)
    {
        var context = visitor.CurrentContext;
        var root = context.Root;

        // The result comes only from the built-in; the original argument expression is never
        // visited.
        visitor.Result = this._functionDefinition.OptimizedEvaluate(context, root);

        return true;
    }

    public override LogicalExpression MakeCopy()
    {
        return new SelfAsOnlyParameterExpression(this);
    }
}
