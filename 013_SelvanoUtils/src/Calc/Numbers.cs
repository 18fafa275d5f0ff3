using System.Globalization;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Arithmetic on boxed numbers of any type: integers stay 64-bit integers, anything with a
    /// decimal, double or float becomes that type; strings are read as numbers (invariant
    /// culture). A null operand gives null. A date plus or minus a time span is a date, and a date
    /// minus a date the time span between them.
    /// </summary>
    public static class Numbers
    {
        private enum Kind { Integer, Decimal, Double }

        private static object Normalize(object value, out Kind kind)
        {
            switch (value)
            {
                case string s:
                    if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
                    {
                        kind = Kind.Integer;
                        return l;
                    }
                    kind = Kind.Double;
                    return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                case decimal:
                    kind = Kind.Decimal;
                    return value;
                case double or float:
                    kind = Kind.Double;
                    return value;
                case bool b:
                    kind = Kind.Integer;
                    return b ? 1L : 0L;
                default:
                    kind = Kind.Integer;
                    return value;
            }
        }

        private static object Apply(object a, object b, Func<long, long, object> onLong, Func<decimal, decimal, object> onDecimal, Func<double, double, object> onDouble)
        {
            if (a == null || b == null || a is DBNull || b is DBNull)
            {
                return null;
            }
            a = Normalize(a, out var kindA);
            b = Normalize(b, out var kindB);
            var kind = (Kind)Math.Max((int)kindA, (int)kindB);
            return kind switch
            {
                Kind.Integer => onLong(Convert.ToInt64(a, CultureInfo.InvariantCulture), Convert.ToInt64(b, CultureInfo.InvariantCulture)),
                Kind.Decimal => onDecimal(Convert.ToDecimal(a, CultureInfo.InvariantCulture), Convert.ToDecimal(b, CultureInfo.InvariantCulture)),
                _ => onDouble(Convert.ToDouble(a, CultureInfo.InvariantCulture), Convert.ToDouble(b, CultureInfo.InvariantCulture)),
            };
        }

        public static object Add(object a, object b) => a is DateTime date && b is TimeSpan span ? date + span
            : Apply(a, b, (x, y) => x + y, (x, y) => x + y, (x, y) => x + y);

        public static object Subtract(object a, object b) => a is DateTime date && b is DateTime other ? date - other
            : a is DateTime start && b is TimeSpan span ? start - span
            : Apply(a, b, (x, y) => x - y, (x, y) => x - y, (x, y) => x - y);

        public static object Multiply(object a, object b) => Apply(a, b, (x, y) => x * y, (x, y) => x * y, (x, y) => x * y);

        /// <summary>
        /// Integer operands divide as integers (callers convert to double first when they want a
        /// fraction).
        /// </summary>
        public static object Divide(object a, object b) => Apply(a, b, (x, y) => x / y, (x, y) => x / y, (x, y) => x / y);

        public static object Modulo(object a, object b) => Apply(a, b, (x, y) => x % y, (x, y) => x % y, (x, y) => x % y);
    }
}
