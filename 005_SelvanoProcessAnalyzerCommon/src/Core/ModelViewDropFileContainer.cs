using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// The models (with their views and reports) that <see cref="CoreInterface.GetModelViewFromDatabase"/> read for the requested ids.
    /// </summary>
    public class ModelViewDropFileContainer
    {
        public ModelViewId Ids { get; set; }

        public List<Model> Models { get; set; } = new List<Model>();
    }

    public static class DropFileContainer
    {
        public static ModelViewDropFileContainer GetDropFileContainer(ModelViewId ids, bool raw, GetModel getModel, List<long> reportIds, IDictionary<long, Model> models, SqlCore core)
            => new ModelViewDropFileContainer { Ids = ids, Models = models.Values.ToList() };
    }
}
