using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    /// <summary>
    /// foldea vakiot ekspressioista: jos ekspressio on pelkkää primitiivien yhdistelyä, laske se kertaalleen etukäteen
    ///     - ei voida käyttää kontekstistasi tietoja tmv
    ///     - optimi: foldea vain osa ekspressiosta, jos osa ekspressiosta voidaan foldata, kokeile replacata
    /// </summary>

    public class ConstantFoldingVisitor : SimpleRecursingVisitor
    {
        /// <summary>
        /// Created on first use and reused for all folds.
        /// </summary>
        EvaluationVisitor _evaluationVisitor;
        private readonly BaseContext _evaluationContext;

        public ConstantFoldingVisitor(BaseContext evaluationContext)
        {
            // Folding evaluates in a child context, so values computed at this stage do not write
            // into the caller's context.
            _evaluationContext = evaluationContext.CreateChildContext(null, false);
        }

        /// <summary>
        /// Body is the node itself and tail is its chain of children; a node folds fully only when
        /// both are constant. Setting false clears only the body, so the tail result is kept.
        /// </summary>
        private class State
        {
            public bool IsConstant
            {
                get => IsConstantBody && IsConstantTail;
                set
                {
                    if (value)
                    {
                        IsConstantTail = IsConstantBody = true;
                    }
                    else
                    {
                        IsConstantBody = false;
                    }
                }
            }

            public bool IsConstantBody = true;
            public bool IsConstantTail = true;
        }

        private void PushState()
        {
            _states.Push(_currentState);
            _currentState = new State();
        }

        private void PopState() => _currentState = _states.Pop();

        private readonly Stack<State> _states = new Stack<State>();

        private State _currentState = new State();

        private bool IsConstantBody => _currentState.IsConstantBody;
        private bool IsConstantTail {
            get => _currentState.IsConstantTail;
            set => _currentState.IsConstantTail = value;
        }

        private bool IsConstant {
            get => _currentState.IsConstant;
            set => _currentState.IsConstant = value;
        }

        /// <summary>
        /// The chain and lookups are checked in a fresh state; if the node itself is not constant
        /// but its whole chained tail is, the tail alone is folded.
        /// </summary>
        public override void OnLogicalExpressionVisited(LogicalExpression expression)
        {
            PushState();

            // lookup expressions cannot be constant, if there were any usage the expression should already be constant folded

            expression.LookupExpressions?.Each(expr => expr.Accept(this));  // any children in, if we are lookup expression, these values cannot be folded

            // override the constant status by child in context
            expression.ChildInContext?.Accept(this); // since the children are chained, the constant status is determined by child in context value

            // for lookup expressions we go through entire expression as if "child in context" that is constant or not tail is child-in-context
            var constantChildInContext = IsConstant;

            PopState();

            IsConstantTail &= constantChildInContext; // tail is constant only if child in context is constant

            if (!IsConstantBody && IsConstantTail && expression.ChildInContext != null)
            {
                expression.ChildInContext = ConvertToFoldedExpression(expression.ChildInContext, true);
            }
        }

        public LogicalExpression ConvertToFoldedExpressionIfNeeded(LogicalExpression expr) => IsConstantBody
                ? ConvertToFoldedExpression(expr, IsConstant)
                : expr;

        /// <summary>
        /// With convertTailToo the whole expression is replaced by its value; without it, a copy
        /// with the same tail gets the evaluated value instead.
        /// </summary>
        public LogicalExpression ConvertToFoldedExpression(LogicalExpression expr, bool convertTailToo)
        {
            if (!(expr is ValueExpression)) // value expressions are already folding
            {
                if (expr is null)
                {
                    return null;
                }

                _evaluationVisitor = _evaluationVisitor ?? new EvaluationVisitor(_evaluationContext, true);

                if (convertTailToo)
                {
                    object evaluationResult;
                    try
                    {
                        evaluationResult = _evaluationVisitor.Evaluate(expr, _evaluationContext.Root, ContextChainType.Normal, false, false);
                    }
                    catch (Exception)
                    {
                        // if we fail to evaluate this now, try again in actual evaluation phase again
                        return expr;
                    }

                    var evalResultType = _evaluationContext.GetCalculationContextTypeForObject(evaluationResult);
                    return new ConstantExpression(expr, evaluationResult, evalResultType);
                }

                // this might not work as intended now that it'd throughput the former lookups etc. but we
                // know that children in context are constants so we know how the expression would result out
                var childExpr = expr.CreateConstantFoldedExpressionWithSameTail();
                object actualResult;
                try
                {
                    actualResult = _evaluationVisitor.Evaluate(expr, _evaluationContext.Root, ContextChainType.Normal, false, false);
                }
                catch (Exception)
                {
                    // if we fail to evaluate this now, try again in actual evaluation phase again
                    return expr;
                }

                var actualType = _evaluationContext.GetCalculationContextTypeForObject(actualResult);
                childExpr.InitializeForValue(actualResult, actualType);
                return childExpr;
            }

            return expr;
        }

        /// <summary>
        /// Each element is checked on its own; when any is not constant the constant ones are
        /// folded in place and the parent is marked non-constant. When all are constant nothing
        /// changes, so the parent can be folded as a whole.
        /// </summary>
        private void ConvertToNonConstantExpressionListIfNeeded(IList<LogicalExpression> expressions)
        {
            if (expressions == null || expressions.Count == 0)
            {
                return;
            }

            var foundNonConstant = false;
            var constList = new bool[expressions.Count];
            var constBodyList = new bool[expressions.Count];

            PushState();

            for(var i = 0; i < expressions.Count; i++)
            {
                var expr = expressions[i];
                IsConstant = true;
                expr?.Accept(this);
                foundNonConstant |= !(constList[i] = IsConstant);
                constBodyList[i] = IsConstantBody;
            }

            PopState();

            if (foundNonConstant)
            {
                for (var i = 0; i < expressions.Count; i++)
                {
                    if (constBodyList[i])
                    {
                        expressions[i] = ConvertToFoldedExpression(expressions[i], constList[i]);
                    }
                }
                IsConstant = false;
            }
        }

        public override void Visit(Function function)
        {
            // we know that the function contents cannot be changed when visiting, since they're constants
            if ((function.MatchingBuiltInFunctions?.Length ?? 0) == 0)
            {
                // A call with no matching built-in counts as constant only when it has a user
                // function definition and its arguments and definition are constant.
                IsConstant &= function.FunctionDefinition != null;
                ConvertToNonConstantExpressionListIfNeeded(function.Expressions);
                function.FunctionDefinition?.Accept(this);
            }
            else
            {
                // Unless some overload needs no context and every overload is marked foldable,
                // only the arguments are folded and the call itself stays non-constant.
                if (!(function.MatchingBuiltInFunctions.Any(bif => bif.ContextName == null) &&
                    function.MatchingBuiltInFunctions.All(func =>
                        func.Flags.HasFlag(FunctionDefinition.FlagsType.IsConstantFoldable))))
                {
                    if (function.Expressions.OrEmptyIfNull().Any())
                    {
                        PushState();
                        for (var i = 0; i < function.Expressions.Length; i++)
                        {
                            var expr = function.Expressions[i];
                            IsConstant = true;
                            expr.Accept(this);
                            if (IsConstantBody)
                            {
                                function.Expressions[i] = ConvertToFoldedExpression(expr, IsConstant);
                            }
                        }

                        PopState();
                    }

                    IsConstant = false; // can't evaluate through for/while/foreach, exception is if all functions themselves are constant, in this case we can evaluate function call (e.g. max(1, count(x)))

                    OnLogicalExpressionVisited(function);
                    return;
                }

                // all constant foldable functions -> constant when all arguments are constant
                ConvertToNonConstantExpressionListIfNeeded(function.Expressions);
                function.FunctionDefinition?.Accept(this);
            }

            OnLogicalExpressionVisited(function);
        }

        public override void Visit(ArrayExpression expression)
        {
            ConvertToNonConstantExpressionListIfNeeded(expression.Contents);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(DictionaryExpression expression)
        {
            if ((expression.Contents?.Count ?? 0) > 0)
            {
                var foundNonConstant = false;
                var constLhsList = new bool[expression.Contents.Count, 2];
                var constBodyList = new bool[expression.Contents.Count, 2];

                PushState();

                for (var i = 0; i < expression.Contents.Count; i++)
                {
                    var expr = expression.Contents[i];
                    IsConstant = true;
                    expr.Item1?.Accept(this);
                    foundNonConstant |= !(constLhsList[i, 0] = IsConstant);
                    constBodyList[i, 0] = IsConstantBody;
                    IsConstant = true;
                    expr.Item2?.Accept(this);
                    foundNonConstant |= !(constLhsList[i, 1] = IsConstant);
                    constBodyList[i, 1] = IsConstantBody;
                }

                PopState();

                if (foundNonConstant)
                {
                    for (var i = 0; i < expression.Contents.Count; i++)
                    {
                        if (constBodyList[i, 0] || constBodyList[i, 1])
                        {
                            var expr = expression.Contents[i];
                            var newLhs = constBodyList[i, 0] ? ConvertToFoldedExpression(expr.Item1, constLhsList[i, 0]) : expr.Item1;
                            var newRhs = constBodyList[i, 1] ? ConvertToFoldedExpression(expr.Item2, constLhsList[i, 1]) : expr.Item2;
                            expression.Contents[i] = new Tuple<LogicalExpression, LogicalExpression>(newLhs, newRhs);
                        }
                    }
                    IsConstant = false;
                }
            }
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(ExpressionList expressionList)
        {
            ConvertToNonConstantExpressionListIfNeeded(expressionList.Contents);
            OnLogicalExpressionVisited(expressionList);
        }

        public override void Visit(Block statement)
        {
            ConvertToNonConstantExpressionListIfNeeded(statement.ChildExpressions);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(TemplateStringLiteralExpression expr)
        {
            ConvertToNonConstantExpressionListIfNeeded(expr.Expressions);
            OnLogicalExpressionVisited(expr);
        }

        public override void Visit(BreakStatement statement)
        {
            IsConstant = false; // if there is no functions for/while etc. in this code we could optimize it out, but can't be sure that it is this simple
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(ContinueStatement statement)
        {
            IsConstant = false; // if there is no functions for/while etc. in this code we could optimize it out, but can't be sure that it is this simple
            OnLogicalExpressionVisited(statement);
        }


        /// <summary>
        /// Properties with no built-in match read data, so they are never constant.
        /// </summary>
        public override void Visit(Property property)
        {
            if ((property.MatchingBuiltInProperties?.Length ?? 0) == 0)
            {
                IsConstant = false;
            }
            else
            {
                var childExpressionFree = property.MatchingBuiltInProperties.Any(bif => bif.ContextName == null);
                IsConstant &= childExpressionFree && property.MatchingBuiltInProperties.All(func => func.Flags.HasFlag(FunctionDefinition.FlagsType.IsConstantFoldable));
            }

            OnLogicalExpressionVisited(property);
        }

        public override void Visit(SqlExpression sqlExpression)
        {
            IsConstant = false;

            base.Visit(sqlExpression);
        }

        public override void Visit(WhileStatement statement)
        {
            IsConstant = true;

            statement.Condition.Accept(this);
            if (IsConstantBody)
            {
                statement.Condition = ConvertToFoldedExpression(statement.Condition, IsConstant);
            }

            if (statement.Statement != null)
            {
                IsConstant = true;
                statement.Statement.Accept(this);
                if (IsConstantBody)
                {
                    statement.Statement = ConvertToFoldedExpression(statement.Statement, IsConstant);
                }
            }

            // Loops are never folded as a whole; only their condition and body are.
            IsConstant = false;

            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(ReturnStatement statement)
        {
            if (statement.Expression != null)
            {
                IsConstant = true;
                statement.Expression.Accept(this);
                if (IsConstantBody)
                {
                    statement.Expression = ConvertToFoldedExpression(statement.Expression, IsConstant);
                }
            }

            IsConstant = false;

            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(FunctionDefinitionExpression expression)
        {
            var constInn = IsConstant;
            expression.Body?.Accept(this);
            // Named functions with a constant body get that body precomputed; an anonymous
            // function expression is itself treated as a constant value.
            if (constInn && IsConstant && !expression.IsAnonymous) // if everything is constant, convert it to constant and evaluate now - doesn't make sense for anonymous functions since they are already constructed form server -> no benefit
            {
                expression.Body = ConvertToFoldedExpression(expression.Body, true);
            }

            expression.Arguments?.Each(arg => arg.Accept(this));
            expression.FunctionName?.Accept(this);

            IsConstant &= expression.IsAnonymous; // if we return anonymous function expression, that is constant forward since it can be converted to it's own object now
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(AssignmentExpression expression)
        {
            expression.RValue?.Accept(this);
            // Only the assigned value is folded; the assignment itself must run on every
            // evaluation.
            if (IsConstant)
            {
                expression.RValue = ConvertToFoldedExpression(expression.RValue, true);
            }

            IsConstant = false; // assignment must be evaluated always

            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(TernaryExpression expression)
        {
            var exprs = new List<LogicalExpression>{expression.LeftExpression, expression.MiddleExpression, expression.RightExpression};
            ConvertToNonConstantExpressionListIfNeeded(exprs);
            expression.LeftExpression = exprs[0];
            expression.MiddleExpression = exprs[1];
            expression.RightExpression = exprs[2];
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(BinaryExpression expression)
        {
            var exprs = new List<LogicalExpression>{expression.LeftExpression, expression.RightExpression};
            ConvertToNonConstantExpressionListIfNeeded(exprs);
            expression.LeftExpression = exprs[0];
            expression.RightExpression = exprs[1];
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(IfStatement statement)
        {
            var exprs = new List<LogicalExpression>{statement.Condition, statement.TrueStatement, statement.FalseStatement};
            ConvertToNonConstantExpressionListIfNeeded(exprs);
            statement.Condition = exprs[0];
            statement.TrueStatement = exprs[1];
            statement.FalseStatement = exprs[2];
            OnLogicalExpressionVisited(statement);
        }

        /// <summary>
        /// The switch value and each case are folded on their own, and the switch node is not
        /// folded as a whole.
        /// </summary>
        public override void Visit(SwitchStatement statement)
        {
            IsConstant = true;
            statement.Expression.Accept(this);
            if (IsConstantBody)
            {
                statement.Expression = ConvertToFoldedExpression(statement.Expression, IsConstant);
            }

            statement.CaseClauseStatements.Each(ccSt => ccSt.Accept(this));
            statement.DefaultStatement?.Accept(this);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(CaseClauseStatement statement)
        {
            IsConstant = true;
            statement.CaseExpression.Accept(this);
            if (IsConstantBody)
            {
                statement.CaseExpression = ConvertToFoldedExpression(statement.CaseExpression, IsConstant);
            }

            if (statement.Statements == null) return;
            IsConstant = true;
            statement.Statements.Accept(this);
            if (IsConstantBody)
            {
                statement.Statements = ConvertToFoldedExpression(statement.Statements, IsConstant);
            }
        }

        public override void Visit(DefaultStatement statement)
        {
            IsConstant = true;
            if (statement.Statements != null)
            {
                statement.Statements.Accept(this);
                if (IsConstantBody)
                {
                    statement.Statements = ConvertToFoldedExpression(statement.Statements, IsConstant);
                }
            }
        }
    }
}
