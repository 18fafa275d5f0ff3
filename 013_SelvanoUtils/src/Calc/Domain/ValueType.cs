/*
 * Enumerates scalar value types: integer, string, date-time, float and boolean.
 */
namespace Selvano.Utils.Calc.Domain
{
	public enum ValueType
	{
		Integer,
		String,
		DateTime,
		Float,
		Boolean
	}
}
