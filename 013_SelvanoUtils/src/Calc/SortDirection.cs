/*
 * Sort direction; None is first, so it is the enum's default value.
 */
namespace Selvano.Utils.Calc
{
	public enum SortDirection
	{
		None,
		Ascending,
		Descending,
	}
}
