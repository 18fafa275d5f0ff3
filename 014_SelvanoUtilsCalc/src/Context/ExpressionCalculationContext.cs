/*
 * A calculation context that reads its inherited Root as an Expression and is created from a
 * parent context.
 */
using Selvano.Utils.Calc;

namespace Selvano.Utils.Calc.Context
{
    public class ExpressionCalculationContext : BaseContext
    {
        /// <summary>
        /// The cast throws InvalidCastException whenever Root holds something other than an
        /// Expression.
        /// </summary>
        private Expression Expression => (Expression)Root;

        public ExpressionCalculationContext(BaseContext parent) : base(parent)
        {
        }

        public static BaseContext Create(BaseContext parent)
        {
            return new ExpressionCalculationContext(parent);
        }
   }
}
