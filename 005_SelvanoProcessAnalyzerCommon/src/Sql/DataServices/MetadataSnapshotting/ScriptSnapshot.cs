/*
 * Holds a script's metadata and source code, along with its language, an optional McpPrimitiveType
 * string and an optional required product feature.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;

internal record ScriptSnapshot
{
    public enum BuiltInScriptRequiredProductFeatureType
    {
        Mea = 1
    }

    public string Name { get; set; }
    [DefaultValue("")]
    public string Description { get; set; }
    public object Configuration { get; set; }
    public string Code { get; set; }
    public string Language { get; set; }

    public string McpPrimitiveType { get; set; }

    /// <summary>
    /// The value is written as the enum name rather than its number, and it is left out of the JSON
    /// when null, which is the type's default.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public BuiltInScriptRequiredProductFeatureType? BuiltInScriptRequiredProductFeature { get; set; }
}
