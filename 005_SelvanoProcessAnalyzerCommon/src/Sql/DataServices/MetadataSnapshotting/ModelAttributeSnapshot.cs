/*
 * Describes one model attribute for a snapshot by type, name, description and optional content;
 * Description carries an empty-string DefaultValue.
 */
using System.ComponentModel;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;

internal record ModelAttributeSnapshot
{
    public string Type { get; set; }

    public string Name { get; set; }

    [DefaultValue("")]
    public string Description { get; set; }

    public object? Content { get; set; }
}
