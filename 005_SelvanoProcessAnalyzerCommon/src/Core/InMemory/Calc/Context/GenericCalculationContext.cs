/*
 * A calculation context that registers no properties of its own and only links to its parent
 * through the base constructor.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    public class GenericCalculationContext : BaseContext
    {
        public GenericCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
            : base(parent)
        {
        }
    }
}
