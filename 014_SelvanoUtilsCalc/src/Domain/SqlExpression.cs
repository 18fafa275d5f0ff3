/*
 * Holds an ordered list of statement expressions and exposes that same list as ChildExpressions
 * for ILogicalExpressionSequence. Visitors receive it through their SqlExpression overload.
 */
using System.Collections.Generic;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class SqlExpression: LogicalExpression, ILogicalExpressionSequence {
        public IList<LogicalExpression>? Statements { get; set; }

        /// <summary>
        /// Returns the Statements list itself, not a copy, so changes through either property are
        /// seen by both.
        /// </summary>
        public IList<LogicalExpression>? ChildExpressions => Statements;

        public SqlExpression(ParserRuleContext context, IList<LogicalExpression>? statements) : base(context, false) {
            Statements = statements;
        }

        /// <summary>
        /// Takes the Contents of an ExpressionList. A null list leaves Statements null.
        /// </summary>
        public SqlExpression(ParserRuleContext context, ExpressionList? statements) : base(context, false)
        {
            Statements = statements?.Contents;
        }

        /// <summary>
        /// Overrides the base serialization hook to return false for this node.
        /// </summary>
        protected override bool GetSerializeWithSemicolon() {
            return false;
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
