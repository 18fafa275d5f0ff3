/*
 * Filters an event log's cases by the criteria held in an ObjectSelection, and takes a random case
 * sample from its event rows. GetSelectedCases runs each criterion the selection enables and
 * intersects their case id sets, so only cases meeting every enabled criterion remain. Each helper
 * first calls PreProcess with the level of derived data it reads, such as cases, flows,
 * variations, case events or attribute maps. Several helpers scan Contents.Rows directly, treating
 * consecutive rows with the same case id in column 2 as one case, column 3 as the event type id
 * and column 4 as the timestamp. From each case they build flows from every pair of adjacent rows,
 * plus a null-to-first and a last-to-null flow. TakeSample rewrites Contents.Rows and
 * VisibleCaseIds and records the resulting counts in ObjectCounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using System.Text.RegularExpressions;
using System.Collections;
using Selvano.ProcessAnalyzer.Common.Properties;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Selvano.ProcessAnalyzer.Common.Utils;
using Selvano.ProcessAnalyzer.Common.Analysis;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
  public partial class EventLog : EventAnalysis, Core.InMemory.Calc.ICalcObject, IComparable
  {
    #region Filtering

    /// <summary>
    /// Works in two steps. It first narrows cases by case attribute values through a
    /// value-to-case-ids dictionary. When event values, end-event values or a focus transition are
    /// given, it then scans event rows, testing the event attribute on each flow's start event and
    /// the end-event attribute on its end event. The two results are intersected. Returns
    /// SafeVisibleCaseIds when none of the three attribute selections exists, and an empty set when
    /// nothing matched.
    /// </summary>
    private HashSet<long> GetCaseIdsHavingAttributeValues(ObjectSelection selection)
    {
      HashSet<long> results = null;

      long caseAttributeType = 0;
      bool hasBlankCaseValues = false;
      HashSet<SpecialSelection> caseSpecialSelections = null;
      bool combineCaseBlanksWithTrue;
      // Each of the three selections is expanded by aliases and reports through out parameters its
      // attribute type, whether "(blank)" was chosen, and any special boolean selections; the type
      // stays 0 when the selection is null.
      var caseAttributeValues = selection.CaseAttributeValues == null ? null : ExpandAttributeValuesByAliases(GetAttributeValuesFromAttributeValueSelection(selection.CaseAttributeValues, out caseAttributeType, out hasBlankCaseValues, out caseSpecialSelections, out combineCaseBlanksWithTrue));

      long eventAttributeType = 0;
      bool hasBlankEventValues = false;
      HashSet<SpecialSelection> eventSpecialSelections;
      bool combineEventBlanksWithTrue;
      // Records whether an event selection exists at all, which differs from it being non-empty:
      // in processFlow a missing selection accepts every flow, while an existing one requires a
      // matching value.
      var hasEventAttributeValues = selection.EventAttributeValues != null;
      var eventAttributeValues = selection.EventAttributeValues == null ? null : ExpandAttributeValuesByAliases(GetAttributeValuesFromAttributeValueSelection(selection.EventAttributeValues, out eventAttributeType, out hasBlankEventValues, out eventSpecialSelections, out combineEventBlanksWithTrue));

      long endEventAttributeType = 0;
      bool hasBlankEndEventValues = false;
      HashSet<SpecialSelection> endEventSpecialSelections;
      bool combineEndEventBlanksWithTrue;
      var hasEndEventAttributeValues = selection.EndEventAttributeValues != null;
      var endEventAttributeValues = selection.EndEventAttributeValues == null ? null : ExpandAttributeValuesByAliases(GetAttributeValuesFromAttributeValueSelection(selection.EndEventAttributeValues, out endEventAttributeType, out hasBlankEndEventValues, out endEventSpecialSelections, out combineEndEventBlanksWithTrue));

      // No attribute values = nothing to do here
      if (caseAttributeValues == null && eventAttributeValues == null && endEventAttributeValues == null) return SafeVisibleCaseIds;

      // The case step runs only when values remain or blank was chosen. Otherwise results stays
      // null, which the event scan below reads as "no case restriction" rather than "no cases".
      if (caseAttributeValues != null && caseAttributeValues.Any() || hasBlankCaseValues)
      {
        PreProcess(PreProcessTypes.None, true);

        // If both true and blank selected, remove blank anyway, because it will be searched through dictionary nevertheless.
        if (hasBlankCaseValues && caseAttributeValues != null) caseAttributeValues.Remove("(blank)");

        // caseValues maps a value object (a string, "(blank)", true or false) to the ids of cases
        // holding it. Example: selecting "A" and blank, with A -> {1,2} and blank -> {5}, yields
        // {1,2,5}.
        var caseValues = GetCaseAttributeValuesAsObjects(caseAttributeType);
        // Match values of given case attribute
        results = caseAttributeValues != null && caseAttributeValues.Any() ?
          new HashSet<long>(caseAttributeValues.SelectMany(val => caseValues.TryGetValue(val, out HashSet<long> caseIds) ? caseIds : Enumerable.Empty<long>())) :
          null;

        if (hasBlankCaseValues)
        {
          // Match BLANK_STRING
          caseValues.TryGetValue("(blank)", out HashSet<long> caseIds);
          if (caseIds != null)
          {
            if (results != null) results.UnionWith(caseIds); else results = new HashSet<long>(caseIds);
          }
        }

        // The true and false matches use boolean keys of the same dictionary and are unioned in
        // the same way as blank.
        if (caseSpecialSelections.Contains(SpecialSelection.True))
        {
          // Match boolean true values
          caseValues.TryGetValue(true, out HashSet<long> caseIds);
          if (caseIds != null)
          {
            if (results != null) results.UnionWith(caseIds); else results = new HashSet<long>(caseIds);
          }
        }

        if (caseSpecialSelections.Contains(SpecialSelection.False))
        {
          // Match boolean false values
          caseValues.TryGetValue(false, out HashSet<long> caseIds);
          if (caseIds != null)
          {
            if (results != null) results.UnionWith(caseIds); else results = new HashSet<long>(caseIds);
          }
        }
      }

      var focusTransition = selection.FocusTransition;
      // A focus transition alone also triggers the scan, because then only cases containing that
      // transition are kept, or only its n:th occurrence when Item3 is set.
      if (focusTransition != null || eventAttributeValues != null && eventAttributeValues.Any() || hasBlankEventValues || endEventAttributeValues != null && endEventAttributeValues.Any() || hasBlankEndEventValues)
      {
        // Event attribute selection is special because it must be iterated by case while checking the transition occurrence count. Therefore special function is needed.
        PreProcess(PreProcessTypes.AttributeTypeMaps, false);

        var localCaseIds = new HashSet<long>();

        // An index is null when no attribute type was given, which makes the value extracted for
        // that end of the flow null.
        var eventAttributeArrayIndex = eventAttributeType == 0 ? null : GetArrayIndexOfEventAttribute(eventAttributeType);
        var endEventAttributeArrayIndex = endEventAttributeType == 0 ? null : GetArrayIndexOfEventAttribute(endEventAttributeType);

        int occurrences = 0;

        // Called for every flow of an accepted case. from is null for the flow into a case's first
        // event and to is null for the flow out of its last event, so those ends compare as null
        // against Item1 or Item2.
        Action<long, object[], object[]> processFlow = (caseId, from, to) =>
        {
          // occurrences is only incremented when both ends match the focus transition, because the
          // checks short-circuit. Item3 then counts the n:th time that exact transition happens in the
          // case, e.g. Item3 = 2 keeps only the second A->B flow.
          if (focusTransition != null &&
            (focusTransition.Item1 != (long?)from?[3] || focusTransition.Item2 != (long?)to?[3] ||
            focusTransition.Item3 is long nth && nth != ++occurrences)) return;

          // The raw attribute values are converted to strings so they can be looked up in the
          // string sets built from the selection.
          var eventValue = eventAttributeArrayIndex == null ? null : GetAttributeValueAsString(from?[eventAttributeArrayIndex.Value]);
          var endEventValue = endEventAttributeArrayIndex == null ? null : GetAttributeValueAsString(to?[endEventAttributeArrayIndex.Value]);

          if (!hasEventAttributeValues ||
            (from != null && eventAttributeValues != null && eventAttributeValues.Contains(eventValue)))
          {
            if (!hasEndEventAttributeValues ||
              (to != null && endEventAttributeValues != null && endEventAttributeValues.Contains(endEventValue)))
            {
              localCaseIds.Add(caseId);
            }
          }    
        };

        // Because acceptCase starts false, the first row always enters the else branch, whatever
        // its case id.
        long prevCaseId = 0;
        var prevEvt = null as object[];
        var acceptCase = false;

        Contents?.Rows.Each(evt =>
        {
          var evtCaseId = (long)evt[2];

          if (acceptCase && evtCaseId == prevCaseId)
          {
            processFlow(evtCaseId, prevEvt, evt);
          }
          else
          {
            // On a case change, the previous case is closed with a flow from its last event to
            // null before the occurrence counter is reset for the new case.
            if (acceptCase && prevEvt != null)
            {
              processFlow(prevCaseId, prevEvt, null);
            }

            occurrences = 0;
            // Cases outside the case attribute result are skipped entirely; a null result accepts
            // every case.
            acceptCase = results == null || results.Contains(evtCaseId);
            if (acceptCase)
            {
              processFlow(evtCaseId, null, evt);
            }
            prevCaseId = evtCaseId;
          }

          prevEvt = evt;
        });

        // The last case has no following row, so its closing flow is emitted here; the
        // intersection below keeps only ids also in the case attribute result when one exists.
        if (prevEvt != null)
        {
          processFlow(prevCaseId, prevEvt, null);
        }

        // When the case step did not run, the ids found by the scan are the whole result.
        results = new HashSet<long>(results?.Intersect(localCaseIds) ?? localCaseIds);
      }

      return results ?? new HashSet<long>();
    }

    /// <summary>
    /// Each case's duration is divided by DurationGranularity, rounded up into a bin, and capped at
    /// DurationMaximum. The case is kept when that bin is listed in selection.Durations. With a
    /// focus transition, the duration is the seconds between the two events of its n:th flow.
    /// Example: 125 s with granularity 60 gives ceil(2.08) = 3; with maximum 2 it becomes bin 2.
    /// </summary>
    private HashSet<long> GetCaseIdsHavingDurations(ObjectSelection selection)
    {
      var focusTransition = selection.FocusTransition;

      // A focus transition needs flows and each case's events for GetNthFlow; otherwise only case
      // data is read.
      PreProcess(focusTransition != null ? PreProcessTypes.FlowsAndEventTypes | PreProcessTypes.CaseEvents : PreProcessTypes.Cases, false);

      var selected = new HashSet<long>(selection.Durations);

      // The filter runs as a parallel query; the resulting order does not matter because the ids
      // go into a set.
      return new HashSet<long>(
        Cases.Values.AsParallel().Where(c =>
        {
          double duration;

          if (focusTransition != null)
          {
            var section = c.GetNthFlow(focusTransition.Item1, focusTransition.Item2, focusTransition.Item3);
            // Cases without that n:th flow cannot match.
            if (section == null) return false;
            duration = ((DateTime)section.Item2[4] - (DateTime)section.Item1[4]).TotalSeconds;
          } else duration = c.Duration;

          var binned = (long)Math.Ceiling(duration / selection.DurationGranularity);
          if (binned > selection.DurationMaximum) binned = selection.DurationMaximum;
          return selected.Contains(binned);
        }).Select(c => c.Id));
    }

    private HashSet<long> GetCaseIdsHavingCounts(ObjectSelection selection)
    {
      PreProcess(PreProcessTypes.Variations, false);

      // A case's event count is taken from the length of its variation's event type list.
      return new HashSet<long>(Cases.Values.Where(c => selection.MatchVariationLength(Variations[c.VariationId].EventTypeIds.Count)).Select(c => c.Id));
    }

    /// <summary>
    /// Per case, counts how often each (from, to) pair has occurred so far, null ends included, and
    /// passes the running count on. This lets the selection match, for example, only the second
    /// A-&gt;B in a case. The counts are cleared at each case start.
    /// </summary>
    private HashSet<long> GetCaseIdsHavingFlowsWithOccurrences(ObjectSelection selection)
    {
      var results = new HashSet<long>();

      var occurrences = new Dictionary<long, long>();
      Action<long, object[], object[]> processFlow = (caseId, from, to) =>
      {
        var fromId = (long?)from?[3];
        var toId = (long?)to?[3];
        var key = CoreObject.Flow.GetKey(fromId, toId);
        if (!occurrences.TryGetValue(key, out long oc)) oc = 0;

        // Pre-incrementing passes 1 for the first occurrence; the count is stored back whether or
        // not the flow matched.
        if (selection.IsMathingTransition(fromId, toId, ++oc))
        {
          results.Add(caseId);
        }
        occurrences[key] = oc;
      };

      long prevCaseId = 0;
      var prevEvt = null as object[];

      Contents?.Rows.Each(evt =>
      {
        var evtCaseId = (long)evt[2];
        if (evtCaseId == prevCaseId)
        {
          processFlow(evtCaseId, prevEvt, evt);
        }
        else
        {
          if (prevEvt != null)
          {
            processFlow(prevCaseId, prevEvt, null);
          }

          occurrences.Clear();
          processFlow(evtCaseId, null, evt);
          prevCaseId = evtCaseId;
        }

        prevEvt = evt;
      });

      return results;
    }

    /// <summary>
    /// Without occurrence requirements, the precomputed Flows map gives each selected flow's case
    /// ids directly. The inner set removes duplicate keys, and keys absent from Flows contribute
    /// nothing.
    /// </summary>
    private HashSet<long> GetCaseIdsHavingFlows(ObjectSelection selection)
    {
      PreProcess(PreProcessTypes.FlowsAndEventTypes, false);

      if (selection.HasTransitionsWithOccurrences)
        return GetCaseIdsHavingFlowsWithOccurrences(selection);

      // The faster way

      return new HashSet<long>(
        new HashSet<long>(selection.Transitions.Select(f => CoreObject.Flow.GetKey(f[0], f[1]))).SelectMany(item => Flows.TryGetValue(item, out CoreObject.Flow flow) ? flow.CaseIds : Enumerable.Empty<long>()));
    }

    /// <summary>
    /// Returns the union of the case ids of each selected event type, taken from
    /// ModelEventLog.EventTypes; unknown ids add nothing.
    /// </summary>
    private HashSet<long> GetCaseIdsHavingEventTypes(ObjectSelection selection)
    {
      // No need to pre-process the log since no event type trended

      return new HashSet<long>(
        new HashSet<long>(selection.Activities).SelectMany(item => ModelEventLog.EventTypes.TryGetValue(item, out CoreObject.EventType act) ? act.CaseIds : Enumerable.Empty<long>()));
    }

    private HashSet<long> GetCaseIdsHavingActivityPaths(ObjectSelection selection)
    {
      PreProcess(PreProcessTypes.Variations, false);

      // When paths are given without a root event type, the process starter event type is written
      // into the selection itself, so later uses of the same selection see it too.
      if (selection.ActivityPaths != null && selection.ActivityPaths.Any() && selection.RootEventType == 0)
      {
        selection.RootEventType = GetProcessStarterEventTypeId();
      }

      var activityPaths = selection.GetProcessedActivityPaths();

      // Paths are matched once per variation rather than per case, and matching variations are
      // then expanded to their cases.
      return new HashSet<long>(Variations.Values.Where(item => activityPaths.Any(sel => selection.IsMatchingVariation(item.EventTypeIds, sel))).SelectMany(v => VariationIdToCaseIds[v.Id]));
    }

    /// <summary>
    /// A case is kept if any of its events matches the trend by timestamp and event type id.
    /// </summary>
    private HashSet<long> GetCaseIdsHavingEventTypeTrends(ObjectSelection selection)
    {
      PreProcess(PreProcessTypes.CaseEvents, false);

      // Iterate trended activities
      return new HashSet<long>(
        Cases.Values.Where(c => c.Events.Any(evt =>
        {
          var evtTimeStamp = (DateTime)evt[4];
          return selection.IsMatchingEventTypeTrendValue(evtTimeStamp, (long)evt[3]);
        })).Select(c => c.Id));
    }

    private HashSet<long> GetCaseIdsHavingCaseAttributeTrends(ObjectSelection selection)
    {
      // Validate case attribute trend selection
      var attributeIndex = GetArrayIndexOfCaseAttribute(selection.CaseAttributeTrendAttributeType);
      // An attribute type with no array index cannot match any case.
      if (attributeIndex == null) return new HashSet<long>();

      // Takes a function choosing each case's date. Cases whose date is null are dropped, and a
      // null attribute value is compared as "(blank)".
      Func<Func<Case, object[], DateTime?>, HashSet<long>> selectByDateStamp = dateStampGeneratorFunc =>
      new HashSet<long>(
        Cases.Values.Where(c =>
        {
          var attributeValues = CaseAttributeValueDictionary[c.Id];
          var dateStamp = dateStampGeneratorFunc(c, attributeValues);

          if (dateStamp == null) return false;

          var val = attributeValues[attributeIndex.Value] ?? "(blank)";

          return selection.IsMatchingCaseAttributeTrendValue(dateStamp.Value, val);
        }).Select(c => c.Id));

      // The timestamp type decides which date goes with the attribute value and which PreProcess
      // level is required.
      switch (selection.CaseAttributeTrendCaseTimeStampType)
      {
        // Timestamp type valued start event time stamp
        case Selvano.Utils.TimeGroup.TrendTimeStampType.StartEventTimeStamp:
          PreProcess(PreProcessTypes.Cases, false);
          return selectByDateStamp((c, attributeValues) => c.StartTime);

        // Timestamp type valued endevent time stamp
        case Selvano.Utils.TimeGroup.TrendTimeStampType.EndEventTimeStamp:
          PreProcess(PreProcessTypes.Cases, false);
          return selectByDateStamp((c, attributeValues) => c.EndTime);

        // Timestamp type valued n:th event occurrence time stamp
        case Selvano.Utils.TimeGroup.TrendTimeStampType.EventTypeHappenedTimeStamp:
          PreProcess(PreProcessTypes.CaseEvents, false);
          // Uses the first occurrence of the configured event type; a case lacking it yields null
          // and is dropped.
          return selectByDateStamp((c, attributeValues) => (DateTime?)c.GetNthEventOfType(selection.CaseAttributeTrendTimeStampEventType, 1)?[4]);

        // Timestamp type valued case attribute
        default:
          // The date comes from another case attribute of the same row, and its index is looked up
          // for each case.
          return selectByDateStamp((c, attributeValues) =>
          {
            var arrayIndex = GetArrayIndexOfCaseAttribute(selection.CaseAttributeTrendTimeStampAttribute);
            return (DateTime?)attributeValues[arrayIndex.Value];
          });
      }
    }

    /// <summary>
    /// A case is kept if any of its events matches on timestamp and attribute value, with null
    /// compared as "(blank)".
    /// </summary>
    private HashSet<long> GetCaseIdsHavingEventAttributeTrends(ObjectSelection selection)
    {
      PreProcess(PreProcessTypes.CaseEvents, false);

      // Validate case attribute trend selection
      var attributeIndex = GetArrayIndexOfEventAttribute(selection.EventAttributeTrendAttributeType);
      if (attributeIndex == null) return new HashSet<long>();

      // Iterate case events
      return new HashSet<long>(
        Cases.Values.Where(c => c.Events.Any(evt =>
        {
          var evtTimeStamp = (DateTime)evt[4];
          var evtValue = evt[attributeIndex.Value] ?? "(blank)";

          return selection.IsMatchingEventAttributeTrendValue(evtTimeStamp, evtValue);
        })).Select(c => c.Id));
    }

    private HashSet<long> GetCaseIdsHavingExpressionValues(ObjectSelection selection)
    {
      PreProcess(PreProcessTypes.ModelLoaded, false);

      // Expression-based selection is delegated to a calculation context created once the model is
      // loaded.
      return CreateCalculationContext(typeof(EventLogCalculationContext), null).SelectCaseIds(selection.ExpressionValuesConfiguration);
    }

    internal HashSet<long> GetEventTypeIdsHavingExpressionValues(ObjectSelection selection)
    {
      PreProcess(PreProcessTypes.ModelLoaded, false);

      return CreateCalculationContext(typeof(EventLogCalculationContext), null).SelectEventTypeIds(selection.ExpressionValuesConfiguration);
    }

    /// <summary>
    /// Returns ids of cases of which all match the selection
    /// </summary>
    internal HashSet<long> GetSelectedCases(ObjectSelection selection)
    {
      // Stays null until the first enabled criterion. That criterion's ids are copied, and each
      // later criterion intersects with them, so order does not change the result.
      HashSet<long> results = null;

      Action<IEnumerable<long>> addCaseSelection = caseIds =>
      {
        // Subsequent selection
        if (results == null)
        {
          results = new HashSet<long>(caseIds);
        }
        else
        {
          results.IntersectWith(caseIds);
        }
      };

      // Select by case
      if (selection.NumCases > 0) addCaseSelection(selection.Cases);

      if (selection.NumVariations > 0) addCaseSelection(GetCaseIdsHavingVariations(selection));

      // Select by variation
      if (selection.NumVariations > 0) addCaseSelection(GetCaseIdsHavingVariations(selection));

      // Select by event type transitions
      if (selection.NumTransitions > 0 && selection.NumActivityPaths == 0 && selection.NumDurations == 0) addCaseSelection(GetCaseIdsHavingFlows(selection));

      // Select by event types that may be in middle of nowhere
      if (selection.NumActivities > 0) addCaseSelection(GetCaseIdsHavingEventTypes(selection));

      // Select by attribute values
      if (selection.NumAttributeValues > 0) addCaseSelection(GetCaseIdsHavingAttributeValues(selection));

      // Select durations
      if (selection.NumDurations > 0) addCaseSelection(GetCaseIdsHavingDurations(selection));

      // Select case activity counts
      if (selection.NumCounts > 0) addCaseSelection(GetCaseIdsHavingCounts(selection));

      // Select cases having event type trended frequencies
      if (selection.HasEventTypeTrends) addCaseSelection(GetCaseIdsHavingEventTypeTrends(selection));

      // Select cases having case attributes trended values
      if (selection.HasCaseAttributeTrends) addCaseSelection(GetCaseIdsHavingCaseAttributeTrends(selection));

      // Select cases having event attributes trended values
      if (selection.HasEventAttributeTrends) addCaseSelection(GetCaseIdsHavingEventAttributeTrends(selection));

      // Select cases having certain activities directly after each other     
      if (selection.NumActivityPaths > 0) addCaseSelection(GetCaseIdsHavingActivityPaths(selection));

      // Select by expression values
      if (selection.HasExpressionValues) addCaseSelection(GetCaseIdsHavingExpressionValues(selection));

      // With no criterion enabled the result is an empty set, not every case.
      return results ?? new HashSet<long>();
    }

    /// <summary>
    /// Returns names of the event types having the given ids
    /// </summary>
    internal IEnumerable<string> GetEventTypeNamesByIds(IEnumerable<long> activityIds)
    {
      // Select is deferred, so the names are looked up only when the result is enumerated.
      return activityIds.Select(id => EventTypeNames[id]);
    }

    /// <summary>
    /// Splits the rows into segments of ParallelTaskSize. Each segment records the case ids where
    /// the id changes, storing them at its own index in segmentResults so no locking is needed. The
    /// merge into one set removes duplicates, such as a case spanning a segment boundary.
    /// </summary>
    private HashSet<long> ExtractCaseIdsFromEventData()
    {
      var result = new HashSet<long>();

      if (Contents != null)
      {
        var segments = Contents.Rows.CreateSegments(Properties.Settings.Default.ParallelTaskSize).ToList();
        var segmentResults = new List<long>[segments.Count];

        segments.ParallelForEach((segment, index) =>
        {
          var segmentResult = new List<long>();
          segmentResults[index] = segmentResult;
          // Starting at -1 makes each segment record its first row's case id, unless that id is
          // -1.
          var prevCaseId = -1L;

          segment.Each(evt =>
          {
            var caseId = (long)(evt[2]);

            if (caseId != prevCaseId)
            {
              segmentResult.Add(caseId);
            }

            prevCaseId = caseId;
          });
        });

        segmentResults.Each(segmentResult => result.UnionWith(segmentResult));
      }

      return result;
    }

    /// <summary>
    /// Sets VisibleCaseIds to the cases present in the rows, then, when caseSampleSize is positive
    /// and smaller than that count, keeps a random subset and only their rows.
    /// </summary>
    internal void TakeSample(long caseSampleSize)
    {
      VisibleCaseIds = ExtractCaseIdsFromEventData();

      // With no cases, every count is zeroed and the rows are cleared.
      if ((VisibleCaseIds?.Count ?? 0) == 0)
      {
        ObjectCounts.NValidCases = 0;
        ObjectCounts.NSampledCases = 0;
        ObjectCounts.NSampledEvents = 0;
        ObjectCounts.NSampledEventTypes = 0;
        if (Contents != null) Contents.Rows = new List<object[]>(0);

        return;
      }

      // A sample size of 0 means no sampling: every case is counted as both valid and sampled.
      if (caseSampleSize == 0)
      {
        // No case sampling all are visible
        ObjectCounts.NValidCases = VisibleCaseIds?.Count ?? 0;
        ObjectCounts.NSampledCases = VisibleCaseIds?.Count ?? 0;
        ObjectCounts.NSampledEvents = Contents?.Rows.Count ?? 0;
        ObjectCounts.NSampledEventTypes = ObjectCounts.NVisibleActivities;
        return;
      }

      // Select case sample
      ObjectCounts.NValidCases = VisibleCaseIds?.Count ?? 0;

      // Check if need to select a smaller sample that comes by default
      if ((VisibleCaseIds?.Count ?? 0) > caseSampleSize)
      {
        if (Contents != null)
        {
          var caseIds = VisibleCaseIds.ToArray();
          // The array is partly shuffled for the sample size, and its first caseSampleSize ids
          // become the sample.
          caseIds.PartialShuffle((int)caseSampleSize, new Random());

          var newVisibleCaseIds = new HashSet<long>(caseIds.Take((int)caseSampleSize));

          var source = Contents.Rows;
          var target = new List<object[]>(source.Count);
          // Rows is switched to the new list first, while source still refers to the old rows
          // being copied.
          Contents.Rows = target;

          var caseId = -1L;
          var take = false;

          source.Each(evt =>
          {
            var evtCaseId = (long)evt[2];
            // take is decided at each case's first row and carried over its following rows.
            // Example: rows for cases 7, 7, 9 with sample {7} give true, true, false.
            take = evtCaseId == caseId && take || evtCaseId != caseId && newVisibleCaseIds.Contains(evtCaseId);
            if (take) target.Add(evt);
            caseId = evtCaseId;
          });

          VisibleCaseIds = newVisibleCaseIds;
        }
      }

      // NValidCases keeps the count from before sampling, while these reflect the sampled data.
      ObjectCounts.NSampledCases = VisibleCaseIds?.Count ?? 0;
      ObjectCounts.NSampledEvents = Contents?.Rows.Count ?? 0;
      ObjectCounts.NSampledEventTypes = ObjectCounts.NVisibleActivities;
    }

    #endregion
  }
}
