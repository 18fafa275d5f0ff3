/*
 * Base for visitors that walk an expression tree and may replace any node along the way. Each
 * Visit rewrites its child slots through AcceptAndModify, which visits a child and substitutes
 * whatever that visit left in NewExpression. It then calls OnLogicalExpressionVisited, which does
 * the same for lookup expressions and the chained child before running the
 * VisitAnyLogicalExpression hook. Children are therefore processed before their parent's hook
 * runs, and a subclass replaces the current node by setting NewExpression during its visit.
 */
using System;
using System.Linq;

namespace Selvano.Utils.Calc.Domain
{
    public abstract class TreeModifyingRecursingVisitor : LogicalExpressionVisitor 
    {
        /// <summary>
        /// Set by a subclass during a visit to replace the node just visited; AcceptAndModify reads
        /// it and clears it, so each replacement applies to exactly one slot.
        /// </summary>
        public LogicalExpression NewExpression { set; get; }

        /// <summary>
        /// A null slot is not visited, so it stays null as long as NewExpression is clear.
        /// </summary>
        private LogicalExpression AcceptAndModify(LogicalExpression expression)
        {
            expression?.Accept(this);

            if (NewExpression != null)
            {
                expression = NewExpression;
                // Cleared immediately, so the replacement does not also apply to the next sibling
                // or to the parent when control returns.
                NewExpression = null;
            }

            return expression;
        }
        public override void OnLogicalExpressionVisited(LogicalExpression expression)
        {
            // A replacement for a lookup must itself be a LookupExpression or the cast throws
            // InvalidCastException; the same holds for the typed casts on identifiers, assignments
            // and switch parts below.
            expression.LookupExpressions = expression.LookupExpressions?.Select(expr => (LookupExpression) AcceptAndModify(expr))
                .ToList();
            // The chained child is rewritten after the lookups, and a replacement here swaps the
            // whole chained tail.
            expression.ChildInContext = AcceptAndModify(expression.ChildInContext);
            // The hook runs after every child slot has been rewritten, so subclasses see the
            // updated subtree; by default it does nothing.
            VisitAnyLogicalExpression(expression);
        }

        protected virtual void VisitAnyLogicalExpression(LogicalExpression expression)
        {
            
        }

        #region Expressions (alphabetical ordering)

        /// <summary>
        /// Nodes routed to this overload have only their lookups and chained child walked.
        /// </summary>
        public override void Visit(LogicalExpression expression)
        {
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(TernaryExpression expression)
        {
            expression.LeftExpression = AcceptAndModify(expression.LeftExpression);
            expression.MiddleExpression = AcceptAndModify(expression.MiddleExpression);
            expression.RightExpression = AcceptAndModify(expression.RightExpression);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(BinaryExpression expression)
        {
            expression.LeftExpression = AcceptAndModify(expression.LeftExpression);
            expression.RightExpression = AcceptAndModify(expression.RightExpression);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(UnaryExpression expression)
        {
            expression.Expression = AcceptAndModify(expression.Expression);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(ValueExpression expression)
        {
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(Function function)
        {
            // Arguments, then the definition, then the identifier are rewritten in that order; a
            // null argument array stays null because of the null-conditional.
            function.Expressions = function.Expressions?.Select(AcceptAndModify).ToArray();
            function.FunctionDefinition = AcceptAndModify(function.FunctionDefinition);
            function.Identifier = (Identifier) AcceptAndModify(function.Identifier);
            OnLogicalExpressionVisited(function);
        }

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
            // Element order is preserved, and a null contents list stays null.
            arrayExpression.Contents = arrayExpression.Contents?.Select(AcceptAndModify).ToList();
            OnLogicalExpressionVisited(arrayExpression);
        }

        public override void Visit(DictionaryExpression dictionaryExpression)
        {
            // Each key/value pair is rebuilt as a new tuple because Tuple items are read-only, and
            // the key is visited before the value.
            dictionaryExpression.Contents = dictionaryExpression.Contents?.Select(tuple =>
            {
                var l = AcceptAndModify(tuple.Item1);
                var r = AcceptAndModify(tuple.Item2);

                return new Tuple<LogicalExpression, LogicalExpression>(l, r);
            }).ToList();

            OnLogicalExpressionVisited(dictionaryExpression);
        }

        public override void Visit(ExpressionList expressionList)
        {
            expressionList.Contents = expressionList.Contents?.Select(AcceptAndModify).ToList();
            OnLogicalExpressionVisited(expressionList);
        }

        public override void Visit(LookupExpression lookupExpression)
        {
            lookupExpression.Expression = AcceptAndModify(lookupExpression.Expression);
            OnLogicalExpressionVisited(lookupExpression);
        }

        public override void Visit(FunctionDefinitionExpression expression)
        {
            expression.Body = AcceptAndModify(expression.Body);
            expression.Arguments = expression.Arguments?.Select(item => (Identifier)AcceptAndModify(item)).ToList();
            expression.FunctionName = (Identifier) AcceptAndModify(expression.FunctionName);

            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(AssignmentExpression expression)
        {
            expression.LValue = (Identifier)AcceptAndModify(expression.LValue);
            expression.RValue = AcceptAndModify(expression.RValue);
            // Next is walked recursively, so a chain of assignments is rewritten link by link, and
            // a replacement for Next must be an AssignmentExpression.
            expression.Next = (AssignmentExpression)AcceptAndModify(expression.Next);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(ReturnStatement statement)
        {
            statement.Expression = AcceptAndModify(statement.Expression);

            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(IfStatement statement)
        {
            statement.Condition = AcceptAndModify(statement.Condition);
            // Both branches go through AcceptAndModify, so a null FalseStatement is simply
            // skipped.
            statement.TrueStatement = AcceptAndModify(statement.TrueStatement);
            statement.FalseStatement = AcceptAndModify(statement.FalseStatement);

            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(Block statement)
        {
            statement.Statements = statement.Statements?.Select(AcceptAndModify).ToList();
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(WhileStatement statement)
        {
            statement.Condition = AcceptAndModify(statement.Condition);
            statement.Statement = AcceptAndModify(statement.Statement);

            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(SqlExpression sqlExpression)
        {
            sqlExpression.Statements = sqlExpression.Statements?.Select(AcceptAndModify).ToList();

            OnLogicalExpressionVisited(sqlExpression);
        }

        public override void Visit(TemplateStringLiteralExpression expr)
        {
            expr.Expressions = expr.Expressions?.Select(AcceptAndModify).ToList();

            OnLogicalExpressionVisited(expr);
        }

        public override void Visit(BreakStatement statement)
        {
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(ContinueStatement statement)
        {
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(SwitchStatement statement)
        {
            statement.Expression = AcceptAndModify(statement.Expression);
            // Case clauses are rewritten in order after the switch expression and before the
            // default clause.
            statement.CaseClauseStatements = statement.CaseClauseStatements?.Select(item => (CaseClauseStatement) AcceptAndModify(item)).ToList();
            statement.DefaultStatement = (DefaultStatement)AcceptAndModify(statement.DefaultStatement);

            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(CaseClauseStatement statement)
        {
            statement.CaseExpression = AcceptAndModify(statement.CaseExpression);
            // The clause's statements are held as a single expression slot, so one replacement
            // swaps all of them.
            statement.Statements = AcceptAndModify(statement.Statements);
            
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(DefaultStatement statement)
        {
            statement.Statements = AcceptAndModify(statement.Statements);

            OnLogicalExpressionVisited(statement);
        }


        #endregion
    }
}
