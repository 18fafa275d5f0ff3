/*
 * Parses a backtick template string into an ordered mix of literal text and embedded ${...}
 * expressions, stored together in one private list. The constructor strips the delimiters and
 * unescapes each text section. It parses each embedded expression with a fresh lexer and parser
 * over the remaining text, then moves past the closing brace. Evaluation joins the text and each
 * expression's result into visitor.Result, and copying deep-copies only the expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Selvano.Utils.Calc.Grammar;

namespace Selvano.Utils.Calc.Domain {
    public class TemplateStringLiteralExpression : LogicalExpression {
        /// <summary>
        /// Setting Expressions swaps the expression slots in order, so the new list must hold at
        /// least as many items as there are slots.
        /// </summary>
        public IList<LogicalExpression> Expressions {
            get => _contents.Expressions;
            set => _contents.Expressions = value;
        }

        private class TemplateStringContents {
            public IList<LogicalExpression> Expressions { 
                // Returns a new array each time; changing that array does not alter the stored
                // contents.
                get => _contents.Where(item => item is LogicalExpression).Cast<LogicalExpression>().ToArray();
                set {
                    // j counts replacements, so value[j] goes into the j-th non-string slot.
                    var j = 0;
                    for (int i = 0; i < _contents.Count; i++)
                        if (!(_contents[i] is string)) _contents[i] = value[j++];
                }
            }

            private List<object> _contents = new List<object>();

            public TemplateStringContents() { }
            public TemplateStringContents(TemplateStringContents copyFrom) {
                _contents = copyFrom._contents.Select(item => item is LogicalExpression lExpr ? lExpr.MakeCopy() : item).ToList();
            }

            public override string ToString() {
                // Rebuilds source-like text, wrapping each expression back in ${...}.
                return string.Join("", _contents.Select(item => item is LogicalExpression ? (object) $"${{{item}}}" : item));
            }

            public void AddString(string str) {
                _contents.Add(str);
            }

            public void AddExpression(LogicalExpression expr) {
                _contents.Add(expr);
            }

            public void Evaluate(EvaluationVisitor visitor) {
                visitor.Result = string.Join("", 
                    _contents.Select(item => {
                    if (item is LogicalExpression lExpr) {
                        // Each expression is evaluated separately and wrapped, so a failure names
                        // the template expression that raised it.
                        return CalculationException.WrapException(() => visitor.CreateExpression(lExpr).Evaluate(visitor), () => $"expression in a template string: {lExpr}", lExpr);
                    }
                    return (string)item;
                }));
            }
        }

        private TemplateStringContents _contents;

        private TemplateStringLiteralExpression(TemplateStringLiteralExpression copyFrom) : base(copyFrom) {
            _contents = new TemplateStringContents(copyFrom._contents);
        }

        public TemplateStringLiteralExpression(ParserRuleContext context, string templateString) : base(context, false) {
            // Drops the first and last characters, which are the backtick delimiters.
            templateString = templateString.Substring(1, templateString.Length - 2);
            // Column offset into the original literal for error positions; it starts at 1 to
            // account for the dropped opening backtick.
            var posInOrigString = 1;
            var contents = _contents = new TemplateStringContents();
            int lastPos = 0;
            do {
                int templateStart = templateString.IndexOf("${", lastPos, StringComparison.InvariantCulture);
                if (templateStart != -1) {
                    bool endsWithEscape = false;
                    // When the callback reports that the text before "${" ends in an escape, that
                    // "${" is taken literally. The search resumes one character further on and the
                    // text is left unconsumed.
                    var sectionValue = Functions.ExtractStringFromLiteral(templateString.Substring(0, templateStart), false, escapeType => throw new ParseException(new FormatException($"Unsupported escape type '{escapeType}'."), context.Start.Line, context.Start.Column + posInOrigString), () => endsWithEscape = true);
                    if (endsWithEscape) {
                        lastPos = templateStart + 1;
                        continue;
                    }
                    contents.AddString(sectionValue);
                    // Everything after "${" becomes the remaining input for the expression parser.
                    templateString = templateString.Substring(templateStart + 2);
                    posInOrigString += templateStart + 2;

                    var subinput = new AntlrInputStream(templateString);
                    var subparser = new CalcLexer(subinput);
                    var subtokens = new CommonTokenStream(subparser);
                    var subparser2 = new CalcParser(subtokens);
                    var singleExpression = subparser2.singleExpression();
                    var expr = singleExpression.result;
                    contents.AddExpression(expr);
                    // The parser's stopping position is taken as the closing brace; a missing or
                    // different character there raises a parse error.
                    var pos = singleExpression.Stop.InputStream.Index - 1;
                    posInOrigString += pos;
                    if (templateString.Length <= pos || templateString[pos] != '}') throw new ParseException(new FormatException("Expected template string expression to be finished by '}' character."), context.Start.Line, context.Start.Column + posInOrigString);
                    // Parsing resumes after the brace, and the search restarts at the beginning of
                    // the shortened text.
                    templateString = templateString.Substring(pos + 1);
                    lastPos = 0;
                } else {
                    // With no further "${", the rest is the final text section; a trailing escape
                    // here is an error.
                    var str = Functions.ExtractStringFromLiteral(templateString, false, escapeType => throw new ParseException(new FormatException($"Unsupported escape type '{escapeType}'."), context.Start.Line, context.Start.Column + posInOrigString), () => throw new ParseException(new FormatException("String ends with invalid escape character"), context.Start.Line, context.Start.Column + posInOrigString));
                    contents.AddString(str);
                    break;
                }
            } while (templateString.Length > 0);
        }

        public override string ToString() {
            return $"`{_contents}`";
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public void Evaluate(EvaluationVisitor visitor) {
            _contents.Evaluate(visitor);
        }

        public override LogicalExpression MakeCopy() {
            return new TemplateStringLiteralExpression(this);
        }
    }
}
