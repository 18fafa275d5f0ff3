/*
 * Wraps project snapshots for restore and reports restored project IDs; both arrays start empty
 * rather than null.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;

internal record MetadataSnapshot
{
    public ProjectSnapshot[] Projects { get; set; } = Array.Empty<ProjectSnapshot>();
}

internal record MetadataRestoreReport
{
    public long[] ProjectIds { get; set; } = Array.Empty<long>();
}
