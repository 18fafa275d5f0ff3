/*
 * Carries the state of one filter calculation: the database operation, the view, the view ID that
 * the next rule reads from, and the sets of hidden event types, cases, variations and attributes.
 * Filter rules run against the context and change those hidden sets. After each rule, the
 * calculation moves on to the view's own ID. UpdateViewSettings then saves the hidden sets to the
 * view. The full ID sets are loaded only when first read, and empty copies share those cached
 * sets.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Sql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    public class CalculationContext
    {
        /// <summary>
        /// Lazy caches for the All* properties; each is loaded at most once per context unless
        /// copied from another context.
        /// </summary>
        private HashSet<long> allEventTypes;
        private HashSet<long> allCases;
        private IDictionary<long, long[]> allVariationPaths;
        private HashSet<long> allCaseAttributes;
        private HashSet<long> allEventAttributes;

        public InMemoryCore Core { get; private set; }
        public SqlDatabaseOperation Operation { get; private set; }
        public EventLog EventLog { get; internal set; }
        public View View { get; private set; }
        public long? ViewIdForCalculation { get; private set; }
        public HashSet<long> HiddenEventTypes { get; set; }
        public HashSet<long> HiddenCases { get; set; }
        public HashSet<long> HiddenVariations { get; set; }
        public HashSet<long> HiddenCaseAttributes { get; set; }
        public HashSet<long> HiddenEventAttributes { get; set; }

        /// <summary>
        /// In memory, event types come from the event log's names. Otherwise they come from the
        /// database for the view's model, with 0 used when ModelId is null.
        /// </summary>
        public HashSet<long> AllEventTypes => allEventTypes ?? (allEventTypes = new HashSet<long>(EventLog?.EventTypeNames.Keys ?? SqlUtils.GetAllActivityIds(Operation.Connection, Operation.Transaction, View.ModelId ?? 0)));
        public HashSet<long> AllCases => allCases ?? (allCases = new HashSet<long>(SqlUtils.GetAllCaseIds(Operation.Connection, Operation.Transaction, View.ModelId ?? 0)));
        public IDictionary<long, long[]> AllVariationPaths => allVariationPaths ?? (allVariationPaths = Operation.GetVariationPaths(View.ModelViewId));
        public HashSet<long> AllCaseAttributes => allCaseAttributes ?? (allCaseAttributes = new HashSet<long>(SqlUtils.GetAttributeTypeIds(Operation.Connection, Operation.Transaction, View.Id, View.ModelId ?? 0, $"ATY_TYPE = {(int)Selvano.Utils.ExtraAttributeType.CaseAttribute}", false)));
        public HashSet<long> AllEventAttributes => allEventAttributes ?? (allEventAttributes = new HashSet<long>(SqlUtils.GetAttributeTypeIds(Operation.Connection, Operation.Transaction, View.Id, View.ModelId ?? 0, $"ATY_TYPE = {(int)Selvano.Utils.ExtraAttributeType.EventAttribute}", false)));
        /// <summary>
        /// A context counts as in-memory only when an event log has been assigned.
        /// </summary>
        internal bool InMemory => EventLog != null;

        public CalculationContext(SqlDatabaseOperation operation, View view, long initialViewIdForCalculation, HashSet<long> hiddenEventTypes, HashSet<long> hiddenCases, HashSet<long> hiddenVariations, HashSet<long> hiddenCaseAttributes, HashSet<long> hiddenEventAttributes)
        {
            Operation = operation;
            View = view;
            // The first rule reads from this initial view ID. Evaluate then switches the ID to
            // View.Id.
            ViewIdForCalculation = initialViewIdForCalculation;
            HiddenEventTypes = hiddenEventTypes;
            HiddenCases = hiddenCases;
            HiddenVariations = hiddenVariations;
            HiddenCaseAttributes = hiddenCaseAttributes;
            HiddenEventAttributes = hiddenEventAttributes;
        }

        /// <summary>
        /// Sets no View and only the hidden event type set. Members that use View or the other
        /// hidden sets need them assigned first.
        /// </summary>
        public CalculationContext(SqlDatabaseOperation operation, InMemoryCore inMemoryCore, long? viewId)
        {
            this.Operation = operation;
            this.Core = inMemoryCore;
            ViewIdForCalculation = viewId;
            this.HiddenEventTypes = new HashSet<long>();
        }

        public void Evaluate(FilterRule rule)
        {
            rule.Evaluate(this);
            // Later rules build on the result stored in the view, not on the initial view ID.
            ViewIdForCalculation = View.Id;
        }

        public void Evaluate(IEnumerable<FilterRule> rules, Action<CalculationContext> updateViewSettings)
        {
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    this.Evaluate(rule);
                }
            }

            // Runs even when there are no rules, so the view settings are always written.
            updateViewSettings(this);
        }

        public HashSet<long> GetSelectedCases(ObjectSelection selection)
        {
            return EventLog.GetSelectedCases(selection);
        }

        public void UpdateViewSettings()
        {
            // In memory, the view ID and hidden attributes come from the event log, while the
            // hidden event types still come from this context.
            if (InMemory)
            {
                Operation.UpdateViewSettings(EventLog.ViewId, HiddenEventTypes.ToList(), EventLog.HiddenCaseAttributes.Select(item => item.Id).ToList(), EventLog.HiddenEventAttributes.Select(item => item.Id).ToList());
            }
            else
            {
                Operation.UpdateViewSettings(View.Id, HiddenEventTypes.ToList(), HiddenCaseAttributes.ToList(), HiddenEventAttributes.ToList());
            }
        }

        public void UpdateVisibleAttributesViewSettings()
        {
            Operation.UpdateVisibleAttributesViewSettings(View.Id, HiddenCaseAttributes.ToList(), HiddenEventAttributes.ToList());
        }

        public CalculationContext CreateEmptyContextCopy()
        {
            // The copy starts with no hidden items and calculates from View.Id. It shares the
            // cached All* sets as the same instances and does not carry the event log or core.
            return new CalculationContext(Operation, View, View.Id, new HashSet<long>(), new HashSet<long>(), new HashSet<long>(), new HashSet<long>(), new HashSet<long>())
            {
                allEventTypes = allEventTypes,
                allCases = allCases,
                allVariationPaths = allVariationPaths,
                allCaseAttributes = allCaseAttributes,
                allEventAttributes = allEventAttributes
            };
        }

        public void ConvertVariationFiltersToCaseFilters()
        {
            // Hidden variations are turned into the cases they contain. A new empty set then
            // replaces the old one, so any other holder of the old set keeps its contents.
            HiddenCases.UnionWith(Operation.GetCaseIdsForVariationIds(HiddenVariations));
            HiddenVariations = new HashSet<long>();
        }
    }
}
