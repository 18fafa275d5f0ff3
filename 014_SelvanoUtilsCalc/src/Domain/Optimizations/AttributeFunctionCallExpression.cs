/*
 * Replaces attribute(name) calls, and "_" self-chains that end in such a call, with a node that
 * reads one named attribute straight from the evaluation context. TryApply first handles the
 * self-chain shape: it wraps the property with ChainWithSelfExpression and marks the node as
 * chained. Otherwise it accepts only a lookup-free attribute call whose single argument is a
 * constant value. Evaluate reads through IAttributeCalculationContext and, for chained nodes in
 * other contexts, falls back to the wrapped chain.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class AttributeFunctionCallExpression : OptimizedExpression
    {
        internal readonly string AttributeName;
        /// <summary>
        /// True when this node replaces a "_" chain; Original is then the ChainWithSelfExpression,
        /// which changes both the Evaluate fallback and the node reported as visited.
        /// </summary>
        private bool _hasSelfChaining;


        public AttributeFunctionCallExpression(LogicalExpression origFuncCall, string attributeName)
            : base(origFuncCall)
        {
            AttributeName = attributeName;
        }

        /// <summary>
        /// Copy constructor used by MakeCopy; it keeps the chaining flag so the copy falls back in
        /// the same way.
        /// </summary>
        public AttributeFunctionCallExpression(AttributeFunctionCallExpression from) : base(from)
        {
            AttributeName = from.AttributeName;
            _hasSelfChaining = from._hasSelfChaining;
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            // The child must already be an AttributeFunctionCallExpression, so this shape matches
            // only after the child call has been rewritten.
            if (expr is Property prop && prop.Name == "_" && !prop.HasLookupExpressions && !prop.ChildInContextNullConditional && prop.ChildInContext != null &&
                prop.ChildInContextChainType == ContextChainType.Normal &&
                prop.ChildInContext is AttributeFunctionCallExpression attr)
            {
                var prop2 = (ChainWithSelfExpression)ChainWithSelfExpression.TryApply(prop);

                if (prop2 != null)
                    return new AttributeFunctionCallExpression(prop2.ChildInContext, attr.AttributeName){Original = prop2, _hasSelfChaining = true};
            }
            
            if (!(expr is Function func))
                return null;

            if (func.Identifier?.Name != "attribute")
                return null;

            if (func.Expressions.Length != 1)
                return null;

            if (func.HasLookupExpressions)
                return null;

            // The name must be a constant; it is converted with the invariant culture, so a
            // numeric 12.5 becomes "12.5" in every locale.
            if (!(func.Expressions[0] is IValueExpression attributeNameExpr))
                return null;

            return new AttributeFunctionCallExpression(func, Convert.ToString(attributeNameExpr.Value, CultureInfo.InvariantCulture));
        }


        public override bool Evaluate(EvaluationVisitor visitor)
        {
            if (!(visitor.CurrentContext is IAttributeCalculationContext context))
            {
                if (_hasSelfChaining)
                {
                    base.Original.Accept(visitor);
                    return true;
                }

                // A plain attribute call outside a supporting context reports false and leaves the
                // handling to the visitor.
                return false;
            }

            visitor.Result = context.GetNamedAttributeValue(AttributeName);
            
            return true;
        }
        
        public override void OnLogicalExpressionVisited(EvaluationVisitor visitor)
        {
            // For chained nodes this reports the chain's attribute child instead of the wrapper
            // itself.
            visitor.OnLogicalExpressionVisited(_hasSelfChaining ? Original.ChildInContext : Original);
        }

        public override LogicalExpression MakeCopy()
        {
            return new AttributeFunctionCallExpression(this);
        }

        #region Internal classes

        public interface IAttributeCalculationContext
        {
            object GetNamedAttributeValue(string attributeName);
        }

        #endregion
    }
}
