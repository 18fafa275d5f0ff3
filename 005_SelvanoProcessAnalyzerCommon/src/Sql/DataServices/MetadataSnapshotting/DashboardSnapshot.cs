/*
 * Carries dashboard data for snapshots: an entity paired with its content, and a plain record
 * whose Description is marked with an empty-string DefaultValue for serializers that honor it.
 */
using System.ComponentModel;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;

internal sealed class ExtractedDashboard
{
    public Entities.DbDashboard Dashboard { get; set; }

    public object? Content { get; set; }
}

internal record DashboardSnapshot
{
    public string Name { get; set; }

    [DefaultValue("")]
    public string Description { get; set; }

    public string Identifier { get; set; }

    public object? Content { get; set; }
}
