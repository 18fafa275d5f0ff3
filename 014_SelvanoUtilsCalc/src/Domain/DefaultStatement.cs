/*
 * Holds the statement expression of a default clause. It is dispatched to its own visitor overload
 * and rendered through SerializationVisitor, and MakeCopy yields null.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class DefaultStatement : LogicalExpression {
        public LogicalExpression Statements;

        /// <summary>
        /// The statement list is stored as given. A null list leaves Statements null, and the AST
        /// visitor then emits no "default statements" child.
        /// </summary>
        public DefaultStatement(ParserRuleContext context, LogicalExpression statementList) : base(context, false) {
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
