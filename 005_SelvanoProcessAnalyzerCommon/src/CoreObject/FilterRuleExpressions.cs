/*
 * Defines the concrete filter rule kinds built on FilterRule. Each kind passes its type code to
 * the base constructor, has a copy constructor and a MakeCopy override that keep the concrete
 * type, has a ToServiceObject override that picks the matching service class, and supplies its own
 * filtering. Evaluate works on the sets held by CalculationContext (hidden event types, cases and
 * variations), either adding to them or replacing them. Process builds a new in-memory EventLog by
 * copying rows from an existing one. SetHiddenExpression keeps its targeted object kinds as a bit
 * mask in Settings under "ObjectTypeMask", and ClearFiltersExpression and NegationExpression
 * inherit that mask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
using System.Runtime.Serialization;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using System.Diagnostics;
using EventLog = Selvano.ProcessAnalyzer.Common.Analysis.EventLog;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// Keeps only the event types produced by the selection; every other event type is hidden.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class IncludeEventTypesExpression : FilterRule
    {
        /// <summary>
        /// The integer passed to the base constructor becomes IntType, which is what gets written
        /// to the database, XML and service objects.
        /// </summary>
        public IncludeEventTypesExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType) 
            : base((int)FilterRuleExpressionType.IncludeEventTypesExpression, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }

        // used for copying
        protected IncludeEventTypesExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId)
            : base(core, copyFrom, parentId, copyId)
        { }

        /// <summary>
        /// The override is needed because the base MakeCopy builds a plain FilterRule. A plain
        /// FilterRule reports IsValid as false, so it could not be copied again or written to the
        /// database.
        /// </summary>
        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            return new IncludeEventTypesExpression(core, this, parentId, copyId);
        }

        /// <summary>
        /// Sends the service subclass so the receiving side gets the concrete rule kind and not the
        /// generic base.
        /// </summary>
        public override ServiceReference.FilterRule ToServiceObject()
        {
            return this.CopyToServiceObject(new ServiceReference.IncludeEventTypesExpression());
        }

        /// <summary>
        /// Hides the complement of the selection. For example, with all event types {1,2,3} and
        /// selected {2}, the types 1 and 3 are added to HiddenEventTypes. Existing hidden types are
        /// kept because this is a union.
        /// </summary>
        public override void Evaluate(CalculationContext context)
        {
            context.HiddenEventTypes.UnionWith(context.AllEventTypes.Except(Selection.GetFilteredEventTypes(context.EventLog)));
        }

        /// <summary>
        /// Evaluate runs first so the context's hidden event types match the rows kept below.
        /// </summary>
        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            Evaluate(context);
            // hide all activities except this
            var activities = new HashSet<long>(Selection.GetFilteredEventTypes(context.EventLog));
            // With no contents there is nothing to copy and newEventLog is left untouched.
            var contents = eventLog.Contents;
            if (contents == null)
                return;
            // Column 3 of each row is compared against event type ids. Dropping any row marks the
            // new log as filtered at event granularity, so cases are evaluated from the remaining
            // events.
            contents.Rows.Each(evt =>
            {
                var actId = (long)evt[3];
                // select this event
                if (activities.Contains(actId))
                    newEventLog.Contents.AddRow(evt);
                // hide this event
                else
                    newEventLog.EventGranularityUsedForFiltering = true;
            });
        }

        /// <summary>
        /// Makes UsesEventGranularityFiltering true for this kind, so event granularity is checked
        /// before attributes.
        /// </summary>
        protected override bool IsEventGranularityUsedForFiltering()
        {
            return true;
        }

    }

    /// <summary>
    /// Mirror of IncludeEventTypesExpression: the selected event types are hidden and all others
    /// stay visible.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ExcludeEventTypesExpression : FilterRule
    {
        public ExcludeEventTypesExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType)
            : base((int)FilterRuleExpressionType.ExcludeEventTypesExpression, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }

        // used for copying
        protected ExcludeEventTypesExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId)
            : base(core, copyFrom, parentId, copyId)
        { }

        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            return new ExcludeEventTypesExpression(core, this, parentId, copyId);
        }

        public override ServiceReference.FilterRule ToServiceObject()
        {
            return this.CopyToServiceObject(new ServiceReference.ExcludeEventTypesExpression());
        }

        /// <summary>
        /// Adds the selected event types directly to the hidden set, without taking a complement.
        /// </summary>
        public override void Evaluate(CalculationContext context)
        {
            context.HiddenEventTypes.UnionWith(Selection.GetFilteredEventTypes(context.EventLog));
        }

        /// <summary>
        /// Same row walk as the include variant with the test reversed: rows whose type is selected
        /// are dropped and flag event-granularity filtering, and all other rows are copied.
        /// </summary>
        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            Evaluate(context);
            // hide these activities
            var activities = new HashSet<long>(Selection.GetFilteredEventTypes(context.EventLog));
            var contents = eventLog.Contents;
            if (contents == null)
                return;
            contents.Rows.Each(evt =>
            {
                var actId = (long)evt[3];
                // hide this event, the filter needs to be evaluated for cases
                if (activities.Contains(actId))
                    newEventLog.EventGranularityUsedForFiltering = true;
                // select remaining events
                else
                    newEventLog.Contents.AddRow(evt);
            });
        }

        /// <summary>
        /// Exclusion removes events rather than whole cases, so event granularity is always
        /// reported.
        /// </summary>
        protected override bool IsEventGranularityUsedForFiltering()
        {
            return true;
        }
    }

    /// <summary>
    /// Keeps only the cases matched by the selection, through the context's case query.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class IncludeCasesExpression : FilterRule
    {
        public IncludeCasesExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType)
            : base((int)FilterRuleExpressionType.IncludeCasesExpression, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }

        // used for copying
        protected IncludeCasesExpression(ICoreInterface core, FilterRule copyFrom, long? parentId = null, bool copyId = false)
            : base(core, copyFrom, parentId, copyId)
        { }

        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            return new IncludeCasesExpression(core, this, parentId, copyId);
        }

        public override ServiceReference.FilterRule ToServiceObject()
        {
            return this.CopyToServiceObject(new ServiceReference.IncludeCasesExpression());
        }

        /// <summary>
        /// Hides every case not returned for the selection. For example, with all cases {1,2,3,4}
        /// and allowed {1,3}, cases 2 and 4 are added to HiddenCases.
        /// </summary>
        public override void Evaluate(CalculationContext context)
        {
            Log.WriteLogEntry($"IncludeCasesExpression ViewID: {context.ViewIdForCalculation}", ErrorCode.PerformanceTimers);
            var allowedCases = GetSelectedCasesForCurrentSettings(context);
            context.HiddenCases.UnionWith(context.AllCases.Except(allowedCases));
        }

        /// <summary>
        /// Only the events of the allowed cases are copied. Unlike the event type rules, the
        /// context sets are not updated here.
        /// </summary>
        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            var allowedCases = GetSelectedCasesForCurrentSettings(context);
            eventLog.CopyEventsInCases(newEventLog, allowedCases);
        }

    }

    /// <summary>
    /// Hides the cases matched by the selection.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ExcludeCasesExpression : FilterRule
    {
        public ExcludeCasesExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType)
            : base((int)FilterRuleExpressionType.ExcludeCasesExpression, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }

        // used for copying
        protected ExcludeCasesExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId)
            : base(core, copyFrom, parentId, copyId)
        { }

        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            return new ExcludeCasesExpression(core, this, parentId, copyId);
        }

        public override ServiceReference.FilterRule ToServiceObject()
        {
            return this.CopyToServiceObject(new ServiceReference.ExcludeCasesExpression());
        }

        /// <summary>
        /// Adds the matched cases straight to HiddenCases, so earlier hidden cases stay hidden.
        /// </summary>
        public override void Evaluate(CalculationContext context)
        {
            var filteredCases = GetSelectedCasesForCurrentSettings(context);
            context.HiddenCases.UnionWith(filteredCases);
        }

        /// <summary>
        /// Copies every event of cases that are not selected. The keep-or-drop choice is made once
        /// per run of equal case ids, so rows of one case must be contiguous in the source log.
        /// </summary>
        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            var selectedCases = GetSelectedCasesForCurrentSettings(context);

            // prevCaseId and addCase carry state between rows of the same case across lambda
            // calls.
            long prevCaseId = 0;
            bool addCase = false;
            var contents = eventLog.Contents;
            if (contents == null)
                return;
            contents.Rows.Each(evt =>
            {
                var caseId = (long) evt[2];
                // At the first row of a new case id, addCase becomes true only if that case is not
                // selected. Later rows of the same case inherit the result. For example, with case
                // ids 5,5,7 and 7 selected, the rows become kept, kept, dropped.
                addCase = (addCase && (caseId == prevCaseId)) || (caseId != prevCaseId && !selectedCases.Contains(caseId));
                if (addCase)
                    newEventLog.Contents.AddRow(evt);
                prevCaseId = caseId;
            });
        }

    }

    /// <summary>
    /// Keeps only the variations matched by the selection, judged on paths with hidden event types
    /// removed.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class IncludeVariationsExpression : FilterRule
    {
        public IncludeVariationsExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType)
            : base((int)FilterRuleExpressionType.IncludeVariationsExpression, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }
        // used for copying
        protected IncludeVariationsExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId)
            : base(core, copyFrom, parentId, copyId)
        { }

        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            return new IncludeVariationsExpression(core, this, parentId, copyId);
        }

        public override ServiceReference.FilterRule ToServiceObject()
        {
            return this.CopyToServiceObject(new ServiceReference.IncludeVariationsExpression());
        }

        /// <summary>
        /// Variation paths are first stripped of currently hidden event types, so matching uses the
        /// paths as they appear after earlier event type rules.
        /// </summary>
        public override void Evaluate(CalculationContext context)
        {
            var visibleVariations = VariationCore.ApplyHiddenEventTypes(context.AllVariationPaths, context.HiddenEventTypes);
            var variations = visibleVariations.Keys;
            // Already hidden variations are counted as matches so they are not part of the
            // complement computed next. For example, with visible {1,2,3}, hidden {3} and matching
            // {1}, the matches are {1,3} and only 2 is newly hidden.
            var matches = context.HiddenVariations.Union(Selection.GetMatchingVariations(visibleVariations));
            context.HiddenVariations.UnionWith(variations.Except(matches));
        }

        /// <summary>
        /// In memory, variations are filtered through the cases selected for the settings. This
        /// differs from the exclude variant only in the last flag passed to CopyEventsInCases.
        /// </summary>
        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            var allowedCases = GetSelectedCasesForCurrentSettings(context);
            eventLog.CopyEventsInCases(allowedCases, newEventLog, false);
        }

    }

    /// <summary>
    /// Hides the variations matched by the selection, using the same hidden-event-type adjusted
    /// paths as the include variant.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ExcludeVariationsExpression : FilterRule
    {
        public ExcludeVariationsExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType)
            : base((int)FilterRuleExpressionType.ExcludeVariationsExpression, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }
        // used for copying
        protected ExcludeVariationsExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId)
            : base(core, copyFrom, parentId, copyId)
        { }

        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            return new ExcludeVariationsExpression(core, this, parentId, copyId);
        }

        public override ServiceReference.FilterRule ToServiceObject()
        {
            return this.CopyToServiceObject(new ServiceReference.ExcludeVariationsExpression());
        }

        /// <summary>
        /// No complement is taken here: every matching visible variation is added to
        /// HiddenVariations.
        /// </summary>
        public override void Evaluate(CalculationContext context)
        {
            var visibleVariations = VariationCore.ApplyHiddenEventTypes(context.AllVariationPaths, context.HiddenEventTypes);
            var matches = Selection.GetMatchingVariations(visibleVariations);
            context.HiddenVariations.UnionWith(matches);
        }

        /// <summary>
        /// Same call as IncludeVariationsExpression.Process, but with the final flag set to true.
        /// </summary>
        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            var allowedCases = GetSelectedCasesForCurrentSettings(context);
            eventLog.CopyEventsInCases(allowedCases, newEventLog, true);
        }
    }

    /// <summary>
    /// Replaces, rather than extends, the hidden sets for the object kinds named in the
    /// ObjectTypeMask setting.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class SetHiddenExpression : FilterRule
    {
        /// <summary>
        /// The three mask values are separate bits, so any mix of targets fits in one integer. All
        /// three together give 7.
        /// </summary>
        private const int EventTypesMaskValue = 1;
        private const int CasesMaskValue = 2;
        private const int VariationsMaskValue = 4;

        /// <summary>
        /// When the setting is missing, the default of 0 applies, so every target reads as false.
        /// </summary>
        bool GetMask(int mask)
        {
            return ((Functions.GetParameterValue<int>(Settings, "ObjectTypeMask", 0, true) & mask) != 0);
        }

        /// <summary>
        /// Read-modify-write on the stored mask: setting ORs the bit in, clearing masks it out.
        /// </summary>
        void SetMask(int mask, bool value)
        {
            int cur = Functions.GetParameterValue<int>(Settings, "ObjectTypeMask", 0, true);
            if (value)
                Settings["ObjectTypeMask"] = (cur | mask).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else
            {
                // For example, with a mask of 3 and the cases bit (2) cleared, 1 remains. If the
                // result is 0, the key is removed instead of storing "0".
                int newValue = cur & ~mask;
                if (newValue == 0)
                    Settings.Remove("ObjectTypeMask");
                else
                    Settings["ObjectTypeMask"] = newValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

        }

        public bool TargetToEventTypes
        {
            get { return GetMask(EventTypesMaskValue); }
            set { SetMask(EventTypesMaskValue, value); }
        }

        public bool TargetToCases
        {
            get { return GetMask(CasesMaskValue); }
            set { SetMask(CasesMaskValue, value); }
        }

        public bool TargetToVariations
        {
            get
            {
                return GetMask(VariationsMaskValue);
            }
            set
            {
                SetMask(VariationsMaskValue, value);
            }
        }

        /// <summary>
        /// True only when all three bits are set. Extra bits outside 7 are ignored by the AND.
        /// </summary>
        public bool TargetToAll
        {
            get
            {
                return (Functions.GetParameterValue<int>(Settings, "ObjectTypeMask", 0, true) & (EventTypesMaskValue | CasesMaskValue | VariationsMaskValue)) ==
                    (EventTypesMaskValue | CasesMaskValue | VariationsMaskValue);
            }
            // Writes 7 outright or removes the key, discarding any previous single-bit choices.
            set
            {
                if (value)
                    Settings["ObjectTypeMask"] = (EventTypesMaskValue | CasesMaskValue | VariationsMaskValue).ToString(System.Globalization.CultureInfo.InvariantCulture);
                else
                    Settings.Remove("ObjectTypeMask");
            }
        }

        /// <summary>
        /// The type code is a parameter so ClearFiltersExpression and NegationExpression can reuse
        /// this constructor with their own codes. CreateExpression also passes it explicitly for
        /// SetHidden.
        /// </summary>
        public SetHiddenExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType, int expressionType = (int)FilterRuleExpressionType.SetHidden)
            : base(expressionType, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }

        // used for copying
        protected SetHiddenExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId)
            : base(core, copyFrom, parentId, copyId)
        { }

        /// <summary>
        /// The base Settings setter drops keys that neither this method nor ObjectSelection
        /// accepts. Admitting "ObjectTypeMask" here keeps the target mask when Settings is
        /// assigned.
        /// </summary>
        protected override bool IsValidKey(string key)
        {
            return base.IsValidKey(key) || key.Equals("ObjectTypeMask");
        }

        /// <summary>
        /// Builds a comma-separated list of the targeted kinds, such as "Event Types, Cases". When
        /// all three bits are set it uses "All Types" instead, and the list is stored under the
        /// translated "Replaced Selections" key.
        /// </summary>
        protected override IDictionary<string, string> GetPrettyExpressionParameters(IDictionary<string, string> parameters, Translator translator, Func<Type, long, string> idConverterFunc = null)
        {
            string objectType = "";
            if (TargetToAll)
                objectType += translator.Translate("All Types");
            else
            {
                if (TargetToEventTypes)
                    objectType += translator.Translate("Event Types");
                if (TargetToCases)
                    objectType += objectType.IfNotEmptyReturn(", ") + translator.Translate("Cases");
                if (TargetToVariations)
                    objectType += objectType.IfNotEmptyReturn(", ") + translator.Translate("Variations");
            }
            parameters[translator.Translate("Replaced Selections")] = objectType;
            return parameters;
        }

        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            return new SetHiddenExpression(core, this, parentId, copyId);
        }

        public override ServiceReference.FilterRule ToServiceObject()
        {
            return this.CopyToServiceObject(new ServiceReference.SetHiddenExpression());
        }

        /// <summary>
        /// Each targeted set is overwritten with the selection, so anything hidden by earlier rules
        /// for that kind is discarded.
        /// </summary>
        public override void Evaluate(CalculationContext context)
        {
            if (TargetToEventTypes)
                context.HiddenEventTypes = new HashSet<long>(Selection.GetFilteredEventTypes(context.EventLog));
            if (TargetToCases)
                context.HiddenCases = new HashSet<long>(Selection.Cases);
            if (TargetToVariations)
                context.HiddenVariations = new HashSet<long>(Selection.Variations);
        }
    }

    /// <summary>
    /// A SetHiddenExpression whose Evaluate and Process restore visibility.
    /// CreateNewFilterExpressionForClearFilters in FilterRule builds it with an empty selection
    /// when no ids are given.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ClearFiltersExpression : SetHiddenExpression
    {
        public ClearFiltersExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType)
            : base(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType, (int)FilterRuleExpressionType.ClearFiltersExpression)
        {
        }

        // used for copying
        protected ClearFiltersExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId)
            : base(core, copyFrom, parentId, copyId)
        { }

        /// <summary>
        /// Same text-building as the base class, stored under the translated "Cleared Filters" key.
        /// </summary>
        protected override IDictionary<string, string> GetPrettyExpressionParameters(IDictionary<string, string> parameters, Translator translator, Func<Type, long, string> idConverterFunc = null)
        {
            string objectType = "";
            if (TargetToAll)
                objectType += translator.Translate("All Types");
            else
            {
                if (TargetToEventTypes)
                    objectType += translator.Translate("Event Types");
                if (TargetToCases)
                    objectType += objectType.IfNotEmptyReturn(", ") + translator.Translate("Cases");
                if (TargetToVariations)
                    objectType += objectType.IfNotEmptyReturn(", ") + translator.Translate("Variations");
            }
            parameters[translator.Translate("Cleared Filters")] = objectType;
            return parameters;
        }

        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            return new ClearFiltersExpression(core, this, parentId, copyId);
        }

        public override ServiceReference.FilterRule ToServiceObject()
        {
            return this.CopyToServiceObject(new ServiceReference.ClearFiltersExpression());
        }

        public override void Evaluate(CalculationContext context)
        {
            if (TargetToEventTypes)
                context.HiddenEventTypes = new HashSet<long>(Selection.GetFilteredEventTypes(context.EventLog));
            // inmemory evaluation is not supported for cases and variations
            if (TargetToCases && !context.InMemory)
                context.HiddenCases = new HashSet<long>(Selection.Cases);
            if (TargetToVariations && !context.InMemory)
                context.HiddenVariations = new HashSet<long>(Selection.Variations);
        }

        /// <summary>
        /// Rebuilds the new log from the model's unfiltered event log, chosen by which targets are
        /// set.
        /// </summary>
        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            // When event types and at least one of cases or variations are cleared, every model
            // event is copied.
            if (TargetToEventTypes && (TargetToCases || TargetToVariations))
            {
                // clear everything
                newEventLog.Contents.AddRows(eventLog.ModelEventLog.Contents.Rows);
            }
            else if (TargetToEventTypes)
            {
                // clear event types
                var caseIdsFound = new HashSet<long>();
                // Collects the cases still present in the current log, then copies all of their
                // events from the model log. This brings back hidden event types without bringing
                // back removed cases.
                eventLog.ExtractCaseIdsFromEvents(caseIdsFound);
                eventLog.ModelEventLog.CopyEventsInCases(caseIdsFound, newEventLog);
                newEventLog.EventGranularityUsedForFiltering = false;
            }
            else if (TargetToCases || TargetToVariations)
            {
                // Clearing only cases or variations copies model events whose type is not
                // currently hidden.
                var contents = eventLog.ModelEventLog.Contents;
                if (contents == null)
                    return;
                contents.Rows.Each(evt =>
                {
                    var actId = (long)evt[3];
                    // keep events whose type is not hidden
                    if (!context.HiddenEventTypes.Contains(actId))
                        newEventLog.Contents.AddRow(evt);
                });

            }

            // Evaluate runs after copying, so the row filter above uses the hidden event types
            // from before this rule.
            Evaluate(context);
        }

    }

    /// <summary>
    /// Inverts the hidden sets built by earlier rules for the targeted object kinds.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class NegationExpression : SetHiddenExpression
    {
        /// <summary>
        /// Chooses which source log Process inverts against: the filter log when true, otherwise
        /// the model log.
        /// </summary>
        public bool NegateInsideFilter { get; set; }

        public NegationExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType)
            : base(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType, (int)FilterRuleExpressionType.NegationExpression)
        {
        }

        // used for copying
        protected NegationExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId)
            : base(core, copyFrom, parentId, copyId)
        {
            // The base copy constructor copies only base fields and Settings, so this property is
            // carried over here. The cast throws if copyFrom is another rule kind.
            NegateInsideFilter = ((NegationExpression)copyFrom).NegateInsideFilter;
        }

        /// <summary>
        /// Builds a negation rule aimed at both cases and variations that negates within the filter
        /// log.
        /// </summary>
        public static NegationExpression CreateCaseSelectionNegationExpression(int userId, ModelViewId ids)
        {
            NegationExpression ne = (NegationExpression)CreateExpression(
                1,
                (int)FilterRuleExpressionType.NegationExpression,
                null,
                ids,
                ids.ViewId,
                null,
                0,
                DateTime.Now,
                userId,
                null,
                null,
                null
            );

            // Both targets must be set together to reach the combined branch in Evaluate.
            ne.TargetToCases = ne.TargetToVariations = true;
            ne.NegateInsideFilter = true;
            return ne;
        }

        protected override IDictionary<string, string> GetPrettyExpressionParameters(IDictionary<string, string> parameters, Translator translator, Func<Type, long, string> idConverterFunc = null)
        {
            string objectType = "";
            if (TargetToAll)
                objectType += translator.Translate("All Types");
            else
            {
                if (TargetToEventTypes)
                    objectType += translator.Translate("Event Types");
                if (TargetToCases)
                    objectType += objectType.IfNotEmptyReturn(", ") + translator.Translate("Cases");
                if (TargetToVariations)
                    objectType += objectType.IfNotEmptyReturn(", ") + translator.Translate("Variations");
            }
            parameters[translator.Translate("Negated Filters")] = objectType;
            return parameters;
        }

        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            return new NegationExpression(core, this, parentId, copyId);
        }

        public override ServiceReference.FilterRule ToServiceObject()
        {
            return this.CopyToServiceObject(new ServiceReference.NegationExpression());
        }

        /// <summary>
        /// Each targeted set becomes its complement against the full set. For example, with all
        /// cases {1,2,3,4} and hidden {2}, the result is {1,3,4}.
        /// </summary>
        public override void Evaluate(CalculationContext context)
        {
            if (TargetToEventTypes)
                context.HiddenEventTypes = new HashSet<long>(context.AllEventTypes.Except(context.HiddenEventTypes));
            // we negate the erlier selected from
            if (TargetToCases && TargetToVariations)
            {
                // we have a special hack of negating
                if (context.HiddenCases.Any())
                {
                    // variations are already hidden, we need to convert those to hidden cases too
                    if (context.HiddenVariations.Any())
                        context.ConvertVariationFiltersToCaseFilters();
                    // When both cases and variations are targeted and some cases are hidden,
                    // hidden variations are first turned into case filters, then only the case set
                    // is inverted.
                    context.HiddenCases = new HashSet<long>(context.AllCases.Except(context.HiddenCases));
                }
                else
                {
                    // With no hidden cases, only variations are inverted, and the return below
                    // skips the separate case and variation steps.
                    context.HiddenVariations = new HashSet<long>(context.AllVariationPaths.Keys.Except(context.HiddenVariations));
                }

                return;
            }
            // Reached only when just one of cases and variations is targeted. Each is then
            // inverted on its own.
            if (TargetToCases)
                context.HiddenCases = new HashSet<long>(context.AllCases.Except(context.HiddenCases));
            if (TargetToVariations)
                context.HiddenVariations = new HashSet<long>(context.AllVariationPaths.Keys.Except(context.HiddenVariations));
        }

        /// <summary>
        /// Uses the cases present in the current log to copy from the source log with invert set,
        /// and removes the currently hidden event types during the copy.
        /// </summary>
        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            var caseIdsFound = new HashSet<long>();
            eventLog.ExtractCaseIdsFromEvents(caseIdsFound);
            if (NegateInsideFilter)
                eventLog.FilterEventLog.CopyEventsInCases(caseIdsFound, newEventLog, invert: true, hiddenEventsToRemove: context.HiddenEventTypes);
            else
                eventLog.ModelEventLog.CopyEventsInCases(caseIdsFound, newEventLog, invert: true, hiddenEventsToRemove: context.HiddenEventTypes);
        }
    }

}
