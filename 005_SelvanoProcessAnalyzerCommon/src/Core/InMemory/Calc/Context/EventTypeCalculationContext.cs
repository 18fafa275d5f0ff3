using System;
using System.Linq;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventLog;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    /// <summary>
    /// Exposes an event type to expressions; the context root must be an EventType, since every
    /// property casts it without a check.
    /// </summary>
    public class EventTypeCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            // Cases needs case preprocessing because it looks each case id up in EventLog.Cases, Events
            // the flow occurrences it is read from; the other properties read the event type directly and need none.
            FunctionLibrary.Instance.RegisterProperties(new[]
            {
                new BuiltInProperty(typeof(EventTypeCalculationContext), "Id", context => ER(BC(context)).Id),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "Name", context => ER(BC(context)).Name),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "Count", context => ER(BC(context)).Count),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "UniqueCount", context => ER(BC(context)).UniqueCount),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "Events", context => ER(BC(context)).Events.Select(item => new EventWrapper(BC(context).EventLog, item)).Cast<object>().ToArray(), requiredPreProcessTypes: PreProcessTypes.FlowOccurrences),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "Cases", c => ER(BC(c)).CaseIds.Select(item => BC(c).EventLog.Cases[item]).Cast<object>().ToArray(), requiredPreProcessTypes: PreProcessTypes.Cases),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "OutgoingFlows", context => ER(BC(context)).TransitionsOutbound.ToArray()),
                new BuiltInProperty(typeof(EventTypeCalculationContext), "IncomingFlows", context => ER(BC(context)).TransitionsInbound.ToArray()),
            });
        }

        public EventTypeCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Hard cast: throws InvalidCastException if the context is not this namespace's
        /// BaseContext.
        /// </summary>
        internal static BaseContext BC(Selvano.Utils.Calc.Context.BaseContext context)
        {
            return (BaseContext) context;
        }

        /// <summary>
        /// Throws InvalidCastException if the root is not an EventType.
        /// </summary>
        internal static EventType ER(BaseContext context)
        {
            return (EventType) context.Root;
        }
    }
}
