/*
 * Rewrites count(events...) into a node that asks the context for the count directly, when the
 * events property ends in a single-attribute equality or "in" filter. TryApply accepts only a
 * one-argument count of a property named events with no lookups and normal chaining, and its child
 * must be one of the two already-rewritten filter nodes. Both filter kinds reduce to an attribute
 * name plus an array of accepted values. Evaluate uses IEventCountCalculationContext when it is
 * available and otherwise evaluates the original call.
 */
namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class CountEventsExpression : OptimizedExpression
    {
        private readonly string _eventAttributeName;
        private readonly object[] _acceptedAttributeValues;

        public CountEventsExpression(Function origFuncCall, string eventAttributeName, object[] acceptedAttributeValues)
            : base(origFuncCall)
        {
            _eventAttributeName = eventAttributeName;
            _acceptedAttributeValues = acceptedAttributeValues;
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            if (!(expr is Function func) || func.Identifier?.Name != "count")
                return null;

            if (func.Expressions.Length != 1)
                return null;

            if (!(func.Expressions[0] is Property eventsExpr) || eventsExpr.Name != "events" ||
                eventsExpr.HasLookupExpressions ||
                eventsExpr.ChildInContextChainType != ContextChainType.Normal)
            {
                return null;
            }

            var eq = eventsExpr.ChildInContext as SimpleAttributeEqualityFilterExpression;

            if (eq != null)
            {
                // An equality filter on value X becomes the one-element list {X}, so both filter
                // kinds go through the same context method.
                return new CountEventsExpression(func, eq.AttributeValueExpression.AttributeName,
                    new object[] {eq.Value});
            }

            var inx = eventsExpr.ChildInContext as SimpleAttributeInFilterExpression;

            if (inx != null)
            {
                return new CountEventsExpression(func, inx.AttributeValueExpression.AttributeName,
                    inx.AcceptedValues);
            }

            // Any other child, including a missing one, leaves the expression unchanged.
            return null;
        }
        
        public override bool Evaluate(EvaluationVisitor visitor)
        {
            if (!(visitor.CurrentContext is IEventCountCalculationContext context))
            {
                visitor.Visit((Function)Original);
                return true;
            }

            // The visitor is passed along with the name and the values, so the context can use it
            // while counting.
            visitor.Result = context.GetEventsCountByEventAttributeValue(visitor, _eventAttributeName, this._acceptedAttributeValues);
            
            return true;
        }
        
        public override LogicalExpression MakeCopy()
        {
            return null;
        }

        #region Internal classes

        public interface IEventCountCalculationContext
        {
            object GetEventsCountByEventAttributeValue(EvaluationVisitor visitor, string eventAttributeName, object[] acceptedAttributeValues);
        }

        #endregion
    }
}
