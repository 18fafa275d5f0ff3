using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Text;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Configuration for building database cache tables for OCEL event logs.
    /// Extends SelectionConfiguration with cache table type and debug string generation.
    /// </summary>
    public class CacheTableConfiguration : SelectionConfiguration
    {
        /// <summary>
        /// Type of cache table to build.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public CacheTableType? CacheTableType;

        /// <summary>
        /// Generates a debug string identifier for cache naming and logging.
        /// Includes cache table type, OCF and CFF item counts, and perspective indicators.
        /// </summary>
        [JsonIgnore]
        public string DebugType
        {
            get
            {
                // The prefix is "CC" only when the type is null or CaseData and the perspective
                // has event types; a null perspective or null event types always gives "OC".
                StringBuilder sb = new StringBuilder((CacheTableType != null && CacheTableType != Calc.CacheTableType.CaseData) || Perspective?.EventTypes == null ? "OC" : "CC");

                if (this.CacheTableType != null)
                    sb.Append($"-CT:{this.CacheTableType.Value:G}");
                else
                    sb.Append("-Events");
                // Null and empty lists are treated alike and add nothing.
                if (this.OcelItems?.Count > 0)
                    sb.Append($"-OCF:{this.OcelItems.Count}");
                if (this.Items?.Count > 0)
                    sb.Append($"-CCF:{this.Items.Count}");
                if (this.Perspective != null)
                {
                    // The cast to object lets both branches share one type, so a null depth prints
                    // "null" instead of an empty string.
                    sb.Append($"-RD:{(Perspective?.RecursionDepth == null ? "null" : (object)Perspective.RecursionDepth)}");
                    // Prints the event type count, not the types, so two perspectives with
                    // different types but equal counts give the same key.
                    sb.Append($"-ET:{(Perspective?.EventTypes == null ? "null" : (object)Perspective.EventTypes.Count)}");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Creates a CacheTableConfiguration from an existing SelectionConfiguration.
        /// Preserves filter items, OCEL items, perspective, and cache type.
        /// </summary>
        /// <param name="filter">Source configuration to copy from</param>
        /// <returns>New CacheTableConfiguration instance</returns>
        public static CacheTableConfiguration Create(SelectionConfiguration filter)
        {
            // Lists are shared by reference with the source, so later changes to the source's
            // items show up here too.
            return new CacheTableConfiguration()
            {
                Items = filter.Items,
                OcelItems = filter.OcelItems,
                Perspective = filter.Perspective,
                CacheTableType = (filter as CacheTableConfiguration)?.CacheTableType
            };
        }

        /// <summary>
        /// Creates a configuration for helper cache tables with the given OCEL filter rules
        /// and a default perspective.
        /// </summary>
        /// <param name="cacheTableType">Type of helper cache table to build</param>
        /// <param name="ocelFilterRules">OCEL filter rules to apply during table build</param>
        /// <returns>Configuration for helper cache table</returns>
        public static CacheTableConfiguration CreateForHelperCacheTable(CacheTableType cacheTableType, List<OcelFilterRule> ocelFilterRules)
        {

            // Items is left unset, so the key never has a CCF part and the perspective always adds
            // RD and ET parts.
            return new CacheTableConfiguration()
            {
                Perspective = new OcelPerspective(),
                OcelItems = ocelFilterRules,
                CacheTableType = cacheTableType
            };
        }
    }
}
