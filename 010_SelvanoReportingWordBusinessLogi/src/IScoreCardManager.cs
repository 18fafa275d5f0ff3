using System.Collections.Generic;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;

namespace Selvano.Reporting.Word.BusinessLogic
{
    /// <summary>
    /// High level interface for handling business logic calls Selvano scorecard module API.
    /// Concrete implementation should only do communication with Business Server via e.g. methods 
    /// defined in <see cref="ISelvanoDataProviderAdaptor"/>.
    /// </summary>
    public interface IScoreCardManager
    {
        /// <summary>
        /// Gets the score card models hierarchy.
        /// </summary>
        IEnumerable<ScoreCardModel> GetScoreCardModels();

        /// <summary>
        /// Gets the score card hierarchy.
        /// </summary>
        /// <param name="model">The model.</param>
        IEnumerable<ScoreCard> GetScoreCardHierarchy(ScoreCardModel model);

        /// <summary>
        /// Gets the score card hierarchy with score card IDs.
        /// </summary>
        /// <param name="modelId">The model id.</param>
        /// <returns>Collection of all scorecards in the model</returns>
		IEnumerable<ScoreCard> GetScoreCardHierarchy(string modelId);

        /// <summary>
        /// Gets the scorecard types.
        /// </summary>
        /// <param name="modelId">The model id.</param>
        /// <returns>Collection of  types</returns>

        IEnumerable<BaseObject> GetElementTypes(string modelId);

        /// <summary>
        /// Gets the score card element hierarchy.
        /// </summary>
        /// <param name="scoreCard">The score card.</param>
        /// <returns>Collection of score card elements</returns>
        IEnumerable<ScoreCardElement> GetScoreCardElementHierarchy(ScoreCard scoreCard);

        /// <summary>
        /// Gets the score card element hierarchy.
        /// </summary>
        /// <param name="elementId">The element id.</param>
        /// <param name="includeImmediateChildren">if set to <c>true</c> [include immediate children].</param>
        /// <returns>Score card element data by id</returns>
        ScoreCardElement GetScoreCardElement(string elementId, bool includeImmediateChildren);

        /// <summary>
        /// Gets the values.
        /// </summary>
        /// <param name="elementId">The element id.</param>
        /// <param name="series">The series.</param>
        /// <param name="periods">The periods.</param>
        /// <returns>Container for the execution values with a score card element</returns>
        ValueContainer GetValues(string elementId, IList<Series> series, IList<Period> periods);

        /// <summary>
        /// Gets the period levels.
        /// </summary>
        /// <param name="modelId">The model identifier.</param>
        /// <returns>Collection of period levels</returns>

        IEnumerable<PeriodLevel> GetPeriodLevels(string modelId);
    }
}
