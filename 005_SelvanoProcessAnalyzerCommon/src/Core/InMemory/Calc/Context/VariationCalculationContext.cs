/*
 * Registers the properties and functions that calculation expressions can use on a variation of an
 * event log, reading the Variation stored as the context root. Event types, flows and cases are
 * looked up in the context's event log by the ids or keys the variation holds, and each of these
 * is tagged with the PreProcessTypes value it is registered with. Both conformance functions
 * evaluate a design model argument and an optional parameter argument, then hand the variation to
 * the model. Self only casts to BaseContext, so the properties read any context whose root is a
 * Variation.
 */
using System;
using System.Linq;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
  public class VariationCalculationContext : BaseContext
  {
    public static void RegisterToFunctionLibrary()
    {
      FunctionLibrary.Instance.RegisterProperties(new[]
      {
        new BuiltInProperty(typeof(VariationCalculationContext), "Id", context => Root(Self(context)).Id),
        new BuiltInProperty(typeof(VariationCalculationContext), "EventTypes", c =>
        {
          var context = Self(c);
          // Ids are mapped in order and repeats are kept, so ids [1, 2, 1] give three event types
          // here, EventTypeCount 3 and UniqueEventTypeCount 2.
          return Root(context).EventTypeIds.Select(item => context.EventLog.EventTypes[item]).Cast<object>().ToArray();
        }, null, PreProcessTypes.FlowsAndEventTypes),
        new BuiltInProperty(typeof(VariationCalculationContext), "Flows", c =>
        {
          var context = Self(c);
          // Keys from GetFlowKeys are resolved through the event log's Flows indexer.
          return Root(context).GetFlowKeys().Select(item => context.EventLog.Flows[item]).Cast<object>().ToArray();
        }, null, PreProcessTypes.FlowsAndEventTypes),
        new BuiltInProperty(typeof(VariationCalculationContext), "Cases", c =>
        {
          var context = Self(c);
          // Cases come from the event log by variation id, not from the variation object itself.
          var ids = context.EventLog.GetCasesFromVariation(Root(context).Id);
          return ids.Cast<object>().ToArray();
        }, null, PreProcessTypes.Cases),
        new BuiltInProperty(typeof(VariationCalculationContext), "CaseCount", c =>
        {
          var context = Self(c);
          var cnt = context.EventLog.GetCaseCountFromVariation(Root(context).Id);
          return cnt;
        }, null, PreProcessTypes.Cases),
        new BuiltInProperty(typeof(VariationCalculationContext), "EventTypeCount",
          context => Root(Self(context)).EventTypeIds.Count),
        new BuiltInProperty(typeof(VariationCalculationContext), "UniqueEventTypeCount",
          context => Root(Self(context)).EventTypeIds.Distinct().Count())
      });
      FunctionLibrary.Instance.RegisterFunctions(new[]
      {
        new BuiltInFunction(typeof(VariationCalculationContext), "IsConformant", new[] { new FunctionDefinition.ParameterDefinition("designModel", true),
          new FunctionDefinition.ParameterDefinition("parameters", false) }, (c, args) =>
        {
          var context = Self(c);
          var variation = Root(context);
          // The first argument must evaluate to a DesignModel; anything else, including null,
          // raises the CalculationException below.
          var model = context.EvaluateChildExpression(args.Parameters[0]) as DesignModel;
          if (model == null)
            throw new CalculationException("IsConformant requires first parameter to be a conformance model");
          // The optional second argument is converted to a dictionary; when it is omitted the
          // model receives null.
          var param =
            args.Parameters.Length > 1
              ? Selvano.Utils.Calc.Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[1]))
              : null;
          return model.IsConformant(variation, param);
        }, PreProcessTypes.FlowsAndEventTypes),
        new BuiltInFunction(typeof(VariationCalculationContext), "AnalyzeConformance", new[] { new FunctionDefinition.ParameterDefinition("designModel", true),
          new FunctionDefinition.ParameterDefinition("parameters", false) }, (c, args) =>
        {
          var context = Self(c);
          var variation = Root(context);
          var model = context.EvaluateChildExpression(args.Parameters[0]) as DesignModel;
          if (model == null)
            throw new CalculationException("AnalyzeConformance requires first parameter to be a conformance model");
          var param =
            args.Parameters.Length > 1
              ? Selvano.Utils.Calc.Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[1]))
              : null;
          // Argument handling matches IsConformant; only the model method called differs.
          return model.AnalyzeConformanceAsArray(variation, param);
        }, PreProcessTypes.FlowsAndEventTypes)
      });
    }

    internal static BaseContext Self(Selvano.Utils.Calc.Context.BaseContext context)
    {
      return (BaseContext) context;
    }

    /// <summary>
    /// The context root is expected to be a Variation of the event log.
    /// </summary>
    internal static Selvano.ProcessAnalyzer.Common.Analysis.EventLog.Variation Root(BaseContext context)
    {
      return (Selvano.ProcessAnalyzer.Common.Analysis.EventLog.Variation) context.Root;
    }

    public VariationCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
    {
    }
  }
}
