/*
 * Holds a model's metadata as plain data: its name, description, free-form configuration, and
 * nested attribute and filter snapshots.
 */
using System;
using System.ComponentModel;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;

internal record ModelSnapshot
{
    public string Name { get; set; }
    [DefaultValue("")]
    public string Description { get; set; }
    public object Configuration { get; set; }
    /// <summary>
    /// Collections start as empty arrays, not null.
    /// </summary>
    public ModelAttributeSnapshot[] Attributes { get; set; } = Array.Empty<ModelAttributeSnapshot>();
    public FilterSnapshot[] Filters { get; set; } = Array.Empty<FilterSnapshot>();
}
