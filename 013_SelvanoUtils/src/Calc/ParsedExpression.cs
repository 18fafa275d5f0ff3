/*
 * Wraps the root LogicalExpression of a parsed expression, along with a flag marking event-window
 * optimization.
 */
using Antlr4.Runtime;
using System.Linq.Expressions;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils;
using Selvano.Utils.Calc.Grammar;

namespace Selvano.Utils.Calc
{
    public class ParsedExpression
    {
        public LogicalExpression Root;
        public bool EventWindowOptimized = false;

        public ParsedExpression(LogicalExpression root)
        {
            Root = root;
        }

        public override string ToString()
        {
            // A missing root yields an empty string instead of a null.
            return Root?.ToString() ?? "";
        }
    }
}
