/*
 * Rewrites expression trees by trying every optimization rule in turn on each visited node and
 * storing the outcome as that node's replacement. Each rule returns a new optimized node or null,
 * and null leaves the current node unchanged. The rules therefore form a chain in which later
 * rules see the output of earlier ones. Already optimized nodes and constants are only reported to
 * OnLogicalExpressionVisited instead of going through the base visit.
 */
using System;
using Selvano.Utils.Calc.Domain.Optimizations;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public class OptimizationVisitor : TreeModifyingRecursingVisitor
{
    protected override void VisitAnyLogicalExpression(LogicalExpression expression)
    {
        // The base visit runs before any rule is tried on this node.
        base.VisitAnyLogicalExpression(expression);

        // Try to optimize the current expression
        LogicalExpression TryOptimization(LogicalExpression logicalExpression, Func<LogicalExpression, LogicalExpression> optimizationFunc)
        {
            return optimizationFunc(logicalExpression) ?? logicalExpression;
        }

        var optExpr = TryOptimization(expression, AttributeFunctionCallExpression.TryApply); // Optimize any attribute() calls to allow fetching attributeexpressions from eventtypes rather doing heavy logic
        optExpr = TryOptimization(optExpr, SelfAsOnlyParameterExpression.TryApply);
        optExpr = TryOptimization(optExpr, SimpleAttributeEqualityFilterExpression.TryApply); // Optimize EventType.where(att("event").value == "LEV_HAE") to an optimized expression
        // This rule has to follow SimpleAttributeEqualityFilterExpression.TryApply, because it
        // only matches nodes that rule produced.
        optExpr = TryOptimization(optExpr, SimpleAttributeEqualityFilterWithAttributeChainingExpression.TryApply);
        optExpr = TryOptimization(optExpr, SimpleAttributeInFilterExpression.TryApply);
        optExpr = TryOptimization(optExpr, ExpressionForFirstElementInArrayExpression.TryApply);
        optExpr = TryOptimization(optExpr, ChainWithSelfExpression.TryApply); // Optimize EventType.attribute("event").with-self(att("starttime")) to allow fetching the attribute expression from the attribute directly
        // Rules from here down that require a Function, such as this one, cannot match a node an
        // earlier rule has already replaced.
        optExpr = TryOptimization(optExpr, CountFlowExpression.TryApply);
        optExpr = TryOptimization(optExpr, AggregateFlowExpression.TryApply);
        optExpr = TryOptimization(optExpr, CountEventsExpression.TryApply);
        optExpr = TryOptimization(optExpr, AggregateAttributeExpression.TryApply);
        optExpr = TryOptimization(optExpr, FindEventOfTypeExpression.TryApply);

        NewExpression = optExpr;
    }

    public override void Visit(OptimizedExpression expr)
    {
        OnLogicalExpressionVisited(expr);
    }

    public override void Visit(ConstantExpression expr)
    {
        OnLogicalExpressionVisited(expr);
    }
}
