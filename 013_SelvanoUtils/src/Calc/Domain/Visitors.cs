/*
 * Two visitors over the expression tree live here. SerializationVisitor turns a tree back into
 * parseable source text, collected in its Result builder. Most expression nodes are written by
 * calling Accept on their children. Many statement nodes are written by putting their parts into
 * interpolated strings. After an expression node's own text, OnLogicalExpressionVisited adds any
 * lookups and context chains attached to it. SimpleRecursingVisitor walks the whole tree
 * children-first and calls OnLogicalExpressionVisited on each node after its children, but it does
 * not descend into #sql blocks.
 */
using System.Globalization;
using System.Text;
using Selvano.Utils.Calc.Domain.Optimizations;

namespace Selvano.Utils.Calc.Domain;

/// <summary>
/// Serialization prints expressions in a format that can be parsed back to expressions.
/// </summary>
public class SerializationVisitor : LogicalExpressionVisitor
{
    /// <summary>
    /// The decimal separator is fixed to "." so numbers come out the same under any current
    /// culture. For example, 1.5 is written as "1.5" and never as "1,5".
    /// </summary>
    private readonly NumberFormatInfo _numberFormatInfo;

    public SerializationVisitor()
    {
        Result = new StringBuilder();
        // A freshly constructed NumberFormatInfo starts from invariant defaults, and only the
        // decimal separator is changed here.
        _numberFormatInfo = new NumberFormatInfo { NumberDecimalSeparator = "." };
    }

    /// <summary>
    /// Text accumulates across every Visit call, so one instance serializes one tree. Reusing an
    /// instance appends to the earlier output. The protected setter lets subclasses swap the
    /// builder.
    /// </summary>
    public StringBuilder Result { get; protected set; }

