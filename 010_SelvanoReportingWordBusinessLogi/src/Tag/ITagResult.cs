using System.Drawing;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Result of a Selvano Reporting tag execution.
    /// </summary>
    public interface ITagResult
    {
        /// <summary>
        /// Gets the result of the tag execution.
        /// </summary>
        TagExecutionResult ExecutionResult { get; }

        /// <summary>
        /// Gets the type of result.
        /// </summary>
        TagResultValueType ResultType { get; }

        /// <summary>
        /// Gets the result as text.
        /// </summary>
        string ResultText { get; }

        /// <summary>
        /// Gets the result as image.
        /// </summary>
        Image ResultImage { get; }

        /// <summary>
        /// Gets the result as tabular data.
        /// </summary>
        ITableData ResultTableData { get; }

        /// <summary>
        /// Gets the result as parameter data.
        /// </summary>
        ParameterData ResultParameter { get; }
    }
}
