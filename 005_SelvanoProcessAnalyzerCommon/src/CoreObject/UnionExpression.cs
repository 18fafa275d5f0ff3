/*
 * Combines child filter rules so that anything passing at least one child remains. Evaluate runs
 * each child on its own empty copy of the context, keeps only the ids every child hides, and adds
 * them to the caller's hidden sets. With no children, Evaluate hides every event type, case,
 * variation and attribute. Process runs each child separately on the same incoming log and
 * collects the union of the cases in their outputs. It also unions their visible attributes by id,
 * then copies those cases' events into the new log.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;

#endregion

#pragma warning disable 1591

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// FilterRule for combining result of two or more filter expressions.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class UnionExpression : FilterRule
    {
        /// <summary>
        /// Tags the base FilterRule with the UnionExpression object type; the other arguments pass
        /// through to the base.
        /// </summary>
        public UnionExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType) : base((int)ObjectTypeEnum.UnionExpression, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }

        protected UnionExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId) : base(core, copyFrom, parentId, copyId)
        {
        }

        /// <summary>
        /// Creates a copy of this filter
        /// </summary>
        /// <param name="core"></param>
        /// <param name="parentId">Id of the parent object if known</param>
        /// <param name="copyId">Should id of this object be copied?</param>
        /// <returns></returns>
        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            // The protected copy constructor lets the base do the copying while the result keeps
            // the UnionExpression type.
            return new UnionExpression(core, this, parentId, copyId);
        }

        public override Service.Client.ServiceReference.FilterRule ToServiceObject()
        {
            var res = new Service.Client.ServiceReference.UnionExpression();
            return CopyToServiceObject(res);
        }

        /// <summary>
        /// Evaluates filter settings (again) and sets hidden lists in the CalculationContext.
        /// </summary>
        /// <param name="context"></param>
        public override void Evaluate(CalculationContext context)
        {
            if (Children != null && Children.Any())
            {
                // Null means no child has been evaluated yet. The first child's sets then become
                // the starting point for the intersection.
                HashSet<long> hiddenEventTypes = null, hiddenCases = null, hiddenVariations = null, hiddenCaseAttributes = null, hiddenEventAttributes = null;

                foreach (var childRule in Children)
                {
                    // Each child gets its own fresh copy, so one child's hidden ids never count
                    // toward another child's.
                    var cacheCopy = context.CreateEmptyContextCopy();
                    cacheCopy.Evaluate(childRule);

                    if (hiddenEventTypes == null)
                    {
                        hiddenEventTypes = new HashSet<long>(cacheCopy.HiddenEventTypes);
                        hiddenCases = new HashSet<long>(cacheCopy.HiddenCases);
                        hiddenVariations = new HashSet<long>(cacheCopy.HiddenVariations);
                        hiddenCaseAttributes = new HashSet<long>(cacheCopy.HiddenCaseAttributes);
                        hiddenEventAttributes = new HashSet<long>(cacheCopy.HiddenEventAttributes);
                    }
                    else
                    {
                        // An id stays hidden only if every child hides it. For example, children
                        // hiding cases {1,2} and {2,3} leave {2}, so a case shown by either child
                        // stays visible.
                        hiddenEventTypes.IntersectWith(cacheCopy.HiddenEventTypes);
                        hiddenCases.IntersectWith(cacheCopy.HiddenCases);
                        hiddenVariations.IntersectWith(cacheCopy.HiddenVariations);
                        hiddenCaseAttributes.IntersectWith(cacheCopy.HiddenCaseAttributes);
                        hiddenEventAttributes.IntersectWith(cacheCopy.HiddenEventAttributes);
                    }
                }

                // These are added to the context's existing sets, so whatever earlier rules hid
                // stays hidden.
                context.HiddenEventTypes.UnionWith(hiddenEventTypes);
                context.HiddenCases.UnionWith(hiddenCases);
                context.HiddenVariations.UnionWith(hiddenVariations);
                context.HiddenCaseAttributes.UnionWith(hiddenCaseAttributes);
                context.HiddenEventAttributes.UnionWith(hiddenEventAttributes);
            }
            else
            {
                // An empty union shows nothing. Each hidden set is replaced with a new copy of the
                // context's full set, which discards the previous hidden contents. Variations come
                // from the keys of AllVariationPaths.
                context.HiddenEventTypes = new HashSet<long>(context.AllEventTypes);
                context.HiddenCases = new HashSet<long>(context.AllCases);
                context.HiddenVariations = new HashSet<long>(context.AllVariationPaths.Keys);
                context.HiddenCaseAttributes = new HashSet<long>(context.AllCaseAttributes);
                context.HiddenEventAttributes = new HashSet<long>(context.AllEventAttributes);
            }
        }

        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            HashSet<long> visibleCases = null;
            HashSet<AttributeType> visibleCaseAttributes = null;
            HashSet<AttributeType> visibleEventAttributes = null;

            Children?.Each(rule =>
            {
                // Every child reads the same incoming log, unlike the chaining in
                // IntersectionExpression, and writes into its own metadata copy.
                var copiedEventLog = eventLog.CreateMetaDataCopy(eventLog.ViewId, eventLog.ModelEventLog);
                rule.Process(context, inMemoryCore, eventLog, copiedEventLog);

                var caseIds = new HashSet<long>();
                copiedEventLog.ExtractCaseIdsFromEvents(caseIds);

                // The first child's case set is used as the running set and later sets are added
                // to it. A case in any child's output is kept, for example {1,2} and {2,3} give
                // {1,2,3}.
                if (visibleCases == null) 
                {
                    visibleCases = caseIds;
                } 
                else
                {
                    visibleCases.UnionWith(caseIds);
                }

                // The first child seeds both attribute sets, and later children widen them.
                if (visibleCaseAttributes == null || visibleEventAttributes == null) 
                {
                    visibleCaseAttributes = new HashSet<AttributeType>(copiedEventLog.VisibleCaseAttributes);
                    visibleEventAttributes = new HashSet<AttributeType>(copiedEventLog.VisibleEventAttributes);
                } 
                else
                {
                    // Attributes are unioned by id. Each id is collected once, and for each id the
                    // first matching instance is taken, looking at earlier children's attributes
                    // before the current child's. An attribute visible earlier therefore keeps its
                    // earlier instance.
                    var visibleCaseAttributeIds = visibleCaseAttributes.Select(item => item.Id).Concat(copiedEventLog.VisibleCaseAttributes.Select(item => item.Id)).Distinct();
                    var visibleEventAttributeIds = visibleEventAttributes.Select(item => item.Id).Concat(copiedEventLog.VisibleEventAttributes.Select(item => item.Id)).Distinct();    

                    var caseAttributes = visibleCaseAttributes.Concat(copiedEventLog.VisibleCaseAttributes);
                    var eventAttributes = visibleEventAttributes.Concat(copiedEventLog.VisibleEventAttributes);   

                    visibleCaseAttributes = new HashSet<AttributeType>(visibleCaseAttributeIds.Select(id => caseAttributes.First(item => item.Id == id)));
                    visibleEventAttributes = new HashSet<AttributeType>(visibleEventAttributeIds.Select(id => eventAttributes.First(item => item.Id == id)));             
                }
            });

            // With no children, visibleCases stays null and no events are copied into the new log
            // here.
            if (visibleCases != null) {
                // Events come from the incoming log, not the model log, for every case any child
                // kept.
                eventLog.CopyEventsInCases(visibleCases, newEventLog, false);
            }
            // With no children, both attribute sets are null when passed on.
            newEventLog.SetVisibleAttributes(visibleCaseAttributes, visibleEventAttributes);
        }
    }
}
