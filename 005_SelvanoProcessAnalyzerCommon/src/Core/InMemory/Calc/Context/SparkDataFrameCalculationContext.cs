using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    public class SparkDataFrameCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            // Delegates to the same-named class in Selvano.Utils.Calc.Context; the fully
            // qualified name is needed because this class shares its name.
            Selvano.Utils.Calc.Context.SparkDataFrameCalculationContext.RegisterToFunctionLibrary();
        }

        /// <summary>
        /// Child contexts inherit from the given parent calculation context.
        /// </summary>
        public SparkDataFrameCalculationContext(BaseContext parent): base(parent)
        {

        }
    }
}
