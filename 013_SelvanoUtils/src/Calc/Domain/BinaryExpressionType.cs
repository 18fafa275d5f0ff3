/*
 * Enumerates binary operators: logical, comparison, arithmetic, bitwise, shift and null
 * coalescing, with Unknown first.
 */
namespace Selvano.Utils.Calc.Domain
{
	public enum BinaryExpressionType
	{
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
		NullCoalescing,
	}
}
