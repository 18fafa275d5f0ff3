/*
 * Replaces a count over flowoccurrences.where(...) with a node that asks a flow-aware context for
 * the count directly, when the filter tests one attribute of each flow's from or to event.
 * TryApply hands a count call to MatchFlowExpression along with a factory. MatchFlowExpression
 * walks the tree and extracts the flow point, attribute name, accepted values and null-conditional
 * flag, then passes them to that factory. It returns null as soon as any part does not fit.
 * Because the factory and the matchDurationProperty flag are parameters, callers choose which node
 * a match builds. Evaluate uses the extracted values only when the context implements
 * IFlowContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc;
using Selvano.Utils;

namespace Selvano.Utils.Calc.Domain.Optimizations;

public class CountFlowExpression : OptimizedExpression
{
    public enum FlowPoint
    {
        From,
        To
    }

    readonly FlowPoint _flowPoint;
    readonly string _attributeName;
    /// <summary>
    /// The main constructor keeps the given set as it is, while the copy constructor gives the copy
    /// its own set.
    /// </summary>
    readonly HashSet<string> _eventAttributeValues;
    /// <summary>
    /// True when the from/to property was chained null-conditionally; the flag is passed on to the
    /// flow context's count call.
    /// </summary>
    readonly bool _allowNullFromOrTo;

    CountFlowExpression(CountFlowExpression copyFrom) : base(copyFrom)
    {
        _flowPoint = copyFrom._flowPoint;
        _attributeName = copyFrom._attributeName;
        _eventAttributeValues = new HashSet<string>(copyFrom._eventAttributeValues);
        _allowNullFromOrTo = copyFrom._allowNullFromOrTo;
    }

    public CountFlowExpression(Function origFuncCall, FlowPoint flowPoint, string attributeName, HashSet<string> eventAttributeValues, bool allowNullFromOrTo) : base(origFuncCall)
    {
        _flowPoint = flowPoint;
        _attributeName = attributeName;
        _eventAttributeValues = eventAttributeValues;
        _allowNullFromOrTo = allowNullFromOrTo;
    }

    public static LogicalExpression TryApply(LogicalExpression expr)
    {
        // Only a count call with exactly one argument and no child expressions qualifies.
        // matchDurationProperty is false here, so the where call must end the chain.
        if (expr is Function f && f.Identifier?.Name == "count" && f.Expressions.Length == 1 && !f.HasChildExpressions)
        {
            return MatchFlowExpression(f, false, (flowPoint, eventAttributeName, eventAttributeValues, allowNullFromOrTo) => new CountFlowExpression(f, flowPoint, eventAttributeName, eventAttributeValues, allowNullFromOrTo));
        }

        return null;
    }

    public static LogicalExpression MatchFlowExpression(Function function, bool matchDurationProperty, Func<FlowPoint, string, HashSet<string>, bool, LogicalExpression?> logicalExpressionFactoryFunc)
    {

        // The argument must be a plain flowoccurrences property without lookups, continued through
        // a normal chain by a where call with exactly one argument.
        if (function.Expressions[0] is Property p && !p.HasLookupExpressions && p.Name == "flowoccurrences")
        {
            //Make sure we're referring to the current context
            if (p.ChildInContext is Function chf && chf.Identifier?.Name == "where" && p.ChildInContextChainType == ContextChainType.Normal && chf.Expressions.Length == 1)
            {
                // Check that the "where" has no context itself
                if (matchDurationProperty)
                {
                    // With matchDurationProperty set, the where must be followed by exactly a
                    // plain .duration that ends the chain, e.g.
                    // flowoccurrences.where(...).duration.
                    if (!(chf.ChildInContext is Property durationProp
                        && chf.ChildInContextChainType == ContextChainType.Normal
                        && !chf.ChildInContextNullConditional
                        && !chf.HasLookupExpressions
                        && durationProp.Name == "duration"
                        && durationProp.ChildInContext == null))
                        return null;
                }
                else
                {
                    if (chf.ChildInContext != null || chf.HasLookupExpressions) return null;
                }

                string filterAttributeValue = null;
                Property filterProperty = null;
                // Case 1 shape: the left side is the from/to property and the right side must be a
                // lookup-free string value; any other equality ends the match.
                if (chf.Expressions[0] is BinaryExpression be && be.Type == BinaryExpressionType.Equal)
                {
                    // Both "from"/"to" attribute / value =
                    if (be.RightExpression is IValueExpression iv && be.LeftExpression is Property prop)
                    {
                        if (be.RightExpression.HasLookupExpressions || (prop.Name != "to" && prop.Name != "from") || prop.HasLookupExpressions || !(iv.Value is string))
                            return null;
                        filterProperty = prop;
                        filterAttributeValue = iv.Value.ToString();
                    }
                    else return null; // this was "from" / "to" == something, but not a match for above, so can't be optimized
                }
                else if (chf.Expressions[0] is Property pr && (pr.Name == "to" || pr.Name == "from"))
                {
                    filterProperty = pr;
                }

                // Any other where argument leaves filterProperty null and ends the match. A
                // null-conditional step such as from?.x still counts as a normal chain and is
                // recorded below.
                if (filterProperty == null || filterProperty.ChildInContextChainType != ContextChainType.Normal || filterProperty.HasLookupExpressions) return null;
                
                bool allowNullFromOrTo = filterProperty.ChildInContextNullConditional;

                // filterProperty.Name can only be "to" or "from" here, so the case-insensitive
                // parse yields To or From.
                FlowPoint flowPoint = (FlowPoint)Enum.Parse(typeof(FlowPoint), filterProperty.Name, true);
                // The step after from/to must be an attribute function call without lookups, and
                // its AttributeName becomes the attribute the count filters on.
                if (!(filterProperty.ChildInContext is AttributeFunctionCallExpression att) || att.HasLookupExpressions)
                    return null; 

                string attributeName = att.AttributeName;
                
                if (filterAttributeValue != null) // Case 1: 'to/from' == "string"
                {
                    // In case 1 the attribute call must end the chain, and the one compared string
                    // becomes a one-element value set.
                    if (att.ChildInContext != null) return null;
                    return logicalExpressionFactoryFunc(flowPoint, attributeName, new HashSet<string>() { filterAttributeValue }, allowNullFromOrTo);
                }
                
                // Case 2: 'to/from'.attribute-function-call().in("string", "values", "ok")
                if (!(att.ChildInContext is Function cf && cf.Identifier?.Name == "in" && cf.Expressions.Length == 1 && !cf.HasLookupExpressions && cf.ChildInContext == null))
                    return null;

                var filterValues = new HashSet<string>();
                // Every element of the constant must be a string, so in("a", 1) fails the match,
                // while duplicate strings collapse into one set entry.
                if (!(cf.Expressions[0] is ConstantExpression co) || co.HasLookupExpressions || co.ChildInContext != null)
                    return null;
                foreach (var v in (Array)co.Value)
                {
                    if (!(v is string s))
                        return null; 
                    filterValues.Add(s);
                }

                return logicalExpressionFactoryFunc(flowPoint, attributeName, filterValues, allowNullFromOrTo);
            }
        }
            
        return null;
    }
    

    public override bool Evaluate(EvaluationVisitor visitor)
    {
            // Any context that is not an IFlowContext falls back to visiting the unoptimized count
            // call.
            if (visitor.CurrentContext is IFlowContext fr)
            {
                visitor.Result = fr.GetFlowOccurrenceCountByEventAttributeValue(this._flowPoint, this._attributeName, this._eventAttributeValues, _allowNullFromOrTo);
            }
            else
                visitor.Visit(Original);

            return true;
    }

    public override LogicalExpression MakeCopy()
    {
        return new CountFlowExpression(this);
    }
}
