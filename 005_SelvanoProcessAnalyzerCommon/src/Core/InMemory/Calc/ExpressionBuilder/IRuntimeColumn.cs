/*
 * Describes a runtime column that has a temporary flag, an assignable expression column and a way
 * to reset value formatting.
 */
using Selvano.Utils;
using Selvano.Utils.Calc;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;
internal interface IRuntimeColumn
{
    bool IsTemporary { get; }

    ExpressionColumn ExpressionColumn { get; set; }

    void ResetValueFormatting();
}
