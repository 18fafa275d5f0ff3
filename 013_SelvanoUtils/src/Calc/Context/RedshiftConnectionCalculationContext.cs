/*
 * Defines a Redshift connection context whose registration hook is empty, so it adds nothing to
 * the function library; instances are created through Create with their parent.
 */
using Selvano.Utils.Calc;

namespace Selvano.Utils.Calc.Context
{
    public class RedshiftConnectionCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
        }
        public RedshiftConnectionCalculationContext(BaseContext parent) : base(parent)
        {
        }

        public static BaseContext Create(BaseContext parent) => new RedshiftConnectionCalculationContext(parent);
    }
}
