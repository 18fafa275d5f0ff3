/*
 * Keeps the process-wide registry of built-in functions and properties. Registration appends to
 * lists. The generic overloads stamp each entry with the context type and its formatted name,
 * overwriting any values set by a constructor. OnAllFunctionsRegistered then builds
 * case-insensitive name lookups, so it must run after every registration.
 */
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc
{
    public class FunctionLibrary
    {
        private static FunctionLibrary _instance;

        /// <summary>
        /// Created on first access and then reused.
        /// </summary>
        public static FunctionLibrary Instance => _instance ?? (_instance = new FunctionLibrary());

        public List<BuiltInFunction> Functions { get; private set; } = new List<BuiltInFunction>();
        public List<BuiltInProperty> Properties { get; private set; } = new List<BuiltInProperty>();

        /// <summary>
        /// Null until OnAllFunctionsRegistered runs. Each lookup is a snapshot, so later
        /// registrations are missing until it is called again.
        /// </summary>
        public ILookup<string, BuiltInFunction> NameToFunction;
        public ILookup<string, BuiltInProperty> NameToProperty;

        public void RegisterFunctions<TContextType>(params IEnumerable<BuiltInFunction> functions)
        {
            var contextType = typeof(TContextType);
            var contextName = Selvano.Utils.Calc.Functions.FormatContextTypeForCalculationContext(contextType.Name);
            foreach (var function in functions)
            {
                function.ContextType = contextType;
                function.ContextName = contextName;
                Functions.Add(function);
            }
        }

        /// <summary>
        /// Registers functions whose constructors have set their context.
        /// </summary>
        public void RegisterFunctions(params IEnumerable<BuiltInFunction> functions) => Functions.AddRange(functions);

        /// <summary>
        /// Registers properties whose constructors have set their context.
        /// </summary>
        public void RegisterProperties(params IEnumerable<BuiltInProperty> properties) => Properties.AddRange(properties);

        public void RegisterProperties<TContextType>(params IEnumerable<BuiltInProperty> properties)
        {
            var contextType = typeof(TContextType);
            var contextName = Selvano.Utils.Calc.Functions.FormatContextTypeForCalculationContext(contextType.Name);
            foreach (var property in properties)
            {
                property.ContextType = contextType;
                property.ContextName = contextName;
                Properties.Add(property);
            }
        }

        public void OnAllFunctionsRegistered()
        {
            // The lists are reversed so that, within one lower-cased name, later registrations
            // come first. Example: "Sum" registered as A and then B gives B, A under "sum".
            NameToFunction = Enumerable.Reverse(Functions).ToLookup(key => key.Name.ToLower(), val => val);
            NameToProperty = Enumerable.Reverse(Properties).ToLookup(key => key.Name.ToLower(), val => val);
        }
    }
}
