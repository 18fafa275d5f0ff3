/*
 * Kinds of context chain; Unknown is the zero default.
 */
namespace Selvano.Utils.Calc.Domain
{
	public enum ContextChainType
	{
		Unknown,
		Normal,
		StoreContext
	}
}
