using Selvano.ProcessAnalyzer.Common.Analysis;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using System;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
  /// <summary>
  /// Formula context for a whole event log: model info, cases, events, types, variations, flows,
  /// attributes, counts and event selection functions.
  /// </summary>
  public class EventLogCalculationContext : BaseContext
  {
    public static void RegisterToFunctionLibrary()
    {
      // Collection properties return fresh object arrays, so formulas get snapshots rather than
      // the live dictionaries.
      Selvano.Utils.Calc.FunctionLibrary.Instance.RegisterProperties(new BuiltInProperty[15]
      {
        new BuiltInProperty(typeof (EventLogCalculationContext), "Id", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.ModelInformation.ModelId.GetValueOrDefault())),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Name", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.ModelInformation.Name)),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Cases", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.Cases.Values.Cast<object>().ToArray<object>()), requiredPreProcessTypes: PreProcessTypes.Cases),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Events", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (c =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          // Wraps every row of the log, in row order; a new wrapper is created per call.
          return (object) context.EventLog.Contents.Rows.Select<object[], EventWrapper>((Func<object[], EventWrapper>) (item => new EventWrapper(context.EventLog, item))).Cast<object>().ToArray<object>();
        })),
        new BuiltInProperty(typeof (EventLogCalculationContext), "EventTypes", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.EventTypes.Values.Cast<object>().ToArray<object>()), requiredPreProcessTypes: PreProcessTypes.FlowsAndEventTypes),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Variations", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.Variations.Values.Cast<object>().ToArray<object>()), requiredPreProcessTypes: PreProcessTypes.Variations),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Flows", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.Flows.Values.Cast<object>().ToArray<object>()), requiredPreProcessTypes: PreProcessTypes.FlowsAndEventTypes),
        new BuiltInProperty(typeof (EventLogCalculationContext), "EventAttributes", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.VisibleEventAttributes.Cast<object>().ToArray<object>())),
        new BuiltInProperty(typeof (EventLogCalculationContext), "CaseAttributes", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.VisibleCaseAttributes.Cast<object>().ToArray<object>())),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Model", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.ModelInformation)),
        new BuiltInProperty(typeof (EventLogCalculationContext), "FilterEventLog", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.FilterEventLog)),
        new BuiltInProperty(typeof (EventLogCalculationContext), "ModelEventLog", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (c =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          // Despite the variable name, this is the user model log; it is preprocessed with the
          // context's default types before being handed out, because it is not the log the current
          // property's PreProcessTypes were applied to.
          Selvano.ProcessAnalyzer.Common.Analysis.EventLog topModelEventLog = context.EventLog.UserModelEventLog;
          topModelEventLog.PreProcess(context.DefaultPreProcessTypes, false);
          return (object) topModelEventLog;
        })),
        new BuiltInProperty(typeof (EventLogCalculationContext), "Project", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (c =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          // Looks the project up through the core using the model's project id.
          return (object) context.Core.GetProject(context.EventLog.ModelInformation.ProjectId, null, true);
        })),
        new BuiltInProperty(typeof (EventLogCalculationContext), "EventCount", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.Contents.Rows.Count)),
        new BuiltInProperty(typeof (EventLogCalculationContext), "CaseCount", (Func<Selvano.Utils.Calc.Context.BaseContext, object>) (context => (object) EventLogCalculationContext.AsContext(context).EventLog.Cases.Keys.Count), requiredPreProcessTypes: PreProcessTypes.Cases)
      });
      Selvano.Utils.Calc.FunctionLibrary.Instance.RegisterFunctions(new BuiltInFunction[3]
      {
        new BuiltInFunction(typeof (EventLogCalculationContext), "EventsByType", new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition[1]
        {
          new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition("type", true, false, (System.Collections.Generic.IList<Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition>) null)
        }, (Func<Selvano.Utils.Calc.Context.BaseContext, FunctionArgs, object>) ((c, args) =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          object obj = context.EvaluateChildExpression(args.Parameters[0]);
          // The type argument is passed through unchanged; GetEventWrappersByTypes decides what it
          // accepts.
          return (object) context.EventLog.GetEventWrappersByTypes(obj, (System.Collections.Generic.IList<object[]>) context.EventLog.Contents.Rows);
        }), PreProcessTypes.FlowsAndEventTypes),
        new BuiltInFunction(typeof (EventLogCalculationContext), "EventsWindow", new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition[2]
        {
          new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition("firstIndex", true, false, (System.Collections.Generic.IList<Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition>) null),
          new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition("maximumCount", false, false, (System.Collections.Generic.IList<Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition>) null)
        }, (Func<Selvano.Utils.Calc.Context.BaseContext, FunctionArgs, object>) ((c, args) =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          // A negative firstIndex counts from the end: with 100 rows, -10 becomes 90 and skips to
          // the last ten events. An index still below zero after this, e.g. -150, skips nothing.
          int? firstIndex = args.Parameters.Length != 0 ? new int?(Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]))) : new int?();
          // maximumCount is optional; when it is omitted or evaluates to null, no limit is
          // applied.
          object maximumCountValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : (object) null;
          int? maximumCount = maximumCountValue == null ? new int?() : new int?(Convert.ToInt32(maximumCountValue));
          System.Collections.Generic.IEnumerable<object[]> source = (System.Collections.Generic.IEnumerable<object[]>) context.EventLog.Contents.Rows;
          if (firstIndex.HasValue)
          {
            int? nullable3 = firstIndex;
            int num1 = 0;
            if (nullable3.GetValueOrDefault() < num1 & nullable3.HasValue)
            {
              int count = context.EventLog.Contents.Rows.Count;
              int? nullable4 = firstIndex;
              firstIndex = nullable4.HasValue ? new int?(count + nullable4.GetValueOrDefault()) : new int?();
            }
            source = source.Skip<object[]>(firstIndex.Value);
          }
          if (maximumCount.HasValue)
          {
            // Materialised so the length of the remaining window is known for a negative count.
            object[][] array = source.ToArray<object[]>();
            int? nullable3 = maximumCount;
            int num2 = 0;
            // A negative maximumCount is added to the window length: 90 remaining rows and -5 take
            // 85, dropping the last five. A result of zero or below returns an empty array.
            if (nullable3.GetValueOrDefault() < num2 & nullable3.HasValue)
            {
              int? nullable4 = maximumCount;
              int length = array.Length;
              int? nullable5 = nullable4.HasValue ? new int?(nullable4.GetValueOrDefault() + length) : new int?();
              maximumCount = nullable5;
            }
            source = (System.Collections.Generic.IEnumerable<object[]>) array.Take<object[]>(maximumCount.Value);
          }
          return (object) source.Select<object[], EventWrapper>((Func<object[], EventWrapper>) (item => new EventWrapper(context.EventLog, item))).Cast<object>().ToArray<object>();
        })),
        new BuiltInFunction(typeof (EventLogCalculationContext), "EventCountByType", new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition[1]
        {
          new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition("type", true, false, (System.Collections.Generic.IList<Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition>) null)
        }, (Func<Selvano.Utils.Calc.Context.BaseContext, FunctionArgs, object>) ((c, args) =>
        {
          BaseContext context = EventLogCalculationContext.AsContext(c);
          object obj = context.EvaluateChildExpression(args.Parameters[0]);
          // Counts matching rows without wrapping them, which is cheaper than EventsByType
          // followed by a count.
          return (object) context.EventLog.GetEventDataByTypes(obj, (System.Collections.Generic.IList<object[]>) context.EventLog.Contents.Rows).Count<object[]>();
        }), PreProcessTypes.FlowsAndEventTypes)
      });
    }

    public EventLogCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
      : base(parent)
    {
    }

    /// <summary>
    /// Same narrowing cast as the event context; other context types raise an invalid cast
    /// exception.
    /// </summary>
    internal static BaseContext AsContext(Selvano.Utils.Calc.Context.BaseContext context)
    {
      return (BaseContext) context;
    }
  }
}
