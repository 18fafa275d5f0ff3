/*
 * Holds a try block with an optional catch clause and an optional finally clause, and construction
 * requires at least one of the two. Copying goes through MakeCopy on each part, and text output
 * goes through SerializationVisitor.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain;

public class TryStatement : LogicalExpression
{
    public LogicalExpression TryBlock;
    public CatchClauseStatement CatchClauseStatement { get; set; }
    public FinallyStatement FinallyStatement;

    private TryStatement(TryStatement copyFrom)
        : base(copyFrom)
    {
        // The try block is copied directly, while catch and finally use ?. because either one may
        // be absent.
        TryBlock = copyFrom.TryBlock.MakeCopy();
        CatchClauseStatement = (CatchClauseStatement)copyFrom.CatchClauseStatement?.MakeCopy();
        FinallyStatement = (FinallyStatement)copyFrom.FinallyStatement?.MakeCopy();
    }

    public TryStatement(ParserRuleContext context, LogicalExpression statement,
        CatchClauseStatement catchClauseStatement, FinallyStatement finallyStatement)
        : base(context, false)
    {
        TryBlock = statement;
        CatchClauseStatement = catchClauseStatement;
        FinallyStatement = finallyStatement;
        // Checked after the fields are assigned. A try with neither handler throws
        // CalculationException, so the constructor never returns such a statement.
        if (catchClauseStatement == null && finallyStatement == null)
        {
            throw new CalculationException("Try...Catch statement must have either a catch block, a finally block, or both",
                ExceptionCodes.CalculationException);
        }
    }

    public override string ToString()
    {
        var visitor = new SerializationVisitor();
        Accept(visitor);
        // Trailing spaces left by the serializer are trimmed from the text.
        return visitor.Result.ToString().TrimEnd(' ');
    }

    public override void Accept(LogicalExpressionVisitor visitor)
    {
        visitor.Visit(this);
    }

    public override LogicalExpression MakeCopy()
    {
        return new TryStatement(this);
    }
}
