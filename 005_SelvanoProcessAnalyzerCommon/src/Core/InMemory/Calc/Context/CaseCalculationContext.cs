/*
 * Exposes a Case, held as the context Root, to the calculation expression language.
 * RegisterToFunctionLibrary adds named properties and functions to the shared FunctionLibrary, all
 * bound to CaseCalculationContext. Each lambda casts its context to BaseContext and Root to Case,
 * then reads events, flows, attributes or variation data through the context's EventLog. Most
 * entries declare requiredPreProcessTypes, which name the event-log preprocessing they read from.
 * When an expression asks for a name, EvaluateProperty first tries the base lookup and then treats
 * the name as a case attribute column.
 */
using System;
using System.Linq;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventLog;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
#pragma warning disable 1591

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	/// <summary>
	/// Calculation context whose Root must be a Case, since every registered member and
	/// EvaluateProperty cast Root to Case without checking.
	/// </summary>
	public class CaseCalculationContext : BaseContext
	{
		/// <summary>
		/// Registers all properties first, then all functions; it must run before expressions can
		/// resolve these names on a case context.
		/// </summary>
		public static void RegisterToFunctionLibrary()
		{
			FunctionLibrary.Instance.RegisterProperties(new[]
			{
				new BuiltInProperty(typeof(CaseCalculationContext), "Id",
					context => ((Case) ((BaseContext) context).Root).Id),
				new BuiltInProperty(typeof(CaseCalculationContext), "Events",
					c =>
					{
						var context = (BaseContext) c;
						// Each event is wrapped together with the event log, and Cast<object>
						// makes the result an object[] rather than an EventWrapper[].
						return ((Case) context.Root).Events
							.Select(item => new EventWrapper(context.EventLog, item)).Cast<object>()
							.ToArray();
					}, requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.CaseEvents),
				new BuiltInProperty(typeof(CaseCalculationContext), "FirstEvent",
					c =>
					{
						var context = (BaseContext) c;
						var item = ((Case) context.Root).Events.FirstOrDefault();
						// A case with no events gives null instead of throwing, and LastEvent
						// below behaves the same way.
						if (item == null) return null;
						return new EventWrapper(context.EventLog, item);
					}, requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.CaseEvents),
				new BuiltInProperty(typeof(CaseCalculationContext), "LastEvent",
					c =>
					{
						var context = (BaseContext) c;
						var item = ((Case) context.Root).Events.LastOrDefault();
						if (item == null) return null;
						return new EventWrapper(context.EventLog, item);
					}, requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.CaseEvents),
				new BuiltInProperty(typeof(CaseCalculationContext), "Flows",
					context => ((Case) ((BaseContext) context).Root).GetFlows().Cast<object>().ToArray(),
					requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes
						.FlowsAndEventTypes),
				new BuiltInProperty(typeof(CaseCalculationContext), "FlowOccurrences",
					context =>
					{
						var item = (Case) ((BaseContext) context).Root;
						// Each flow of the case contributes only its occurrences for this case id,
						// and they are flattened into one array.
						return item.GetFlows()
							.SelectMany(flow => flow.GetOccurrences(item.Id))
							.Cast<object>()
							.ToArray();
					}, requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.Variations |
					                        ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes
						                        .FlowOccurrences),
				new BuiltInProperty(typeof(CaseCalculationContext), "Name",
					c =>
					{
						var context = (BaseContext) c;
						// The case name is taken from position 1 of the case's row in the
						// attribute value dictionary, keyed by case id.
						return context.EventLog.CaseAttributeValueDictionary[((Case) context.Root).Id][1];
					}),
				new BuiltInProperty(typeof(CaseCalculationContext), "StartTime",
					context => ((Case) ((BaseContext) context).Root).StartTime),
				new BuiltInProperty(typeof(CaseCalculationContext), "EndTime",
					context => ((Case) ((BaseContext) context).Root).EndTime),
				new BuiltInProperty(typeof(CaseCalculationContext), "Duration",
					context =>
					{
						var item = (Case) ((BaseContext) context).Root;
						// The result is EndTime minus StartTime; for example, a case running from
						// 10:00 to 12:30 gives two and a half hours.
						return item.EndTime - item.StartTime;
					}),
				new BuiltInProperty(typeof(CaseCalculationContext), "Variation",
					c =>
					{
						var context = (BaseContext) c;
						// The case's VariationId indexes the event log's Variations, which are
						// only filled after Variations preprocessing.
						return context.EventLog.Variations[((Case) context.Root).VariationId];
					}, requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.Variations)
			});

			FunctionLibrary.Instance.RegisterFunctions(new[]
			{
				new BuiltInFunction(typeof(CaseCalculationContext), "EventTimeStampsByType",
					parameters: new[] { new FunctionDefinition.ParameterDefinition("type") },
					functionBody: (c, args) =>
					{
						var context = (BaseContext) c;
						var item = (Case) context.Root;
						var type = context.EvaluateChildExpression(args.Parameters[0]);
						// Events matching the type argument are taken from this case's events, and
						// the Timestamp element of each event's data array is returned as a
						// DateTime.
						return context.EventLog.GetEventDataByTypes(type, item.Events).Select(eventData =>
							(DateTime) eventData[(int) EventDataElement.Timestamp]).Cast<object>().ToArray();
					},
					requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.CaseEvents |
					     ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes),
				new BuiltInFunction(typeof(CaseCalculationContext), "DurationBetweenEvents",
					parameters: new[]
					{
						new FunctionDefinition.ParameterDefinition("fromEventTypes"),
						new FunctionDefinition.ParameterDefinition("toEventTypes", false),
						new FunctionDefinition.ParameterDefinition("fromIndex", false),
						new FunctionDefinition.ParameterDefinition("toIndex", false)
					},
					functionBody: (c, args) =>
					{
						var context = (BaseContext) c;
						var item = (Case) context.Root;
						var fromType = context.EvaluateChildExpression(args.Parameters[0]);
						// With only one argument, the same event type is used for both the start
						// and the end of the span.
						var toType = args.Parameters.Length > 1
							? context.EvaluateChildExpression(args.Parameters[1])
							: fromType;

						// When omitted, fromIndex is 0 and toIndex is -1; GetEventByTypes uses
						// these values to choose which matching event to return.
						var fromIndex = args.Parameters.Length > 2
							? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[2]))
							: 0;
						var toIndex = args.Parameters.Length > 3
							? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[3]))
							: -1;

						var from = context.EventLog.GetEventByTypes(fromType, item.Events, fromIndex);
						var to = context.EventLog.GetEventByTypes(toType, item.Events, toIndex);

						// If either end has no matching event, the function returns null.
						if (from == null || to == null) return null;
						var val = (DateTime) to[(int) EventDataElement.Timestamp] -
						          (DateTime) from[(int) EventDataElement.Timestamp];
						// A negative span also gives null; for example, a from-event at 10:00 and
						// a to-event at 09:00 give null instead of minus one hour.
						if (val.Ticks < 0) return null;
						return val;
					},
					requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.CaseEvents |
					     ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes),
				new BuiltInFunction(typeof(CaseCalculationContext), "EventsByType",
					parameters: new[] { new FunctionDefinition.ParameterDefinition("type") },
					functionBody: (c, args) =>
					{
						var context = (BaseContext) c;
						var item = (Case) context.Root;
						var type = context.EvaluateChildExpression(args.Parameters[0]);
						return context.EventLog.GetEventWrappersByTypes(type, item.Events);
					}
					,
					requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.CaseEvents |
					     ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes),
				new BuiltInFunction(typeof(CaseCalculationContext), "FlowOccurrencesByType",
					parameters: new[] { new FunctionDefinition.ParameterDefinition("type") },
					functionBody: (c, args) =>
					{
						var context = (BaseContext) c;
						var item = (Case) context.Root;
						var type = context.EvaluateChildExpression(args.Parameters[0]);
						// The argument may be a Flow object. Any other value is converted to an
						// Int64 key with invariant culture and looked up in the log's flows, so
						// "42" resolves the same way as 42.
						var flow = type as Flow;
						if (flow == null)
						{
							var key = Convert.ToInt64(type, System.Globalization.CultureInfo.InvariantCulture);
							if (!context.EventLog.Flows.TryGetValue(key, out flow))
								throw new CalculationException(
									"The first parameter of function FlowOccurrencesByType() must be an Flow object or flow key");
						}

						// A flow that exists in the log but not in this case gives an empty array
						// instead of an error.
						if (!item.GetFlows().Contains(flow)) return new object[0];
						return flow.GetOccurrences(item.Id).Cast<object>().ToArray();
					},
					requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.Variations |
					     ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.FlowOccurrences),
				new BuiltInFunction(typeof(CaseCalculationContext), "Attribute",
					parameters: new[] { new FunctionDefinition.ParameterDefinition("attributeId") },
					functionBody: (c, args) =>
					{
						var context = (BaseContext) c;
						var item = (Case) context.Root;
						var attributeId = context.EvaluateChildExpression(args.Parameters[0]);
						// An AttributeType argument is looked up by its Id. Any other value is
						// converted to an invariant-culture string and looked up by that string.
						var attributeType = attributeId as AttributeType;
						bool found;
						var val = attributeType != null
							? item.GetCaseAttributeValue(attributeType.Id, out found)
							: item.GetCaseAttributeValue(
								Convert.ToString(attributeId, System.Globalization.CultureInfo.InvariantCulture), out found);

						// Unlike EvaluateProperty, which substitutes EmptyAttributeValue, an
						// unknown attribute here throws an error that names the attribute and the
						// model.
						if (!found)
							throw new CalculationException(string.Format(
								"Case attribute '{0}' does not exist in the model '{1}' (Model id: {2})",
								attributeType != null
									? attributeType.Name
									: Convert.ToString(attributeId, System.Globalization.CultureInfo.InvariantCulture),
								context.EventLog.ModelInformation.Name, context.EventLog.ModelInformation.Id));
						return val;
					}),
				new BuiltInFunction(typeof(CaseCalculationContext), "IsConformant",
					parameters: new[]
					{
						new FunctionDefinition.ParameterDefinition("designModel"),
						new FunctionDefinition.ParameterDefinition("parameters", false)
					},
					functionBody: (c, args) =>
					{
						var context = (BaseContext) c;
						var item = (Case) context.Root;
						// Because of the as-cast, any value that is not a DesignModel, including
						// null, is rejected with a CalculationException.
						var designModel = context.EvaluateChildExpression(args.Parameters[0]) as DesignModel;
						if (designModel == null)
							throw new CalculationException("IsConformant requires first parameter to be a conformance model");

						// The optional second argument is converted to a dictionary; when it is
						// absent, null is passed to the design model.
						var additionalParameters = args.Parameters.Length > 1
							? Selvano.Utils.Calc.Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[1]))
							: null;

						return designModel.IsConformant(item, additionalParameters);
					},
					requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.Variations |
					     ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes),
				new BuiltInFunction(typeof(CaseCalculationContext), "AnalyzeConformance",
					parameters: new[]
					{
						new FunctionDefinition.ParameterDefinition("designModel"),
						new FunctionDefinition.ParameterDefinition("parameters", false)
					},
					functionBody: (c, args) =>
					{
						var context = (BaseContext) c;
						var item = (Case) context.Root;
						var designModel = context.EvaluateChildExpression(args.Parameters[0]) as DesignModel;
						if (designModel == null)
							throw new CalculationException(
								"AnalyzeConformance requires first parameter to be a conformance model");

						var additionalParameters = args.Parameters.Length > 1
							? Selvano.Utils.Calc.Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[1]))
							: null;

						// Arguments are handled the same way as in IsConformant, but the result is
						// the array form of the conformance analysis.
						return designModel.AnalyzeConformanceAsArray(item, additionalParameters);
					},
					requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.Variations |
					     ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes),
				new BuiltInFunction(typeof(CaseCalculationContext), "EventCountByType",
					parameters: new[] { new FunctionDefinition.ParameterDefinition("type") },
					functionBody: (c, args) =>
					{
						var context = (BaseContext) c;
						var item = (Case) context.Root;
						var type = context.EvaluateChildExpression(args.Parameters[0]);
						// Counts the matching events by enumerating the same filtered sequence
						// that EventTimeStampsByType reads timestamps from.
						return context.EventLog.GetEventDataByTypes(type, item.Events).Count();
					},
					requiredPreProcessTypes: ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.CaseEvents |
					     ProcessAnalyzer.Common.Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes)
			});
		}

		public CaseCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
		{
		}

		public override bool EvaluateProperty(string name, out object result)
		{
			// The base lookup runs first, so a name it resolves is never treated as a case
			// attribute.
			if (base.EvaluateProperty(name, out result)) return true;
			// A name that is not a case attribute column gives null here, and the method then
			// reports false.
			var attributeIndex = EventLog.GetArrayIndexOfCaseAttribute(name);
			if (attributeIndex != null)
			{
				// A null stored value is replaced by EmptyAttributeValue, so a known attribute is
				// never returned as null.
				result = EventLog.CaseAttributeValueDictionary[((Case) Root).Id][attributeIndex.Value] ??
				         EmptyAttributeValue;
				return true;
			}

			return false;
		}
	}
}
