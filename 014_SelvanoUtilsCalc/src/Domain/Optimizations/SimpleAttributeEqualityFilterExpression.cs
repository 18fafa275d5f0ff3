/*
 * Rewrites a "where" filter whose single condition is an equality between an attribute call and a
 * plain value into a direct comparison. TryApply accepts the attribute on either side of the
 * equality, captures the other side's value once, and returns null when the shape does not match.
 * Evaluate evaluates only the attribute, compares it with the stored value, and yields the context
 * root on a match or EmptyResult.Instance otherwise. Data-frame contexts fall back to visiting the
 * original function.
 */
using Selvano.Utils.Calc.Context;
using System.Linq;
using System;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class SimpleAttributeEqualityFilterExpression : OptimizedExpression
    {
        public AttributeFunctionCallExpression AttributeValueExpression;
        public object Value;
        public SimpleAttributeEqualityFilterExpression(Function origFuncCall, AttributeFunctionCallExpression attValExpression, object value) : base(origFuncCall)
        {
            AttributeValueExpression = attValExpression;
            Value = value;
        }

        /// <summary>
        /// Copy constructor: the attribute expression is copied through MakeCopy, while Value is
        /// assigned from the source, so both instances refer to the same value object.
        /// </summary>
        public SimpleAttributeEqualityFilterExpression(SimpleAttributeEqualityFilterExpression from) : base(from)
        {
            AttributeValueExpression = (AttributeFunctionCallExpression)from.AttributeValueExpression.MakeCopy();
            Value = from.Value;
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            if (expr is Function where)
            {
                // Only a "where" with exactly one argument and no lookups on the call itself
                // qualifies.
                if (where.Identifier?.Name == "where" &&
                    where.Expressions.Length == 1 &&
                    !where.HasLookupExpressions)
                {
                    if (where.Expressions[0] is BinaryExpression be &&
                        be.Type == BinaryExpressionType.Equal)
                    {
                        LogicalExpression valExpression;
                        // The left side is tried first; if it is not an attribute call, the right
                        // side is tried and the left side becomes the value side.
                        AttributeFunctionCallExpression attValExpression = be.LeftExpression as AttributeFunctionCallExpression;
                        if (attValExpression == null)
                        {
                            attValExpression = be.RightExpression as AttributeFunctionCallExpression;
                            valExpression = be.LeftExpression;
                        }
                        else
                        {
                            valExpression = be.RightExpression;
                        }
                        // Both sides must be leaf expressions, so a chained attribute or a
                        // compound value rejects the optimization.
                        if (attValExpression != null &&
                            !attValExpression.HasChildExpressions &&
                            valExpression != null &&
                            !valExpression.HasChildExpressions)
                        {
                            // The value is read here, at rewrite time, so it must be a value
                            // expression rather than something computed per element.
                            if (valExpression is IValueExpression valExp)
                            {
                                return new SimpleAttributeEqualityFilterExpression(where, attValExpression, valExp.Value);
                            }
                        }
                    }
                }
            }
            return null;
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            var curContext = visitor.CurrentContext;
            if (curContext is DataFrameCalculationContext)
            {
		// nothing we can do here.
                visitor.Visit(Original);
                return true;
            }
            // The attribute result is left in visitor.Result by Evaluate and read back on the next
            // line.
            AttributeValueExpression.Evaluate(visitor);
            object attVal = visitor.Result;
            // For a stored value of 5, an attribute value that compares as 5 under the most
            // precise common type keeps the root; any other value filters it out.
            if (visitor.CompareUsingMostPreciseType(attVal, Value) == 0)
            {
                visitor.Result = curContext.Root;
            }
            else
            {
                visitor.Result = EmptyResult.Instance;
            }
            return true;
        }

        public override LogicalExpression MakeCopy()
        {
            return new SimpleAttributeEqualityFilterExpression(this);
        }
    }
}
