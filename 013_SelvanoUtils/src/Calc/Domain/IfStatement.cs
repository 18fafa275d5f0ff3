/*
 * A conditional node with a condition, a branch taken when the condition is true, and an optional
 * else branch. Copies deep-copy each part, and ToString renders through SerializationVisitor
 * without a trailing semicolon.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class IfStatement : LogicalExpression {
        public LogicalExpression Condition;
        public LogicalExpression TrueStatement;
        /// <summary>
        /// Null when there is no else branch.
        /// </summary>
        public LogicalExpression? FalseStatement;

        private IfStatement(IfStatement copyFrom) : base(copyFrom) {
            Condition = copyFrom.Condition.MakeCopy();
            TrueStatement = copyFrom.TrueStatement.MakeCopy();
            // A missing else branch stays null in the copy. Condition and TrueStatement are copied
            // without a check, so both must be set.
            FalseStatement = copyFrom.FalseStatement?.MakeCopy();
        }

        public IfStatement(
            ParserRuleContext context,
            LogicalExpression condition,
            LogicalExpression trueStatement,
            LogicalExpression? falseStatement
        ) : base(context) {
            Condition = condition;
            TrueStatement = trueStatement;
            FalseStatement = falseStatement;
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
            return new IfStatement(this);
        }
    }
}
