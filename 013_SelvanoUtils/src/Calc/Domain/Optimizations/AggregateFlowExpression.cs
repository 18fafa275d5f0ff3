/*
 * Rewrites an average, median or sum over RemoveNulls of a flow expression into one node that asks
 * a flow-aware context for aggregated durations directly. TryApply checks the outer call and the
 * RemoveNulls wrapper, then leaves matching of the inner flow shape to
 * CountFlowExpression.MatchFlowExpression. It passes a factory that builds this node from the flow
 * point, event attribute name, attribute values and null flag that the matcher extracts. Evaluate
 * uses the direct query when the current context implements IFlowContext and otherwise evaluates
 * the original call.
 */
using System.Collections.Generic;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public class AggregateFlowExpression : OptimizedExpression
{
    private readonly string _attributeName;
    private readonly OccurrenceAggregation _aggregation;
    private readonly CountFlowExpression.FlowPoint _flowPoint;
    private readonly HashSet<string> _eventAttributeValues;
    private readonly bool _allowNullFromOrTo;

    private AggregateFlowExpression(AggregateFlowExpression copyFrom)
        : base(copyFrom)
    {
        _aggregation = copyFrom._aggregation;
        _flowPoint = copyFrom._flowPoint;
        _attributeName = copyFrom._attributeName;
        // The value set is copied into a new HashSet, so a copy and its source do not share one
        // mutable set.
        _eventAttributeValues = new HashSet<string>(copyFrom._eventAttributeValues);
        _allowNullFromOrTo = copyFrom._allowNullFromOrTo;
    }

    public AggregateFlowExpression(Function origFuncCall, OccurrenceAggregation aggregation,
        CountFlowExpression.FlowPoint flowPoint, string attributeName, HashSet<string> eventAttributeValues,
        bool allowNullFromOrTo)
        : base(origFuncCall)
    {
        _aggregation = aggregation;
        _flowPoint = flowPoint;
        _attributeName = attributeName;
        _eventAttributeValues = eventAttributeValues;
        _allowNullFromOrTo = allowNullFromOrTo;
    }

    public static LogicalExpression TryApply(LogicalExpression expr)
    {
        // Top level is an aggregating function call: e.g. `.Average(...)` or `.Sum(...)`
        if (!(expr is Function functionCall)
            || (functionCall.Identifier?.Name is not "average" and not "median" and not "sum")
            || functionCall.Expressions.Length != 1 || functionCall.HasChildExpressions)
        {
            return null;
        }
        var aggregation = (OccurrenceAggregation)System.Enum.Parse(typeof(OccurrenceAggregation), functionCall.Identifier.Name, true);

        // Check for the first one - match "RemoveNulls(`Case ID`.Activities.To(...))"
        var firstParam = functionCall.Expressions[0];
        // The RemoveNulls wrapper must take exactly one argument and have nothing chained after
        // it; any other first argument leaves the call untouched.
        if (firstParam is not Function { Identifier.Name: "removenulls", Expressions.Length: 1, ChildInContext: null } firstParamFunc)
        {
            return null;
        }

        // Evaluate the next until the shape no longer matches, and then return the state
        return CountFlowExpression.MatchFlowExpression(firstParamFunc, true,
            (flowPoint, eventAttributeName, eventAttributeValues, allowNullFromOrTo) =>
                new AggregateFlowExpression(functionCall, aggregation, flowPoint, eventAttributeName, eventAttributeValues, allowNullFromOrTo));
    }

    public override bool Evaluate(EvaluationVisitor visitor)
    {
        // A context without flow support falls back to evaluating the original call, so this node
        // still yields a result there.
        if (visitor.CurrentContext is not IFlowContext flowContext)
        {
            visitor.Visit(Original);
            return true;
        }

        visitor.Result = flowContext.GetAggregatedDurationByEventAttributeValue(_flowPoint, _attributeName, _eventAttributeValues,
            _allowNullFromOrTo, _aggregation);
        return true;
    }

    public override LogicalExpression MakeCopy()
    {
        return new AggregateFlowExpression(this);
    }
}
