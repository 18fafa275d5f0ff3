/*
 * Rewrites each visited expression into an optimized node when one of the known patterns matches.
 * The base visit runs first, then each TryApply is tried in a fixed order on the current result. A
 * null from TryApply keeps the expression as it was. Later rewrites therefore see earlier ones'
 * output.
 */
using System;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class OptimizationVisitor : TreeModifyingRecursingVisitor
    {
        protected override void VisitAnyLogicalExpression(LogicalExpression expression)
        {
            LogicalExpression TryOptimization(LogicalExpression logicalExpression, Func<LogicalExpression, LogicalExpression> optimizationFunc)
            {
                return optimizationFunc(logicalExpression) ?? logicalExpression;
            }

            base.VisitAnyLogicalExpression(expression);
            LogicalExpression ret = TryOptimization(expression, AttributeFunctionCallExpression.TryApply);
            ret = TryOptimization(ret, SelfAsOnlyParameterExpression.TryApply);
            ret = TryOptimization(ret, SimpleAttributeEqualityFilterExpression.TryApply);
            // Must follow the line above: it only matches nodes already turned into
            // SimpleAttributeEqualityFilterExpression.
            ret = TryOptimization(ret, SimpleAttributeEqualityFilterWithAttributeChainingExpression.TryApply);
            ret = TryOptimization(ret, SimpleAttributeInFilterExpression.TryApply);
            ret = TryOptimization(ret, ExpressionForFirstElementInArrayExpression.TryApply);
            ret = TryOptimization(ret, ChainWithSelfExpression.TryApply);
            ret = TryOptimization(ret, CountFlowExpression.TryApply);
            ret = TryOptimization(ret, AggregateFlowExpression.TryApply);
            ret = TryOptimization(ret, CountEventsExpression.TryApply);
            ret = TryOptimization(ret, AggregateAttributeExpression.TryApply);
            ret = TryOptimization(ret, FindEventOfTypeExpression.TryApply);
            // If no rewrite matched, this is the expression that was visited.
            NewExpression = ret;
        }

        /// <summary>
        /// Optimized and constant nodes skip the general rewrite path and are only reported as
        /// visited.
        /// </summary>
        public override void Visit(OptimizedExpression expr)
        {
            OnLogicalExpressionVisited(expr);
        }

        public override void Visit(ConstantExpression expr)
        {
            OnLogicalExpressionVisited(expr);
        }
    }
}
