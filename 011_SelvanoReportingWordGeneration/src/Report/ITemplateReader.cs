namespace Selvano.Reporting.Word.Generation.Report
{
    /// <summary>
    /// Interface for reading a document template file
    /// and performing actions using classes implementing
    /// <see cref="IDocumentWriter"/> and <see cref="ITagEvaluator"/>
    /// </summary>
    public interface ITemplateReader
    {
        /// <summary>
        /// Evaluates the template.
        /// </summary>
        /// <param name="templateFileName">Name of the template file.</param>
        /// <param name="documentWriter">The document writer.</param>
        /// <param name="tagEvaluator">The tag evaluator.</param>
        void EvaluateTemplate(string templateFileName, IDocumentWriter documentWriter, ITagEvaluator tagEvaluator);
    }

    /// <summary>
    /// Output formats a report can be saved or streamed as.
    /// </summary>
    public enum ReportFormat
    {
        Doc,
        Docx,
        Pdf
    }
}
