/*
 * Holds one case of a switch: the expression to match and a single expression standing for the
 * clause's statements. The constructor passes false to the base, as Block does, and MakeCopy
 * copies both parts.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class CaseClauseStatement : LogicalExpression
    {
        public LogicalExpression CaseExpression;
        public LogicalExpression Statements;

        public CaseClauseStatement(CaseClauseStatement copyFrom) : base(copyFrom)
        {
            // Both parts are copied with MakeCopy, so each must be set before a copy is made.
            CaseExpression = copyFrom.CaseExpression.MakeCopy();
            Statements = copyFrom.Statements.MakeCopy();
        }

        public CaseClauseStatement(ParserRuleContext context, LogicalExpression caseExpression, LogicalExpression statementList) : base(context, false)
        {
            CaseExpression = caseExpression;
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
            return new CaseClauseStatement(this);
        }
    }
}
