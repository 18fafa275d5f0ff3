using System.Collections.Generic;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;

namespace Selvano.Reporting.Word.BusinessLogic
{
    /// <summary>
    /// Handles Selvano API calls about process guide elements
    /// </summary>
    public interface IProcessGuideManager
    {
        /// <summary>
        /// Gets the hierarchy of process guide models.
        /// </summary>
        GenericFolder<ProcessGuideModel> GetModelsHierarchy();

        /// <summary>
        /// Gets the hierarchy names of a given process guide.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <returns>Collection of hierarchy names</returns>
        IEnumerable<string> GetProcessGuideHierarchyNames(ProcessGuideModel model);

        /// <summary>
        /// Gets the hierarchy members of a given process guide and hierarchy by internal model and hierarchy ids.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="hierarchyName">The hierarchy name.</param>
        /// <returns>Collection of process levels belonging to the hierarchy model</returns>
        IEnumerable<ProcessLevel> GetHierarchyElements(ProcessGuideModel model, string hierarchyName);

        /// <summary>
        /// Gets the hierarchy elements with IDs.
        /// </summary>
        /// <param name="modelId">The model identifier.</param>
        /// <param name="hierarchyName">The hierarchy name.</param>
        /// <returns>Collection of process levels belonging to the hierarchy model</returns>
        IEnumerable<ProcessLevel> GetHierarchyElements(string modelId, string hierarchyName);

        /// <summary>
        /// Gets the hierarchy level items.
        /// </summary>
        /// <param name="processLevel">The process level.</param>
        /// <returns>Collection of process level elements belonging to the process level</returns>

        IEnumerable<ProcessLevelElement> GetHierarchyLevelItems(ProcessLevel processLevel);

        /// <summary>
        /// Gets all types in a model
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="modelId">The model identifier.</param>
        /// <returns>Collection of base objects</returns>

        IEnumerable<BaseObject> GetElementTypes(string type, string modelId);
    }
}
