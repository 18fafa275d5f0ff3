/*
 * Base of every expression node. It records the source position, the chain of expressions
 * evaluated in its context, any lookups, and whether serialization ends with a semicolon.
 * Subclasses override Accept so that the visitor overload for their concrete type runs.
 * IsExpressionIdentifier reports whether a node carries a chain or lookups; Function and
 * ExpressionOptimizer use it to tell bare names apart.
 */
using Antlr4.Runtime;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Domain
{
    public abstract class LogicalExpression
    {
        public int? SourceLine;
        public int? SourceColumn;

        /// <summary>
        /// If this logical expression is a context for some other expression, e.g. a for object[property],
        /// the object lookup would provide a context for the latter, this property would lead to [property].
        /// </summary>
        public LogicalExpression ChildInContext { get; private set; }
        public ContextChainType ChildInContextChainType { get; private set; }
        public bool ChildInContextNullConditional { get; private set; }
        public bool SerializeWithSemicolon { get { return GetSerializeWithSemicolon(); } set { _serializeWithSemicolon = value; }}
        private bool _serializeWithSemicolon;

        /// <summary>
        /// Subclasses may override this to compute the flag instead of returning the stored value.
        /// The copying constructor reads the flag through this method.
        /// </summary>
        protected virtual bool GetSerializeWithSemicolon()
        {
            return _serializeWithSemicolon;
        }

	    public ICollection<LookupExpression> LookupExpressions { get; private set; }

        public bool IsExpressionIdentifier
        {
            // True once a context child or any lookup is attached. LookupExpressions stays null
            // until the first lookup is added.
            get { return ChildInContext != null || LookupExpressions != null; }
        }

        public LogicalExpression(ParserRuleContext context, bool serializeWithSemicolon = false)
        {
            SourceLine = context.Start.Line;
            SourceColumn = context.Start.Column;
            SerializeWithSemicolon = serializeWithSemicolon;
        }

        protected LogicalExpression(LogicalExpression contextSource)
        {
            SourceLine = contextSource.SourceLine;
            SourceColumn = contextSource.SourceColumn;
            SerializeWithSemicolon = contextSource.SerializeWithSemicolon;
        }

        public void SetContext(LogicalExpression context, ContextChainType type, bool nullConditional)
        {
            if (context != null)
            {
                // Appends this node at the end of the chain, so attaching b and then c to a gives
                // a → b → c. The chain type and null-conditional flag are stored on the node
                // before this one. A null context is ignored.
                while(context.ChildInContext != null)
                {
                    context = context.ChildInContext;
                }
                 context.ChildInContext = this;
                 context.ChildInContextChainType = type;
                 context.ChildInContextNullConditional = nullConditional;
            }
        }

        public override string ToString()
        {
            var visitor = new SerializationVisitor();
            Accept(visitor);

            return visitor.Result.ToString().TrimEnd(' ') + (SerializeWithSemicolon ? ";" : "");
        }

        public virtual void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public void AddLookupExpression(ParserRuleContext context, LogicalExpression logicalExpressionResult, bool nullConditional)
        {
            if (LookupExpressions == null)
            {
                LookupExpressions = new List<LookupExpression>();
            }

            LookupExpressions.Add(new LookupExpression(context, logicalExpressionResult, nullConditional));
        }
    }
}
