namespace Selvano.Utils.Calc.Domain
{
	/// <summary>
	/// Defines the type of a constant value.
	/// </summary>
	public enum ValueType
	{
		/// <summary>
		/// This is a different enum from Selvano.Utils.Calc.ValueType. Qualify the name when both
		/// namespaces are imported.
		/// </summary>
		Integer,
		String,
		DateTime,
		Float,
		Boolean
	}
}
