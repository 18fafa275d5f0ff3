/*
 * Wraps the returned expression. SimpleRecursingVisitor visits Expression without a null check, so
 * it must be set.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class ReturnStatement : LogicalExpression
    {
        public LogicalExpression Expression;

        public ReturnStatement(ParserRuleContext context, LogicalExpression expression) : base(context)
        {
            this.Expression = expression;
        }

        /// <summary>
        /// Trims trailing spaces and, unlike the base ToString, never adds a semicolon.
        /// </summary>
        public override string ToString()
        {
            var visitor = new SerializationVisitor();
            Accept(visitor);

            return visitor.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
