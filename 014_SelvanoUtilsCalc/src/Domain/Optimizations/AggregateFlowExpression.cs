/*
 * Rewrites average, median or sum of removenulls(...) over a flow expression into one node that
 * asks a flow context for the aggregated duration directly. TryApply checks the aggregate name and
 * requires a single removenulls argument with no chained child. It then passes matching of the
 * inner flow shape to CountFlowExpression.MatchFlowExpression, whose callback builds this node
 * from the matched flow point, attribute name, accepted values and null flag. Evaluate uses the
 * flow context when one is present and otherwise visits the original call.
 */
using System;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class AggregateFlowExpression : OptimizedExpression
    {
        private readonly OccurrenceAggregation _aggregation;
        private readonly CountFlowExpression.FlowPoint _flowPoint;
        private readonly string _attributeName;
        private readonly HashSet<string> _eventAttributeValues;
        private readonly bool _allowNullFromOrTo;

        public AggregateFlowExpression(Function origFuncCall,
            OccurrenceAggregation aggregation, CountFlowExpression.FlowPoint flowPoint, string attributeName,
            HashSet<string> eventAttributeValues, bool allowNullFromOrTo) : base(origFuncCall)
        {
            _aggregation = aggregation;
            _flowPoint = flowPoint;
            _attributeName = attributeName;
            _eventAttributeValues = eventAttributeValues;
            _allowNullFromOrTo = allowNullFromOrTo;
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            if (!(expr is Function func) || func.Identifier?.Name == null)
                return null;

            // Unlike the attribute aggregation rewrite, this one does not accept max and min.
            switch (func.Identifier.Name)
            {
                case "average":
                case "median":
                case "sum":
                    break;
                default:
                    return null;
            }

            if (func.Expressions.Length != 1)
                return null;

            var aggregation = (OccurrenceAggregation) Enum.Parse(typeof(OccurrenceAggregation), func.Identifier.Name, true);

            // The removenulls wrapper is required; if it is missing, takes other than one
            // argument, or has anything chained after it, no rewrite happens.
            if (!(func.Expressions[0] is Function nullExcluder) || nullExcluder.Identifier?.Name != "removenulls" ||
                nullExcluder.Expressions.Length != 1 || nullExcluder.ChildInContext != null)
                return null;

            // Returns whatever MatchFlowExpression returns, so a null from it also means the
            // expression is left unchanged.
            return CountFlowExpression.MatchFlowExpression(nullExcluder, true,
                (flowPoint, eventAttributeName, eventAttributeValues, allowNullFromOrTo) => new AggregateFlowExpression(func, aggregation, flowPoint,
                    eventAttributeName, eventAttributeValues, allowNullFromOrTo)
            );
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            // Outside an IFlowContext the original function is evaluated as written, so the
            // rewrite changes only how the result is obtained.
            if (!(visitor.CurrentContext is IFlowContext flowContext))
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
            return null;
        }
    }
}
