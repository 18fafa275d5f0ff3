/*
 * Names extra columns the expression builder can add; only Variation exists.
 */
namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

internal enum ExtraColumn
{
    Variation
}
