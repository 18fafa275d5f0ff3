namespace Selvano.Utils.Calc
{
	/// <summary>
	/// Defines the type of value performing (prefetching) for a particular value.
	/// </summary>
	public enum ValueType
	{
		/// <summary>
		/// Value is performed as a single value.
		/// </summary>
		Single,

		/// <summary>
		/// Value is performed as a dynamic column.
		/// </summary>
		Dynamic,

		/// <summary>
		/// Value is performed as a dynamic column with pivot.
		/// </summary>
		Pivot,

		/// <summary>
		/// Value is performed in the first root object.
		/// </summary>
		FirstRootObject
	}
}
