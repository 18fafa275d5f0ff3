/*
 * Rewrites a parsed expression tree in place before evaluation. When a first index or a maximum
 * element count is set, the only change is replacing a trailing bare `events` identifier with an
 * EventsWindow call that carries those limits. Otherwise constant folding runs if the evaluation
 * visitor has a current context, followed by the general optimization visitor. The same
 * ParsedExpression instance is returned, with its Root swapped as needed.
 */
using Selvano.Utils.Calc.Domain.Optimizations;

namespace Selvano.Utils.Calc.Domain {
    public class ExpressionOptimizer {
        /// <summary>
        /// Set by the caller before Optimize. If either this or FirstIndex is non-null, Optimize
        /// takes the event-window path and skips folding and the other optimizations.
        /// </summary>
        public long? MaxNumResultArrayElements;
        public int? FirstIndex;
        private EvaluationVisitor? _evaluationVisitor;

        public ExpressionOptimizer(EvaluationVisitor visitor) {
            _evaluationVisitor = visitor;
        }

        public ParsedExpression Optimize(ParsedExpression expr) {
            if (FirstIndex.HasValue || MaxNumResultArrayElements.HasValue) {
                return ExtractEventWindow(expr);
            }

            if (expr.Root == null) {
                return expr;
            }

            // constant folding
            var context = _evaluationVisitor?.CurrentContext;
            if (context != null) {
                var constantFoldingVisitor = new ConstantFoldingVisitor(context);
                expr.Root.Accept(constantFoldingVisitor);

                // The root is reassigned because the folded form may be a different node from the
                // one visited.
                expr.Root = constantFoldingVisitor.ConvertToFoldedExpressionIfNeeded(expr.Root);
            }

            // other optimizations
            var visitor = new OptimizationVisitor();
            expr.Root.Accept(visitor);
            // A null NewExpression leaves the root as it was.
            if (visitor.NewExpression != null) {
                expr.Root = visitor.NewExpression;
            }

            return expr;
        }

        private ParsedExpression ExtractEventWindow(ParsedExpression parsedExpr) {
            ILogicalExpressionSequence? prevSequence = null;
            var exprToProcess = parsedExpr.Root;
            // Follows the last child down through nested sequences. For example, with Root = list
            // [a, list [b, events]], the loop ends with exprToProcess = events and prevSequence =
            // the inner list. An empty sequence yields null and stops the loop.
            while (exprToProcess is ILogicalExpressionSequence logicalExpressionSequence) {
                prevSequence = exprToProcess as ILogicalExpressionSequence;
                exprToProcess = logicalExpressionSequence.ChildExpressions.LastOrDefault();
            }

            var expr = exprToProcess as Identifier;
            // Name is lower-cased, so `Events` also matches. An identifier that has lookups or a
            // chained member is left alone.
            if (expr?.Name.Equals("events") == true && !expr.IsExpressionIdentifier) {
                // The new call and its name identifier take the source position of the identifier
                // they replace.
                var func = new Function(null, new Identifier(null, "EventsWindow") { SourceLine = expr.SourceLine, SourceColumn = expr.SourceColumn },
                    new LogicalExpression[] {
                        new ValueExpression(FirstIndex),
                        new ValueExpression(MaxNumResultArrayElements)
                    }) { SourceLine = expr.SourceLine, SourceColumn = expr.SourceColumn };

                if (prevSequence != null) {
                    // Index ^1 replaces the last child of the sequence found above.
                    prevSequence.ChildExpressions[^1] = func;
                } else {
                    parsedExpr.Root = func;
                }

                // The flag is set only when the replacement happened. Without a trailing `events`,
                // the expression is returned unchanged and unflagged.
                parsedExpr.EventWindowOptimized = true;
            }

            return parsedExpr;
        }
    }
}
