/*
 * A context with no members of its own. Create builds one under the given parent.
 */
namespace Selvano.Utils.Calc.Context
{
  public class GenericCalculationContext : BaseContext
  {
    public GenericCalculationContext(BaseContext parent) : base(parent)
    {
    }

    public static BaseContext Create(BaseContext parent)
    {
      return new GenericCalculationContext(parent);
    }
  }
}
