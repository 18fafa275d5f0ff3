/*
 * Assignment or declaration node that, when run, writes a value into a BaseContext. SetVariable
 * first evaluates RValue as a child expression, then creates or updates the variable, and returns
 * the value it stored.
 */
using Antlr4.Runtime;
using System;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain
{
    public class AssignmentExpression : LogicalExpression
    {
        public Identifier LValue;
        public LogicalExpression RValue;
        public bool IsDeclaration;
        public AssignmentExpression Next;

        public AssignmentExpression(ParserRuleContext context, Identifier lValue, LogicalExpression rValue, bool isDeclaration) : base(context, false)
        {
            LValue = lValue;
            RValue = rValue;
            IsDeclaration = isDeclaration;
        }

        public override string ToString()
        {
            var visitor = new SerializationVisitor();
            Accept(visitor);
            // Serializes through SerializationVisitor and removes trailing spaces from the result.
            return visitor.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public object SetVariable(BaseContext context)
        {
            // With no RValue, as in a bare declaration, the variable receives EmptyResult.Instance
            // and nothing is evaluated.
            var value = RValue != null ? context.EvaluateChildExpression(new Expression(RValue)) : EmptyResult.Instance;

            // A declaration creates a variable under the identifier's OriginalName, while a plain
            // assignment updates one by Name.
            if (IsDeclaration)
            {
                var name = LValue.OriginalName;
                context.CreateVariable(name, value);
            }
            else
            {
                var name = LValue.Name;
                context.SetVariable(name, value);
            }

            return value;
        }
    }
}
