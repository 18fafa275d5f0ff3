/*
 * Describes a project's metadata as one tree of snapshots: its data tables, models, dashboards and
 * scripts, with each model holding its own attributes and filters.
 */
using System;
using System.ComponentModel;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;

internal record ProjectSnapshot
{
    public string Name { get; set; }
    /// <summary>
    /// DefaultValue only marks the serializer's default; Description itself still starts as null.
    /// </summary>
    [DefaultValue("")]
    public string Description { get; set; }
    public object Configuration { get; set; }
    public DataTableSnapshot[] DataTables { get; set; } = Array.Empty<DataTableSnapshot>();
    public ModelSnapshot[] Models { get; set; } = Array.Empty<ModelSnapshot>();
    public DashboardSnapshot[] Dashboards { get; set; } = Array.Empty<DashboardSnapshot>();
    public ScriptSnapshot[] Scripts { get; set; } = Array.Empty<ScriptSnapshot>();
}
