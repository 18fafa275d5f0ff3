/*
 * Holds a catch clause: the identifier naming the caught exception and the expression holding the
 * clause body. AstSerializationVisitor emits these as the exception variable and catch clause
 * statements children under a try node.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class CatchClauseStatement : LogicalExpression
    {
        public Identifier ExceptionVariable;
        public LogicalExpression CatchClauseBlock;

        public CatchClauseStatement(CatchClauseStatement copyFrom) : base(copyFrom)
        {
            // The identifier copy is cast back to Identifier, which relies on Identifier.MakeCopy
            // returning that type; both fields must be set before copying.
            ExceptionVariable = (Identifier)copyFrom.ExceptionVariable.MakeCopy();
            CatchClauseBlock = copyFrom.CatchClauseBlock.MakeCopy();
        }

        public CatchClauseStatement(ParserRuleContext context, Identifier exceptionVariable, LogicalExpression statementList) : base(context, false)
        {
            ExceptionVariable = exceptionVariable;
            CatchClauseBlock = statementList;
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
            return new CatchClauseStatement(this);
        }
    }
}
