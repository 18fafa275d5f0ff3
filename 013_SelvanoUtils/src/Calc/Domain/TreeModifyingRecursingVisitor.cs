/*
 * Drives a post-order walk over every node kind of the expression tree, assigning each child slot
 * the value that AcceptAndModify returns, so a subclass can swap any node for another. For each
 * node, the type-specific Visit first rewrites the node's own children. OnLogicalExpressionVisited
 * then rewrites its lookup expressions and chained children and finally calls the
 * VisitAnyLogicalExpression hook. NewExpression is the only state shared between calls: a hook
 * sets it while its node is visited, and the AcceptAndModify call that started that visit takes it
 * and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.Utils.Calc.Domain
{
    /// <summary>
    /// This visitor is an abstract class and supports modifying a LogicalExpression tree while still
    /// traversing it. To do so, it defines the `AcceptAndModify` method: it calls `Accept` on the input
    /// `expression`, which may set `NewExpression` (it stays `null` if not modified), then returns `NewExpression`
    /// after resetting it to `null` if it was set, otherwise `expression`. Override `VisitAnyLogicalExpression`
    /// to perform modifications to a LogicalExpression. You may of course still override `Visit(XXX)` methods for specific
    /// node types.
    /// </summary>
    public abstract class TreeModifyingRecursingVisitor : LogicalExpressionVisitor
    {
        /// <summary>
        /// Set by a subclass during a visit; AcceptAndModify takes it and resets it to null before
        /// returning.
        /// </summary>
        public LogicalExpression NewExpression { get; set; }

        protected LogicalExpression AcceptAndModify(LogicalExpression expression)
        {
            // A null slot is not visited, so optional children such as an absent else branch or
            // finally block stay null.
            if (expression != null)
            {
                expression.Accept(this);
            }

            // Clearing the value right after taking it keeps a replacement made for one node from
            // being applied to a later sibling or to the parent. Children finish their own
            // AcceptAndModify before the parent's hook runs, so each replacement is taken by the
            // call for the node that set it.
            if (NewExpression != null)
            {
                expression = NewExpression;
                NewExpression = null;
            }

            return expression;
        }

        public override void OnLogicalExpressionVisited(LogicalExpression expression)
        {
            // Lookup expressions are rewritten first. A replacement must itself be a
            // LookupExpression or the cast throws, and a null list stays null.
            expression.LookupExpressions =
                expression.LookupExpressions?.Select(expr => (LookupExpression)AcceptAndModify(expr)).ToList();

            if (AllowChainingRecursion(expression) && expression.ChildInContext != null)
            {
                // Construct list of all contexts
                IList<LogicalExpression> contexts = new List<LogicalExpression>();
                // Collects each node of the chain that has a child, from this node downward; the
                // last node, whose ChildInContext is null, is not added. For a chain a → b → c,
                // the list is [a, b].
                for (var context = expression;
                     context.ChildInContext != null;
                     context = context.ChildInContext)
                {
                    contexts.Add(context);
                }
                
                // Reverse the list and operate on each node: recurse on the ChildInContext property
                foreach (var iterExpr in contexts.Reverse())
                {
                    // When run, the lambda ignores its argument and writes the rewritten child
                    // back into iterExpr.ChildInContext, so a replaced link stays attached to its
                    // parent.
                    RecurseOneLevelOfChainingToChildExpression(
                        iterExpr,
                        expr => { iterExpr.ChildInContext = AcceptAndModify(iterExpr.ChildInContext); },
                        false);
                }
            }

            // The hook runs last, after the node's children, lookups and chained children have
            // been visited, so it sees the already rewritten subtree; setting NewExpression here
            // replaces the node itself.
            VisitAnyLogicalExpression(expression);
        }

        /// <summary>
        /// Empty by default, so a subclass that only overrides specific Visit methods still gets
        /// the full traversal.
        /// </summary>
        protected virtual void VisitAnyLogicalExpression(LogicalExpression expression)
        {
        }

        /// <summary>
        /// Handles node types without a specific overload, so only lookups, the chain and the hook
        /// are processed.
        /// </summary>
        public override void Visit(LogicalExpression expression)
        {
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(TernaryExpression expression)
        {
            // Operands are visited left, then middle, then right. Each slot is overwritten with
            // whatever AcceptAndModify returns, which is the original node when nothing was
            // replaced.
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
            // Arguments are visited before the definition and the identifier, and the identifier's
            // replacement must still be an Identifier. A null argument array stays null.
            function.Expressions = function.Expressions?.Select(AcceptAndModify).ToArray();
            function.FunctionDefinition = AcceptAndModify(function.FunctionDefinition);
            function.Identifier = (Identifier) AcceptAndModify(function.Identifier);
            OnLogicalExpressionVisited(function);
        }

        public override void Visit(Identifier identifier)
        {
            OnLogicalExpressionVisited(identifier);
        }

        /// <summary>
        /// A property's own children are not visited here; the rest of a property chain is reached
        /// through the ChildInContext handling in OnLogicalExpressionVisited.
        /// </summary>
        public override void Visit(Property property)
        {
            OnLogicalExpressionVisited(property);
        }

        public override void Visit(ArrayExpression arrayExpression)
        {
            // A null content list stays null; otherwise a new list of the rewritten elements
            // replaces the old one.
            arrayExpression.Contents = arrayExpression.Contents?.Select(AcceptAndModify).ToList();
            OnLogicalExpressionVisited(arrayExpression);
        }

        public override void Visit(DictionaryExpression dictionaryExpression)
        {
            // A new tuple is built for each entry because Tuple items are read-only, and each key
            // is visited before its value.
            dictionaryExpression.Contents = dictionaryExpression.Contents?.Select(
                tuple =>
                {
                    var k = AcceptAndModify(tuple.Item1);
                    var v = AcceptAndModify(tuple.Item2);
                    return new Tuple<LogicalExpression, LogicalExpression>(k, v);
                })
                .ToList();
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
            expression.Arguments = expression.Arguments?.Select(item => (Identifier) AcceptAndModify(item)).ToList();
            expression.FunctionName = (Identifier) AcceptAndModify(expression.FunctionName);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(AssignmentExpression expression)
        {
            // The casts require a replacement for the target to stay an Identifier and one for
            // Next to stay an AssignmentExpression; any other type throws InvalidCastException.
            expression.LValue = (Identifier) AcceptAndModify(expression.LValue);
            expression.RValue = AcceptAndModify(expression.RValue);
            expression.Next = (AssignmentExpression) AcceptAndModify(expression.Next);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(IncrementDecrementExpression expression)
        {
            // Increment and decrement nodes, like values, identifiers, break and continue, have no
            // child slots rewritten, so only the shared step runs.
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
            statement.TrueStatement = AcceptAndModify(statement.TrueStatement);
            statement.FalseStatement = AcceptAndModify(statement.FalseStatement);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(Block statement)
        {
            // Statements are rewritten in order, and a new list replaces the old one.
            statement.Statements = statement.Statements?.Select(AcceptAndModify).ToList();
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(WhileStatement statement)
        {
            statement.Condition = AcceptAndModify(statement.Condition);
            statement.Statement = AcceptAndModify(statement.Statement);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(ForStatement statement)
        {
            // The parts are visited as initialization, condition, body, then update, and the
            // initialization must stay an AssignmentExpression.
            statement.VariableInitialization = (AssignmentExpression) AcceptAndModify(statement.VariableInitialization);
            statement.Condition = AcceptAndModify(statement.Condition);
            statement.Statement = AcceptAndModify(statement.Statement);
            statement.VariableUpdation = AcceptAndModify(statement.VariableUpdation);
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
            // Case clauses and the default clause must keep their types when replaced; the
            // switched expression is visited before them.
            statement.CaseClauseStatements =
                statement.CaseClauseStatements?.Select(item => (CaseClauseStatement) AcceptAndModify(item)).ToList();
            statement.DefaultStatement = (DefaultStatement) AcceptAndModify(statement.DefaultStatement);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(CaseClauseStatement statement)
        {
            statement.CaseExpression = AcceptAndModify(statement.CaseExpression);
            // A case clause's Statements is a single expression node, so it is rewritten as one
            // slot.
            statement.Statements = AcceptAndModify(statement.Statements);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(DefaultStatement statement)
        {
            statement.Statements = AcceptAndModify(statement.Statements);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(TryStatement statement)
        {
            statement.TryBlock = AcceptAndModify(statement.TryBlock);
            // Catch and finally parts are optional and pass through as null when absent.
            statement.CatchClauseStatement = (CatchClauseStatement)AcceptAndModify(statement.CatchClauseStatement);
            statement.FinallyStatement = (FinallyStatement)AcceptAndModify(statement.FinallyStatement);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(CatchClauseStatement statement)
        {
            statement.ExceptionVariable = (Identifier) AcceptAndModify(statement.ExceptionVariable);
            statement.CatchClauseBlock = AcceptAndModify(statement.CatchClauseBlock);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(FinallyStatement statement)
        {
            statement.FinallyBlock = AcceptAndModify(statement.FinallyBlock);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(ThrowStatement statement)
        {
            statement.Expression = AcceptAndModify(statement.Expression);
            OnLogicalExpressionVisited(statement);
        }

    }

}
