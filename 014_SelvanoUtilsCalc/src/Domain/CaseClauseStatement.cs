/*
 * Pairs a case expression with the statement expression that follows it. Both are stored as given,
 * and the AST visitor emits them as "case expression" and "case statements" children.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class CaseClauseStatement : LogicalExpression {
        public LogicalExpression CaseExpression;
        public LogicalExpression Statements;

        /// <summary>
        /// No null checks are made, so a null argument leaves its field null.
        /// AstSerializationVisitor then simply omits that child.
        /// </summary>
        public CaseClauseStatement(ParserRuleContext context, LogicalExpression caseExpression, LogicalExpression statementList) : base(context, false) {
            CaseExpression = caseExpression;
            Statements = statementList;
        }

        public override string ToString() {
            var ser = new SerializationVisitor();
            Accept(ser);
            return ser.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor) => visitor.Visit(this);

        public override LogicalExpression? MakeCopy() => null;
    }
}
