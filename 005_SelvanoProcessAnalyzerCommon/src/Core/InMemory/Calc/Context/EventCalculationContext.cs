/*
 * Exposes one event row of an event log to the calculation language. The static registration adds
 * named properties and an Attribute function to the shared function library. Each of them casts
 * the evaluation context to BaseContext and reads the EventWrapper held in its Root. The row is an
 * object array: element 0 is what Id returns, element 2 keys EventLog.Cases, element 3 keys
 * EventTypes and element 4 is what TimeStamp returns. Case neighbours come from
 * GetPreviousEventData and GetNextEventData. EvaluateProperty falls back to attribute columns for
 * names that are not registered.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using System;
using System.Globalization;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
  public class EventCalculationContext : BaseContext
  {
    /// <summary>
    /// Registers against FunctionLibrary.Instance, a shared singleton, so these entries apply to
    /// every EventCalculationContext. Each requiredPreProcessTypes value names the preprocessing
    /// the log must have, such as Cases for entries that index context.EventLog.Cases.
    /// </summary>
    public static void RegisterToFunctionLibrary()
    {
      Selvano.Utils.Calc.FunctionLibrary.Instance.RegisterProperties(new BuiltInProperty[11]
      {
        new BuiltInProperty(typeof (EventCalculationContext), "Id", context => EventCalculationContext.GetEvent(EventCalculationContext.AsContext(context)).EventData[0]),
        new BuiltInProperty(typeof (EventCalculationContext), "Type", c =>
        {
          BaseContext context = EventCalculationContext.AsContext(c);
          // The type key in element 3 indexes EventTypes, which is filled by flow and event type
          // preprocessing, hence the requirement declared below.
          return context.EventLog.EventTypes[(long) EventCalculationContext.GetEvent(context).EventData[3]];
        }, requiredPreProcessTypes: PreProcessTypes.FlowsAndEventTypes),
        new BuiltInProperty(typeof (EventCalculationContext), "TypeName", c =>
        {
          BaseContext context = EventCalculationContext.AsContext(c);
          return context.EventLog.EventTypeNames[(long) EventCalculationContext.GetEvent(context).EventData[3]];
        }, requiredPreProcessTypes: PreProcessTypes.FlowsAndEventTypes),
        new BuiltInProperty(typeof (EventCalculationContext), "TimeStamp", context => EventCalculationContext.GetEvent(EventCalculationContext.AsContext(context)).EventData[4]),
        new BuiltInProperty(typeof (EventCalculationContext), "Case", context => EventCalculationContext.GetCase(EventCalculationContext.AsContext(context)), requiredPreProcessTypes: PreProcessTypes.Cases),
        new BuiltInProperty(typeof (EventCalculationContext), "NextInCase", c =>
        {
          BaseContext context = EventCalculationContext.AsContext(c);
          EventWrapper root = (EventWrapper) context.Root;
          Selvano.ProcessAnalyzer.Common.Analysis.EventLog.Case @case = context.EventLog.Cases[(long) root.EventData[2]];
          object[] nextEventData = EventCalculationContext.GetNextEventData(context.EventLog, @case, (int) root.EventData[0]);
          // Without event-granularity filtering the neighbour is the next row of the whole log and
          // may belong to another case, so its case key is compared with this case's Id. No
          // neighbour in the same case yields EmptyResult.Instance rather than null.
          return nextEventData != null && (long) nextEventData[2] == @case.Id ? new EventWrapper(context.EventLog, nextEventData) : EmptyResult.Instance;
        }, requiredPreProcessTypes: PreProcessTypes.Cases),
        new BuiltInProperty(typeof (EventCalculationContext), "PreviousInCase", c =>
        {
          BaseContext context = EventCalculationContext.AsContext(c);
          EventWrapper root = (EventWrapper) context.Root;
          Selvano.ProcessAnalyzer.Common.Analysis.EventLog.Case @case = context.EventLog.Cases[(long) root.EventData[2]];
          object[] previousEventData = EventCalculationContext.GetPreviousEventData(context.EventLog, @case, (int) root.EventData[0]);
          // Applies the same same-case check as NextInCase to the preceding row.
          return previousEventData != null && (long) previousEventData[2] == @case.Id ? new EventWrapper(context.EventLog, previousEventData) : EmptyResult.Instance;
        }, requiredPreProcessTypes: PreProcessTypes.Cases),
        new BuiltInProperty(typeof (EventCalculationContext), "OutgoingFlowOccurrence", c =>
        {
          BaseContext context = EventCalculationContext.AsContext(c);
          EventWrapper evt = (EventWrapper) context.Root;
          Selvano.ProcessAnalyzer.Common.Analysis.EventLog.Case @case = context.EventLog.Cases[(long) evt.EventData[2]];
          object[] nextEventData = EventCalculationContext.GetNextEventData(context.EventLog, @case, (int) evt.EventData[0]);
          // With no next event in the case the type id falls back to 0, so only an outbound
          // transition whose ToId is 0 can match.
          long nextEventTypeId = nextEventData != null && (long) nextEventData[2] == @case.Id ? (long) nextEventData[3] : 0L;
          // Among the matching transitions' occurrences in this case, the one whose From is this
          // exact row array (reference comparison) is returned. FirstOrDefault gives null when
          // none matches.
          return context.EventLog.EventTypes[(long) evt.EventData[3]].TransitionsOutbound.Where(item => item.ToId == nextEventTypeId).Cast<Selvano.ProcessAnalyzer.Common.CoreObject.Flow>().SelectMany(item => item.GetOccurrences(@case.Id).Where(occurrence => occurrence.From == evt.EventData)).FirstOrDefault();
        }, requiredPreProcessTypes: (PreProcessTypes.FlowsAndEventTypes | PreProcessTypes.FlowOccurrences)),
        new BuiltInProperty(typeof (EventCalculationContext), "IncomingFlowOccurrence", c =>
        {
          BaseContext context = EventCalculationContext.AsContext(c);
          EventWrapper evt = (EventWrapper) context.Root;
          Selvano.ProcessAnalyzer.Common.Analysis.EventLog.Case @case = context.EventLog.Cases[(long) evt.EventData[2]];
          object[] previousEventData = EventCalculationContext.GetPreviousEventData(context.EventLog, @case, (int) evt.EventData[0]);
          // Mirrors the outgoing case: with no previous event in the case only a transition with
          // FromId 0 can match, and the occurrence's To must be this same row array.
          long previousEventTypeId = previousEventData != null && (long) previousEventData[2] == @case.Id ? (long) previousEventData[3] : 0L;
          return context.EventLog.EventTypes[(long) evt.EventData[3]].TransitionsInbound.Where(item => item.FromId == previousEventTypeId).Cast<Selvano.ProcessAnalyzer.Common.CoreObject.Flow>().SelectMany(item => item.GetOccurrences(@case.Id).Where(occurrence => occurrence.To == evt.EventData)).FirstOrDefault();
        }, requiredPreProcessTypes: (PreProcessTypes.FlowsAndEventTypes | PreProcessTypes.FlowOccurrences)),
        new BuiltInProperty(typeof (EventCalculationContext), "IndexInCase", c =>
        {
          BaseContext context = EventCalculationContext.AsContext(c);
          object[] eventData = ((EventWrapper) context.Root).EventData;
          Selvano.ProcessAnalyzer.Common.Analysis.EventLog.Case eventCase = context.EventLog.Cases[(long) eventData[2]];
          // Counts the events before the one whose row is the same array reference; with case
          // events [a, b, c] and row b the result is 1. If the row is absent, the result equals
          // the case's event count.
          int index = 0;
          foreach (object[] caseEvent in eventCase.Events)
          {
            if (caseEvent == eventData)
              break;
            ++index;
          }
          return index;
        }, requiredPreProcessTypes: PreProcessTypes.Cases),
        new BuiltInProperty(typeof (EventCalculationContext), "Model", c => EventCalculationContext.AsContext(c).EventLog.ModelInformation)
      });
      Selvano.Utils.Calc.FunctionLibrary.Instance.RegisterFunctions(new BuiltInFunction[1]
      {
        new BuiltInFunction(typeof (EventCalculationContext), "Attribute", new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition[1]
        {
          new Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition("attributeId", true, false, null)
        }, (c, args) =>
        {
          // An AttributeType argument is looked up by its Id; any other value is looked up by
          // name, using its invariant-culture string form.
          object attribute = c.EvaluateChildExpression(args.Parameters[0]);
          AttributeType attributeType = attribute as AttributeType;
          BaseContext baseContext = EventCalculationContext.AsContext(c);
          EventWrapper eventData = EventCalculationContext.GetEvent(baseContext);
          bool found;
          object attributeValue = attributeType != null ? eventData.GetEventAttributeValue(attributeType.Id, out found) : eventData.GetEventAttributeValue(Convert.ToString(attribute, CultureInfo.InvariantCulture), out found);
          // A missing attribute raises CalculationException rather than returning null, and the
          // message names the model and its id.
          if (!found)
          {
            string attributeName = attributeType != null ? attributeType.Name : Convert.ToString(attribute, CultureInfo.InvariantCulture);
            throw new CalculationException(string.Format("Event attribute '{0}' does not exist in the model '{1}' (Model id: {2})", attributeName, baseContext.EventLog.ModelInformation.Name, baseContext.EventLog.ModelInformation.Id));
          }
          return attributeValue;
        })
      });
    }

    /// <summary>
    /// The cast throws if Root holds something other than an EventWrapper.
    /// </summary>
    private EventWrapper Event
    {
      get
      {
        return (EventWrapper) this.Root;
      }
    }

    public EventCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
      : base(parent)
    {
    }

    /// <summary>
    /// Registered properties take precedence. Only when the base lookup fails is the name resolved
    /// as an event attribute column and read from that index of the row. Returning false tells the
    /// caller the name is unknown here.
    /// </summary>
    public override bool EvaluateProperty(string name, out object result)
    {
      if (base.EvaluateProperty(name, out result))
        return true;
      int? arrayIndexOfEventAttribute = EventLog.GetArrayIndexOfEventAttribute(name);
      if (!arrayIndexOfEventAttribute.HasValue)
        return false;
      result = this.Event.EventData[arrayIndexOfEventAttribute.Value];
      return true;
    }

    /// <summary>
    /// Without event-granularity filtering, ids index EventIdToEventData directly: id 5 yields the
    /// row at 4, and id 0 yields null; that row may lie in another case. With filtering, the case's
    /// events are searched for the last one whose id is below eventId.
    /// </summary>
    private static object[] GetPreviousEventData(Selvano.ProcessAnalyzer.Common.Analysis.EventLog eventLog, Selvano.ProcessAnalyzer.Common.Analysis.EventLog.Case cas, int eventId)
    {
      if (!eventLog.EventGranularityUsedForFiltering)
        return eventId > 0 ? eventLog.EventIdToEventData[eventId - 1] : null;
      return cas.Events.LastOrDefault(item => (int) item[0] < eventId);
    }

    /// <summary>
    /// Without filtering, the row at id + 1 is returned unless eventId is the last index of the top
    /// model log; with 10 rows, id 9 gives null. With filtering, the event after the one with this
    /// id in the case is returned, or null if either is missing.
    /// </summary>
    private static object[] GetNextEventData(Selvano.ProcessAnalyzer.Common.Analysis.EventLog eventLog, Selvano.ProcessAnalyzer.Common.Analysis.EventLog.Case cas, int eventId)
    {
      if (!eventLog.EventGranularityUsedForFiltering)
        return eventId < eventLog.TopModelEventLog.Contents.Rows.Count - 1 ? eventLog.EventIdToEventData[eventId + 1] : null;
      return cas.Events.SkipWhile(item => (int) item[0] != eventId).Skip(1).FirstOrDefault();
    }

    /// <summary>
    /// Narrows the library's context to the BaseContext carrying EventLog, Root and Core; any other
    /// context type throws InvalidCastException.
    /// </summary>
    internal static BaseContext AsContext(Selvano.Utils.Calc.Context.BaseContext context)
    {
      return (BaseContext) context;
    }

    internal static EventWrapper GetEvent(BaseContext context)
    {
      return (EventWrapper) context.Root;
    }

    /// <summary>
    /// Backs the Case property, keyed by element 2 of the root row.
    /// </summary>
    internal static Selvano.ProcessAnalyzer.Common.Analysis.EventLog.Case GetCase(BaseContext context)
    {
      return context.EventLog.Cases[(long) ((EventWrapper) context.Root).EventData[2]];
    }
  }
}
