/*
 * Enumerates join kinds: inner, left outer, right outer, full outer and cross.
 */
namespace Selvano.Utils.Calc
{
	public enum JoinType
	{
		Inner,
		LeftOuter,
		RightOuter,
		Outer,
		Cross
	}
}
