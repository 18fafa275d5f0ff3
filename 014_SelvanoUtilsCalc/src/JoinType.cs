namespace Selvano.Utils.Calc
{
	/// <summary>
	/// Defines how to join rows.
	/// </summary>
	public enum JoinType
	{
		/// <summary>
		/// Inner is 0, so an unset JoinType means an inner join.
		/// </summary>
		Inner,
		LeftOuter
	}
}
