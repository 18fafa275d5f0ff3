/*
 * Represents a sequence of parsed statements that is visited as one expression, holding the list
 * as both its statements and its child expressions. It can be built from a plain list or from an
 * ExpressionList's contents, and copying gives each statement its own copy. Its ToString runs the
 * generic serializer and trims trailing spaces.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class SparkExpression : LogicalExpression, ILogicalExpressionSequence
    {
        public IList<LogicalExpression> Statements { get; set; }

        /// <summary>
        /// Returns the same list instance as Statements, so changes through either property are
        /// seen by both.
        /// </summary>
        public IList<LogicalExpression> ChildExpressions
        {
            get { return Statements; }
        }

        private SparkExpression(SparkExpression copyFrom) : base(copyFrom)
        {
            // Each statement is copied with MakeCopy, so editing the copy's statements leaves the
            // source unchanged; a null list stays null.
            Statements = copyFrom.Statements?.Select(item => item.MakeCopy()).ToList();
        }

        public SparkExpression(ParserRuleContext context, IList<LogicalExpression> statements) : base(context, false)
        {
            Statements = statements;
        }

        public SparkExpression(ParserRuleContext context, ExpressionList statements) : base(context, false)
        {
            // A null ExpressionList gives a null statement list rather than an empty one.
            Statements = statements?.Contents;
        }

        /// <summary>
        /// A statement sequence is never followed by a semicolon when serialized.
        /// </summary>
        protected override bool GetSerializeWithSemicolon()
        {
            return false;
        }

        public override string ToString()
        {
            var visitor = new SerializationVisitor();
            Accept(visitor);
            // Only trailing spaces are trimmed; other trailing whitespace is kept.
            return visitor.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor) { visitor.Visit(this); }

        public override LogicalExpression MakeCopy()
        {
            return new SparkExpression(this);
        }
    }
}
