/*
 * Combines child filter rules so that only what passes every child remains. Evaluate lets all
 * children write their hidden ids into one shared empty copy of the context, then merges those
 * hidden sets into the caller's context. Process chains the children, each reading the previous
 * child's output. It then keeps the incoming log's cases that are also in the last output, plus
 * only the attributes every child leaves visible. With no children, Evaluate changes nothing.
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
    /// FilterRule for intersecting result of two or more filter expressions.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class IntersectionExpression : FilterRule
    {
        /// <summary>
        /// Tags the base FilterRule with the IntersectionExpression object type; all other
        /// arguments go to the base as given.
        /// </summary>
        public IntersectionExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType) : base((int)ObjectTypeEnum.IntersectionExpression, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }

        protected IntersectionExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId) : base(core, copyFrom, parentId, copyId)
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
            // The copy is built through the protected constructor, so the base does the copying
            // and the result stays an IntersectionExpression.
            return new IntersectionExpression(core, this, parentId, copyId);
        }

        public override Service.Client.ServiceReference.FilterRule ToServiceObject()
        {
            var res = new Service.Client.ServiceReference.IntersectionExpression();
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
                // One copy is shared by all children, so hidden ids accumulate. For example,
                // children hiding cases {1,2} and {2,3} leave {1,2,3} hidden, which is the
                // intersection of what each child shows.
                var cacheCopy = context.CreateEmptyContextCopy();

                foreach (var childRule in Children)
                {
                    cacheCopy.Evaluate(childRule);
                }

                // Merging only adds, so anything the context already hid stays hidden, in all five
                // categories.
                context.HiddenEventTypes.UnionWith(cacheCopy.HiddenEventTypes);
                context.HiddenCases.UnionWith(cacheCopy.HiddenCases);
                context.HiddenVariations.UnionWith(cacheCopy.HiddenVariations);
                context.HiddenCaseAttributes.UnionWith(cacheCopy.HiddenCaseAttributes);
                context.HiddenEventAttributes.UnionWith(cacheCopy.HiddenEventAttributes);
            }
        }

        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            // The first child reads the model log and each later child reads the previous child's
            // output, so the order of Children changes the intermediate logs.
            EventLog parentEventLog = eventLog.ModelEventLog;
            HashSet<AttributeType> visibleCaseAttributes = null;
            HashSet<AttributeType> visibleEventAttributes = null;

            Children?.Each(rule =>
            {
                // Every child writes into a fresh metadata copy of the incoming log that refers to
                // the same model log.
                var childEventLog = eventLog.CreateMetaDataCopy(eventLog.ViewId, eventLog.ModelEventLog);
                rule.Process(context, inMemoryCore, parentEventLog, childEventLog);            
                parentEventLog = childEventLog;

                // The first child seeds both sets, and later children narrow them by id. An
                // attribute survives only if every child leaves it visible. Matching on Id keeps
                // the first child's instances.
                if (visibleCaseAttributes == null || visibleEventAttributes == null) 
                {
                    visibleCaseAttributes = new HashSet<AttributeType>(childEventLog.VisibleCaseAttributes);
                    visibleEventAttributes = new HashSet<AttributeType>(childEventLog.VisibleEventAttributes);
                } 
                else
                {
                    var visibleCaseAttributeIds = new HashSet<long>(childEventLog.VisibleCaseAttributes.Select(item => item.Id));
                    var visibleEventAttributeIds = new HashSet<long>(childEventLog.VisibleEventAttributes.Select(item => item.Id));
                    visibleCaseAttributes = new HashSet<AttributeType>(visibleCaseAttributes.Where(item => visibleCaseAttributeIds.Contains(item.Id)));
                    visibleEventAttributes = new HashSet<AttributeType>(visibleEventAttributes.Where(item => visibleEventAttributeIds.Contains(item.Id)));
                }
            });

            // Starts from the cases present in the incoming log. If at least one child ran,
            // parentEventLog is no longer the model log, and the cases are cut down to those in
            // the last child's output.
            HashSet<long> visibleCases = new HashSet<long>();
            eventLog.ExtractCaseIdsFromEvents(visibleCases);
            if (parentEventLog != eventLog.ModelEventLog)
            {           
                HashSet<long> childCases = new HashSet<long>();
                parentEventLog.ExtractCaseIdsFromEvents(childCases);
                visibleCases.IntersectWith(childCases);
            }

            // Events for the chosen cases are copied from the full model log, with the context's
            // hidden event types passed along, so the result is rebuilt rather than taken from the
            // last child.
            eventLog.ModelEventLog.CopyEventsInCases(visibleCases, newEventLog, false, context.HiddenEventTypes);
            // With no children, both attribute sets are still null when they are handed over here.
            newEventLog.SetVisibleAttributes(visibleCaseAttributes, visibleEventAttributes);
        }
    }
}
