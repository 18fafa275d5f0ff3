/*
 * Makes an event type readable from calculation expressions through named properties.
 * RegisterToFunctionLibrary adds the property getters to the shared FunctionLibrary instance. Each
 * getter turns the engine's context into this namespace's BaseContext with AsContext and takes the
 * EventType from its Root with GetEventType. Events and Cases use the context's EventLog to wrap
 * events or look up cases, and every collection property returns a new object array.
 */
using System;
using System.Linq;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventLog;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    public class EventTypeCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            // Cases needs case preprocessing because it looks each case id up in EventLog.Cases, Events
            // the flow occurrences it is read from; the other properties read the event type directly and need none.
            FunctionLibrary.Instance.RegisterProperties(new[]
            {
                new BuiltInProperty(typeof(EventTypeCalculationContext), "Id", context => GetEventType(AsContext(context)).Id),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "Name", context => GetEventType(AsContext(context)).Name),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "Count", context => GetEventType(AsContext(context)).Count),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "UniqueCount", context => GetEventType(AsContext(context)).UniqueCount),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "Events", context => GetEventType(AsContext(context)).Events.Select(item => new EventWrapper(AsContext(context).EventLog, item)).Cast<object>().ToArray(), requiredPreProcessTypes: PreProcessTypes.FlowOccurrences),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "Cases", c => GetEventType(AsContext(c)).CaseIds.Select(item => AsContext(c).EventLog.Cases[item]).Cast<object>().ToArray(), requiredPreProcessTypes: PreProcessTypes.Cases),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "OutgoingFlows", context => GetEventType(AsContext(context)).TransitionsOutbound.ToArray()),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "IncomingFlows", context => GetEventType(AsContext(context)).TransitionsInbound.ToArray()),
            });
        }

        public EventTypeCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
            : base(parent)
        {
        }

        /// <summary>
        /// A direct cast, so a context of another BaseContext type fails with InvalidCastException
        /// rather than giving null; the result gives the getters access to EventLog.
        /// </summary>
        internal static BaseContext AsContext(Selvano.Utils.Calc.Context.BaseContext context)
        {
            return (BaseContext) context;
        }

        /// <summary>
        /// Every property getter above needs Root to hold an EventType; any other root object makes
        /// this cast throw.
        /// </summary>
        internal static EventType GetEventType(BaseContext context)
        {
            return (EventType) context.Root;
        }
    }
}
