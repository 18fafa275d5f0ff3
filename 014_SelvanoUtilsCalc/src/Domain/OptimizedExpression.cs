/*
 * Rewrites parsed expression trees by replacing two kinds of function call with nodes that
 * evaluate directly. OptimizationVisitor tries the attribute-lookup rewrite first, then the
 * single-self-argument rewrite. Each replacement keeps the call it replaced in Original. Each
 * replacement's Evaluate tells the evaluator through its bool result whether it set
 * visitor.Result.
 */
using System;
using System.Globalization;
using System.Linq;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Domain
{
    public abstract class OptimizedExpression : LogicalExpression
    {
        public LogicalExpression Original;

        protected OptimizedExpression(LogicalExpression original) : base(original)
        {
            Original = original;
        }

        /// <summary>
        /// In the subclasses here, true means Result was set, and false means the current context
        /// could not be handled.
        /// </summary>
        public abstract bool Evaluate(EvaluationVisitor visitor);

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    public class OptimizationVisitor : TreeModifyingRecursingVisitor
    {
        public override void Visit(Function function)
        {
            NewExpression = OptimizedAttributeFunctionCallExpression.TryApply(function) ??
                            OptimizedSelfAsOnlyParameterExpression.TryApply(function);

            // Only unmatched calls reach the base visit, so a call that was replaced does not have
            // its arguments visited by this method.
            if (NewExpression == null)
                base.Visit(function);
        }
    }

    public class OptimizedAttributeFunctionCallExpression : OptimizedExpression
    {
        public OptimizedAttributeFunctionCallExpression(Function origFuncCall, string attributeName) : base(origFuncCall)
        {
            _attributeName = attributeName;
        }

        private readonly string _attributeName;

        public static LogicalExpression TryApply(Function function)
        {
            LogicalExpression newExpr = null;
            // Matches a call named attribute with exactly one literal argument. The literal
            // becomes the attribute name through invariant-culture conversion, so a numeric
            // literal 5 always yields the name "5" regardless of locale.
            if (
                function.Identifier?.Name == "attribute" 
                && function.Expressions.Length == 1 
                && function.Expressions[0] is ValueExpression valExpr
            )
                newExpr = new OptimizedAttributeFunctionCallExpression(function, Convert.ToString(valExpr.Value, CultureInfo.InvariantCulture));

            return newExpr;
        }

        public interface IAttributeCalculationContext
        {
            object GetNamedAttributeValue(string attributeName);
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            // A context that does not expose named attributes returns false without touching
            // Result.
            if (!(visitor.CurrentContext is IAttributeCalculationContext context))
                return false;

            visitor.Result = context.GetNamedAttributeValue(_attributeName);
            return true;

        }
    }

    public class OptimizedSelfAsOnlyParameterExpression : OptimizedExpression
    {
        public OptimizedSelfAsOnlyParameterExpression(Function origFuncCall, OptimizedBuiltInFunction funcDef) : base(origFuncCall)
        {
            _functionDefinition = funcDef;
        }

        private OptimizedBuiltInFunction _functionDefinition;

        public static LogicalExpression TryApply(Function function)
        {
            LogicalExpression newExpr = null;

            // Requires exactly one argument, which must be the bare property _ with no child or
            // lookups. It also requires exactly one matching built-in, which must be an
            // OptimizedBuiltInFunction.
            if (
                    function.Expressions.Length == 1 &&
                    function.MatchingBuiltInFunctions?.Length == 1 &&
                    function.MatchingBuiltInFunctions?[0] is OptimizedBuiltInFunction builtFunc &&
                    function.Expressions[0] is Property prop &&
                    prop.Name == "_" &&
                    prop.ChildInContext == null &&
                    prop.LookupExpressions?.Any() != true
            )
                newExpr = new OptimizedSelfAsOnlyParameterExpression(function, builtFunc);

            return newExpr;
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            var context = visitor.CurrentContext;
            // The context's Root is passed as the single argument instead of evaluating the _
            // property.
            var parameter = context.Root;
            visitor.Result = _functionDefinition.OptimizedEvaluate(context, parameter);

            return true;
        }
    }
}
