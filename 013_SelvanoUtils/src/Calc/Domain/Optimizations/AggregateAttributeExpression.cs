/*
 * Rewrites an aggregate call over an attribute of every item in a collection into one node that
 * asks the evaluation context to aggregate that attribute in a single request. TryApply checks the
 * call's shape and returns either the new node, which keeps the matched call as its fallback, or
 * null. Evaluate first evaluates only the collection part. It then hands the array and the
 * attribute name to the context, or, when the items can't be handled that way, evaluates the
 * original call instead.
 */
using Antlr4.Runtime;
using System;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public class AggregateAttributeExpression : OptimizedExpression
{
    /// <summary>
    /// Holds the aggregation kind parsed from the function name, the collection expression with its
    /// trailing attribute call removed, and the attribute to read from each item.
    /// </summary>
    private readonly OccurrenceAggregation _aggregation;
    private readonly Property _arrayExpression;
    private readonly string _attributeName;

    private AggregateAttributeExpression(AggregateAttributeExpression copyFrom)
        : base(copyFrom)
    {
        _aggregation = copyFrom._aggregation;
        // The collection expression is copied through MakeCopy so a copy of this node gets its own
        // Property; the other two fields are an enum value and an immutable string.
        _arrayExpression = (Property)copyFrom._arrayExpression.MakeCopy();
        _attributeName = copyFrom._attributeName;
    }

    public AggregateAttributeExpression(LogicalExpression origFuncCall, OccurrenceAggregation aggregation,
        Property arrayExpression, string attributeName)
        : base(origFuncCall)
    {
        _aggregation = aggregation;
        _arrayExpression = arrayExpression;
        _attributeName = attributeName;
    }

    // e.g. ((AttributesOf == "No status").Cases.Average(c -> c.Duration))
    public static LogicalExpression TryApply(LogicalExpression expr)
    {
        // Top level is an aggregating function call: e.g. `.Average(...)` or `.Sum(...)`
        if (!(expr is Function functionCall)
            || (functionCall.Identifier?.Name is not "average" and not "median" and not "sum" and not "max" and not "min")
            || functionCall.Expressions.Length != 1 || functionCall.HasChildExpressions)
        {
            return null;
        }
        // Parsing ignores case, so the lowercase name accepted above maps to its enum member
        // whatever that member's casing.
        var aggregation = (OccurrenceAggregation)Enum.Parse(typeof(OccurrenceAggregation), functionCall.Identifier.Name, true);

        var firstParam = functionCall.Expressions[0];
        switch (firstParam)
        {
            // First shape: the argument is an attribute call built over a chain-with-self
            // expression, whose Original holds the collection property.
            case AttributeFunctionCallExpression attrFuncParam when attrFuncParam.Original is ChainWithSelfExpression chainExpr:
            {
                var arrayExpr = (Property)chainExpr.Original.MakeCopy();
                // Important! If we don't set this, an infinite loop of recursion occurs 
                arrayExpr.ChildInContext = null;
                return new AggregateAttributeExpression(functionCall, aggregation, arrayExpr, attrFuncParam.AttributeName);
            }
            // Second shape: a plain property with no lookups and normal chaining, whose direct
            // child is an attribute call that is not null-conditional and has no children or
            // lookups of its own.
            case Property { HasLookupExpressions: false, ChildInContextChainType: ContextChainType.Normal } attrFuncParam
                when attrFuncParam.ChildInContext is AttributeFunctionCallExpression
                     {
                         ChildInContextNullConditional: false,
                         HasChildExpressions: false,
                         HasLookupExpressions: false
                     } attrCallExpr:
            {
                // The property is copied before its ChildInContext is cleared, so the tree handed
                // to TryApply keeps its attribute call for the fallback.
                var arrayExpr = (Property)attrFuncParam.MakeCopy();
                // Important! If we don't set this, an infinite loop of recursion occurs 
                arrayExpr.ChildInContext = null;
                return new AggregateAttributeExpression(functionCall, aggregation, arrayExpr, attrCallExpr.AttributeName);
            }
            default:
                return null;
        }
    }

    public override bool Evaluate(EvaluationVisitor visitor)
    {
        // Visit the property child expression, get the result
        var baseContext = visitor.CurrentContext;
        visitor.Visit(_arrayExpression);

        var arrayResult = visitor.Result as object[];

        // Only the first element is checked for attribute support. A non-array result, an empty
        // array or an unsupported first item all fall back to the original call, which then
        // computes the result.
        if (arrayResult is null || arrayResult.Length == 0 || !baseContext.ObjectSupportsAttributeValues(arrayResult[0]))
        {
            visitor.Visit((Function)Original);
            return true;
        }

        visitor.Result = baseContext.GetAggregatedAttributeValues(arrayResult, _attributeName, _aggregation);

        return true;
    }

    public override LogicalExpression MakeCopy()
    {
        return new AggregateAttributeExpression(this);
    }
}
