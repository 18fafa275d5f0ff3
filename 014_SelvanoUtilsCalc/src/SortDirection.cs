namespace Selvano.Utils.Calc
{
	/// <summary>
	/// Defines the direction of a sort.
	/// </summary>
	public enum SortDirection
	{
		/// <summary>
		/// None is 0, the default when no direction is given.
		/// </summary>
		None,
		Ascending,
		Descending
	}
}
