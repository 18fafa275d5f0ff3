/*
 * A factory whose Create call produces a BuiltInFunction.
 */
namespace Selvano.Utils.Calc
{
	public interface IFunctionCreateFactory
	{
		BuiltInFunction Create();
	}
}
