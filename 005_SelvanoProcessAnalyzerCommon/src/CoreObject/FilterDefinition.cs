/*
 * Describes a saved filter for one model, set only at initialization: its name, selection rules,
 * optional description, and a publish mode that defaults to published and hidden.
 */
using Selvano.Utils.Calc;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    public class FilterDefinition
    {
        public long ModelId { get; init; }
        public string Name { get; init; }
        public SelectionConfiguration Rules { get; init; }
        public string? Description { get; init; } = null;
        public Selvano.Utils.PublishMode PublishMode { get; init; } = Selvano.Utils.PublishMode.PublishedAndHidden;
    }
}
