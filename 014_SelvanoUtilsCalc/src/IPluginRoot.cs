/*
 * Contract whose Bootstrap method receives a top-level calculation context.
 */
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc
{
	public interface IPluginRoot
	{
		void Bootstrap(BaseContext topContext);
	}
}
