/*
 * Pairs a model entity with its attributes and filters, and defines a filter record whose Rules
 * hold an optional SelectionConfiguration from the calc library.
 */
using Selvano.Utils.Calc;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;

internal sealed class ExtractedModel
{
    public Entities.DbModel Model { get; set; }

    public IReadOnlyList<Entities.DbModelAttribute> Attributes { get; set; } = Array.Empty<Entities.DbModelAttribute>();

    public IReadOnlyList<Entities.DbFilter> Filters { get; set; } = Array.Empty<Entities.DbFilter>();
}

internal record FilterSnapshot
{
    public string Name { get; set; }

    public string Description { get; set; }

    public string PublishMode { get; set; }

    public SelectionConfiguration? Rules { get; set; }
}
