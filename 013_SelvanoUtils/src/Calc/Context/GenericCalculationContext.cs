/*
 * Provides a context type with no properties or functions of its own, created through Create with
 * a given parent.
 */
using Selvano.Utils.Calc;

namespace Selvano.Utils.Calc.Context
{
    public class GenericCalculationContext : BaseContext
    {
        public GenericCalculationContext(BaseContext parent) : base(parent) { }

        public static BaseContext Create(BaseContext parent) => new GenericCalculationContext(parent);
    }
}
