using Selvano.Reporting.Word.BusinessLogic.Tag;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

namespace Selvano.Reporting.Word.Generation.Report
{
    /// <summary>
    /// Interface for evaluating SELVANO tags that are placed
    /// in the source document
    /// </summary>
    public interface ITagEvaluator
    {
        /// <value>
        /// The tag execution engine.
        /// </value>
        ITagExecutionEngine TagExecutionEngine { get; }

        /// <summary>
        /// Evaluates the specified current item.
        /// </summary>
        /// <param name="currentItem">The current item.</param>
        /// <param name="tagInfo">The tag info.</param>
        /// <returns>Tag result as an <see cref="ITagResult"/></returns>
        ITagResult Evaluate(IParagraphItem currentItem, out DocumentTagInfo tagInfo);

        /// <summary>
        /// Tries to get selvano tag.
        /// </summary>
        /// <param name="startItem">The start item.</param>
        /// <param name="tagInfo">The tag info.</param>
        /// <returns>True if a SELVANO tag is found</returns>
        bool TryGetSelvanoTag(IParagraphItem startItem, out DocumentTagInfo tagInfo);
    }
}
