/*
 * Enumerates the six comparison operators: equality, inequality and four orderings.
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
