/*
 * Declares one Visit overload per node type for double dispatch: each node's Accept calls
 * Visit(this), so the overload for that node's concrete type runs. Types that do not override
 * Accept land in Visit(LogicalExpression).
 */
namespace Selvano.Utils.Calc.Domain
{
    public abstract class LogicalExpressionVisitor
    {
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
        public abstract void Visit(ReturnStatement statement);
        public abstract void Visit(IfStatement statement);
        public abstract void Visit(Block statement);
        public abstract void Visit(WhileStatement statement);

        /// <summary>
        /// Visits a node's lookups first and then the next node in its context chain, which in turn
        /// visits its own chain. Derived visitors therefore reach whole chains by calling this
        /// after handling a node.
        /// </summary>
        protected virtual void OnLogicalExpressionVisited(LogicalExpression expression)
        {
            expression.LookupExpressions?.Each(expr => expr.Accept(this));
            expression.ChildInContext?.Accept(this);
        }
    }
}
