/*
 * An event type of an event log that also acts as a calculation object, identified and ordered by
 * the string "EventType:{Id}" and carrying counts, costs and case ids. Copies made for another log
 * share CaseIds with their source, while detached copies own a fresh list. Merge adds another
 * instance's statistics only for preprocessing kinds that are newly requested, and
 * RemoveRedundantPreprocessing zeros the kinds that are not requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Analysis;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
  [DataContract(Namespace = "http://www.selvano.com/ns/")]
  public class EventType : Activity, Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ICalcObject
  {
    public string CalcId => $"EventType:{Id}";
    public EventLog EventLogInstance { get; }

    /// <summary>
    /// Anything that is not an ICalcObject, null included, gets -1. Ids compare as text, so
    /// "EventType:10" orders before "EventType:9".
    /// </summary>
    public int CompareTo(object obj)
    {
      if (!(obj is Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ICalcObject et)) return -1;
      return String.Compare(CalcId, et.CalcId, StringComparison.InvariantCulture);
    }

    /// <summary>
    /// Collects the From value of every occurrence on every outbound transition; Cast throws if a
    /// transition is not a Flow.
    /// </summary>
    public object[][] Events =>
      TransitionsOutbound.Cast<Flow>().SelectMany(item => item.Occurrences.Select(occ => occ.From)).ToArray();

    /// <summary>
    /// Filled while the log is built; Merge appends the other instance's set to CaseIds.
    /// </summary>
    public HashSet<long> BuildTimeCaseIds {get; set; }

    public List<long> CaseIds { get; set; }

    public EventType(EventLog eventLog, long? modelId, long id, String name)
      : base(eventLog?.Core, modelId, id, name)
    {
      EventLogInstance = eventLog;
      BuildTimeCaseIds = new HashSet<long>();
    }

    /// <summary>
    /// Starts with an empty transitions list sized like the source, so flows are not copied.
    /// CaseIds is the source's own list, and BuildTimeCaseIds stays null.
    /// </summary>
    public EventType(EventType from, EventLog eventLog) : base(eventLog?.Core, from.ModelId, from.Id, from.Name)
    {
      EventLogInstance = eventLog;
      transitions = new List<Transition>(from.transitions.Count);
      CopyFrom(from);
    }

    void CopyFrom(EventType from, bool deepCopy = false)
    {
      CaseCost = from.CaseCost;
      UniqueCaseCost = from.UniqueCaseCost;
      EventCost = from.EventCost;
      UniqueEventCost = from.UniqueEventCost;
      Count = from.Count;
      UniqueCount = from.UniqueCount;
      StartCount = from.StartCount;
      // A deep copy gives this instance its own CaseIds list, so later AddRange calls do not
      // change the source.
      if (deepCopy)
        CaseIds = from.CaseIds.ToList();
      else
        CaseIds = from.CaseIds;
    }

    public override string ToString()
    {
      return this.CalcId + " " + this.Name;
    }

    internal EventType MakeDetachedCopy()
    {
      // With no event log, Core is null and EventLogInstance stays null.
      var et = new EventType(null, ModelId, Id, Name);
      et.CopyFrom(this, true);
      return et;
    }

    internal void Merge(EventType etOther, PreProcessTypes origTypes, PreProcessTypes types)
    {
      // Costs are summed only when FlowchartCosts is newly requested. If origTypes already had it,
      // both sides already hold full costs and adding would count them twice.
      if (!origTypes.HasFlag(PreProcessTypes.FlowchartCosts) && types.HasFlag(PreProcessTypes.FlowchartCosts))
      {
        EventCost += etOther.EventCost;
        CaseCost += etOther.CaseCost;
        UniqueEventCost += etOther.UniqueEventCost;
        UniqueCaseCost += etOther.UniqueCaseCost;
      }

      if (!origTypes.HasFlag(PreProcessTypes.FlowsAndEventTypes) && types.HasFlag(PreProcessTypes.FlowsAndEventTypes))
      {
        // Ids are appended without removing duplicates, and CaseIds must already be a list here.
        if (etOther.BuildTimeCaseIds != null)
          CaseIds.AddRange(etOther.BuildTimeCaseIds);
        Count += etOther.Count;
        UniqueCount += etOther.UniqueCount;
        StartCount += etOther.StartCount;
      }
    }

    internal EventType RemoveRedundantPreprocessing(PreProcessTypes types)
    {
      if (!types.HasFlag(PreProcessTypes.FlowchartCosts))
      {
        EventCost = 0;
        CaseCost = 0;
        UniqueEventCost = 0;
        UniqueCaseCost = 0;
      }

      if (!types.HasFlag(PreProcessTypes.FlowsAndEventTypes))
      {
        // Gives an empty list rather than null, so a later Merge can still append to it.
        CaseIds = new List<long>();
        BuildTimeCaseIds = null;
        Count = 0;
        UniqueCount = 0;
        StartCount = 0;
      }

      return this;
    }

    public void ClearFlows()
    {
      transitions?.Clear();
    }
  }
}
