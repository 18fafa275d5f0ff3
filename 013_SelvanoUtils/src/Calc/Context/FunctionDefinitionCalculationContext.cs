using Selvano.Utils.Calc;
using System;
using System.Linq;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Exposes metadata of a FunctionDefinition, which must be the root of this context.
    /// </summary>
    public class FunctionDefinitionCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            FunctionLibrary.Instance.RegisterProperties<FunctionDefinitionCalculationContext>(
                Property("Name", context => FDC(context).Name),
                Property("Arguments", context => FDC(context).ParameterNames.Cast<object>().ToArray()),
                Property("Body", context => FDC(context).Expression?.ToString() ?? "<built-in>"),
                Property("ContextTypeName", context => FDC(context).ContextTypeName),
                Property("Flags", context => FDC(context).Flags.ToString().Split(',').Select(p => p.Trim()).ToArray()));
        }
        public FunctionDefinitionCalculationContext(BaseContext parent) : base(parent) { }

        public static BaseContext Create(BaseContext parent) => new FunctionDefinitionCalculationContext(parent);

        internal static FunctionDefinition FDC(BaseContext context) => (FunctionDefinition)context.Root;
    }
}
