/*
 * Carries the unevaluated argument expressions of one call into a function's evaluation.
 */
using System.Linq.Expressions;
using Antlr4.Runtime;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
    public class FunctionArgs : ParameterArgs
    {
        public LogicalExpression[] Parameters { get; set; }
        public bool WasNotHandled = false;

        public FunctionArgs(int numArgs)
        {
            // Every slot starts null until the caller fills it.
            Parameters = new LogicalExpression[numArgs];
        }
    }
}
