/*
 * Exposes an attribute type to the calculation language. A static registration adds named
 * properties and two functions to the shared FunctionLibrary instance, each bound to
 * AttributeTypeCalculationContext. At evaluation time every registered lambda casts its context
 * with CastContext and reads the AttributeType held as the context's Root through
 * GetAttributeType. Members that deal with values branch on whether the attribute type is a case
 * or an event attribute, then query the event log's map from value to ids for that attribute.
 * Members that read the log declare PreProcessTypes so the preprocessing they need can be
 * collected before evaluation.
 */
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    public class AttributeTypeCalculationContext : BaseContext
    {
        /// <summary>
        /// Must run before any expression using these members is evaluated, because lookup goes
        /// through FunctionLibrary.Instance. Properties are registered in one call and the two
        /// functions in a second.
        /// </summary>
        public static void RegisterToFunctionLibrary()
        {
            FunctionLibrary.Instance.RegisterProperties(new BuiltInProperty(typeof(AttributeTypeCalculationContext), "Id", context =>
            {
                var c = CastContext(context);
                var at = GetAttributeType(c);
                return at.Id;
            }),
            new BuiltInProperty(typeof(AttributeTypeCalculationContext), "Name", context =>
            {
                var c = CastContext(context);
                var at = GetAttributeType(c);
                return at.Name;
            }),
            new BuiltInProperty(typeof(AttributeTypeCalculationContext), "Values", c =>
            {
                var context = CastContext(c);

                var attributeType = GetAttributeType(context);

                // The map goes from each distinct attribute value to the set of ids holding it:
                // case ids for a case attribute, event ids otherwise. For example, a case
                // attribute with "A" on cases 1 and 3 and "B" on case 2 gives {A:{1,3}, B:{2}}.
                IDictionary<object, HashSet<long>> attrIdToRef =
                    attributeType.Type == ExtraAttributeType.Case
                        ? context.EventLog.GetCaseAttributeValuesAsObjects(attributeType.Id)
                        : context.EventLog.GetEventAttributeValuesAsObjects(attributeType.Id);

                // Only the keys are returned, so each distinct value appears once, e.g. [A, B] for
                // the map above, and the id sets are dropped.
                return
                    attrIdToRef
                    .Keys
                    .ToArray();
            }, requiredPreProcessTypes: PreProcessTypes.Cases),
            new BuiltInProperty(typeof(AttributeTypeCalculationContext), "UniqueCount", c =>
            {
                var context = CastContext(c);

                var attributeType = GetAttributeType(context);

                // Unlike Values, this passes the attribute kind and id straight to the log instead
                // of choosing a map here.
                return
                    context.EventLog.GetAttributeValueCount(attributeType.Type, attributeType.Id);
            }, requiredPreProcessTypes: PreProcessTypes.Cases),
            new BuiltInProperty(typeof(AttributeTypeCalculationContext), "CalculationExpression", context =>
            {
                var c = CastContext(context);
                var at = GetAttributeType(c);
                return at.CalculationExpression;
            }),
            new BuiltInProperty(typeof(AttributeTypeCalculationContext), "ValueOrigin", context =>
            {
                var c = CastContext(context);
                var at = GetAttributeType(c);
                // Returned as text through ToString rather than as the enum value itself.
                return at.ValueOrigin.ToString();
            }));

            /*
             * Can return a case list.
             */
            FunctionLibrary.Instance.RegisterFunctions(
                new BuiltInFunction(typeof(AttributeTypeCalculationContext), "CasesHavingValue",
                    new[] { new FunctionDefinition.ParameterDefinition("value", true) },
                    (c, args) =>
                    {
                        var context = CastContext(c);

                        var attributeType = GetAttributeType(context);

                        // The argument is evaluated and then passed through
                        // GetAttributeValueAsString, so the lookup below matches on the log's
                        // string form of the value, not on the raw evaluated object.
                        string value = context.EventLog.GetAttributeValueAsString(c.EvaluateChildExpression(args.Parameters[0]));

                        if (attributeType.Type == ExtraAttributeType.Case)
                        {
                            IDictionary<object, HashSet<long>> attrIdToRef =
                                context.EventLog.GetCaseAttributeValuesAsObjects(attributeType.Id);

                            HashSet<long> relevantCases;
                            // For a case attribute the matched ids are case ids, so each one
                            // indexes Cases directly.
                            if (context.EventLog.TryGetObjectsHavingAttributeValues(attrIdToRef, value, out relevantCases))
                            {
                                return
                                    relevantCases
                                    .Select(item => context.EventLog.Cases[item])
                                    .ToArray();
                            }
                            else
                            {
                                // When no case carries the value, an empty array is returned
                                // rather than null.
                                return new object[] { };
                            }
                        }
                        else
                        {
                            IDictionary<object, HashSet<long>> attrIdToRef =
                                context.EventLog.GetEventAttributeValuesAsObjects(attributeType.Id);

                            HashSet<long> relevantEvents;
                            if (context.EventLog.TryGetObjectsHavingAttributeValues(attrIdToRef, value, out relevantEvents))
                            {
                                // For an event attribute the matched ids are event ids. Each
                                // event's data array holds its case id at index 2, and it is read
                                // after casting the event id to int for indexing.
                                var eventIdToEventData = context.EventLog.EventIdToEventData;

                                // The HashSet removes duplicates, so a case with several matching
                                // events is returned once; events 10 and 11 that both belong to
                                // case 4 give a single case 4.
                                return
                                    new HashSet<long>(
                                        relevantEvents
                                        .Select(eventId => (long)eventIdToEventData[(int)eventId][2]))
                                    .Select( caseId => context.EventLog.Cases[caseId] )
                                    .ToArray();
                            }
                            else
                            {
                                // An empty array when no event carries the value.
                                return new object[] { };
                            }
                        }
                    }, requiredPreProcessTypes: PreProcessTypes.Cases),

                /*
                 * Can return an event list.
                 */
                new BuiltInFunction(typeof(AttributeTypeCalculationContext), "EventsHavingValue",
                    new[] { new FunctionDefinition.ParameterDefinition("value", true) },
                    (c, args) =>
                    {
                        var context = CastContext(c);

                        var attributeType = GetAttributeType(context);

                        string value = context.EventLog.GetAttributeValueAsString(context.EvaluateChildExpression(args.Parameters[0]));

                        if (attributeType.Type == ExtraAttributeType.Case)
                        {
                            IDictionary<object, HashSet<long>> attrIdToRef =
                                context.EventLog.GetCaseAttributeValuesAsObjects(attributeType.Id);

                            HashSet<long> relevantCases;
                            if (context.EventLog.TryGetObjectsHavingAttributeValues(attrIdToRef, value, out relevantCases))
                            {
                                // For a case attribute, every event of each matching case is
                                // returned, not only events that carry the value; each element of
                                // the case's Events is wrapped together with the log.
                                return
                                    relevantCases
                                    .Select(item => context.EventLog.Cases[item])
                                    .SelectMany(cas => cas.Events.Select(evtId => new EventWrapper(context.EventLog, evtId)))
                                    .ToArray();
                            }
                            else
                            {
                                return new object[] { };
                            }
                        }
                        else
                        {
                            IDictionary<object, HashSet<long>> attrIdToRef =
                                context.EventLog.GetEventAttributeValuesAsObjects(attributeType.Id);

                            HashSet<long> relevantEvents;
                            if (context.EventLog.TryGetObjectsHavingAttributeValues(attrIdToRef, value, out relevantEvents))
                            {
                                // Matched event ids index EventIdToEventData after an int cast,
                                // and each wrapper keeps that event's data array.
                                var eventIdToEventData = context.EventLog.EventIdToEventData;

                                return
                                    relevantEvents
                                    .Select(evtId => new EventWrapper(context.EventLog, eventIdToEventData[(int)evtId]))
                                    .ToArray();
                            }
                            else
                            {
                                return new object[] { };
                            }
                        }
                    }, requiredPreProcessTypes: PreProcessTypes.CaseEvents)
                );
        }

        /// <summary>
        /// Passes the parent context to the base constructor and adds no state of its own.
        /// </summary>
        public AttributeTypeCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
        {
        }

        /// <summary>
        /// Called by every registered lambda to get the context whose Root holds the attribute
        /// type.
        /// </summary>
        internal static BaseContext CastContext(Selvano.Utils.Calc.Context.BaseContext context)
        {
            return (BaseContext)context;
        }

        /// <summary>
        /// Root is expected to be the AttributeType being evaluated. A Root of any other type makes
        /// the cast throw InvalidCastException.
        /// </summary>
        internal static AttributeType GetAttributeType(BaseContext context)
        {
            return (AttributeType)context.Root;
        }
    }
}
