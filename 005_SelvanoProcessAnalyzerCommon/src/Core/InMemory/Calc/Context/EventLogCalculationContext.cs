/*
 * Exposes a whole event log to the calculation language by registering properties and three
 * functions on the shared function library. Each entry casts the context to BaseContext and reads
 * its EventLog, mostly returning collections copied into object arrays. Rows are returned wrapped
 * in EventWrapper, the type EventCalculationContext reads. Entries that read cases, event types,
 * flows or variations declare the preprocessing they need. ModelEventLog preprocesses the user
 * model log itself before returning it.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using System;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
  public class EventLogCalculationContext : BaseContext
  {
    /// <summary>
    /// Registration on FunctionLibrary.Instance makes these names available to every
    /// EventLogCalculationContext. The PreProcessTypes arguments state what the log must have
    /// computed before an entry reads it.
    /// </summary>
    public static void RegisterToFunctionLibrary()
    {
      Selvano.Utils.Calc.FunctionLibrary.Instance.RegisterProperties(new BuiltInProperty[15]
      {
        new BuiltInProperty(typeof (EventLogCalculationContext), "Id", context => EventLogCalculationContext.AsContext(context).EventLog.ModelInformation.ModelId.GetValueOrDefault()),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Name", context => EventLogCalculationContext.AsContext(context).EventLog.ModelInformation.Name),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Cases", context => EventLogCalculationContext.AsContext(context).EventLog.Cases.Values.Cast<object>().ToArray(), requiredPreProcessTypes: PreProcessTypes.Cases),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Events", c =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          // Every read wraps every row in a new EventWrapper. No preprocessing is declared because
          // only raw rows are used.
          return context.EventLog.Contents.Rows.Select(item => new EventWrapper(context.EventLog, item)).Cast<object>().ToArray();
        }),
        new BuiltInProperty(typeof (EventLogCalculationContext), "EventTypes", context => EventLogCalculationContext.AsContext(context).EventLog.EventTypes.Values.Cast<object>().ToArray(), requiredPreProcessTypes: PreProcessTypes.FlowsAndEventTypes),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Variations", context => EventLogCalculationContext.AsContext(context).EventLog.Variations.Values.Cast<object>().ToArray(), requiredPreProcessTypes: PreProcessTypes.Variations),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Flows", context => EventLogCalculationContext.AsContext(context).EventLog.Flows.Values.Cast<object>().ToArray(), requiredPreProcessTypes: PreProcessTypes.FlowsAndEventTypes),
        new BuiltInProperty(typeof (EventLogCalculationContext), "EventAttributes", context => EventLogCalculationContext.AsContext(context).EventLog.VisibleEventAttributes.Cast<object>().ToArray()),
        new BuiltInProperty(typeof (EventLogCalculationContext), "CaseAttributes", context => EventLogCalculationContext.AsContext(context).EventLog.VisibleCaseAttributes.Cast<object>().ToArray()),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Model", context => EventLogCalculationContext.AsContext(context).EventLog.ModelInformation),
        new BuiltInProperty(typeof (EventLogCalculationContext), "FilterEventLog", context => EventLogCalculationContext.AsContext(context).EventLog.FilterEventLog),
        new BuiltInProperty(typeof (EventLogCalculationContext), "ModelEventLog", c =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          Selvano.ProcessAnalyzer.Common.Analysis.EventLog topModelEventLog = context.EventLog.UserModelEventLog;
          // Unlike the other properties, which rely on declared requirements, this one
          // preprocesses the returned log with the context's default types before handing it out.
          topModelEventLog.PreProcess(context.DefaultPreProcessTypes, false);
          return topModelEventLog;
        }),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Project", c =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          return context.Core.GetProject(context.EventLog.ModelInformation.ProjectId, null, true);
        }),
        new BuiltInProperty(typeof (EventLogCalculationContext), "EventCount", context => EventLogCalculationContext.AsContext(context).EventLog.Contents.Rows.Count),
        new BuiltInProperty(typeof (EventLogCalculationContext), "CaseCount", context => EventLogCalculationContext.AsContext(context).EventLog.Cases.Keys.Count, requiredPreProcessTypes: PreProcessTypes.Cases)
      });
      Selvano.Utils.Calc.FunctionLibrary.Instance.RegisterFunctions(new BuiltInFunction[3]
      {
        new BuiltInFunction(typeof (EventLogCalculationContext), "EventsByType", new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition[1]
        {
          new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition("type", true, false, null)
        }, (c, args) =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          // The argument is evaluated and passed unchanged. GetEventWrappersByTypes decides how it
          // matches types, across all rows.
          object eventTypes = context.EvaluateChildExpression(args.Parameters[0]);
          return context.EventLog.GetEventWrappersByTypes(eventTypes, context.EventLog.Contents.Rows);
        }, PreProcessTypes.FlowsAndEventTypes),
        new BuiltInFunction(typeof (EventLogCalculationContext), "EventsWindow", new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition[2]
        {
          new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition("firstIndex", true, false, null),
          new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition("maximumCount", false, false, null)
        }, (c, args) =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          // An argument that evaluates to null converts to 0 here.
          int? firstIndex = args.Parameters.Length != 0 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0])) : null;
          object maximumCountValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
          int? maximumCount = maximumCountValue == null ? null : Convert.ToInt32(maximumCountValue);
          System.Collections.Generic.IEnumerable<object[]> source = context.EventLog.Contents.Rows;
          if (firstIndex.HasValue)
          {
            // A negative firstIndex counts from the end: with 10 rows, -3 becomes 7 and only the
            // last three rows remain. A value still negative after this, such as -15 becoming -5,
            // makes Skip skip nothing.
            if (firstIndex < 0)
              firstIndex = context.EventLog.Contents.Rows.Count + firstIndex;
            source = source.Skip(firstIndex.Value);
          }
          if (maximumCount.HasValue)
          {
            // The remaining rows are materialized so that a negative maximumCount can count back
            // from their length: 7 remaining rows with -2 leave 5. A count still negative after
            // that makes Take return nothing.
            object[][] array = source.ToArray();
            if (maximumCount < 0)
              maximumCount += array.Length;
            source = array.Take(maximumCount.Value);
          }
          return source.Select(item => new EventWrapper(context.EventLog, item)).Cast<object>().ToArray();
        }),
        new BuiltInFunction(typeof (EventLogCalculationContext), "EventCountByType", new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition[1]
        {
          new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition("type", true, false, null)
        }, (c, args) =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          object eventTypes = context.EvaluateChildExpression(args.Parameters[0]);
          // Counts matching rows without wrapping them, unlike EventsByType.
          return context.EventLog.GetEventDataByTypes(eventTypes, context.EventLog.Contents.Rows).Count();
        }, PreProcessTypes.FlowsAndEventTypes)
      });
    }

    public EventLogCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
      : base(parent)
    {
    }

    /// <summary>
    /// Performs the same cast as EventCalculationContext.AsContext and throws InvalidCastException
    /// for other context types.
    /// </summary>
    internal static BaseContext AsContext(Selvano.Utils.Calc.Context.BaseContext context)
    {
      return (BaseContext) context;
    }
  }
}
