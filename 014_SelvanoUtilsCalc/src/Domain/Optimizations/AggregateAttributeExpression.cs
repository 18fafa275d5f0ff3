/*
 * Rewrites an aggregate call such as sum, average, median, max or min over a single argument that
 * reads an attribute from each item of a property chain. The rewritten node lets evaluation pass
 * the whole array and the attribute name to the context in one call. TryApply recognises two tree
 * shapes, copies the property part without its attribute child, and stores that copy with the
 * aggregation kind and the attribute name. Evaluate visits the copy to get the array, and it falls
 * back to the original function when the context cannot aggregate that array.
 */
using System;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class AggregateAttributeExpression : OptimizedExpression
    {
        private readonly OccurrenceAggregation _aggregation;
        private readonly string _attributeName;
        private readonly Property _arrayExpression;


        public AggregateAttributeExpression(
            LogicalExpression origFuncCall, OccurrenceAggregation aggregation, Property arrayExpression,
            string attributeName)
            : base(origFuncCall)
        {
            _aggregation = aggregation;
            _arrayExpression = arrayExpression;
            _attributeName = attributeName;
        }

        /// <summary>
        /// Returns null when the expression has neither accepted shape, so the caller can try other
        /// rewrites; otherwise it returns a replacement node that keeps the original call.
        /// </summary>
        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            if (!(expr is Function func) || func.Identifier?.Name == null)
                return null;

            switch (func.Identifier.Name)
            {
                case "average":
                case "median":
                case "sum":
                case "max":
                case "min":
                    break;
                default:
                    return null;
            }

            if (func.Expressions.Length != 1)
                return null;

            // The switch above allows only five names, and Enum.Parse ignores case here, so for
            // example "median" maps to the OccurrenceAggregation member of that name.
            var aggregation = (OccurrenceAggregation)Enum.Parse(typeof(OccurrenceAggregation), func.Identifier.Name, true);

            // First shape: the argument was already rewritten into an attribute call whose
            // Original is a self-chain wrapper; the wrapper's underlying property is copied.
            if (func.Expressions[0] is AttributeFunctionCallExpression attr)
            {
                var prop = attr.Original as ChainWithSelfExpression;

                if (prop != null)
                {
                    var newProp = (Property)prop.Original.MakeCopy();
                    // Cleared on the copy only, so visiting it yields the collection rather than
                    // attribute values, while the original tree keeps its child for the fallback
                    // path.
                    newProp.ChildInContext = null;
                    return new AggregateAttributeExpression(func, aggregation, newProp,
                        attr.AttributeName);
                }
            }

            // Second shape: a plain property with no lookups and normal chaining, whose direct
            // child is an attribute call with no further children, lookups or null-conditional
            // chaining.
            if (!(func.Expressions[0] is Property eventAttributeExpression) ||
                eventAttributeExpression.HasLookupExpressions ||
                eventAttributeExpression.ChildInContextChainType != ContextChainType.Normal)
                return null;

            if (!(eventAttributeExpression.ChildInContext is AttributeFunctionCallExpression attributeCall) ||
                attributeCall.ChildInContextNullConditional || attributeCall.HasChildExpressions ||
                attributeCall.HasLookupExpressions)
                return null;

            {
                var newProp = (Property)eventAttributeExpression.MakeCopy();
                newProp.ChildInContext = null;
                return new AggregateAttributeExpression(func, aggregation, newProp,
                    attributeCall.AttributeName);
            }
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            var context = visitor.CurrentContext;

            visitor.Visit(this._arrayExpression);
            
            // Only a non-empty object array whose first element the context supports takes the
            // fast path; an empty array, a non-array result or an unsupported item evaluates the
            // original function instead.
            if (visitor.Result is object[] arr && arr.Length>0 && context.ObjectSupportsAttributeValues(arr[0]))
            {
                visitor.Result =
                    context.GetAggregatedAttributeValues(arr, _attributeName, _aggregation);
            }
            else
            {
                visitor.Visit((Function)Original);
            }

            return true;
        }

        public override LogicalExpression MakeCopy()
        {
            return null;
        }
    }
}
