/*
 * Extends the function definition context of Selvano.Utils.Calc with a RequiredPreProcessing
 * property that reports, as text, which preprocessing a built-in or user defined function needs.
 */
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    public class FunctionDefinitionCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            // The base library's properties are registered first, and this class then adds its own
            // property to the same FunctionLibrary.
            Selvano.Utils.Calc.Context.FunctionDefinitionCalculationContext.RegisterToFunctionLibrary();
            FunctionLibrary.Instance.RegisterProperties(new[]
            {
                new BuiltInProperty(typeof(FunctionDefinitionCalculationContext), "RequiredPreProcessing", context =>
                {
                    // Built-ins declare their types directly, user defined functions get them
                    // computed from their expression, and any other root gives the empty result.
                    // PreProcessTypes.None is also mapped to EmptyResult.Instance before ToString.
                    if(context.Root is IBuiltInRequiresPreProcessing builtInRoot)
                    {
                        var t = builtInRoot.RequiredPreProcessTypes;
                        return ((t == PreProcessTypes.None) ? EmptyResult.Instance : t)?.ToString();
                    }
                    if (context.Root is UserDefinedFunction udfRoot)
                    {
                        // The description is passed as a delegate, so its text is built only if
                        // the callee invokes it.
                        var t = BaseContext.GetPreProcessTypesForExpression(udfRoot.Expression, () => $"expression of user defined function named {udfRoot.Name}");
                        return ((t == PreProcessTypes.None) ? EmptyResult.Instance : t)?.ToString();
                    }
                    return EmptyResult.Instance?.ToString();
                }),
            });
        }

        public FunctionDefinitionCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
            : base(parent)
        {
        }
    }
}
