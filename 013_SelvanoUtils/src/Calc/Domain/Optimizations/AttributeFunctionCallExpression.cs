/*
 * Replaces two tree shapes with a node that reads a named attribute: a call of attribute with one
 * literal argument, and a "_" property whose plain child has already become such a node. TryApply
 * returns the new node or null. In the "_" case it goes through ChainWithSelfExpression.TryApply
 * and keeps that wrapper as Original. When the current context implements
 * IAttributeCalculationContext, it answers the lookup by name; otherwise only the self-chained
 * form has a fallback.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Util;

using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class AttributeFunctionCallExpression : OptimizedExpression
    {
        internal readonly string AttributeName;
        /// <summary>
        /// Set only for the "_" form; Original then holds the ChainWithSelfExpression, and Evaluate
        /// and OnLogicalExpressionVisited use it.
        /// </summary>
        private bool _hasSelfChaining;
        public AttributeFunctionCallExpression(LogicalExpression origFuncCall, string attributeName)
            : base(origFuncCall)
        {
            this.AttributeName = attributeName;
        }
        public AttributeFunctionCallExpression(AttributeFunctionCallExpression from)
            : base(from)
        {
            this.AttributeName = from.AttributeName;
            this._hasSelfChaining = from._hasSelfChaining;
        }

        public static LogicalExpression TryApply(LogicalExpression expr)
        {
            {
                if (expr is Property property)
                {
                    // The child must already have been rewritten into an attribute node before its
                    // "_" parent is tried, or this case does not match.
                    if (property.Name == "_" && property.HasLookupExpressions == false
                        && property.ChildInContextNullConditional == false && property.ChildInContext != null
                        && property.ChildInContextChainType == ContextChainType.Normal)
                    {
                        if (property.ChildInContext is AttributeFunctionCallExpression attributeFunctionCallExpression)
                        {

                            var selfExpression = ChainWithSelfExpression.TryApply(property);
                            if (selfExpression != null)
                            {
                                return new AttributeFunctionCallExpression(selfExpression.ChildInContext, attributeFunctionCallExpression.AttributeName)
                                {
                                    Original = selfExpression,
                                    _hasSelfChaining = true
                                };

                            }
                        }
                    }
                }
            }
            {
                if (expr is Function fnct)
                {
                    if (fnct.Identifier?.Name == "attribute" && fnct.Expressions.Length == 1 && !fnct.HasLookupExpressions)
                    {
                        if (fnct.Expressions[0] is IValueExpression attributeNameExpr)
                        {
                            // The literal is turned into text with the invariant culture, so the
                            // name does not depend on the current culture.
                            return new AttributeFunctionCallExpression(fnct, Convert.ToString(attributeNameExpr.Value, CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            return null;
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            var ctx = visitor.CurrentContext;
            if (ctx is IAttributeCalculationContext attributeContext)
            {
                visitor.Result = attributeContext.GetNamedAttributeValue(this.AttributeName);
                return true;
            }

            // The "_" form falls back to running the wrapper unless the context root is an array;
            // that case and the plain attribute call return false.
            if (_hasSelfChaining && !Functions.IsAnArray(ctx.Root))
            {
                Original.Accept(visitor);
                return true;
            }

            return false; // Return false to indicate that the optimization cannot be applied.

        }

        public override void OnLogicalExpressionVisited(EvaluationVisitor visitor)
        {
            // For the "_" form the visit is reported for Original's child instead of Original
            // itself.
            visitor.OnLogicalExpressionVisited(_hasSelfChaining ? Original.ChildInContext : Original);
        }

        public override LogicalExpression MakeCopy()
        {
            return new AttributeFunctionCallExpression(this);
        }

        /// <summary>
        /// Contexts implementing this answer attribute reads directly, without evaluating the
        /// original call.
        /// </summary>
        public interface IAttributeCalculationContext
        {
            object GetNamedAttributeValue(string attributeName);
        }
    }
}
