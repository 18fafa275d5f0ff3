/*
 * Makes a flow between event types readable from calculation expressions.
 * RegisterToFunctionLibrary adds one getter per property name to the shared FunctionLibrary, and
 * each getter casts the context with AsContext and reads the Flow from its Root with GetFlow.
 * Cases and FlowOccurrences declare the preprocessing they rely on, while the duration properties
 * convert stored numbers to TimeSpan.
 */
using System;
using System.Linq;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    public class FlowCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            // The duration values are treated as days. Multiplying by 24*60*60*1e7 gives
            // 100-nanosecond ticks, so 0.5 becomes 432,000,000,000 ticks, or 12 hours, and the
            // cast to long drops any fraction of a tick. Id returns the flow's Key.
            FunctionLibrary.Instance.RegisterProperties(new[]
            {
                new BuiltInProperty(typeof(FlowCalculationContext), "Id", context => GetFlow(AsContext(context)).Key),
                new BuiltInProperty(typeof(FlowCalculationContext), "Name", context => GetFlow(AsContext(context)).Name),
                new BuiltInProperty(typeof(FlowCalculationContext), "Cases", c => GetFlow(AsContext(c)).CaseIds.Select(item => AsContext(c).EventLog.Cases[item]).Cast<object>().ToArray(), requiredPreProcessTypes: PreProcessTypes.Cases),
                new BuiltInProperty(typeof(FlowCalculationContext), "FlowOccurrences", context => GetFlow(AsContext(context)).GetOccurrences().Cast<object>().ToArray(), requiredPreProcessTypes: PreProcessTypes.FlowOccurrences),
                new BuiltInProperty(typeof(FlowCalculationContext), "From", context => GetFlow(AsContext(context)).From),
                new BuiltInProperty(typeof(FlowCalculationContext), "To", context => GetFlow(AsContext(context)).To),
                new BuiltInProperty(typeof(FlowCalculationContext), "AverageDuration", context => new TimeSpan((long) (GetFlow(AsContext(context)).AverageDuration * 24d * 60d * 60d * 1e7))),
                new BuiltInProperty(typeof(FlowCalculationContext), "MedianDuration", context => new TimeSpan((long) (GetFlow(AsContext(context)).MedianDuration * 24d * 60d * 60d * 1e7))),
                new BuiltInProperty(typeof(FlowCalculationContext), "DurationStandardDeviation", context => new TimeSpan((long) (GetFlow(AsContext(context)).DurationStdDeviation * 24d * 60d * 60d * 1e7))),
            });
        }

        public FlowCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
            : base(parent)
        {
        }

        internal static BaseContext AsContext(Selvano.Utils.Calc.Context.BaseContext context)
        {
            return (BaseContext) context;
        }

        /// <summary>
        /// Throws InvalidCastException when Root is not a Flow.
        /// </summary>
        internal static Flow GetFlow(BaseContext context)
        {
            return (Flow) context.Root;
        }
    }
}
