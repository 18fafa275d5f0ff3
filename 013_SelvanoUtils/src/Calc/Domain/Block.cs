/*
 * Holds a sequence of statements as one expression, flagged by IsExpressionBlock, and exposes the
 * same list through ILogicalExpressionSequence. Both public constructors pass false to the base.
 * MakeCopy copies each statement into a new list, so the copy shares no statements with the
 * original.
 */
using System.Linq;
using System.Collections.Generic;
using Antlr4.Runtime;
using Selvano.Utils.Calc.Domain.Optimizations;

namespace Selvano.Utils.Calc.Domain
{
    public class Block : LogicalExpression, ILogicalExpressionSequence
    {
        public IList<LogicalExpression> Statements { get; set; }
        public bool IsExpressionBlock;

        private Block(Block copyFrom) : base(copyFrom)
        {
            Statements = copyFrom.Statements.Select(item => item.MakeCopy()).ToList();
            IsExpressionBlock = copyFrom.IsExpressionBlock;
        }

        public Block(ParserRuleContext context, IList<LogicalExpression> statements, bool isExpressionBlock) : base(context, false)
        {
            Statements = statements;
            IsExpressionBlock = isExpressionBlock;
        }

        public Block(ParserRuleContext context, ExpressionList statements, bool isExpressionBlock) : base(context, false)
        {
            // A null ExpressionList leaves Statements null, whereas the other constructor stores
            // the given list as is.
            Statements = statements?.Contents;
            IsExpressionBlock = isExpressionBlock;
        }

        protected override bool GetSerializeWithSemicolon() => false;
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
            return new Block(this);
        }

        /// <summary>
        /// Returns the Statements list itself, not a copy, so a change made through either one is
        /// seen by both.
        /// </summary>
        public IList<LogicalExpression> ChildExpressions => Statements;
    }

}
