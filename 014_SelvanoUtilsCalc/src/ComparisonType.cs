/*
 * Enumerates six comparison kinds: equality, inequality and four ordering relations.
 */
namespace Selvano.Utils.Calc
{
    public enum ComparisonType
    {
        Equal,
        NotEqual,
        GreaterThan,
        LessThan,
        GreaterThanOrEqual,
        LessThanOrEqual
    }
}
