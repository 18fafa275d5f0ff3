/*
 * Holds a dictionary literal as an ordered list of key and value expression pairs. The constructor
 * starts the list empty for callers to fill, and MakeCopy copies every key and value into new
 * tuples.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class DictionaryExpression : LogicalExpression
    {
        public List<Tuple<LogicalExpression, LogicalExpression>> Contents { get; set; }

        private DictionaryExpression(DictionaryExpression copyFrom) : base(copyFrom)
        {
            Contents = copyFrom.Contents.Select(item => new Tuple<LogicalExpression, LogicalExpression>(item.Item1.MakeCopy(), item.Item2.MakeCopy())).ToList();
        }

        public DictionaryExpression(ParserRuleContext context) : base(context)
        {
            // Entries keep insertion order, which gives the serializer its key #n and value #n
            // indexes; duplicate keys are not checked here.
            Contents = new List<Tuple<LogicalExpression, LogicalExpression>>();
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy()
        {
            return new DictionaryExpression(this);
        }
    }
}
