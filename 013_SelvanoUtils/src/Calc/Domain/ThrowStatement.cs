/*
 * Holds the expression to be thrown. The copy constructor deep-copies it, so it must not be null.
 * ToString renders the statement through a SerializationVisitor without trailing spaces.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class ThrowStatement : LogicalExpression {
        public LogicalExpression Expression;

        private ThrowStatement(ThrowStatement copyFrom) : base(copyFrom) {
            Expression = copyFrom.Expression.MakeCopy();
        }

        public ThrowStatement(ParserRuleContext context, LogicalExpression expression) : base(context, false) {
            Expression = expression;
        }

        public override string ToString() {
            SerializationVisitor v = new SerializationVisitor();
            Accept(v);
            return v.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy() {
            return new ThrowStatement(this);
        }
    }
}
