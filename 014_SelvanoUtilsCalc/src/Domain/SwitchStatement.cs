using System.Collections.Generic;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    /// <summary>
    /// Represents a switch statement and its child statements. This is not a real containment construct.
    /// </summary>
    public class SwitchStatement : LogicalExpression
    {
        /// <summary>
        /// The expression to calculate and switch the following statements against.
        /// </summary>
        public LogicalExpression Expression;

        /// <summary>
        /// A list of case clauses.
        /// </summary>
        public List<CaseClauseStatement> CaseClauseStatements
        {
            get;
            set;
        }

        /// <summary>
        /// The default-case statement of this switch statement. May be null.
        /// </summary>
        public DefaultStatement DefaultStatement;

        /// <inheritdoc />
        public SwitchStatement(ParserRuleContext context,
            LogicalExpression expression,
            List<CaseClauseStatement> caseClauseStatements,
            DefaultStatement defaultStatement)
            : base(context, false)
        {
            Expression = expression;
            CaseClauseStatements = caseClauseStatements;
            DefaultStatement = defaultStatement;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The text form comes from the serialization visitor, with trailing spaces trimmed.
            var visitor = new SerializationVisitor();
            Accept(visitor);
            return visitor.Result.ToString().TrimEnd(' ');
        }

        /// <inheritdoc />
        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// Make a copy of this rule-expression object.
        /// For SwitchStatements, make a copy of this function by returning null.
        /// </summary>
        /// <returns></returns>
        public override LogicalExpression MakeCopy()
        {
            // Returns null instead of a copy, so callers of MakeCopy must handle null for switch
            // statements.
            return null;
        }
    }
}
