/*
 * Holds the default branch of a switch as one expression for its statements. The serializer adds
 * it after all case clauses of its switch, and MakeCopy deep-copies that expression.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class DefaultStatement : LogicalExpression
    {
        public LogicalExpression Statements;

        private DefaultStatement(DefaultStatement copyFrom) : base(copyFrom)
        {
            // Statements must be non-null here, because MakeCopy is called on it directly.
            Statements = copyFrom.Statements.MakeCopy();
        }

        public DefaultStatement(ParserRuleContext context, LogicalExpression statementList) : base(context, false)
        {
            Statements = statementList;
        }

        public override string ToString()
        {
            var serializer = new SerializationVisitor();
            Accept(serializer);
            return serializer.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy()
        {
            return new DefaultStatement(this);
        }
    }
}