    public override void Visit(LogicalExpression expression)
    {
        // Any node that reaches this base overload cannot be serialized and throws instead of
        // producing partial text.
        throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Written as "a?b:c" with no spaces. No parentheses are added here, so grouping only survives
    /// if an operand prints its own, such as an ExpressionList with HasParentheses.
    /// </summary>
    public override void Visit(TernaryExpression expression)
    {
        EncapsulateNoValue(expression.LeftExpression);
        Result.Append("?");
        EncapsulateNoValue(expression.MiddleExpression);
        Result.Append(":");
        EncapsulateNoValue(expression.RightExpression);
        OnLogicalExpressionVisited(expression);
    }

    public override void Visit(BinaryExpression expression)
    {
        EncapsulateNoValue(expression.LeftExpression);
        // The operator text is taken as-is from TypeAsString and placed between the operands with
        // no spacing.
        Result.Append(expression.TypeAsString);
        EncapsulateNoValue(expression.RightExpression);
        OnLogicalExpressionVisited(expression);
    }

    public override void Visit(UnaryExpression expression)
    {
        Result.Append(expression.TypeAsString);
        EncapsulateNoValue(expression.Expression);
        OnLogicalExpressionVisited(expression);
    }

    public override void Visit(ValueExpression expression)
    {
        Result.Append(expression.GetValueAsString(_numberFormatInfo));
        OnLogicalExpressionVisited(expression);
    }

    /// <summary>
    /// The callee is written from FunctionDefinition when present, otherwise from the identifier's
    /// OriginalName, falling back to Name. If neither exists, only the argument list is written.
    /// Expressions must be non-null here, unlike in SimpleRecursingVisitor.
    /// </summary>
    public override void Visit(Function function)
    {
        if (function.FunctionDefinition != null)
        {
            function.FunctionDefinition.Accept(this);
        }
        else if (function.Identifier?.Name != null)
        {
            Result.Append(function.Identifier.OriginalName ?? function.Identifier.Name);
        }

        Result.Append("(");
        for (var idx = 0; idx < function.Expressions.Length; idx++)
        {
            function.Expressions[idx].Accept(this);
            // A comma goes after every argument except the last. For f(a,b): idx 0 writes "a" and
            // then ",", and idx 1 writes "b" only.
            if (idx < function.Expressions.Length - 1)
            {
                Result.Append(",");
            }
        }
        Result.Append(")");
        OnLogicalExpressionVisited(function);
    }

    public override void Visit(Block statement)
    {
        // An expression block is marked with the "#expr{" prefix so it parses back as the same
        // kind of block.
        if (statement.IsExpressionBlock)
        {
            Result.Append("#expr{");
        }
        else
        {
            Result.Append("{");
        }

        if (statement.Statements != null)
        {
            foreach (var subStatement in statement.Statements)
            {
                subStatement.Accept(this);
                // Each child decides its own terminator. SqlExpression returns false from
                // GetSerializeWithSemicolon, so a nested #sql block gets no ";".
                if (subStatement.SerializeWithSemicolon)
                {
                    Result.Append(";");
                }
            }
        }

        Result.Append("}");
        OnLogicalExpressionVisited(statement);
    }

    /// <summary>
    /// Follows the same shape as the Block visit but with a "#sql{" prefix. A null Statements list
    /// yields "#sql{}".
    /// </summary>
    public override void Visit(SqlExpression sqlExpression)
    {
        Result.Append("#sql{");
        if (sqlExpression.Statements != null)
        {
            foreach (var statement in sqlExpression.Statements)
            {
                statement.Accept(this);
                if (statement.SerializeWithSemicolon)
                {
                    Result.Append(";");
                }
            }
        }
        Result.Append("}");
        OnLogicalExpressionVisited(sqlExpression);
    }

    public override void Visit(Identifier parameter)
    {
        // OriginalName is used rather than Name, so the source spelling is kept.
        Result.Append(parameter.OriginalName);
        OnLogicalExpressionVisited(parameter);
    }

    public override void Visit(Property parameter)
    {
        // The cast selects the Identifier overload, so a property prints like an identifier and is
        // notified exactly once through that overload.
        Visit((Identifier)parameter);
    }

    public override void Visit(ArrayExpression arrayExpression)
    {
        // string.Join formats each element with its own ToString, so elements are not written
        // through this visitor instance.
        Result.Append("[").Append(string.Join(",", arrayExpression.Contents.Select(item => item)))
            .Append("]");
        OnLogicalExpressionVisited(arrayExpression);
    }

    public override void Visit(DictionaryExpression expression)
    {
        // Each pair is written as key:value using the ToString of both tuple items, for example
        // "#{a:1,b:2}".
        Result.Append("#{").Append(string.Join(",", expression.Contents.Select(item => $"{item.Item1}:{item.Item2}")))
            .Append("}");
        OnLogicalExpressionVisited(expression);
    }

    public override void Visit(LookupExpression expression)
    {
        // Only the inner expression's text is written here. The surrounding brackets come from
        // OnLogicalExpressionVisited on the node that owns the lookup.
        Result.Append(expression.Expression);
        OnLogicalExpressionVisited(expression);
    }

    public override void Visit(FunctionDefinitionExpression expression)
    {
        // A null argument list becomes an empty one, so the output still contains "()".
        var args = string.Join(",", expression.Arguments ?? new List<Identifier>());

        // IncludeContext chooses the arrow form "name(a,b)=>body". Otherwise the keyword form
        // "function name(a,b) {body}" is used, where the doubled braces in the interpolation
        // produce literal braces.
        if (expression.IncludeContext)
        {
            Result.Append($"{expression.FunctionName}({args})=>{expression.Body}");
        }
        else
        {
            Result.Append($"function {expression.FunctionName}({args}) {{{expression.Body}}}");
        }
        OnLogicalExpressionVisited(expression);
    }

    public override void Visit(ReturnStatement statement)
    {
        // This visit and the statement visits after it do not call OnLogicalExpressionVisited, so
        // nothing chained to them is written.
        Result.Append($"return {statement.Expression};");
    }

    public override void Visit(IfStatement statement)
    {
        // The else part is written only when FalseStatement exists, with a leading space.
        var elseString = statement.FalseStatement != null ? $" else {statement.FalseStatement}" : "";
        Result.Append($"if ({statement.Condition}) {statement.TrueStatement}{elseString}");
    }

    public override void Visit(WhileStatement statement)
    {
        Result.Append($"while ({statement.Condition}) {statement.Statement}");
    }

    public override void Visit(ForStatement statement)
    {
        Result.Append(
            $"for ({statement.VariableInitialization};{statement.Condition};{statement.VariableUpdation}) {statement.Statement}");
    }

    public override void Visit(IncrementDecrementExpression expression)
    {
        // Operand order follows IsPostfix: "i++" when postfix, "++i" when prefix.
        var str = expression.IsPostfix
            ? expression.Identifier.OriginalName + expression.Operator
            : expression.Operator + expression.Identifier.OriginalName;

        Result.Append(str);
    }

    public override void Visit(AssignmentExpression expression)
    {
        // Declarations linked through Next share one "let" and one trailing ";".
        if (expression.IsDeclaration)
        {
            Result.Append("let ");
        }

        var current = expression;
        var first = true;
        // Trace "let a=1,b;": a is written with "=1", then Next moves to b, which has no RValue
        // and so gets no "=".
        while (current != null)
        {
            if (!first)
            {
                Result.Append(",");
            }

            first = false;
            Result.Append($"{current.LValue.OriginalName}");
            if (current.RValue != null)
            {
                Result.Append($"={current.RValue}");
            }

            // Each link in the chain is notified separately, so lookups and chains on any link are
            // written right after that link.
            OnLogicalExpressionVisited(current);

            current = current.Next;
        }

        if (expression.IsDeclaration)
        {
            Result.Append(";");
        }
    }

    public override void Visit(ExpressionList expressionList)
    {
        if (expressionList.HasParentheses)
        {
            Result.Append("(");
        }

        var first = true;
        foreach (var expression in expressionList.Contents)
        {
            // Commas separate items only when the list holds expressions. Statement lists are
            // written back to back, because their items carry their own terminators.
            if (!first && !expressionList.HasStatements)
            {
                Result.Append(",");
            }

            expression.Accept(this);
            first = false;
        }

        if (expressionList.HasParentheses)
        {
            Result.Append(")");
        }
        OnLogicalExpressionVisited(expressionList);
    }

    /// <summary>
    /// Only forwards to Accept and adds no wrapping around the expression.
    /// </summary>
    public void EncapsulateNoValue(LogicalExpression expression)
    {
        expression.Accept(this);
    }


    public override void OnLogicalExpressionVisited(LogicalExpression expression)
    {
        // Lookups come first as "[x]", or as "?[x]" when null-conditional. For a[0]?[1] that gives
        // "[0]" and then "?[1]".
        expression.LookupExpressions?.Each(item =>
        {
            if (item.NullConditional)
                Result.Append('?');

            Result.Append("[");
            item.Accept(this);
            Result.Append("]");
        });
        // When chaining is not allowed for this node, its lookups are still written but the
        // context chain is skipped.
        if (!AllowChainingRecursion(expression))
        {
            return;
        }

        if (expression.ChildInContext != null)
        {
            // The parameter is reassigned to walk down the chain. Each link writes "." for a
            // Normal chain type and ":" otherwise, with a "?" before it when null-conditional, so
            // a.b?.c takes two iterations.
            do
            {
                if (expression.ChildInContextNullConditional)
                    Result.Append("?");

                Result.Append(expression.ChildInContextChainType == ContextChainType.Normal ? "." : ":");
                RecurseOneLevelOfChainingToChildExpression(expression.ChildInContext, expr =>
                {
                    expr.Accept(this);
                }, true);
                expression = expression.ChildInContext;
            } while (expression.ChildInContext != null);
        }
    }

    public override void Visit(TemplateStringLiteralExpression expr)
    {
        // The template literal is written through its own ToString.
        Result.Append(expr);
        OnLogicalExpressionVisited(expr);
    }

    public override void Visit(ConstantExpression expr)
    {
        // The constant's text comes from the base class implementation, and chains are appended
        // afterwards as for other expressions.
        base.Visit(expr);
        OnLogicalExpressionVisited(expr);
    }

    public override void Visit(BreakStatement statement)
    {
        Result.Append("break;");
    }

    public override void Visit(ContinueStatement statement)
    {
        Result.Append("continue;");
    }

    public override void Visit(SwitchStatement statement)
    {
        // The header and braces are written here. Each case and the default write themselves with
        // no separators between them.
        Result.Append($"switch ({statement.Expression})");
        Result.Append("{");
        foreach (var caseClause in statement.CaseClauseStatements)
        {
            caseClause.Accept(this);
        }

        if (statement.DefaultStatement != null)
        {
            statement.DefaultStatement.Accept(this);
        }

        Result.Append("}");
    }

    public override void Visit(CaseClauseStatement statement)
    {
        // The case value and its statements are written through their ToString.
        Result.Append($"case {statement.CaseExpression}: {statement.Statements}");
    }

    public override void Visit(DefaultStatement statement)
    {
        Result.Append($"default: {statement.Statements}");
    }

    public override void Visit(TryStatement statement)
    {
        Result.Append("try {");
        // TryBlock is required. The catch and finally parts are optional and are appended only
        // when present.
        Result.Append(statement.TryBlock.ToString());
        Result.Append("}");
        statement.CatchClauseStatement?.Accept(this);
        statement.FinallyStatement?.Accept(this);
    }

    public override void Visit(CatchClauseStatement statement)
    {
        // The doubled braces are literal braces, written with a space inside on each side of the
        // block.
        Result.Append($"catch ({statement.ExceptionVariable}) {{ {statement.CatchClauseBlock} }}");
    }

    public override void Visit(FinallyStatement statement)
    {
        Result.Append($"finally {{ {statement.FinallyBlock} }}");
    }

    public override void Visit(ThrowStatement statement)
    {
        // No semicolon is added, unlike the output for break, continue and return.
        Result.Append($"throw {statement.Expression}");
    }
}

/// <summary>
/// A simple recursing visitor that recurses into an expression visiting each sub-expression until the entire expression tree is visited.
///
/// There is generally no need to inherit from this class as OnLogicalExpressionVisited() can be overridden
/// on any visitor class.
/// </summary>
public abstract class SimpleRecursingVisitor : LogicalExpressionVisitor
{
    /// <summary>
    /// This is the fallback for node types without a dedicated overload. It notifies the node but
    /// cannot recurse into it.
    /// </summary>
    public override void Visit(LogicalExpression expression)
    {
        OnLogicalExpressionVisited(expression);
    }

