/*
 * Double-dispatch base for walking expression trees: each node's Accept calls the Visit overload
 * for its own type, and subclasses implement one overload per node kind. Helpers let a visitor
 * follow lookups and member chains from a node. They can also block recursion into one particular
 * expression while an action runs, restoring the previous block afterwards. Optimized and constant
 * wrappers by default visit the expression they hold, and Spark nodes by default go to the generic
 * overload.
 */
using System.Runtime.CompilerServices;
using Selvano.Utils.Calc.Domain.Optimizations;

namespace Selvano.Utils.Calc.Domain {
    public abstract class LogicalExpressionVisitor {
        /// <summary>
        /// The one expression that AllowChainingRecursion currently refuses. Null means no
        /// expression is refused.
        /// </summary>
        private LogicalExpression? _stopRecursionForExpression;

        /// <summary>
        /// Catch-all overload. It is reached by nodes that do not override Accept, because the base
        /// Accept calls it.
        /// </summary>
        public abstract void Visit(LogicalExpression expression);

        public abstract void Visit(TernaryExpression expression);

        public abstract void Visit(BinaryExpression expression);

        public abstract void Visit(UnaryExpression expression);

        public abstract void Visit(ValueExpression expression);

        public abstract void Visit(Function function);

        public abstract void Visit(Identifier identifier);

        public abstract void Visit(Property property);

        public abstract void Visit(ArrayExpression arrayExpression);

        public abstract void Visit(DictionaryExpression dictionaryExpression);

        public abstract void Visit(ExpressionList expressionList);

        public abstract void Visit(LookupExpression lookupExpression);

        public abstract void Visit(FunctionDefinitionExpression expression);

        public abstract void Visit(AssignmentExpression expression);

        public abstract void Visit(IncrementDecrementExpression expression);

        public abstract void Visit(ReturnStatement statement);

        public abstract void Visit(IfStatement statement);

        public abstract void Visit(Block statement);

        public abstract void Visit(SqlExpression sqlExpression);

        public abstract void Visit(WhileStatement statement);

        public abstract void Visit(ForStatement statement);
        public abstract void Visit(TemplateStringLiteralExpression expr);
        public abstract void Visit(BreakStatement statement);
        
        public abstract void Visit(ContinueStatement statement);
        
        public abstract void Visit(SwitchStatement statement);
        
        public abstract void Visit(CaseClauseStatement statement);
        
        public abstract void Visit(DefaultStatement statement);
        
        public abstract void Visit(TryStatement statement);

        public abstract void Visit(CatchClauseStatement statement);

        public abstract void Visit(FinallyStatement statement);
        public abstract void Visit(ThrowStatement statement);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool AllowChainingRecursion(LogicalExpression expression) {
            return !ReferenceEquals(_stopRecursionForExpression, expression);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void RecurseOneLevelOfChainingToChildExpression(
            LogicalExpression expression,
            Action<LogicalExpression> recursionAction,
            bool useGivenExpressionAsChildExpressionItself = false
        ) {
            var lastStopRecursionForExpression = _stopRecursionForExpression;
            // By default the blocked target is the node's chained child; with the flag set, it is
            // the node itself. For example, for a.b, recursing on a with default arguments makes
            // AllowChainingRecursion(b) false while the action runs.
            _stopRecursionForExpression = useGivenExpressionAsChildExpressionItself ? expression : expression.ChildInContext;

            try {
                recursionAction.Invoke(expression);
            } finally {
                // Restored in finally, so nested calls and exceptions leave the previous target in
                // place.
                _stopRecursionForExpression = lastStopRecursionForExpression;
            }
        }

        public virtual void OnLogicalExpressionVisited(LogicalExpression expression) {
            // Lookups are visited before the chained child.
            expression.LookupExpressions?.Each(expr => expr.Accept(this));
            expression.ChildInContext?.Accept(this);
        }

        public virtual void Visit(OptimizedExpression expr) {
            // Visits the expression held as Original, so a visitor with no special handling walks
            // that node.
            expr.Original.Accept(this);
        }

        public virtual void Visit(ConstantExpression expr) {
            // The cast selects the OptimizedExpression overload, so a subclass override of that
            // overload also handles constants.
            Visit((OptimizedExpression) expr);
        }

        /// <summary>
        /// A Spark expression is turned into PySpark by the Python visitors; the others see it as a
        /// plain node.
        /// </summary>
        public virtual void Visit(SparkExpression expr) {
            // Without the cast, this call would resolve to this same overload and recurse
            // endlessly.
            Visit((LogicalExpression) expr);
        }
    }
}
