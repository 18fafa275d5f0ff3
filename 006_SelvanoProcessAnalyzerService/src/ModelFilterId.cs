using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service
{
    /// <summary>
    /// The model and filter an import created or filled, as api/importFile answers for preconfigured process views.
    /// </summary>
    public class ModelFilterId
    {
        public ModelFilterId(ModelViewId ids)
        {
            ProjectId = ids.ProjectId;
            ModelId = ids.ModelId;
            FilterId = ids.ViewId;
        }

        public long? ProjectId { get; set; }

        public long? ModelId { get; set; }

        public long? FilterId { get; set; }
    }
}
