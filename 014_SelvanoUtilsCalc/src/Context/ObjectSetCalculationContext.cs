/*
 * A context that does not resolve names for its children itself. It hands child property and
 * function lookups straight to its parent.
 */
namespace Selvano.Utils.Calc.Context
{
  public class ObjectSetCalculationContext : BaseContext
  {
    public ObjectSetCalculationContext(BaseContext parent) : base(parent) { }

    public static BaseContext Create(BaseContext parent)
    {
      return new ObjectSetCalculationContext(parent);
    }

    public override bool EvaluatePropertyFromChildContext(BaseContext childContext, string name, out object result)
    {
      result = null;
      // With no parent, the null-conditional yields null, which is not true, so the lookup fails
      // with a null result.
      return _parentContext?.EvaluatePropertyFromChildContext(childContext, name, out result) == true;
    }

    public override bool EvaluateFunctionFromChildContext(BaseContext childContext, string name, FunctionArgs args, out object result)
    {
      result = null;
      return _parentContext?.EvaluateFunctionFromChildContext(childContext, name, args, out result) == true;
    }
  }
}
