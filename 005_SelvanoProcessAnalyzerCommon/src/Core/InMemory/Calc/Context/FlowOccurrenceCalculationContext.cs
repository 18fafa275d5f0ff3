/*
 * Makes one occurrence of a flow within a case readable from calculation expressions. Its
 * properties are registered under the Flow.FlowOccurrence type rather than this context class.
 * Each getter reads the occurrence from the context Root through AsContext and GetFlowOccurrence.
 * Events at either end are wrapped with the context's EventLog, and the case is looked up there by
 * case id.
 */
using System;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    public class FlowOccurrenceCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            // Name joins the flow name, occurrence index and case id with dots, so flow Pay,
            // occurrence 2, case 17 gives Pay.2.17. From and To give null when that end has no
            // event, and Duration is then null as well. Otherwise Duration subtracts the values at
            // index 4 of the two events, read as DateTime, and is negative if the To value is
            // earlier.
            FunctionLibrary.Instance.RegisterProperties(new[]
            {
                new BuiltInProperty(typeof(Flow.FlowOccurrence), "Id", context => GetFlowOccurrence(AsContext(context)).Flow.Key),
                new BuiltInProperty(typeof(Flow.FlowOccurrence), "Name", context => { var fo = GetFlowOccurrence(AsContext(context)); return $"{fo.Flow.Name}.{fo.Occurrence}.{fo.CaseId}"; }),
                new BuiltInProperty(typeof(Flow.FlowOccurrence), "OccurrenceIndex", context => GetFlowOccurrence(AsContext(context)).Occurrence),
                new BuiltInProperty(typeof(Flow.FlowOccurrence), "Flow", context => GetFlowOccurrence(AsContext(context)).Flow),
                new BuiltInProperty(typeof(Flow.FlowOccurrence), "Case", c => AsContext(c).EventLog.Cases[GetFlowOccurrence(AsContext(c)).CaseId], requiredPreProcessTypes: PreProcessTypes.Cases),
                new BuiltInProperty(typeof(Flow.FlowOccurrence), "From", c => { var b = AsContext(c); var f = GetFlowOccurrence(b); return f.From == null ? null : new EventWrapper(b.EventLog, f.From); }),
                new BuiltInProperty(typeof(Flow.FlowOccurrence), "To", c => { var b = AsContext(c); var f = GetFlowOccurrence(b); return f.To == null ? null : new EventWrapper(b.EventLog, f.To); }),
                new BuiltInProperty(typeof(Flow.FlowOccurrence), "Duration", context => { var fo = GetFlowOccurrence(AsContext(context)); return fo.From == null || fo.To == null ? (TimeSpan?) null : (DateTime) fo.To[4] - (DateTime) fo.From[4]; }),
            });
        }

        public FlowOccurrenceCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
            : base(parent)
        {
        }

        internal static BaseContext AsContext(Selvano.Utils.Calc.Context.BaseContext context)
        {
            return (BaseContext) context;
        }

        internal static Flow.FlowOccurrence GetFlowOccurrence(BaseContext context)
        {
            return (Flow.FlowOccurrence) context.Root;
        }
    }
}
