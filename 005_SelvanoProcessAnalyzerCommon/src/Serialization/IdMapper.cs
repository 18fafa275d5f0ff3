/*
 * Translates ids from a source model into the ids of matching objects in a target model, keeping
 * one map per object kind. Event type, case and attribute maps are built by matching names. The
 * variation map is derived from the case map, so it must be built after it. View, filter rule and
 * user maps are filled one pair at a time. Lookups return null for an id with no mapping, or the
 * source id itself when the mapper was created with mapNullsToSource. A map that was never
 * initialized behaves like an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Serialization
{
    /// <summary>
    /// Mapper for targeting ids that depend on the target. 
    /// </summary>
    public class IdMapper
    {
        public ModelViewId TargetModelViewId { get; set; }
        public long SourceModelId { get; set; }

        public bool ApplyIdMappingForDataObjects = true;
        /// <summary>
        /// Mapper for target event type ids that depend on event types. 
        /// </summary>
        IDictionary<long, long> eventTypes;

        /// <summary>
        /// Mapper for target case ids that depend on cases. 
        /// </summary>
        IDictionary<long, long> cases;

        /// <summary>
        /// Mapper for target variation ids that depend on variations. 
        /// </summary>
        IDictionary<long, long> variations;

        /// <summary>
        /// Event attributes
        /// </summary>
        IDictionary<long, long> eventAttributes;

        /// <summary>
        /// Case attributes
        /// </summary>
        IDictionary<long, long> caseAttributes;

        /// <summary>
        /// Mapper for target view ids that depend on views. 
        /// </summary>
        IDictionary<long, long> views;

        /// <summary>
        /// Mapper for target view filter rule ids that depend on view filter rules. 
        /// </summary>
        IDictionary<long, long> viewFilterRules;

        /// <summary>
        /// Mapper for target user ids that depend on users. 
        /// </summary>
        IDictionary<int, int> users;

        /// <summary>
        /// When true, a lookup that finds no mapping returns the source id unchanged instead of
        /// null. View and filter rule ids that are null or 0 still return null.
        /// </summary>
        bool mapNullsToSource = false;

        public IdMapper(bool mapNullsToSource = false)
        {
            this.mapNullsToSource = mapNullsToSource;
        }

        #region getters for target id
        public long? GetTargetEventType(long sourceId)
        {
            long result;
            // An uninitialized map and a missing key are handled the same way, and every getter
            // below follows this pattern.
            if (eventTypes == null || !eventTypes.TryGetValue(sourceId, out result))
                return mapNullsToSource ? sourceId : new long?();
            return result;
        }

        public long? GetTargetCase(long sourceId)
        {
            long result;
            if (cases == null || !cases.TryGetValue(sourceId, out result))
                return mapNullsToSource ? sourceId : new long?();
            return result;
        }

        public long? GetTargetVariation(long sourceId)
        {
            long result;
            if (variations == null || !variations.TryGetValue(sourceId, out result))
                return mapNullsToSource ? sourceId : new long?();
            return result;
        }

        public long? GetTargetEventAttributes(long sourceId)
        {
            long result;
            if (eventAttributes == null || !eventAttributes.TryGetValue(sourceId, out result))
                return mapNullsToSource ? sourceId : new long?();
            return result;
        }

        public long? GetTargetCaseAttributes(long sourceId)
        {
            long result;
            if (caseAttributes == null || !caseAttributes.TryGetValue(sourceId, out result))
                return mapNullsToSource ? sourceId : new long?();
            return result;
        }

        public long? GetTargetView(long? sourceId)
        {
            long result;
            // Both null and 0 mean there is no view, so the result is null even when
            // mapNullsToSource is set.
            if (!sourceId.HasValue || sourceId.Value == 0)
                return null;
            if (views == null || !views.TryGetValue(sourceId.Value, out result))
                return mapNullsToSource ? sourceId : new long?();
            return result;
        }

        public long? GetTargetFilterRule(long? sourceId)
        {
            long result;
            if (!sourceId.HasValue || sourceId.Value == 0)
                return null;
            if (viewFilterRules == null || !viewFilterRules.TryGetValue(sourceId.Value, out result))
                return mapNullsToSource ? sourceId : new long?();
            return result;
        }

        public int? GetTargetUser(int sourceId)
        {
            int result;
            if (users == null || !users.TryGetValue(sourceId, out result))
                return mapNullsToSource ? sourceId : new int?();
            return result;
        }

        #endregion
        /// <summary>
        /// Joins source id to name, then name to target id. A source entry whose name has no match
        /// in the target is left out. Two source ids that share a name map to the same target id.
        /// </summary>
        private IDictionary<long, long> CreateMap(Dictionary<long, string> sourceIdToName, IDictionary<string, long> nameToTargetId)
        {
            var dictionary = new Dictionary<long, long>();
            foreach (var pair in sourceIdToName)
            {
                long targetId;
                if (nameToTargetId.TryGetValue(pair.Value, out targetId))
                    dictionary[pair.Key] = targetId;
            }

            return dictionary;

        }
        /// <summary>
        /// Each Initialize call replaces the whole map rather than merging new entries into it.
        /// </summary>
        public void InitializeEventTypeMap(Dictionary<long, string> sourceIdToName, IDictionary<string, long> nameToTargetId)
        {
            eventTypes = CreateMap(sourceIdToName, nameToTargetId);
        }

        public void InitializeCaseMap(Dictionary<long, string> sourceIdToName, IDictionary<string, long> nameToTargetId)
        {
            cases = CreateMap(sourceIdToName, nameToTargetId);
        }

        public void InitializeEventAttributeMap(Dictionary<long, string> sourceIdToName, IDictionary<string, long> nameToTargetId)
        {
            eventAttributes = CreateMap(sourceIdToName, nameToTargetId);
        }

        public void InitializeCaseAttributeMap(Dictionary<long, string> sourceIdToName, IDictionary<string, long> nameToTargetId)
        {
            caseAttributes = CreateMap(sourceIdToName, nameToTargetId);
        }

        /// <summary>
        /// The case map must be initialized first, because each variation's source case is
        /// translated through GetTargetCase.
        /// </summary>
        public void InitializeVariationMap(Dictionary<long, long> variationSourceIdToCaseSourceIdMap, Func<IEnumerable<long>, IDictionary<long, long>> caseIdToVariationIdAction)
        {
            variations = new Dictionary<long, long>();
            // Builds source variation id to target case id and drops variations whose case has no
            // target. For example, variation 7 with source case 40, which maps to target case 900,
            // gives the pair 7 -> 900. With mapNullsToSource, an unmapped case passes through with
            // its source id.
            var sourceCaseIdToVariationId = variationSourceIdToCaseSourceIdMap.Select(item =>
            {
                var targetCases = GetTargetCase(item.Value);
                if (!targetCases.HasValue) return null;
                return new Tuple<long, long>(item.Key, targetCases.Value);
            }).Where(item => item != null).ToDictionary(key => key.Item1, item => item.Item2);

            // The callback receives the target case ids and returns target case id to target
            // variation id. In the example, a result containing 900 -> 12 sets variations[7] = 12.
            // A variation whose target case is missing from the result stays unmapped.
            var targetCaseIdToVariationId = caseIdToVariationIdAction.Invoke(sourceCaseIdToVariationId.Values);
            foreach (var pair in sourceCaseIdToVariationId)
            {
                long variationId;
                if (targetCaseIdToVariationId.TryGetValue(pair.Value, out variationId))
                    variations[pair.Key] = variationId;
            }

        }

        public void AddViewIdMapping(long sourceId, long targetId)
        {
            // View, filter rule and user maps are created on the first add. Adding the same source
            // id again overwrites the earlier target.
            if (views == null) views = new Dictionary<long, long>();
            views[sourceId] = targetId;
        }

        public void AddViewFilterRuleIdMapping(long sourceId, long targetId)
        {
            if (viewFilterRules == null) viewFilterRules = new Dictionary<long, long>();
            viewFilterRules[sourceId] = targetId;
        }

        /// <summary>
        /// Event attributes are checked before case attributes. With mapNullsToSource set, the
        /// event lookup always returns a value, so the case attribute map is never consulted.
        /// </summary>
        public long? GetTargetAttributes(long sourceId)
        {
            var eventAttributeId = GetTargetEventAttributes(sourceId);
            if (eventAttributeId.HasValue) return eventAttributeId;
            return GetTargetCaseAttributes(sourceId);
        }

        public void AddUserIdMapping(int sourceId, int targetId)
        {
            if (users == null) users = new Dictionary<int, int>();
            users[sourceId] = targetId;
        }
    }
}
