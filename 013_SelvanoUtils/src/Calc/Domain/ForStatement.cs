/*
 * A C-style for-loop node that holds its initializer, condition, update and body as four separate
 * expressions. Copying deep-copies all four, and ToString renders through SerializationVisitor
 * without a trailing semicolon.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class ForStatement : LogicalExpression {
        public LogicalExpression Condition;
        public LogicalExpression VariableInitialization;
        public LogicalExpression VariableUpdation;
        public LogicalExpression Statement;

        /// <summary>
        /// Every part is copied with MakeCopy and no null check, so all four parts must be set for
        /// a copy to succeed.
        /// </summary>
        public ForStatement(ForStatement copyFrom) : base(copyFrom) {
            VariableInitialization = copyFrom.VariableInitialization.MakeCopy();
            Condition = copyFrom.Condition.MakeCopy();
            Statement = copyFrom.Statement.MakeCopy();
            VariableUpdation = copyFrom.VariableUpdation.MakeCopy();
        }

        public ForStatement(
            ParserRuleContext context,
            LogicalExpression variableInitialization,
            LogicalExpression condition,
            LogicalExpression variableUpdation,
            LogicalExpression statement
        ) : base(context) {
            // The constructor takes its parameters in the order initializer, condition, update,
            // body. This differs from the field declaration order, so callers must match the
            // parameter order.
            VariableInitialization = variableInitialization;
            Condition = condition;
            Statement = statement;
            VariableUpdation = variableUpdation;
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
            return new ForStatement(this);
        }
    }
}
