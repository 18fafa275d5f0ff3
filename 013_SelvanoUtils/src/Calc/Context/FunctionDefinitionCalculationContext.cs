/*
 * Exposes a function definition, held as the context's root, to expressions as read-only
 * properties registered under this context type. Each lambda casts the root through
 * GetFunctionDefinition and reshapes one member into a plain value.
 */
using Selvano.Utils.Calc;
using System;
using System.Linq;

namespace Selvano.Utils.Calc.Context
{
    public class FunctionDefinitionCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            // Body falls back to "<built-in>" when the definition has no expression. Flags splits
            // the enum's comma-separated text into trimmed names, so "X, Y" becomes ["X", "Y"].
            FunctionLibrary.Instance.RegisterProperties<FunctionDefinitionCalculationContext>(
                Property("Name", context => GetFunctionDefinition(context).Name),
                Property("Arguments", context => GetFunctionDefinition(context).ParameterNames.Cast<object>().ToArray()),
                Property("Body", context => GetFunctionDefinition(context).Expression?.ToString() ?? "<built-in>"),
                Property("ContextTypeName", context => GetFunctionDefinition(context).ContextTypeName),
                Property("Flags", context => GetFunctionDefinition(context).Flags.ToString().Split(',').Select(p => p.Trim()).ToArray()));
        }
        public FunctionDefinitionCalculationContext(BaseContext parent) : base(parent) { }

        public static BaseContext Create(BaseContext parent) => new FunctionDefinitionCalculationContext(parent);

        /// <summary>
        /// The cast throws if the root is not a FunctionDefinition.
        /// </summary>
        internal static FunctionDefinition GetFunctionDefinition(BaseContext context) => (FunctionDefinition)context.Root;
    }
}
