/*
 * Dictionary literal node holding pairs of expressions in a list, which starts empty and is filled
 * after construction. Visitors receive it through Accept.
 */
using Antlr4.Runtime;
using System;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Domain
{
    public class DictionaryExpression : LogicalExpression
    {
        public List<Tuple<LogicalExpression, LogicalExpression>> Contents { get; set; }

        public DictionaryExpression(ParserRuleContext context) : base(context, false)
        {
            Contents = new List<Tuple<LogicalExpression, LogicalExpression>>();
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
