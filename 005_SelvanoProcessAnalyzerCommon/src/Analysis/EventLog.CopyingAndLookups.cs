/*
 * Copies events of chosen cases between event logs, builds lookups from attribute ids and names to
 * row array positions, and applies model permissions and calculated attributes to a loaded log.
 * Event rows are object arrays with the case id at index 2, the event type id at index 3 and the
 * event time at index 4. Case attribute positions are offset by 2 and event attribute positions by
 * 5. InitializeAttributeIndexMaps fills the dictionaries that every GetArrayIndexOf… lookup reads,
 * so it must run again whenever the visible attributes change, as
 * ApplyCalculatedAttributesToEventLog does before writing values.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Model;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Service;
using Selvano.Utils;
using Selvano.Utils.Calc;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    public partial class EventLog : EventAnalysis, Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ICalcObject, Selvano.Utils.ICalcObject, IComparable
    {
        /// <summary>
        /// Copies the events of the cases in caseIds, or of every other case when invert is true,
        /// into toEventLog, whose Contents must already exist. A null caseIds copies nothing.
        /// </summary>
        public void CopyEventsInCases(HashSet<long> caseIds, EventLog toEventLog, bool invert = false, HashSet<long> hiddenEventsToRemove = null)
        {
            if (caseIds == null) return;

            // The per-case path needs the case event preprocessing and no events to hide; a
            // non-empty hiddenEventsToRemove always forces the row scan below.
            if (_hasBeenPreProcessed.HasFlag(PreProcessTypes.CaseEvents) && (hiddenEventsToRemove == null || !hiddenEventsToRemove.Any()))
            {
                using (var timer = new DebugTimer(""))
                {
                    // With invert, the set is every case id in Cases except the given ones.
                    var finalCaseIds = invert ? Cases.Values.Select(c => c.Id).Except(caseIds) : caseIds;

                    // Ids are sorted so the copied rows come out grouped by case in ascending id
                    // order; ids not found in Cases are skipped.
                    finalCaseIds.OrderBy(item => item).Each(cId =>
                    {
                        EventLog.Case cas;
                        if (Cases.TryGetValue(cId, out cas)) toEventLog.Contents.AddRows(cas.Events);
                    });

                    ProgressHelper.AddMessage("Event log copied one case at a time: " + timer.GetElapsedTimeString(),
                    ErrorCode.Message);
                }
            }
            else
            {
                using (var timer = new DebugTimer(""))
                {
                    long prevCaseId = 0;
                    bool addCase = false;

                    // Scans rows in table order, deciding membership only when the case id changes
                    // and reusing that decision for the following rows of the same case. Example
                    // with caseIds {7}, no invert and rows for cases 7, 7, 9: the first row is a
                    // new id that is in the set (true), the second row keeps true, and the third
                    // is a new id not in the set (false).
                    Contents?.Rows.Each(evt =>
                    {
                        var caseId = (long)evt[2];
                        // A case that shows up again later in the table is looked up again, so
                        // rows of one case need not be contiguous for the result to be right.
                        addCase = addCase && caseId == prevCaseId ||
                                  (caseId != prevCaseId && ((invert && !caseIds.Contains(caseId)) || (!invert && caseIds.Contains(caseId))));

                        if (addCase)
                                {
                                    // Drops rows whose column 3 value, the event type id in the
                                    // row layout, is in hiddenEventsToRemove.
                                    if (hiddenEventsToRemove == null || !hiddenEventsToRemove.Contains((long)evt[3]))
                                    {
                            toEventLog.Contents.AddRow(evt);
                            }
                        }

                        prevCaseId = caseId;
                    });

                    ProgressHelper.AddMessage("Event log copied one event at a time: " + timer.GetElapsedTimeString(),
                        ErrorCode.Message);
                }
            }
        }

        /// <summary>
        /// Adds the case id of each row to caseIds, looking it up only when it differs from the
        /// previous row's id; the HashSet removes repeats from cases that are not contiguous.
        /// </summary>
        public void ExtractCaseIdsFromEvents(HashSet<long> caseIds)
        {
            if (caseIds == null) return;

            long prevCaseId = 0;

            Contents?.Rows.Each(evt =>
            {
                var caseId = (long)evt[2];
                if (caseId != prevCaseId)
                {
                    caseIds.Add(caseId);
                    prevCaseId = caseId;
                }
            });
        }

        /// <summary>
        /// Uses the model event log's flows when this log has no event types. Flows with a null
        /// From are the ones that start a case, and the target event type with the highest Count
        /// wins, with ties going to the alphabetically first name. Returns 0 when there is no such
        /// flow.
        /// </summary>
        public long GetProcessStarterEventTypeId()
        {
            return (EventTypes.Count == 0 ? ModelEventLog : this).Flows.Values
                .Where(item => item.From == null).Select(item => item.To).OrderByDescending(item => item.Count)
                .ThenBy(item => item.Name)
                .FirstOrDefault()?.Id ?? 0;
        }

        /// <summary>
        /// Looks up the flow from the transition's first and second ids and ignores the third item.
        /// Returns null when no flow has that key.
        /// </summary>
        public Flow GetFocusFlow(Tuple<long?, long?, long?> focusTransition)
        {
            Flow flow;
            var key = Flow.GetKey(focusTransition.Item1, focusTransition.Item2);
            Flows.TryGetValue(key, out flow);

            return flow;
        }

        /// <summary>
        /// Rebuilds the id and lowercased-name maps from attributes to data indexes. ToDictionary
        /// throws on duplicate ids or on names that differ only in case, and each attribute must
        /// have an AttributeDataIndex value.
        /// </summary>
        public void InitializeAttributeIndexMaps()
        {
            // Get event cost index from Contents
            var eventCostColumn = Contents?.Columns.Find(item => item.Caption.Equals("EVT_COST"));
            if (eventCostColumn != null)
            {
                EventCostArrayIndex = Contents.Columns.IndexOf(eventCostColumn);
            }

            // Case attributes
            if (VisibleCaseAttributes != null)
            {
                _caseAttributeIdToAttributeIndex = VisibleCaseAttributes.Select(item =>
                        new KeyValuePair<long, int>(item.Id, item.AttributeDataIndex.Value))
                    .ToDictionary(key => key.Key, val => val.Value);

                _caseAttributeNameToAttributeIndex = VisibleCaseAttributes.Select(item =>
                        new KeyValuePair<string, int>(item.Name.ToLower(), item.AttributeDataIndex.Value))
                    .ToDictionary(key => key.Key, val => val.Value);
            }
            else
            {
                _caseAttributeIdToAttributeIndex = new Dictionary<long, int>();
                _caseAttributeNameToAttributeIndex = new Dictionary<string, int>();
            }

            // Event attributes
            var visibleEventAttributes = VisibleEventAttributes.ToList();
            if (visibleEventAttributes.Any())
            {
                _eventAttributeIdToAttributeIndex = visibleEventAttributes.Select(item =>
                        new KeyValuePair<long, int>(item.Id, item.AttributeDataIndex.Value))
                    .ToDictionary(key => key.Key, val => val.Value);

                _eventAttributeNameToAttributeIndex = visibleEventAttributes.Select(item =>
                        new KeyValuePair<string, int>(item.Name.ToLower(), item.AttributeDataIndex.Value))
                    .ToDictionary(key => key.Key, val => val.Value);
            }
            else
            {
                _eventAttributeIdToAttributeIndex = new Dictionary<long, int>();
                _eventAttributeNameToAttributeIndex = new Dictionary<string, int>();
            }

            // Case cost is found by name, case-insensitively, through the maps built just above.
            CaseCostArrayIndex = GetArrayIndexOfCaseAttribute("Cost");
            if (EventCostArrayIndex == null) EventCostArrayIndex = GetArrayIndexOfEventAttribute("Cost");
        }

        /// <summary>
        /// Picks one of the callbacks from the focus transition in settings, whose items are the
        /// from id, the to id and an optional occurrence number. When both ids are given and the
        /// flow exists, it runs the initialization, then one action per occurrence, then the
        /// post-process action. A missing flow goes to invalidFlowAction, a transition lacking
        /// either id goes to startEndFlowAction, and no transition goes to defaultAction.
        /// </summary>
        public static void FocusFlowProcess(EventLog eventLog, AnalysisSettings settings, 
            Action focusFlowInitialization, 
            Action<long, double> focusFlowActionOneOccurence,
            Action<long, double> focusFlowActionAllOccurences,
            Action<long?, long?> postProcessFocusFlowAction,
            Action<long?, long?> invalidFlowAction,
            Action startEndFlowAction,
            Action defaultAction)
        {
            var bs = new ObjectSelection(settings);
            var transition = bs.FocusTransition;

            if (transition != null && transition.Item1.HasValue && transition.Item2.HasValue)
            {
                var flow = eventLog.GetFocusFlow(transition);

                if (flow != null)
                {
                    focusFlowInitialization();

                    if (transition.Item3.HasValue)
                    {
                        // Item3 counts from 1 while Occurrence counts from 0; for example, Item3 =
                        // 2 selects the occurrences with Occurrence == 1.
                        foreach (var occ in flow.GetOccurrences(null))
                        {
                            var a = occ.From;
                            var b = occ.To;

                            if (a != null && b != null && occ.Occurrence == transition.Item3.Value - 1)
                            {
                                // The duration is the time column (index 4) of the to event minus
                                // that of the from event, truncated to whole seconds. For example,
                                // 90.7 s gives 90, which is then passed on as a double.
                                // Occurrences missing either event are skipped.
                                long tDiffSeconds = (long)((DateTime)b[4] - (DateTime)a[4]).TotalSeconds;
                                focusFlowActionOneOccurence(occ.CaseId, tDiffSeconds);
                            }
                        }
                    }
                    else
                    {
                        foreach (var occ in flow.Occurrences)
                        {
                            var a = occ.From;
                            var b = occ.To;

                            if (a != null && b != null)
                            {
                                long tDiffSeconds = (long)((DateTime)b[4] - (DateTime)a[4]).TotalSeconds;
                                focusFlowActionAllOccurences(occ.CaseId, tDiffSeconds);
                            }
                        }
                    }

                    postProcessFocusFlowAction(transition.Item1.Value, transition.Item2.Value);
                }
                else
                {
                    invalidFlowAction(transition?.Item1, transition?.Item2);
                }
            }
            else if (transition != null)
            {
                startEndFlowAction();
            }
            else
            {
                defaultAction();
            }
        }

        /// <summary>
        /// Returns null for a null or 0 id and for ids not among the visible case attributes.
        /// Example: data index 3 becomes array index 5.
        /// </summary>
        public int? GetArrayIndexOfCaseAttribute(long? attributeId)
        {
            int index;
            if (attributeId == null || attributeId == default(long) || !_caseAttributeIdToAttributeIndex.TryGetValue(attributeId.Value, out index)) return null;
            // First column is Id of the case and the second is case name
            return index + 2;
        }

        /// <summary>
        /// The name is lowercased to match the map keys, so it must not be null.
        /// </summary>
        public int? GetArrayIndexOfCaseAttribute(string attributeName)
        {
            int index;
            if (!_caseAttributeNameToAttributeIndex.TryGetValue(attributeName.ToLower(), out index)) return null;
            // First column is Id of the case and the second is case name
            return index + 2;
        }

        /// <summary>
        /// Event rows hold five fixed columns first, so data index 0 maps to array index 5; a null
        /// or 0 id gives null.
        /// </summary>
        public int? GetArrayIndexOfEventAttribute(long? attributeId)
        {
            int index;
            if (attributeId == null || attributeId == default(long) || !_eventAttributeIdToAttributeIndex.TryGetValue(attributeId.Value, out index)) return null;
            // First column is Id of the event, second event name, third is case id, fourth event type Id and fifth is event time
            return index + 5;
        }

        /// <summary>
        /// The lookup ignores case like the map it reads, and a null name would throw on ToLower.
        /// </summary>
        public int? GetArrayIndexOfEventAttribute(string attributeName)
        {
            int index;
            if (!_eventAttributeNameToAttributeIndex.TryGetValue(attributeName.ToLower(), out index)) return null;
            // First column is Id of the event, second event name, third is case id, fourth event type Id and fifth is event time
            return index + 5;
        }

        /// <summary>
        /// Returns null instead of throwing when the name is not in the map.
        /// </summary>
        public long? GetEventTypeIdByName(string name)
        {
            long id;
            if (!EventTypeNameToEventTypeIdMap.TryGetValue(name, out id)) return null;
            return id;
        }

        public EventType GetEventTypeByName(string name)
        {
            EventType et;
            if (!_eventTypeNameToEventType.TryGetValue(name, out et)) return null;
            return et;
        }

        /// <summary>
        /// Counts how often the event type appears in the event type id list of the case's
        /// variation rather than by scanning the case's events.
        /// </summary>
        public int GetCountOfEventTypesWithinCase(long caseId, long eventTypeId)
        {
            var variationId = Cases[caseId].VariationId;
            return Variations[variationId].EventTypeIds.Count(id => id == eventTypeId);
        }

        /// <summary>
        /// The root object is passed through as given and defaults to null.
        /// </summary>
        public BaseContext CreateCalculationContext(Type type, object root = null)
        {
            return BaseContext.Create(this, type, root);
        }

        /// <summary>
        /// Uses this log as the root and defines each variable from the settings, if there are any,
        /// before returning the context.
        /// </summary>
        public BaseContext CreateCalculationContext(Type type, KpiAnalysisSettings settings)
        {
            var context = BaseContext.Create(this, type, this);
            settings.VariableDefinitions?.Each(item => context.CreateVariable(item.Key, item.Value));
            return context;
        }

        /// <summary>
        /// Returns one entry per name, in order, with null where no case has that name. Each name
        /// scans all cases, and the result is evaluated lazily.
        /// </summary>
        public IEnumerable<Case> GetCasesByName(IEnumerable<string> names)
        {
            return names.Select(item => Cases.Values.FirstOrDefault(cas => cas.Name == item));
        }

        /// <summary>
        /// Matches on PathString, with null for names that have no match.
        /// </summary>
        public IEnumerable<IVariation> GetVariationsByName(IEnumerable<string> names)
        {
            return names.Select(item => Variations.Values.FirstOrDefault(var => var.PathString == item));
        }

        /// <summary>
        /// Uses the same row scan as the other overload but without inversion or hidden events, and
        /// creates the target's Contents from this log's table when it is missing. A null caseIds
        /// throws once a new case id is tested.
        /// </summary>
        public void CopyEventsInCases(EventLog toEventLog, HashSet<long> caseIds)
        {
            if (toEventLog.Contents == null)
            {
                toEventLog.Contents = new SimpleDataTable(Contents, false);
            }

            long prevCaseId = 0;
            bool addCase = false;

            Contents?.Rows.Each(evt =>
            {
                var caseId = (long)evt[2];
                addCase = addCase && caseId == prevCaseId || (caseId != prevCaseId && caseIds.Contains(caseId));

                if (addCase)
                {
                    toEventLog.Contents.AddRow(evt);
                }

                prevCaseId = caseId;
            });
        }

        /// <summary>
        /// Applies permission definitions defined in the model to the event log.
        /// The definitions are CalcSL expressions to keep events or cases based on their attributes.
        /// NOTE that the db event log returned from AbstractModel is a newly constructed object and not actually from the server.
        /// </summary>
        /// <param name="operation"></param>
        /// <returns>Permission-filtered copy of this event log</returns>
        public EventLog ApplyModelPermissionsToEventLog(SqlDatabaseOperation operation)
        {
            // Returns this log unchanged when no case permission expression is configured.
            var modelConfiguration = ModelInformation.Configuration;

            // Check that the model configuration and filters exists
            if (modelConfiguration?.Permissions?.Case == null) return this;

            // Initialize a calculation context
            var context = BaseContext.CreatePermissionCalculationContext((InMemoryCore)Core, modelConfiguration.Permissions.Initialization);

            // Filter cases with the provided expression (any calculation or filtering error will be thrown to caller)
            var casesSubset = context.FilterObjects(Cases.Values.ToArray(), modelConfiguration.Permissions.Case, Properties.Settings.Default.ParallelTaskSize);

            // Perform a permission filtered copy (NOTE uses a different context than filtering above)
            var permissionEventLogCopy = CreateMetaDataCopy(ViewId, ModelEventLog, FilterEventLog, null, PreProcessTypes.None);
            // The copy's key suffix comes from evaluating the configured EventLogKey expression in
            // the permission context.
            permissionEventLogCopy.EventLogKeySuffix = Convert.ToString(context.EvaluateExpression(modelConfiguration.Permissions.EventLogKey));

            // Check to ensure that the original and the new permission filtered event log do not share the same event log key
            if (permissionEventLogCopy.EventLogKeySuffix == EventLogKeySuffix) throw UnsupportedOperation.Make("A model with in-model-permission definitions must have different EventLogKeySuffix (=" + permissionEventLogCopy.EventLogKeySuffix + ") than the original event log (=" + EventLogKeySuffix + ")");

            // Filter and copies the cases only
            CopyEventsInCases(permissionEventLogCopy, new HashSet<long>(casesSubset.Cast<Case>().Select(item => item.Id)));

            // Preprocess
            permissionEventLogCopy.PreProcess(PreProcessTypes.ModelLoaded);

            // Correct object counts
            permissionEventLogCopy.ObjectCounts.NTotalCases = permissionEventLogCopy.Cases.Count;
            // The counts are recomputed from the filtered copy because the metadata copy still
            // carries the counts of the unfiltered log; missing collections count as 0.
            permissionEventLogCopy.ObjectCounts.NTotalEvents = permissionEventLogCopy.Contents?.Rows?.Count ?? 0;
            permissionEventLogCopy.ObjectCounts.NTotalEventTypes = permissionEventLogCopy.EventTypes?.Count ?? 0;
            permissionEventLogCopy.ObjectCounts.NTotalVariations = permissionEventLogCopy.Variations?.Count ?? 0;
            permissionEventLogCopy.ModelInformation.OverwriteCounts(permissionEventLogCopy.ObjectCounts.NTotalEvents.GetValueOrDefault(),
                permissionEventLogCopy.ObjectCounts.NTotalCases.GetValueOrDefault(), permissionEventLogCopy.ObjectCounts.NTotalEventTypes.GetValueOrDefault());

            // Return 
            return permissionEventLogCopy;
        }

        /// <summary>
        /// Applies all calculated attributes defined in the model with the defined calculation and filtering expressions. 
        /// </summary>
        /// <remarks>
        /// Calculations are by nature lenient: result must be desirable.
        /// </remarks>
        public void ApplyCalculatedAttributesToEventLog()
        {
            // Does nothing unless the model defines calculated attributes.
            if (!ModelInformation.HasCalculatedAttributes) return;

            // NOTE: This creates NEW IDs for the attributes, which are updated in to the model db after model load (!)
            VisibleAttributes = ModelInformation.UpdateCalculatedAttributes(Core, VisibleAttributes).ToArray();

            // ReSharper disable once RedundantAssignment
            InitializeAttributeIndexMaps(); // NOTE: Must be called whenever VisibleEventAttributes or VisibleCaseAttributes changes

            // Every configured expression is first scanned for the preprocessing it needs, and the
            // union becomes the context default. For example, one expression needing case events
            // and another needing flows yield both flags.
            var modelConfiguration = ModelInformation?.Configuration;
            var context = CreateCalculationContext(typeof(EventLogCalculationContext));

            var strings = new Dictionary<string, string>();

            PreProcessTypes requiredPreProcessTypes = PreProcessTypes.None;
            (modelConfiguration.EventAttributes ?? Enumerable.Empty<CalculatedAttributeConfiguration>())
                .Concat(modelConfiguration.CaseAttributes ?? Enumerable.Empty<CalculatedAttributeConfiguration>())
                .Where(config => !string.IsNullOrEmpty(config.Expression)).Each(config =>
                    requiredPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(config.Expression, () => "attribute expression of attribute named " + config.Name));
            context.DefaultPreProcessTypes = requiredPreProcessTypes;

            // Each event attribute expression gives one value per row of Contents, in row order,
            // and the value is written at the attribute's array index. A failure is rethrown as a
            // CalculationError carrying the caught exception's inner exception.
            modelConfiguration.EventAttributes?.Each(config =>
            {
                if (string.IsNullOrEmpty(config.Name)) throw UnsupportedOperation.Make("Event attribute name is not defined");
                object[] calculatedAttributeValues;
                try
                {
                    calculatedAttributeValues = context.CalculateEventAttribute(config);
                }
                catch (Exception e)
                {
                    throw CalculationError.Make("Model loading failed because there was an error in calculated event attribute '" + config.Name + "'", e.InnerException);
                }
                // The index is looked up by name in the maps rebuilt above, and .Value throws if
                // the configured name is not a visible event attribute.
                var officialAttributeIndex = GetArrayIndexOfEventAttribute(config.Name);
                for (int i = 0; i < Contents.Rows.Count; i++)
                {
                    object value = calculatedAttributeValues[i];
                    // The strings dictionary is shared by all calculated attributes, so every
                    // value passes through OptimizeValue with the same dictionary.
                    SimpleDataTable.OptimizeValue(ref value, strings);
                    Contents.Rows[i][officialAttributeIndex.Value] = value;
                }
            });

            // Case values are matched to cases by position in the enumeration order of Cases.Keys,
            // so the calculated array must follow that same order.
            modelConfiguration.CaseAttributes?.Each(config =>
            {
                if (string.IsNullOrEmpty(config.Name)) throw UnsupportedOperation.Make("Case attribute name is not defined");
                object[] calculatedAttributeValues;
                try
                {
                    calculatedAttributeValues = context.CalculateCaseAttribute(config);
                } catch (Exception e)
                {
                    throw CalculationError.Make("Model loading failed because there was an error in calculated case attribute '" + config.Name + "'", e.InnerException);
                }
                var officialAttributeIndex = GetArrayIndexOfCaseAttribute(config.Name);
                Cases.Keys.ToList().Each((caseId, index) =>
                {
                    object value = calculatedAttributeValues[index];
                    SimpleDataTable.OptimizeValue(ref value, strings);
                    CaseAttributeValueDictionary[caseId][officialAttributeIndex.Value] = value;
                });
            });

            // Pushes the updated log back into the model information once all attribute values are
            // written.
            ModelInformation.UpdateFromEventLog(this);
        }
    }
}
