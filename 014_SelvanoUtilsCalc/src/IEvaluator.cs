/*
 * Contract for evaluating named functions and resolving named properties.
 */
namespace Selvano.Utils.Calc
{
	public interface IEvaluator
	{
		void EvaluateFunction(string name, FunctionArgs args);

		bool EvaluateProperty(string name, out object result);
	}
}
