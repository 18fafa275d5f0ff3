using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// This is the interface of the Business Logic execution "sandbox"
    /// </summary>
    public interface ITagExecutionEngine
    {
        /// <summary>
        /// Gets the current tag execution scope. The current scope matches the most 
        /// recently opened scope which has not been explicitly closed.
        /// </summary>
        /// <value>The current scope.</value>
        IExecutionScope CurrentScope { get; }

        /// <summary>
        /// Gets the number of iterations until the execution of the current
        /// tag is automatically halted.
        /// </summary>
        /// <value>The iterations left.</value>
        int IterationsLeft { get; }

        /// <summary>
        /// Gets the tag parameters that tags can use for increased
        /// context sensitivity.
        /// </summary>
        /// <value>The parameters.</value>
        List<ParameterData> Parameters { get; }

        /// <summary>
        /// Executes a single tag. 
        /// </summary>
        /// <param name="tagToExecute">Tag to execute.</param>
        ITagResult ExecuteTag(ITag tagToExecute);
    }

}
