/*
 * Holds a condition with its true and false branches. Either branch may be null, since
 * SimpleRecursingVisitor skips null branches, but Condition must be set.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class IfStatement : LogicalExpression
    {
        public LogicalExpression Condition;
        public LogicalExpression TrueStatement;
        public LogicalExpression FalseStatement;

        public IfStatement(ParserRuleContext context, LogicalExpression condition, LogicalExpression trueStatement, LogicalExpression falseStatement)
            : base(context)
        {
            Condition = condition;
            TrueStatement = trueStatement;
            FalseStatement = falseStatement;
        }

        /// <summary>
        /// Serializes through SerializationVisitor and trims trailing spaces, never appending a
        /// semicolon.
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
