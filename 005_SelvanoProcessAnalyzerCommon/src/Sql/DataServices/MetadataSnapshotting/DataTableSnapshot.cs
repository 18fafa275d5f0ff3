/*
 * Groups the project, user role, data tables, models, dashboards and scripts read from the
 * database, next to a plain record giving one data table's name, description and configuration.
 */
using System.ComponentModel;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;

internal sealed class ExtractedDbObjects
{
    public Entities.DbProject? Project { get; set; }

    public Entities.DbUserRole? UserRole { get; set; }

    /// <summary>
    /// The lists start as empty arrays, so a result with nothing extracted can be enumerated
    /// without null checks; Project and UserRole may stay null.
    /// </summary>
    public IReadOnlyList<Entities.DbIntegrationTable> DataTables { get; set; } = Array.Empty<Entities.DbIntegrationTable>();

    public IReadOnlyList<ExtractedModel> Models { get; set; } = Array.Empty<ExtractedModel>();

    public IReadOnlyList<ExtractedDashboard> Dashboards { get; set; } = Array.Empty<ExtractedDashboard>();

    public IReadOnlyList<Entities.DbScript> Scripts { get; set; } = Array.Empty<Entities.DbScript>();
}

internal record DataTableSnapshot
{
    public string Name { get; set; }

    [DefaultValue("")]
    public string Description { get; set; }

    public object? Configuration { get; set; }
}
