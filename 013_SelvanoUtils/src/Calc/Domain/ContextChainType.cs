/*
 * Enumerates context chain kinds: unknown, normal, or storing the context.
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
