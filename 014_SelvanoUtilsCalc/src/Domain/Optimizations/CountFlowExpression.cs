/*
 * Recognises a count(...) call over flowoccurrences filtered by a where on the from or to
 * attribute, and replaces it with a node that asks the flow context for the count directly.
 * MatchFlowExpression checks the shape step by step: flowoccurrences, then where, then a from/to
 * property, then an attribute call, then an equality with a string or an in call over a constant
 * array. It returns null at the first mismatch. On success it hands the flow point, attribute
 * name, value set and null-conditional flag to a factory. Evaluate uses IFlowContext when the
 * current context offers it, and otherwise evaluates the original call.
 */
using System;
using System.Collections.Generic;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain.BuiltIn;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class CountFlowExpression : OptimizedExpression
    {
        public enum FlowPoint
        {
            From,
            To
        }

        private readonly FlowPoint _flowPoint;
        private readonly string _attributeName;
        /// <summary>
        /// The attribute values to count by: one entry for the equality form, one per distinct
        /// string for the in form.
        /// </summary>
        private readonly HashSet<string> _eventAttributeValues;
        private readonly bool _allowNullFromOrTo;

        public CountFlowExpression(
            Function origFuncCall,
            FlowPoint flowPoint,
            string attributeName,
            HashSet<string> eventAttributeValues,
            bool allowNullFromOrTo): base(origFuncCall)
        {
            _flowPoint = flowPoint;
            _attributeName = attributeName;
            _eventAttributeValues = eventAttributeValues;
            _allowNullFromOrTo = allowNullFromOrTo;
        }

        /// <summary>
        /// Only count with exactly one argument qualifies; null lets the caller keep the original
        /// expression.
        /// </summary>
        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            if (!(expr is Function count) ||
                count.Identifier?.Name != "count" ||
                count.Expressions.Length != 1)
            {
                return null;
            }

            return MatchFlowExpression(count, false,
                (flowPoint, eventAttributeName, eventAttributeValues, allowNullFromOrTo) =>
                    new CountFlowExpression(count, flowPoint, eventAttributeName, eventAttributeValues,
                        allowNullFromOrTo));
        }

        /// <summary>
        /// The factory decides which node is built from the extracted values, so other rewrites can
        /// reuse the same matching.
        /// </summary>
        public static LogicalExpression MatchFlowExpression(Function function, bool matchDurationProperty,
            Func<FlowPoint, string, HashSet<string>, bool, LogicalExpression> logicalExpressionFactoryFunc)
        {
            if (!(function.Expressions[0] is Property flowOccurrences) ||
                flowOccurrences.HasLookupExpressions ||
                flowOccurrences.Name != "flowoccurrences")
            {
                return null;
            }

            // where must be chained to flowoccurrences with a normal chain and take a single
            // argument.
            if (!(flowOccurrences.ChildInContext is Function where) ||
                where.Identifier?.Name != "where" ||
                flowOccurrences.ChildInContextChainType != ContextChainType.Normal ||
                where.Expressions.Length != 1)
            {
                return null;
            }

            // With matchDurationProperty, where must be followed only by a plain duration property
            // with nothing chained after it; without it, nothing may follow where at all.
            if (matchDurationProperty)
            {
                // check that the occurrence duration is tested
                if (!(where.ChildInContext is Property childInContext) ||
                    where.ChildInContextChainType != ContextChainType.Normal ||
                    where.ChildInContextNullConditional ||
                    where.HasLookupExpressions ||
                    childInContext.Name != "duration" ||
                    childInContext.ChildInContext != null)
                {
                    return null;
                }
            }
            else
            {
                // if there's no filter specified for the occurrence duration, we can use the optimization
                if (where.ChildInContext != null || where.HasLookupExpressions)
                {
                    return null;
                }
            }

            string fromOrToEqualsToString = null;
            Property fromOrTo = null;

            // Equality form: the left side must be a from or to property without lookups, and the
            // right side a value expression holding a string.
            if (where.Expressions[0] is BinaryExpression be &&
                be.Type == BinaryExpressionType.Equal)
            {
                // where expression is an equality 
                if (!(be.RightExpression is IValueExpression rightAsValue) ||
                    !(be.LeftExpression is Property leftAsProperty) ||
                    be.RightExpression.HasLookupExpressions ||
                    (leftAsProperty.Name != "to" && leftAsProperty.Name != "from") ||
                    leftAsProperty.HasLookupExpressions ||
                    !(rightAsValue.Value is string fromOrToAsString))
                {
                    return null;
                }

                fromOrToEqualsToString = fromOrToAsString;
                fromOrTo = leftAsProperty;
            }
            else if (where.Expressions.Length == 1)
            {
                // Bare form: a property with any other name leaves fromOrTo null and is rejected
                // just below.
                if (!(where.Expressions[0] is Property middleAsProperty))
                {
                    // where expression is to or from but without rhs
                    return null;
                }

                if (middleAsProperty.Name == "to" ||
                    middleAsProperty.Name == "from")
                {
                    fromOrTo = middleAsProperty;
                }
            }

            // only count if we have from or to in the where clause
            if (fromOrTo == null ||
                fromOrTo.ChildInContextChainType != ContextChainType.Normal ||
                fromOrTo.HasLookupExpressions)
            {
                return null;
            }
            
            // Records whether the attribute call is chained to from/to null-conditionally; this is
            // passed on to the flow context.
            bool allowNullFromOrTo = fromOrTo.ChildInContextNullConditional; 
            
            // The property name picks the enum member case-insensitively: "from" gives From and
            // "to" gives To.
            var flowPoint = (FlowPoint) Enum.Parse(typeof(FlowPoint), fromOrTo.Name,
                ignoreCase: true);

            // Whatever follows from/to must be an attribute function call without lookups; its
            // AttributeName is the attribute the count is grouped by.
            if (!(fromOrTo.ChildInContext is AttributeFunctionCallExpression attr) ||
                attr.HasLookupExpressions)
            {
                return null;
            }

            var attributeName = attr.AttributeName;


            if (fromOrToEqualsToString != null)
            {
                // In the equality form the attribute call must end the chain, because the
                // comparison applies to its value.
                if (attr.ChildInContext != null)
                {
                    return null; // there are other calls chained after attribute function call
                }

                return logicalExpressionFactoryFunc(flowPoint, attributeName,
                    new HashSet<string> {fromOrToEqualsToString}, allowNullFromOrTo);
            }
            else
            {
                // no rhs specified, block should be with 'in' function call
                if (!(attr.ChildInContext is Function inFunction) ||
                    inFunction.Identifier?.Name != "in" ||
                    inFunction.Expressions.Length != 1 ||
                    inFunction.HasLookupExpressions ||
                    inFunction.ChildInContext != null)
                {
                    return null;
                }

                // The in argument must be a ConstantExpression with nothing attached, and its
                // Value is enumerated as an array.
                if (!(inFunction.Expressions[0] is ConstantExpression constant) ||
                    constant.HasLookupExpressions ||
                    constant.ChildInContext != null)
                {
                    return null;
                }

                var eventAttributeValues = new HashSet<string>();
                foreach (var eventAttributeValueAsObject in (Array) constant.Value)
                {
                    // A single non-string element rejects the whole match; duplicates collapse, so
                    // "a", "b", "a" gives a set of two values.
                    if (!(eventAttributeValueAsObject is string eventAttributeValueAsString))
                    {
                        return null;
                    }

                    eventAttributeValues.Add(eventAttributeValueAsString);
                }

                return logicalExpressionFactoryFunc(flowPoint, attributeName, eventAttributeValues,
                    allowNullFromOrTo);
            }
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            // Without an IFlowContext the original function call is evaluated as usual.
            if (!(visitor.CurrentContext is IFlowContext flowCalc))
            {
                visitor.Visit(Original);
                return true;
            }

            // The context's count becomes the result directly, with no occurrence list built by
            // this node.
            visitor.Result =
                flowCalc.GetFlowOccurrenceCountByEventAttributeValue(_flowPoint, _attributeName, _eventAttributeValues, _allowNullFromOrTo);
            return true;
        }

        public override LogicalExpression MakeCopy()
        {
            return null;
        }
    }
}
