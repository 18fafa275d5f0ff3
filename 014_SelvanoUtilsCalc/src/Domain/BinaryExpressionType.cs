namespace Selvano.Utils.Calc.Domain
{
	/// <summary>
	/// Defines the type of a binary expression.
	/// </summary>
	public enum BinaryExpressionType
	{
		/// <summary>
		/// Unknown is 0, so default(BinaryExpressionType) is Unknown.
		/// </summary>
		Unknown,
		And,
		Or,
		NotEqual,
		LesserOrEqual,
		GreaterOrEqual,
		Lesser,
		Greater,
		Equal,
		Minus,
		Plus,
		Modulo,
		Div,
		Times,
		BitwiseOr,
		BitwiseAnd,
		BitwiseXOr,
		LeftShift,
		RightShift,
		NullCoalescing
	}
}
