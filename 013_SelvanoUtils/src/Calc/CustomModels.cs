using System.Collections.Generic;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Linq;
using System.Text;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// A direct follows graph -item, which is presented in a process map for example.
    /// TransferRate on the main process map is limited to 1-x items to fit in a screen, but the detail views may allow more.
    /// </summary>
    public class FlowItem
    {
        /// <summary>
        /// Label of the from-node.
        /// </summary>
        [JsonProperty("From", DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string From;
        /// <summary>
        /// Label of the to-node.
        /// </summary>
        [JsonProperty("To", DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include)]
        public string To;
        /// <summary>
        /// Occurrences of this flow.
        /// </summary>
        public int? Occurrence;
    }
    /// <summary>
    /// Case-centric perspective parameters for filtering OCEL logs while retaining OCEL reachability rules.
    /// </summary>
    public class CaseCentricItemForOcel : SelectionItem, IOcelPerspective
    {
        /// <summary>
        /// ObjectType for the case perspective.
        /// </summary>
        public string ObjectType { get; set; }
        /// <summary>
        /// Event types allowed when traversing the case perspective.
        /// </summary>
        public List<string> EventTypes { get; set; }
        /// <summary>
        /// Maximum recursion step count.
        /// </summary>
        public int? RecursionDepth { get; set; }
        /// <summary>
        /// Optional object type filter for the traversed master data objects.
        /// </summary>
        public List<string> MasterDataObjectTypes { get; set; }
        /// <summary>
        /// Optional object type filter for the traversed event source objects.
        /// </summary>
        public List<string> EventSourceObjectTypes { get; set; }
        /// <summary>
        /// How the chain selection is applied after case-centric matches were found.
        /// KeepPerspectiveOnly uses the matched case objects as the output case-perspective, IncludeEvents keeps those cases and traversed related entities, ExcludeEvents opposite, Include/Exclude Cases function as selections how the cases should get included/excluded from the log.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public OcelFilterRule.FilterTargetType? FilterTarget;
        /// <summary>
        /// Optional root attribute name for SQL-rooted queries, defaults to Id when empty.
        /// </summary>
        public string Root { get; set; }
        /// <summary>
        /// Nested expression tree for chain constraints.
        /// </summary>
        public List<SelectionExpression> Expressions { get; set; }
        /// <summary>
        /// Ordered variable name to expression definitions collected during expression preparation and evaluation.
        /// </summary>
        public Dictionary<string, string> Variables { get; set; }
    }
    /// <summary>
    /// An operation to be ran in CreateFilteredCopyData or NodeSelection.
    /// This is done to clarify and unify those two functions which are pretty similar.
    /// </summary>
    public class SelectionOperation
    {
        /// <summary>
        /// Types of the options that can be given to filtering an OCPA-file
        /// </summary>
        public enum ConfigurationExpressionType
        {
            /// <summary>
            /// Removes all entities that do not produce an event belonging to a type in the item type list. Eg. produces event Approval, when item consists of Approval.
            /// </summary>
            IncludeEventTypes,
            /// <summary>
            /// Removes all entities that produce an event belonging to a type in the item type list. Eg. produces event Approval, when item consists of Approval.
            /// </summary>
            ExcludeEventTypes,

            /// <summary>
            /// Removes all entities that do not produce an event belonging to an item type/case. Both direct items and items from helper tables can belong here. Includes only the entities that produce the specified events in include from the whole log and their other related events. 
            /// </summary>
            IncludeCases,
            /// <summary>
            /// Removes all entities that produce an event belonging to an item type/case. Both direct items and items from helper tables can belong here. Excludes entities that produce the specified events in include from the whole log and their other related events.
            /// </summary>
            ExcludeCases,
            /// <summary>
            /// Removes all items that are not in the item type list/case. Both direct items and items from helper tables can belong here.
            /// </summary>
            IncludeEvents,
            /// <summary>
            /// Removes all items that are in the item item type list/case. Both direct items and items from helper tables can belong here.
            /// </summary>
            ExcludeEvents,

            /// <summary>
            /// Union: the combination of two or more items, forming a single item consisting of all values contained in each original item.
            /// </summary>
            Union,
            /// <summary>
            /// Intersection: the intersection of two or more items, consisting of all distinct values which appear in all original items.
            /// </summary>
            Intersection,
            /// <summary>
            /// Clear filters: removes all filters from that level.
            /// </summary>
            ClearFilters,
            /// <summary>
            /// Negate the selection from current level.
            /// </summary>
            Negate,
            /// <summary>
            /// Removes all events and entities for cases not included in the graph and for events that are events but should be cases.
            /// </summary>
            IncludeCaseAttributes,
            /// <summary>
            /// Removes all events and entities for cases included in the graph and for events that are events but should be cases.
            /// </summary>
            ExcludeCaseAttributes,
            /// <summary>
            /// Removes all events for events not included in the graph.
            /// </summary>
            IncludeEventAttributes,
            /// <summary>
            /// Removes all events for events included in the graph.
            /// </summary>
            ExcludeEventAttributes
        }
        /// <summary>
        /// Type of operation.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("Type", DefaultValueHandling = DefaultValueHandling.Include)]
        public ConfigurationExpressionType Type;
        /// <summary>
        /// List of configurations to be applied here.
        /// </summary>
        public List<SelectionItem> Items;
        /// <summary>
        /// List of child configurations.
        /// </summary>
        public List<SelectionConfiguration> ChildItems;
        /// <summary>
        /// Attributes of the configurations of this level.
        /// </summary>
        public List<string> Attributes;
        /// <summary>
        /// The type the target entity of this selecton operation has. Can be EventType or CaseId
        /// </summary>
        public FilterTargetObjectType? TargetObjectType;
        /// <summary>
        /// Disabled configuration will be skipped before applying.
        /// </summary>
        public bool Disabled;
        /// <summary>
        /// Transforms the selection operation into a type that the function for creating view filters can use.
        /// </summary>
        [JsonIgnore]
        public ViewFilterType? AsViewFilterType => Type switch
        {
            ConfigurationExpressionType.IncludeEventTypes => ViewFilterType.IncludeOnlySelectedEventTypes,
            ConfigurationExpressionType.ExcludeEventTypes => ViewFilterType.ExcludeSelectedEventTypes,

            ConfigurationExpressionType.IncludeCases => ViewFilterType.IncludeOnlySelectedCases,
            ConfigurationExpressionType.ExcludeCases => ViewFilterType.ExcludeSelectedCases,

            ConfigurationExpressionType.IncludeEvents => ViewFilterType.IncludeOnlySelectedEvents,
            ConfigurationExpressionType.ExcludeEvents => ViewFilterType.ExcludeSelectedEvents,

            ConfigurationExpressionType.IncludeCaseAttributes => ViewFilterType.IncludeOnlySelectedCaseAttributes,
            ConfigurationExpressionType.ExcludeCaseAttributes => ViewFilterType.ExcludeSelectedCaseAttributes,


            ConfigurationExpressionType.IncludeEventAttributes => ViewFilterType.IncludeOnlySelectedEventAttributes,
            ConfigurationExpressionType.ExcludeEventAttributes => ViewFilterType.ExcludeSelectedEventAttributes,

            _ => throw UnsupportedOperation.Make($"Unable to convert {Type} into view filter type.", "Unsupported operation.", ExceptionCodes.None, null),
        };
        /// <summary>
        /// Granularity of the entities this selection operation targets.
        /// </summary>
        [JsonIgnore]
        public SelectionGranularity Granularity => Type switch
        {
            ConfigurationExpressionType.IncludeCases or ConfigurationExpressionType.ExcludeCases => SelectionGranularity.Case,
            ConfigurationExpressionType.IncludeEventTypes or ConfigurationExpressionType.ExcludeEventTypes => SelectionGranularity.EventType,
            ConfigurationExpressionType.IncludeEvents or ConfigurationExpressionType.ExcludeEvents => SelectionGranularity.Event,
            _ => SelectionGranularity.NotSortable
        };
        /// <summary>
        /// Types of filter targets.
        /// </summary>
        public enum FilterTargetObjectType { EventType, Case }
    }
    /// <summary>
    /// Object centric mining specific for data perspective and recursion depth
    /// </summary>
    public class OcelPerspective : IOcelPerspective
    {
        /// <summary>
        /// Type of the object to operate on.
        /// </summary>
        public string ObjectType { get; set; }
        /// <summary>
        /// Filter event types when recursing log via objects
        /// </summary>
        public List<string> EventTypes { get; set; }
        /// <summary>
        /// Max recursion count
        /// </summary>
        public int? RecursionDepth { get; set; }

        /// <summary>
        /// Filter object types when recursing log via master data objects at the perphery
        /// </summary>
        public List<string> MasterDataObjectTypes { get; set; }
        /// <summary>
        /// Filter object types when recursing log via event source objects at the perphery
        /// </summary>
        public List<string> EventSourceObjectTypes { get; set; }

        /// <summary>
        /// Makes a copy of the perspective.
        /// </summary>
        public OcelPerspective MakeCopy()
        {
            // Each list is rebuilt with ToList, so adding to or removing from the copy's
            // EventTypes, MasterDataObjectTypes or EventSourceObjectTypes leaves the source
            // perspective unchanged. The list elements are strings, so a copied list shares
            // nothing that can change. A null list stays null instead of turning into an empty
            // list, because null and empty can mean different things to the filtering code. For
            // example, DebugType writes "ET:null" for a null EventTypes list but "ET:0" for an
            // empty one, and it picks "OC" or "CC" by checking EventTypes for null. ObjectType and
            // RecursionDepth are a string and a nullable int, so plain assignment already gives
            // the copy its own values.
            return new OcelPerspective
            {
                ObjectType = ObjectType,
                EventTypes = EventTypes == null ? null : EventTypes.ToList(),
                RecursionDepth = RecursionDepth,
                MasterDataObjectTypes = MasterDataObjectTypes == null ? null : MasterDataObjectTypes.ToList(),
                EventSourceObjectTypes = EventSourceObjectTypes == null ? null : EventSourceObjectTypes.ToList(),
            };
        }
    }



    /// <summary>
    /// Selection configuration. If a field is null when running an operation, the corresponding configuration or restriction should be ignored/considered empty.
    /// </summary>
    public class SelectionConfiguration
    {
        public static SelectionConfiguration Parse(string jsonString) => JsonConvert.DeserializeObject<SelectionConfiguration>(jsonString);

        public string ToJsonString() => JsonConvert.SerializeObject(this);

        /// <summary>
        /// Sets a raw ocel perspective and control parameter for filtering. For backwards compatibility
        /// </summary>
        public OcelPerspective Perspective;
        /// <summary>
        /// List of operations collected from the filters, which are to be ran in order in the selection.
        /// </summary>
        public List<SelectionOperation> Items;

        /// <summary>
        /// Regular OCEL filter rules stored as typed frontend filter payloads.
        /// </summary>
        public List<OcelFilterRule> OcelItems;

        /// <summary>
        /// When creating new tables, this selection config can be given to produce a separate helper table which will be logically associated with the main dataset entries.
        /// This makes it possible to run filters over the case - event - data -model on multiple pivot levels at the same time, and produce more operations which would otherwise not be possible.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public CacheTableType? CacheTableType;

        /// <summary>
        /// Determines if this selection config only contains case data filtrations.
        /// </summary>
        [JsonIgnore]
        public bool HasOnlyCaseFilters => Items?.All(operation =>
        {
            // Only include/exclude cases-type operations
            if (operation.Type is SelectionOperation.ConfigurationExpressionType.IncludeCases or SelectionOperation.ConfigurationExpressionType.ExcludeCases)
            {
                // All items do not have event filters in configuration files, meaning these can be converted all to case filters.
                return operation.Items?.All(item => item.SourceData?.Events?.Expression == null
                    && item.Type is SelectionItem.ConfigurationSelectionType.Case or SelectionItem.ConfigurationSelectionType.CaseAttributeValue) == true;
            }
            else return false;
        }) == true;

        /// <summary>
        /// Used to produce predicatable hash keys for unease accessed data.
        /// </summary>
        [JsonIgnore]
        public string DebugType => new StringBuilder((CacheTableType is not null and not Selvano.Utils.Calc.CacheTableType.CaseData) || Perspective?.EventTypes == null ? "OC" : "CC") // Object centrig instead of perspective for helper tables.
            .Append(CacheTableType != null ? $"-CT:{this.CacheTableType.Value.ToString("G")}" : "-Events")
            .Append(OcelItems?.Count > 0 ? $"-OCF:{OcelItems.Count}" : string.Empty)
            .Append(Items?.Count > 0 ? $"-CCF:{Items.Count}" : string.Empty)
            .Append(Perspective != null
                ? $"-RD:{(Perspective?.RecursionDepth == null ? "null" : Perspective.RecursionDepth)}-ET:{(Perspective == null || Perspective.EventTypes == null ? "null" : Perspective.EventTypes.Count)}"
                : string.Empty)
            .ToString();

        /// <summary>
        /// Makes a deep copy (serialized) from the object
        /// </summary>
        /// <returns></returns>
        public SelectionConfiguration MakeCopy()
        {
            // This copy goes through serialization, so it follows the Json attributes on these
            // types. Members marked JsonIgnore, such as DebugType, HasOnlyCaseFilters,
            // AsViewFilterType and Granularity, are computed properties and are rebuilt from the
            // copied data rather than carried over. Any state that the serializer does not write
            // out is lost in the copy, so a new field must be serializable to survive it.
            // FilterTarget and CacheTableType are written as enum names through
            // StringEnumConverter, so renaming an enum member changes the stored form. A copy of a
            // configuration that uses Perspective, Items, OcelItems or CacheTableType gets new
            // instances of all of them and shares no lists with the source. Because of this, a
            // caller can change the filters of the copy and then apply it without touching the
            // configuration it was copied from.
            return this.DeepCopy();
        }

        /// <summary>
        /// Creates a config for a helper cache table
        /// </summary>
        public static SelectionConfiguration CreateForHelperCacheTable(CacheTableType cacheTableType, List<OcelFilterRule> ocelFilterRules)
        {
            // The perspective is an empty object, not null, so DebugType still appends its
            // "-RD:null-ET:null" part. Because its EventTypes is null, the key also starts with
            // "OC" whatever the table type is. For example, a helper table of a type other than
            // CaseData with two OCEL rules gives a key of the form "OC-CT:<type
            // name>-OCF:2-RD:null-ET:null". The prefix would be "OC" even for CaseData, since
            // EventTypes is null in either case. The caller's list of rules is stored as it is,
            // not copied, so later changes the caller makes to that list show up in this
            // configuration, including in the OCF count of its debug key. Items is left null, so
            // HasOnlyCaseFilters is false for these configurations and the key has no CCF part.
            return new SelectionConfiguration
            {
                Perspective = new OcelPerspective(),
                OcelItems = ocelFilterRules,
                CacheTableType = cacheTableType
            };
        }
    }
}
