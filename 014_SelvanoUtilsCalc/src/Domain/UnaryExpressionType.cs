namespace Selvano.Utils.Calc.Domain
{
	/// <summary>
	/// Defines the type of a unary expression.
	/// </summary>
	public enum UnaryExpressionType
	{
		/// <summary>
		/// Not is 0, so default(UnaryExpressionType) is Not.
		/// </summary>
		Not,
		Negate,
		BitwiseNot
	}
}
