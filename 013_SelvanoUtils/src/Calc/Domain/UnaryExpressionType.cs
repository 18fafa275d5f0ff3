/*
 * Enumerates the three unary operators: logical not, negation and bitwise not.
 */
namespace Selvano.Utils.Calc.Domain
{
	public enum UnaryExpressionType
	{
		Not,
		Negate,
		BitwiseNot,
	}
}
