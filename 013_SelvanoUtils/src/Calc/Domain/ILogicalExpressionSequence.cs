/*
 * Marks an expression that holds an ordered list of child logical expressions.
 */
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Domain
{
    public interface ILogicalExpressionSequence
    {
        public IList<LogicalExpression> ChildExpressions { get; }
    }
}
