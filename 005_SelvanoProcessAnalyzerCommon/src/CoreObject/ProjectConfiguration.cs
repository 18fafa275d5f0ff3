/*
 * Holds a project's connection string keys and its default database and schema location. Each
 * string property is omitted from JSON output while null, through DefaultValueHandling.Ignore.
 */
using Newtonsoft.Json;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    public class ProjectConfiguration
    {
        public class Keys
        {
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Snowflake { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string SqlServer { get; set; }
        }
        public class LocationInDataSource
        {
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Database { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Schema { get; set; }
        }

        /// <summary>
        /// Get-only and created up front, so callers fill in the existing Keys object instead of
        /// replacing it.
        /// </summary>
        public Keys ConnectionStringKeys { get; } = new Keys();

        /// <summary>
        /// A public field rather than a property, so unlike ConnectionStringKeys it can be
        /// replaced.
        /// </summary>
        public LocationInDataSource DefaultLocationInDataSource = new LocationInDataSource();

    }
}
