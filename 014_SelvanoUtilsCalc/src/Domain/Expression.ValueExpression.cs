/*
 * Contract exposing a single read-only, object-typed Value property.
 */
namespace Selvano.Utils.Calc.Domain
{
    public interface IValueExpression
    {
        object Value { get; }
    }
}