    public override void Visit(TernaryExpression expression)
    {
        // Children are visited before the node itself is notified, so an
        // OnLogicalExpressionVisited override sees operands before their parent.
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

    public override void Visit(Function function)
    {
        // The arguments come first, then the definition, then the identifier, and each part is
        // skipped when null.
        function.Expressions?.Each(item =>
        {
            item.Accept(this);
        });
        function.FunctionDefinition?.Accept(this);
        function.Identifier?.Accept(this);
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
        arrayExpression.Contents?.Each(item =>
        {
            item.Accept(this);
        });
        OnLogicalExpressionVisited(arrayExpression);
    }

    public override void Visit(DictionaryExpression dictionaryExpression)
    {
        // Keys and values are null-checked separately, so a pair with only one side still has that
        // side visited.
        dictionaryExpression.Contents?.Each(tuple =>
        {
            tuple.Item1?.Accept(this);
            tuple.Item2?.Accept(this);
        });
        OnLogicalExpressionVisited(dictionaryExpression);
    }

    public override void Visit(ExpressionList expressionList)
    {
        expressionList.Contents?.Each(item =>
        {
            item.Accept(this);
        });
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
        // Next is visited before this link is notified. For "a=1,b", b is notified before a.
        expression.LValue.Accept(this);
        expression.RValue?.Accept(this);
        expression.Next?.Accept(this);
        OnLogicalExpressionVisited(expression);
    }

    public override void Visit(IncrementDecrementExpression expression)
    {
        expression.Identifier.Accept(this);
        OnLogicalExpressionVisited(expression);
    }

    public override void Visit(ReturnStatement statement)
    {
        statement.Expression?.Accept(this);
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
        // Iteration goes through ChildExpressions, the list exposed for recursing visitors, rather
        // than through Statements directly.
        statement.ChildExpressions?.Each(item =>
        {
            item.Accept(this);
        });
        OnLogicalExpressionVisited(statement);
    }

    /// <summary>
    /// A #sql node is not even notified here. A subclass that needs its contents has to override
    /// this overload or walk ChildExpressions itself.
    /// </summary>
    public override void Visit(SqlExpression sqlExpression)
    {
        // Don't visit the statements automatically for optimization purposes.
        // E.g., user could be using #sql has way to including source code for syntax highlighting.
    }

    public override void Visit(WhileStatement statement)
    {
        statement.Condition.Accept(this);
        statement.Statement?.Accept(this);
        OnLogicalExpressionVisited(statement);
    }

    public override void Visit(ForStatement statement)
    {
        // The order is initialization, condition, body, then update, which matches the order of
        // one loop iteration.
        statement.VariableInitialization?.Accept(this);
        statement.Condition?.Accept(this);
        statement.Statement?.Accept(this);
        statement.VariableUpdation?.Accept(this);
        OnLogicalExpressionVisited(statement);
    }

    public override void Visit(TemplateStringLiteralExpression expr)
    {
        expr.Expressions?.Each(expression0 =>
        {
            expression0.Accept(this);
        });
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
        // The switch subject must be non-null. The case list and the default are optional.
        statement.Expression.Accept(this);
        statement.CaseClauseStatements?.Each(item =>
        {
            item.Accept(this);
        });
        statement.DefaultStatement?.Accept(this);
        OnLogicalExpressionVisited(statement);
    }

    public override void Visit(CaseClauseStatement statement)
    {
        // CaseExpression and Statements are dereferenced without null checks, so both must be set.
        statement.CaseExpression.Accept(this);
        statement.Statements.Accept(this);
        OnLogicalExpressionVisited(statement);
    }

    public override void Visit(DefaultStatement statement)
    {
        statement.Statements.Accept(this);
        OnLogicalExpressionVisited(statement);
    }

    public override void Visit(TryStatement statement)
    {
        // TryBlock must be set, while the catch and finally clauses may be missing.
        statement.TryBlock.Accept(this);
        statement.CatchClauseStatement?.Accept(this);
        statement.FinallyStatement?.Accept(this);
        OnLogicalExpressionVisited(statement);
    }

    public override void Visit(CatchClauseStatement statement)
    {
        // ExceptionVariable and CatchClauseBlock must both be set.
        statement.ExceptionVariable.Accept(this);
        statement.CatchClauseBlock.Accept(this);
        OnLogicalExpressionVisited(statement);
    }

    public override void Visit(FinallyStatement statement)
    {
        statement.FinallyBlock.Accept(this);
        OnLogicalExpressionVisited(statement);
    }

    public override void Visit(ThrowStatement statement)
    {
        // A throw without an expression is allowed, and only the node itself is notified.
        statement.Expression?.Accept(this);
        OnLogicalExpressionVisited(statement);
    }
}
