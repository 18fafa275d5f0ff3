/*
 * Holds a parsed switch statement: the tested expression, its case clauses in order, and an
 * optional default clause. MakeCopy builds a deep copy through the private constructor. ToString
 * renders through a plain SerializationVisitor and trims trailing spaces.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class SwitchStatement : LogicalExpression {
        public LogicalExpression Expression;
        public List<CaseClauseStatement> CaseClauseStatements { get; set; }
        public DefaultStatement DefaultStatement;

        private SwitchStatement(SwitchStatement copyFrom) : base(copyFrom) {
            // A copy calls MakeCopy on the expression and on every case clause, so none of them
            // may be null.
            Expression = copyFrom.Expression.MakeCopy();
            CaseClauseStatements = copyFrom.CaseClauseStatements.Select(item => (CaseClauseStatement)item.MakeCopy()).ToList();
            // The default clause is optional; the null-conditional call keeps a missing default
            // null in the copy.
            DefaultStatement = (DefaultStatement)copyFrom.DefaultStatement?.MakeCopy();
        }

        public SwitchStatement(ParserRuleContext context, LogicalExpression expression, List<CaseClauseStatement> caseClauseStatements, DefaultStatement defaultStatement) : base(context, false) {
            Expression = expression;
            CaseClauseStatements = caseClauseStatements;
            DefaultStatement = defaultStatement;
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
            return new SwitchStatement(this);
        }
    }
}
