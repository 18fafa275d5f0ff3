/*
 * Exposes a FunctionDefinition held as the context root to expressions as read-only properties,
 * each read through GetFunctionDefinition's cast of Root. Create builds the context under a
 * parent.
 */
using System.Linq;

namespace Selvano.Utils.Calc.Context
{
  public class FunctionDefinitionCalculationContext : BaseContext
  {
    #region RegisterToFunctionLibrary

    public static void RegisterToFunctionLibrary()
    {
      // Arguments copies the parameter names into an object array. Body is the expression text, or
      // "<built-in>" when the definition has no expression.
      FunctionLibrary.Instance
        .RegisterProperties(
          new BuiltInProperty(typeof(FunctionDefinitionCalculationContext), "Name", (context) => GetFunctionDefinition(context).Name),
          new BuiltInProperty(typeof(FunctionDefinitionCalculationContext), "Arguments", (context) => GetFunctionDefinition(context).ParameterNames.Cast<object>().ToArray()),
          new BuiltInProperty(typeof(FunctionDefinitionCalculationContext), "Body", (context) => GetFunctionDefinition(context).Expression?.ToString() ?? "<built-in>"),
          new BuiltInProperty(typeof(FunctionDefinitionCalculationContext), "ContextTypeName", (context) => GetFunctionDefinition(context).ContextTypeName)
        );
    }

    #endregion

    #region Constructor

    public FunctionDefinitionCalculationContext(BaseContext parent) : base(parent)
    {
    }

    #endregion

    #region Factory method

    public static BaseContext Create(BaseContext parent)
    {
      return new FunctionDefinitionCalculationContext(parent);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Throws InvalidCastException if the root is not a FunctionDefinition.
    /// </summary>
    internal static FunctionDefinition GetFunctionDefinition(BaseContext context)
    {
      return (FunctionDefinition)context.Root;
    }

    #endregion
  }
}
