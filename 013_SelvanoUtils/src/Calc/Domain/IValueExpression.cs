/*
 * Marks an expression that exposes a single value through its Value property.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain.Optimizations;

namespace Selvano.Utils.Calc.Domain
{
    public interface IValueExpression
    {
        object Value { get; }
    }
}
