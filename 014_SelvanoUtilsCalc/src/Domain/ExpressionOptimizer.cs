/*
 * When either limit is set, rewrites a parsed expression whose final value is the bare identifier
 * events into a call to EventsWindow, passing FirstIndex and MaxNumResultArrayElements as its
 * arguments. The rewrite changes the given ParsedExpression and returns that same instance.
 */
using System.Linq;

namespace Selvano.Utils.Calc.Domain
{
    public class ExpressionOptimizer
    {
        public int? MaxNumResultArrayElements;
        public int? FirstIndex;

        public ParsedExpression Optimize(ParsedExpression expr)
        {
            if (FirstIndex != null || MaxNumResultArrayElements != null)
            {
                return ExtractEventWindow(expr);
            }

            // Default: no optimization
            return expr;
        }

        private ParsedExpression ExtractEventWindow(ParsedExpression parsedExpr)
        {
            ILogicalExpressionSequence parent = null;
            var expr = parsedExpr.Root;
            // Follows the last child of each nested sequence. For x = 1; events it stops at
            // events, with parent set to the list. An empty sequence yields null, which matches
            // nothing below.
            while (expr is ILogicalExpressionSequence)
            {
                parent = expr as ILogicalExpressionSequence;
                expr = parent.ChildExpressions.LastOrDefault();
            }
            if (expr is Identifier identExpr && identExpr.Name.Equals("events") && !identExpr.IsExpressionIdentifier)
            {
                var newExpr = new Function(identExpr, new Identifier(identExpr, "EventsWindow"), new LogicalExpression[]
                {
                    new ValueExpression(identExpr) { Value = FirstIndex },
                    new ValueExpression(identExpr) { Value = MaxNumResultArrayElements }
                });
                if (parent != null) parent.ChildExpressions[parent.ChildExpressions.Count - 1] = newExpr;
                else parsedExpr.Root = newExpr;

                parsedExpr.EventWindowOptimized = true;
            }

            return parsedExpr;
        }
    }
}
