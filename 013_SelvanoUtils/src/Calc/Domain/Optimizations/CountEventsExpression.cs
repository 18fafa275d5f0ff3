/*
 * Replaces a count call over events narrowed by a simple attribute filter with a node that asks
 * the context for the count directly. TryApply needs count with one argument and no child
 * expressions. That argument must be an events property with no lookups and a normal chain. The
 * property must be filtered by an equality filter, giving one accepted value, or an in-filter,
 * giving a list; anything else yields null. Evaluate uses IEventCountCalculationContext when the
 * current context implements it. Otherwise it evaluates the original function, so it always
 * reports success.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Util;

using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class CountEventsExpression : OptimizedExpression
    {
        private readonly string _eventAttributeName;
        private readonly object[] _acceptedAttributeValues;

        public CountEventsExpression(CountEventsExpression copyFrom)
            : base(copyFrom)
        {
            this._eventAttributeName = copyFrom._eventAttributeName;
            // The copy gets its own array of accepted values, so changing one copy's array does
            // not reach the other.
            this._acceptedAttributeValues = copyFrom._acceptedAttributeValues.ToArray();

        }

        public CountEventsExpression(Function origFuncCall, string eventAttributeName, object[] acceptedAttributeValues)
            : base(origFuncCall)
        {
            this._eventAttributeName = eventAttributeName;
            this._acceptedAttributeValues = acceptedAttributeValues;
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            if (expr is Function fnExpr && fnExpr.Identifier?.Name == "count" && fnExpr.Expressions.Length == 1 && !fnExpr.HasChildExpressions
                && fnExpr.Expressions[0] is Property property && property.Name == "events" && !property.HasLookupExpressions && property.ChildInContextChainType == ContextChainType.Normal)
            {
                if (property.ChildInContext is SimpleAttributeEqualityFilterExpression filterExpr1)
                {
                    // An equality filter becomes a one-element list, so both filter kinds reach
                    // the context in the same shape.
                    return new CountEventsExpression(fnExpr, filterExpr1.AttributeValueExpression.AttributeName, new object[] { filterExpr1.Value });
                }
                if (property.ChildInContext is SimpleAttributeInFilterExpression filterExpr2)
                {
                    return new CountEventsExpression(fnExpr, filterExpr2.AttributeValueExpression.AttributeName, filterExpr2.AcceptedValues);
                }
            }
            return null;
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            if (visitor.CurrentContext is IEventCountCalculationContext eventCountContext)
            {
                visitor.Result = eventCountContext.GetEventsCountByEventAttributeValue(visitor, _eventAttributeName, _acceptedAttributeValues);
            }
            else
            {
                // Without a counting context, the original count call is evaluated as if no
                // rewrite had been made.
                visitor.Visit((Function)this.Original);
            }
            return true;
        }

        public override LogicalExpression MakeCopy()
        {
            return new CountEventsExpression(this);
        }

        /// <summary>
        /// Contexts implementing this count matching events themselves, from the attribute name and
        /// the accepted values.
        /// </summary>
        public interface IEventCountCalculationContext
        {
            object GetEventsCountByEventAttributeValue(EvaluationVisitor visitor, string eventAttributeName, object[] acceptedAttributeValues);
        }
    }
}
