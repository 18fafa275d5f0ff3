/*
 * A return node holding the expression whose value is returned. Copies deep-copy that expression,
 * and ToString renders through SerializationVisitor without a trailing semicolon.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class ReturnStatement : LogicalExpression {
        public LogicalExpression Expression;

        private ReturnStatement(ReturnStatement copyFrom) : base(copyFrom) {
            // The expression is copied without a null check, so copying needs it to be set.
            Expression = copyFrom.Expression.MakeCopy();
        }

        public ReturnStatement(
            ParserRuleContext context,
            LogicalExpression expression
        ) : base(context) {
            this.Expression = expression;
        }

        public override string ToString() {
            var serializationVisitor = new SerializationVisitor();

            Accept(serializationVisitor);

            return serializationVisitor.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy() {
            return new ReturnStatement(this);
        }
    }
}
