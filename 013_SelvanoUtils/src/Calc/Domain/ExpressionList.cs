/*
 * Holds an ordered, mutable list of child expressions. It is exposed through
 * ILogicalExpressionSequence, so code such as the event-window rewrite in ExpressionOptimizer can
 * reach and replace its last child.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class ExpressionList : LogicalExpression, ILogicalExpressionSequence {
        public List<LogicalExpression> Contents { get; set; }

        public bool HasParentheses { get; }

        public bool HasStatements { get; set; }

        /// <summary>
        /// Returns the same list object as Contents, not a copy, so writes through
        /// ChildExpressions, such as replacing the last element, change this node.
        /// </summary>
        public IList<LogicalExpression> ChildExpressions => Contents;

        private ExpressionList(ExpressionList copyFrom) : base(copyFrom) {
            // Each child is copied through its own MakeCopy, so the copy shares no child nodes
            // with the original.
            Contents = copyFrom.Contents.Select(item => item.MakeCopy()).ToList();
            HasParentheses = copyFrom.HasParentheses;
            HasStatements = copyFrom.HasStatements;
        }

        public ExpressionList(
            ParserRuleContext context,
            bool hasParentheses = false,
            bool serializeWithSemicolon = false,
            bool hasStatements = false,
            List<LogicalExpression>? contents = null
        ) : base(context, serializeWithSemicolon) {
            // A null contents argument yields an empty list, so Contents starts non-null and Add
            // can be called at once.
            Contents = contents ?? new List<LogicalExpression>();
            HasParentheses = hasParentheses;
            HasStatements = hasStatements;
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public void Add(LogicalExpression expression) {
            Contents.Add(expression);
        }

        public override LogicalExpression MakeCopy() {
            return new ExpressionList(this);
        }
    }
}
