/*
 * Splits a backtick-quoted template into an ordered mix of literal text and embedded expressions
 * when it is constructed, and evaluates it by joining the text with each expression's value. Each
 * "${" starts an expression that is parsed by a fresh CalcLexer/CalcParser and must be closed by
 * '}'. Literal parts go through Functions.ExtractStringFromLiteral; if the text before a "${" ends
 * in an escape character, the "${" is kept as text. Parse errors report positions relative to the
 * parser context's start token, and the Expressions property exposes or replaces the embedded
 * expressions in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Antlr4.Runtime;
using Selvano.Utils.Calc.Grammar;

namespace Selvano.Utils.Calc.Domain
{
    /// <summary>
    /// Represents a template string. For example `Text ${calculation}`.
    /// </summary>
    [SuppressMessage("ReSharper", "ParameterHidesMember")]
    [SuppressMessage("ReSharper", "VirtualMemberCallInContructor")]
    public class TemplateStringLiteralExpression : LogicalExpression
    {
        /// <inheritdoc />
        public TemplateStringLiteralExpression(ParserRuleContext context, string templateString)
            : base(context, false)
        {
            // posInOrigString starts at 1 to count the opening backtick removed here; every error
            // column is context.Start.Column plus this running offset.
            templateString = templateString.Substring(1, templateString.Length - 2); // skip start and end `
            var posInOrigString = 1;
            var contents = _contents = new TemplateStringContents();

            var searchStart = 0;
            do
            {
                // searchStart moves past an escaped "${" while the text is kept whole, so the text
                // before the next real "${" is extracted again from index 0 with its escapes.
                var expressionPos = templateString.IndexOf("${", searchStart, StringComparison.InvariantCulture);
                if (expressionPos != -1)
                {
                    var endsWithEscape = false;
                    var strBefore = Functions.ExtractStringFromLiteral(
                        templateString.Substring(0, expressionPos),
                        false,
                        escapeType => throw new ParseException(
                            new FormatException($"Unsupported escape type '{escapeType}'."),
                            context.Start.Line,
                            context.Start.Column + posInOrigString),
                        () => { endsWithEscape = true; });
                    if (endsWithEscape)
                    {
                        // continue searching for the starting tokens
                        searchStart = expressionPos + 1;
                    }
                    else
                    {
                        // The text before "${" is stored, and the remaining template is cut so
                        // that the parser starts right at the expression.
                        contents.AddString(strBefore);
                        templateString = templateString.Substring(expressionPos + 2);
                        posInOrigString += expressionPos + 2;
                        //antlr
                        var lexer = new CalcLexer(new AntlrInputStream(templateString));
                        CommonTokenStream tokens = new CommonTokenStream(lexer);
                        CalcParser parser = new CalcParser(tokens);
                        // singleExpression parses one expression from the remaining text; the
                        // character just after where parsing stopped must be the closing '}'.
                        var parsed = parser.singleExpression();
                        var expression = parsed.result;
                        contents.AddExpression(expression);
                        var exprEndPos = parsed.Stop.InputStream.Index - 1;
                        posInOrigString += exprEndPos;
                        // Reaching the end of the text without a '}', or finding another character
                        // there, is a parse error at the current offset.
                        if (templateString.Length <= exprEndPos || templateString[exprEndPos] != '}') throw new ParseException(
                            new FormatException("Expected template string expression to be finished by '}' character."),
                            context.Start.Line,
                            context.Start.Column + posInOrigString);

                        // Everything up to and including '}' is dropped and the search restarts at
                        // index 0, so a template ending in '}' leaves empty text and the loop ends
                        // without an empty trailing piece.
                        templateString = templateString.Substring(exprEndPos + 1);
                        searchStart = 0;
                    }
                }
                else
                {
                    // no more expressions
                    var strAfter = Functions.ExtractStringFromLiteral(
                        templateString,
                        false,
                        escapeType => throw new ParseException(
                            new FormatException($"Unsupported escape type '{escapeType}'."),
                            context.Start.Line,
                            context.Start.Column + posInOrigString),
                        () => throw new ParseException(
                            new FormatException("String ends with invalid escape character"),
                            context.Start.Line,
                            context.Start.Column + posInOrigString));

                    contents.AddString(strAfter);
                    break;
                }
            }
            while (templateString.Length > 0);
        }

        /// <summary>
        /// Get the list of expressions inside this template string.
        /// </summary>
        public IList<LogicalExpression> Expressions
        {
            // The getter returns a new array, so changes to it are not stored; replacements must
            // go through the setter.
            get => _contents.Expressions;
            set => _contents.Expressions = value;
        }

        private class TemplateStringContents
        {
            private readonly List<object> _contents = new List<object>();
            public IList<LogicalExpression> Expressions
            {
                // A filtered snapshot in template order; strings are skipped.
                get => _contents.Where(item => item is LogicalExpression).Cast<LogicalExpression>().ToArray();
                set
                {
                    // Replaces the expression slots in order with value[0], value[1] and so on, so
                    // value needs at least as many items as there are expressions; the literal
                    // text stays in place.
                    int k = 0;
                    for (int i = 0; i < _contents.Count; i++)
                    {
                        if (!(_contents[i] is String))
                        {
                            _contents[i] = value[k++];
                        }
                    }
                }
            }

            public override string ToString()
            {
                return string.Join("", _contents.Select(item =>
                {
                    // Expressions are shown as ${...} using their own ToString, while literal text
                    // is output as stored, without adding escapes back.
                    if (item is LogicalExpression) return $"${{{item}}}";
                    return item;
                }));
            }

            public void AddString(string str)
            {
                _contents.Add(str);
            }

            public void AddExpression(LogicalExpression expr)
            {
                _contents.Add(expr);
            }

            public void Evaluate(EvaluationVisitor visitor)
            {
                // Each expression is evaluated through the visitor, with any failure wrapped so
                // that it names the expression; string.Join turns a null value into empty text.
                visitor.Result = string.Join("", _contents.Select(item =>
                {
                    if (item is LogicalExpression lExpr)
                    {
                        return
                            CalculationException.WrapException(
                                () => visitor.CreateExpression(lExpr).Evaluate(visitor),
                                () =>
                                    $"expression in a template string: {lExpr}",
                                lExpr);
                    }

                    return (string)item;
                }));
            }
        }

        private TemplateStringContents _contents;

        /// <inheritdoc />
        public override string ToString()
        {
            return $"`{_contents}`";
        }

        /// <inheritdoc />
        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// Evaluate the strings in this template.
        /// </summary>
        public void Evaluate(EvaluationVisitor visitor)
        {
            _contents.Evaluate(visitor);
        }

        /// <summary>
        /// Make a copy of this rule-expression object.
        /// For TemplateStringLiteralExpressions, make a copy of this function by returning null.
        /// </summary>
        /// <returns></returns>
        public override LogicalExpression MakeCopy()
        {
            return null;
        }
    }
}
