/*
 * Reuses the ML model context of Selvano.Utils.Calc: registration is handed to it, and this class
 * adds no properties, only a constructor chaining to its parent.
 */
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    public class MLModelCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            Selvano.Utils.Calc.Context.MLModelCalculationContext.RegisterToFunctionLibrary();
        }

        public MLModelCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
            : base(parent)
        {
        }
    }
}
