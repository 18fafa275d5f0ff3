/*
 * Walks a whole expression tree in post-order. Each Visit first passes the node's children to this
 * visitor, then calls OnLogicalExpressionVisited, which continues into the node's lookups and
 * context chain. Subclasses override only the overloads they need and call the base to keep
 * recursing. Children read with ?. may be null. Those dereferenced directly, such as binary
 * operands, conditions and the returned expression, must be set.
 */
namespace Selvano.Utils.Calc.Domain
{
    public abstract class SimpleRecursingVisitor : LogicalExpressionVisitor
    {
        /// <summary>
        /// Reached for node types whose Accept is not overridden. They have no known children, so
        /// only their lookups and chain are visited.
        /// </summary>
        public override void Visit(LogicalExpression expression)
        {
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(TernaryExpression expression)
        {
            expression.LeftExpression.Accept(this);
            expression.MiddleExpression.Accept(this);
            expression.RightExpression.Accept(this);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(BinaryExpression expression)
        {
            expression.LeftExpression.Accept(this);
            expression.RightExpression.Accept(this);

            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(UnaryExpression expression)
        {
            expression.Expression.Accept(this);

            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(ValueExpression expression)
        {
            OnLogicalExpressionVisited(expression);
        }

        /// <summary>
        /// Visits the arguments first, then any callee expression, then the name. For a named call
        /// FunctionDefinition is null, and for an expression call Identifier is null.
        /// </summary>
        public override void Visit(Function function)
        {
            function.Expressions?.Each(item => item.Accept(this));
            function.FunctionDefinition?.Accept(this);
            function.Identifier?.Accept(this);
            OnLogicalExpressionVisited(function);
        }

        /// <summary>
        /// An identifier has no children of its own; anything following it is reached through its
        /// context chain and lookups.
        /// </summary>
        public override void Visit(Identifier identifier)
        {
            OnLogicalExpressionVisited(identifier);
        }

        public override void Visit(Property property)
        {
            OnLogicalExpressionVisited(property);
        }

        public override void Visit(ArrayExpression arrayExpression)
        {
            arrayExpression.Contents?.Each(item => item.Accept(this));
            OnLogicalExpressionVisited(arrayExpression);
        }

        public override void Visit(DictionaryExpression dictionaryExpression)
        {
            // Visits both items of each tuple, skipping null ones.
            dictionaryExpression.Contents?.Each(tuple =>
            {
                tuple.Item1?.Accept(this);
                tuple.Item2?.Accept(this);
            });
            OnLogicalExpressionVisited(dictionaryExpression);
        }

        public override void Visit(ExpressionList expressionList)
        {
            expressionList.Contents?.Each(item => item.Accept(this));
            OnLogicalExpressionVisited(expressionList);
        }

        public override void Visit(LookupExpression lookupExpression)
        {
            lookupExpression.Expression?.Accept(this);
            OnLogicalExpressionVisited(lookupExpression);
        }

        public override void Visit(FunctionDefinitionExpression expression)
        {
            expression.Body?.Accept(this);
            expression.Arguments?.Each(arg => arg.Accept(this));
            expression.FunctionName?.Accept(this);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(AssignmentExpression expression)
        {
            expression.LValue.Accept(this);
            expression.RValue.Accept(this);
            // Next is an optional following expression, visited after both sides.
            expression.Next?.Accept(this);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(ReturnStatement statement)
        {
            statement.Expression.Accept(this);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(IfStatement statement)
        {
            statement.Condition.Accept(this);
            statement.TrueStatement?.Accept(this);
            statement.FalseStatement?.Accept(this);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(Block statement)
        {
            // Block exposes its children through ChildExpressions, which are visited before the
            // block itself.
            statement.ChildExpressions?.Each(item => item.Accept(this));
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(WhileStatement statement)
        {
            statement.Condition.Accept(this);
            statement.Statement?.Accept(this);
            OnLogicalExpressionVisited(statement);
        }
    }
}
