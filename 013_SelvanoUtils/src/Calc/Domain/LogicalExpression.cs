/*
 * Base class for every expression node. It records the source position taken from the parser
 * context. It also carries an optional tail of lookup expressions and a chained child reached
 * through member access, and the visitor's OnLogicalExpressionVisited walks that tail with lookups
 * first. Subclasses implement MakeCopy to deep-copy, and the protected copy constructor duplicates
 * this shared tail. SetContext builds member chains by attaching a node to the end of an existing
 * chain.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public abstract class LogicalExpression {
        public int? SourceLine;
        public int? SourceColumn;

        public abstract LogicalExpression MakeCopy();

        public LogicalExpression? ChildInContext { get; set; }
        public ContextChainType ChildInContextChainType { get; set; }
        public bool InsideDotExpression { get; set; }
        public bool ChildInContextNullConditional { get; set; }

        private bool _serializeWithSemicolon;

        /// <summary>
        /// Reads go through the virtual GetSerializeWithSemicolon, so a subclass can compute the
        /// value instead of using the stored flag.
        /// </summary>
        public bool SerializeWithSemicolon {
            get => GetSerializeWithSemicolon();
            set => _serializeWithSemicolon = value;
        }

        protected virtual bool GetSerializeWithSemicolon() => _serializeWithSemicolon;

        public IList<LookupExpression>? LookupExpressions { get; set; }

        public bool HasLookupExpressions => LookupExpressions?.Any() == true;

        /// <summary>
        /// True whenever a chain or a lookup list exists, even an empty lookup list.
        /// HasChildExpressions, by contrast, needs at least one lookup.
        /// </summary>
        public bool IsExpressionIdentifier => ChildInContext != null || LookupExpressions != null;

        public bool HasChildExpressions => HasLookupExpressions || ChildInContext != null;

        protected LogicalExpression(ParserRuleContext? context, bool serializeWithSemicolon = false) {
            SourceLine = context?.Start?.Line;
            SourceColumn = context?.Start?.Column;
            SerializeWithSemicolon = serializeWithSemicolon;
        }

        protected LogicalExpression(int? sourceLine, int? sourceColumn, bool serializeWithSemicolon) {
            SourceLine = sourceLine;
            SourceColumn = sourceColumn;
            SerializeWithSemicolon = serializeWithSemicolon;
        }

        /// <summary>
        /// A null source leaves every field at its default: no position, no tail, no semicolon.
        /// </summary>
        protected LogicalExpression(LogicalExpression? from) {
            if (from == null) {
                return;
            }
            SourceLine = from.SourceLine;
            SourceColumn = from.SourceColumn;
            SerializeWithSemicolon = from.SerializeWithSemicolon;
            // Lookups and the chained child are deep-copied, so the copy's tail is independent of
            // the source.
            LookupExpressions = from.LookupExpressions?.Select(expr => (LookupExpression) expr.MakeCopy()).ToList();
            ChildInContext = from.ChildInContext?.MakeCopy();
            ChildInContextChainType = from.ChildInContextChainType;
            ChildInContextNullConditional = from.ChildInContextNullConditional;
            InsideDotExpression = from.InsideDotExpression;
        }

        /// <summary>
        /// Attaches this node at the end of the chain that starts at context. For example, if a has
        /// no child, a.ChildInContext becomes this; if a already chains to b, b gets this instead.
        /// The link type and null-conditional flag are stored on the node before this one, and this
        /// node is marked as inside a dot expression. A null context does nothing.
        /// </summary>
        public void SetContext(LogicalExpression? context, ContextChainType type, bool nullConditional) {
            if (context != null) {
                while (context.ChildInContext != null) {
                    context = context.ChildInContext;
                }

                context.ChildInContext = this;
                context.ChildInContextChainType = type;
                context.ChildInContextNullConditional = nullConditional;
                InsideDotExpression = true;
            }
        }

        public override string ToString() {
            var serializationVisitor = new SerializationVisitor();

            Accept(serializationVisitor);

            // Only this base ToString adds the semicolon. The node types that override ToString
            // omit it.
            return serializationVisitor.Result.ToString().TrimEnd(' ') + (SerializeWithSemicolon ? ";" : "");
        }

        public virtual void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public void AddLookupExpression(
            ParserRuleContext context,
            LogicalExpression? logicalExpressionResult,
            bool nullConditional
        ) {
            // The list is created on first use, so a node without lookups keeps LookupExpressions
            // null and IsExpressionIdentifier false.
            if (LookupExpressions == null)
                LookupExpressions = new List<LookupExpression>();

            LookupExpressions.Add(new LookupExpression(context, logicalExpressionResult, nullConditional));
        }

        /// <summary>
        /// Wraps this node in a constant expression and moves the lookup and chain tail onto the
        /// wrapper. The lists are moved, not copied, and are cleared here, so the folded value
        /// stands for this node alone and the tail stays after it.
        /// </summary>
        public Selvano.Utils.Calc.Domain.Optimizations.ConstantExpression CreateConstantFoldedExpressionWithSameTail() {
            var constantExpression = new Selvano.Utils.Calc.Domain.Optimizations.ConstantExpression(this, null, null);

            constantExpression.LookupExpressions = LookupExpressions;
            constantExpression.ChildInContext = ChildInContext;
            constantExpression.ChildInContextChainType = ChildInContextChainType;
            constantExpression.ChildInContextNullConditional = ChildInContextNullConditional;

            LookupExpressions = null;
            ChildInContext = null;

            return constantExpression;
        }
    }
}
