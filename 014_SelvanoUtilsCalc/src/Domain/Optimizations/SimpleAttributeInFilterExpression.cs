/*
 * Rewrites a "where" filter of the form attribute call chained into "in" with one constant array
 * into a membership test. TryApply walks the chain step by step and returns null at the first
 * mismatch: no lookups, no null-conditional chaining, nothing after "in", and a constant whose
 * value is an object array. Evaluate evaluates the attribute expression and yields the context
 * root if its result equals any accepted value, else EmptyResult.Instance. Data-frame contexts
 * fall back to the original function.
 */
using Selvano.Utils.Calc.Context;
using System.Linq;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class SimpleAttributeInFilterExpression : OptimizedExpression
    {
        public AttributeFunctionCallExpression AttributeValueExpression;
        public object[] AcceptedValues;
        
        public SimpleAttributeInFilterExpression(Function origFuncCall, AttributeFunctionCallExpression attValExpression, object[] acceptedValues) : base(origFuncCall)
        {
            AttributeValueExpression = attValExpression;
            AcceptedValues = acceptedValues;
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            if (!(expr is Function where) || where.Identifier?.Name != "where" || where.Expressions.Length != 1)
            {
                return null;
            }

            // The where argument must be the attribute call itself, and its link to the next call
            // must not be null-conditional.
            if (!(where.Expressions[0] is AttributeFunctionCallExpression attValExpression) || attValExpression.HasLookupExpressions ||
                attValExpression.ChildInContextNullConditional)
            {
                return null;
            }

            // The chained child must be a single-argument "in" call that ends the chain.
            if (!(attValExpression.ChildInContext is Function inFunction) || inFunction.Identifier?.Name != "in" ||
                inFunction.Expressions.Length != 1 || inFunction.HasLookupExpressions || inFunction.ChildInContext != null)
            {
                return null;
            }

            // The array is taken from the constant at rewrite time and stored as AcceptedValues.
            if (!(inFunction.Expressions[0] is ConstantExpression inValues) || inValues.HasLookupExpressions ||
                inValues.ChildInContext != null || !(inValues.Value is object[] filterValues))
            {
                return null;
            }

            return new SimpleAttributeInFilterExpression(where, attValExpression, filterValues);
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
            AttributeValueExpression.Evaluate(visitor);
            object attVal = visitor.Result;
            // Each accepted value is compared with the most precise common type; for accepted
            // values 1 and 2 an attribute value of 2 keeps the root, and an empty array never
            // matches.
            visitor.Result = AcceptedValues.Any(acceptedValue => visitor.CompareUsingMostPreciseType(attVal, acceptedValue) == 0) ? curContext.Root : EmptyResult.Instance;
            return true;
        }

        public override LogicalExpression MakeCopy()
        {
            return null;
        }
    }
}
