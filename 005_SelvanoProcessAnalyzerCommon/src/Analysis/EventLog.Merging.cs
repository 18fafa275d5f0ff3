/*
 * Derives filtered event logs from object selections and merges parallel pre-processing results
 * back into one event log. GetEventLogsForComparison applies the main selection and then the
 * comparison selection through ApplyObjectSelection. ApplyObjectSelection turns a selection into
 * filter rules and runs them through View.ProcessFilterRules, with a filter cache.
 * MergeTaskResults merges per-segment cases, event types and flows in three parallel tasks, may
 * re-link flows to event types, then merges variations and fills flow duration statistics. The
 * attribute helpers expand one string into alternative typed keys so lookups match however the
 * value was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Functions = Selvano.Utils.Functions;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
	/// <summary>
	/// This is an analysis object to pass all required data from server to client.
	/// </summary>
	public partial class EventLog : EventAnalysis, Core.InMemory.Calc.ICalcObject, Selvano.Utils.ICalcObject, IComparable
	{
		#region Get Model & Filter EL

		/// <summary>
		/// Returns the base log and puts the comparison subset in selectedEventLog. With
		/// compareWithSelectionNegation the returned log is instead the complement of the
		/// comparison within the base log. The base log is this log, or this log filtered by the
		/// complex selection when filterJsonAlreadyProcessed is false.
		/// </summary>
		internal EventLog GetEventLogsForComparison (InMemoryCore core, SqlDatabaseOperation operation, IDictionary<string, string> parameters, out EventLog selectedEventLog, bool compareWithSelectionNegation = false, PreProcessTypes minimumPreProcessTypes = PreProcessTypes.ModelLoaded, bool filterJsonAlreadyProcessed = false)
		{
			var selection = new ObjectSelection (parameters);
			var comparison = Functions.GetParameterValue (parameters, "Comparison", "", true);
			// With no comparison, the caller's minimumPreProcessTypes is used here. With a
			// comparison, only ModelLoaded and Filter are requested, because the comparison passes
			// below do the further pre-processing.
			var processedEventLog = !filterJsonAlreadyProcessed && selection.HasNonEmptyComplexSelection ? ApplyObjectSelection (core, operation, parameters, false, new ObjectSelection { SelectionJson = selection.SelectionJson }, false, string.IsNullOrEmpty (comparison) ? minimumPreProcessTypes : PreProcessTypes.ModelLoaded | PreProcessTypes.Filter) : this;
			// The same ObjectSelection instance is reused for the comparison, with its JSON
			// replaced by the "Comparison" parameter value.
			selection.SelectionJson = comparison;
			if (compareWithSelectionNegation) {
				// The positive pass gets its own ObjectSelection built from selection. Both passes
				// set emptySelectionToEmptyLog, so an empty comparison yields an empty selected
				// log.
				selectedEventLog = processedEventLog.ApplyObjectSelection (core, operation, parameters, false, new ObjectSelection (selection), true, minimumPreProcessTypes);
				return processedEventLog.ApplyObjectSelection (core, operation, parameters, true, selection, true, minimumPreProcessTypes);
			}
			selectedEventLog = processedEventLog.ApplyObjectSelection (core, operation, parameters, false, selection, true, minimumPreProcessTypes);
			return processedEventLog;
		}

		/// <summary>
		/// Returns a new EventLog where objects are selected by ObjectSelection-object and / or ObjectSelection-serialized in params.
		/// </summary>
		internal EventLog ApplyObjectSelection (InMemoryCore core, SqlDatabaseOperation operation, IDictionary<string, string> parameters, bool negativeSelection = false, ObjectSelection selection = null, bool emptySelectionToEmptyLog = false, PreProcessTypes minimumPreProcessTypes = PreProcessTypes.ModelLoaded)
		{
			selection = selection ?? new ObjectSelection (parameters);
			var newEventLog = this;
			// A non-negated empty selection short-circuits. A negated one always goes on, because
			// it adds its own negation rule below.
			if (!negativeSelection && selection.IsEmpty ()) {
				// CreateMetaDataCopy is passed null as its fourth argument here, giving the
				// metadata-only copy returned for an empty selection; otherwise this same instance
				// is returned.
				return emptySelectionToEmptyLog ? newEventLog.CreateMetaDataCopy (ViewId, ModelEventLog, FilterEventLog, null, minimumPreProcessTypes) : newEventLog;
			}

			using (var debugTimer = new DebugTimer ("IM: Apply runtime selection")) {
				var modelId = ModelInformation?.ModelId ?? 0;
				var modelViewId = new ModelViewId ((long?)null, modelId, ViewId);
				// Rules are built as IncludeOnlySelectedCases filters scoped to the current user
				// and this model and view.
				var selectionRules = selection.CreateFilterRules (ViewFilterType.IncludeOnlySelectedCases, core.SessionManager.CurrentUserId, modelViewId, parameters, this);
				if (negativeSelection) {
					// Appending the negation expression turns the rule set into "every case not
					// selected".
					var negationTest = NegationExpression.CreateCaseSelectionNegationExpression (core.SessionManager.CurrentUserId, modelViewId);
					selectionRules.Add (negationTest);
				}

				if (selectionRules.Any ()) {
					// The valid and sampled counts are saved here and restored below, so the
					// filtered log reports the source log's valid and sampled totals.
					var countsBackup = new ObjectCounts (newEventLog.ObjectCounts);
					newEventLog = View.ProcessFilterRules (selectionRules, ViewId, operation, core, this, minimumPreProcessTypes: minimumPreProcessTypes,
					parameters: parameters,
					getCacheItem: (key) => Core.CacheGetIfAvailable<EventLog> (key),
					elFunc: (key, elFunc, avoidOverwrite) => {
						// With avoidOverwrite, CacheGet is given the factory, so an existing entry
						// can be returned. Otherwise the log is always rebuilt and overwrites the
						// cache entry.
						if (avoidOverwrite) return Core.CacheGet (Common.Core.SqlCore.CacheTypes.Filters, key, elFunc, ModelInformation, false);
						var el = elFunc ();
						Core.CacheSet (Common.Core.SqlCore.CacheTypes.Filters, key, el, ModelInformation);
						return el;
					});
					newEventLog.ObjectCounts.NValidCases = countsBackup.NValidCases;
					newEventLog.ObjectCounts.NSampledCases = countsBackup.NSampledCases;
					newEventLog.ObjectCounts.NSampledEvents = countsBackup.NSampledEvents;
					newEventLog.ObjectCounts.NSampledEventTypes = countsBackup.NSampledEventTypes;
				}
				ProgressHelper.AddMessage ($"In-memory: Runtime selection applied {debugTimer.GetElapsedTimeString ()}.");
			}
			return newEventLog;
		}

		#endregion
		#region Merging and Post-Processing
		internal void MergeTaskResults (ICollection<PreProcessTaskResult> taskResults, PreProcessTypes origTypes, PreProcessTypes types)
		{
			if (taskResults == null || !taskResults.Any ())
				return;
			// Records whether flows existed before the merge; only a merge into an empty flow set
			// triggers re-linking below.
			var attachRestFlows = Flows?.Any () ?? false;
			var tasksToRun = new List<Action> ();
			tasksToRun.Add (() => {
				// When cases already exist, each segment case is merged into the case with the
				// same id. Otherwise all segment cases are added as they are.
				if (Cases?.Any () ?? false) { //if this was not already copied from other original EL
					ProgressHelper.AddMessage ($"In-memory: Merging new pre-process results to original cases.");
					taskResults.Each (segmentResult => {
						if (segmentResult.Cases == null)
							return;
						segmentResult.Cases.Values.Each (newC => {
							Cases [newC.Id].MergeFrom (newC);
						});
					});
				} else {
					taskResults.Each (segmentResult => {
						if (segmentResult.Cases != null)
							Cases.AddRange (segmentResult.Cases, true);
					});
					ProgressHelper.AddMessage ($"In-memory: {Cases.Count} cases created.");
				}
			});

			// An event type key already present is merged with the incoming one. A new one is
			// stripped of redundant pre-processing and has its flows cleared. Its BuildTimeCaseIds
			// are materialized into CaseIds and then released.
			tasksToRun.Add (() => {
				//if part of the cases were already calculated subcopies
				var old = EventTypes.Any ();
				taskResults.Each (segmentResult => {
					if (segmentResult.EventTypes == null)
						return;
					segmentResult.EventTypes.Each (etOther => {
						EventType et;
						if (EventTypes.TryGetValue (etOther.Key, out et)) {
							et.Merge (etOther.Value, origTypes, types);
						} else {
							et = etOther.Value.RemoveRedundantPreprocessing (types);
							et.ClearFlows ();
							EventTypes [etOther.Key] = et;
							if (et.BuildTimeCaseIds != null) {
								et.CaseIds = et.BuildTimeCaseIds.ToList ();
								et.BuildTimeCaseIds = null;
							}
						}
					});
				});
				ProgressHelper.AddMessage ($"In-memory: {EventTypes.Count} event types created.");
			});

			// Flows merge like event types. New flows also get CaseIds copied into a list.
			tasksToRun.Add (() => {
				//if part of the cases were already calculated subcopies
				var old = Flows.Any ();
				taskResults.Each (segmentResult => {
					if (segmentResult.Flows == null)
						return;
					segmentResult.Flows.Each (flowOther => {
						Flow flow;
						if (Flows.TryGetValue (flowOther.Key, out flow)) {
							flow.Merge (flowOther.Value, origTypes, types);
						} else {
							flow = flowOther.Value.RemoveRedundantPreprocessing (types);
							Flows [flowOther.Key] = flow;
							flow.CaseIds = flow.CaseIds.ToList ();
						}
					});
				});
				ProgressHelper.AddMessage ($"In-memory: {Flows.Count} flows created.");
			});

			ProgressHelper.AddMessage ($"In-memory: Starting the merge of {taskResults.Count} parallel task results.");
			// Each task writes a different collection (Cases, EventTypes or Flows).
			// Parallel.Invoke returns only after all three finish, so the code below sees complete
			// results.
			Parallel.Invoke (tasksToRun.ToArray ());
			ProgressHelper.AddMessage ($"In-memory: Parallel merge tasks finished.");

			// Merged flows are pointed at this log's EventTypes, looked up by FromId and ToId. A
			// null end stays null. This needs every referenced event type id to have been merged
			// above.
			if (!attachRestFlows && (Flows?.Any () ?? false)) {
				ProgressHelper.AddMessage ($"In-memory: Re-attaching flows.");
				Flows?.Values.Each (flow => {
					Activity from = null;
					if (flow.From != null)
						from = EventTypes [flow.FromId];
					Activity to = null;
					if (flow.To != null)
						to = EventTypes [flow.ToId];
					flow.SetDetachedFromTo (from, to, true);
				});
			}
			MergeVariations (taskResults, origTypes, types);
			// Duration statistics are computed only when flows and event types were pre-processed
			// in this pass.
			if (types.HasFlag (PreProcessTypes.FlowsAndEventTypes)) {
				InitializeFlowStatistics ();
			}
			ProgressHelper.AddMessage ($"In-memory: { Flows.Count } flow statistics initialized.");
		}

		private void MergeVariations (ICollection<PreProcessTaskResult> taskResults, PreProcessTypes origTypes, PreProcessTypes types)
		{
			// If variations already exist, no new ones are created. Cases still carrying
			// VariationId 0 are attached from the stored case-to-variation map; only the first
			// case is checked, as a proxy for all cases.
			if (Variations?.Any () == true) {
				if (origTypes.HasFlag (PreProcessTypes.Variations) && types.HasFlag (PreProcessTypes.Cases) && Cases.Count > 0) {
					if (Cases.First ().Value.VariationId == 0) {
						ProgressHelper.AddMessage ($"In-memory: Attaching cases to variations using previously calculated variation - case relations.");
						Cases.Values.Each (c => {
							c.VariationId = CaseIdToVariationIdMap [c.Id];
						});
					}
				}
			} else {
				//if the variation paths were already attached to cases, there is no need to create additional variations
				if (EventGranularityUsedForFiltering) {
					// When event granularity is filtered, segments can produce different variation
					// ids for the same path. Variations are deduplicated by ShortPathString, and
					// later duplicates are mapped to the first kept id. For example, if segment A
					// keeps id 5 for path p and segment B later yields id 9 for p, then 9 maps to
					// 5.
					ProgressHelper.AddMessage ($"In-memory: Combining variations due to filtered event types.");
					var variationPaths = new Dictionary<string, Variation> ();
					var variationIdMap = new Dictionary<long, long> ();
					taskResults.Each (segmentResult => {
						if (segmentResult.Variations == null)
							return;
						// Ordering by id makes the lowest id in a segment the kept one for each
						// new path.
						segmentResult.Variations.Values.OrderBy ((variation) => variation.Id).Each (variation => {
							var varPath = variation.ShortPathString;
							Variation defVar;
							if (variationPaths.TryGetValue (varPath, out defVar)) {
								variationIdMap [variation.Id] = defVar.Id;
							} else {
								variationPaths [varPath] = variation;
								Variations [variation.Id] = variation;
							}
						});
						ProgressHelper.AdvanceProgress (1);
					});
					ProgressHelper.AdvanceProgress (1);
					if (types.HasFlag (PreProcessTypes.Variations)) {
						ProgressHelper.AddMessage ($"In-memory: Updating case variation ids.");
						// Both maps are rebuilt from scratch, because case variation ids may have
						// just been rewritten to kept ids.
						VariationIdToCaseIds = new Dictionary<long, ICollection<long>> ();
						CaseIdToVariationIdMap = new Dictionary<long, long> ();
						Cases.Values.Each (c => {
							long defVarId;
							if (variationIdMap.TryGetValue (c.VariationId, out defVarId)) {
								c.VariationId = defVarId;
							}
							CaseIdToVariationIdMap [c.Id] = c.VariationId;
							ICollection<long> cIds;
							if (VariationIdToCaseIds.TryGetValue (c.VariationId, out cIds)) {
								cIds.Add (c.Id);
							} else {
								VariationIdToCaseIds [c.VariationId] = new List<long> { c.Id };
							}
						});
					}
				} else {
					// Without granularity filtering, variation ids are taken as consistent across
					// segments, so the first variation seen for each id is kept.
					ProgressHelper.AddMessage ($"In-memory: Initializing variation information.");
					taskResults.Each (segmentResult => {
						if (segmentResult.Variations == null)
							return;
						segmentResult.Variations.Values.Each (variation => {
							if (!Variations.ContainsKey (variation.Id)) {
								Variations [variation.Id] = variation;
							}
						});
						ProgressHelper.AdvanceProgress (1);
					});
					ProgressHelper.AdvanceProgress (1);
					if (types.HasFlag (PreProcessTypes.Variations)) {
						ProgressHelper.AddMessage ($"In-memory: Initializing variation id to case mappings.");
						VariationIdToCaseIds = new Dictionary<long, ICollection<long>> ();
						// Case lists are rebuilt from the existing case-to-variation map, skipping
						// map entries whose case is not in this log.
						CaseIdToVariationIdMap.Each (val => {
							EventLog.Case c;
							if (Cases.TryGetValue (val.Key, out c)) {
								ICollection<long> cIds;
								if (VariationIdToCaseIds.TryGetValue (val.Value, out cIds)) {
									cIds.Add (c.Id);
								} else {
									VariationIdToCaseIds [val.Value] = new List<long> { c.Id };
								}
							}
						});
					}
				}
				ProgressHelper.AddMessage ($"In-memory: {Variations.Count} variations created.");
				ProgressHelper.AdvanceProgress (1);
			}
		}

		/// <summary>
		/// Updates ObjectCounts using current EL counts.
		/// </summary>
		private void UpdateObjectCounts ()
		{
			ObjectCounts.NVisibleActivities = EventTypes.Count;
			ObjectCounts.NVisibleCases = VisibleCaseIds.Count;
			// Variations.Count is used if there are variations, granularity is filtered, or there
			// are no rows. Otherwise distinct variation ids of visible cases are counted; for
			// example, visible cases mapped to 1, 1 and 2 give 2.
			ObjectCounts.NVisibleVariations = Variations.Count > 0 || EventGranularityUsedForFiltering || Contents == null || !Contents.Rows.Any () ? Variations.Count : VisibleCaseIds.Select (item => CaseIdToVariationIdMap [item]).Distinct ().Count ();
			ObjectCounts.NVisibleEvents = Contents?.Rows.Count ?? 0;
		}

		/// <summary>
		/// Initializes duration, median duration, duration standard deviation, unique durations and weighted durations of flows.
		/// </summary>
		private void InitializeFlowStatistics ()
		{
			ProgressHelper.AddMessage ($"In-memory: Starting to initialize {Flows.Count} flow statistics.");
			// From CalculateDurationStatistics, index 3 feeds Duration, 1 the median and 2 the
			// standard deviation. Each value is divided by 86400, the seconds in a day, so 43200
			// becomes 0.5.
			Functions.ParallelForEachSegmented (Flows.Values, (item) => {
				var durationStats = Functions.CalculateDurationStatistics (item.PreProcessDurations);
				item.Duration = durationStats [3] / 86400d;
				item.MedianDuration = durationStats [1] / 86400d;
				item.DurationStdDeviation = durationStats [2] / 86400d;
				var uniqueDurationStats = Functions.CalculateDurationStatistics (item.PreProcessUniqueDurations);
				item.UniqueDuration = uniqueDurationStats [3] / 86400d;
				item.UniqueMedianDuration = uniqueDurationStats [1] / 86400d;
				item.InitializeWeightedDurations ();
			});
		}

		private HashSet<long> GetCaseIdsHavingVariations (ObjectSelection selection)
		{
			// Under granularity filtering, variations depend on this filtered log, so they are
			// pre-processed here first. Otherwise the model log's variation-to-case map is used.
			var el = EventGranularityUsedForFiltering ? this : ModelEventLog;
			if (EventGranularityUsedForFiltering)
				PreProcess (PreProcessTypes.Variations, false);

			selection.ConvertVariationPathStringsToVariations (this);
			// Selected variation ids missing from the map contribute no cases. The HashSet removes
			// duplicate case ids.
			return new HashSet<long> (selection.Variations.SelectMany (varId => {
				ICollection<long> cIds;
				if (!el.VariationIdToCaseIds.TryGetValue (varId, out cIds))
					return Enumerable.Empty<long> ();
				return cIds.Select (item => item);
			}));
		}
		#endregion
		#region Common
		public string GetAttributeValueAsString (object attributeValue)
		{
			// A boxed DateTime is formatted in the sortable "s" pattern. Other values use
			// ToString, and null becomes "(blank)".
			var value = attributeValue is DateTime? ((DateTime?)attributeValue).Value.ToString ("s") : null;
			return value ?? attributeValue?.ToString () ?? "(blank)";
		}

		/// <summary>
		/// Returns a collection of raw database-written attribute values (strings), objects, and sortable strings corresponding numeric or datetime values.
		/// </summary>
		private IList<object> ExpandAttributeValuesByAliases (IList<string> original)
		{
			if (original == null)
				return null;
			return original.SelectMany (GetObjectAttributeValuesForString).ToList ();
		}

		/// <summary>
		/// Tries parsers in order and returns every form as a lookup key. For example, "42" is not
		/// a date, so it gives {"42", 42L, 42.0}. A non-integer number gives the double, the double
		/// rounded to 9 decimals and the string.
		/// </summary>
		private object[] GetObjectAttributeValuesForString (string valString)
		{
			DateTime dateTimeValue;
			if (DateTime.TryParse (valString, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTimeValue)) {
				return new object[] { valString, dateTimeValue, dateTimeValue.ToString ("s") };
			}

			long longValue;
			if (long.TryParse (valString, out longValue)) {
				return new object[] { valString, longValue, (double)longValue };
			}

			double doubleValue;
			if (double.TryParse (valString, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out doubleValue)) {
				return new object[] { doubleValue, Math.Round (doubleValue, 9), valString }; //rounded double values separately, in case of exact matching problems
			}
			return new object[] { valString };
		}

		public bool TryGetObjectsHavingAttributeValues (IDictionary<object, HashSet<long>> values, string valueString, out HashSet<long> objectIds)
		{
			// Keys are tried in the order the parser returned them. The first hit wins, and
			// objectIds is null when none match.
			foreach (var val in GetObjectAttributeValuesForString (valueString)) {
				if (values.TryGetValue (val, out objectIds)) {
					return true;
				}
			}
			objectIds = null;
			return false;
		}
		#endregion
	}
}
