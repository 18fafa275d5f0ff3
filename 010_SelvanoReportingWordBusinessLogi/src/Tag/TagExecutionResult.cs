namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Result produced by a tag execution.
    /// </summary>
    public enum TagExecutionResult
    {
        /// <summary>
        /// Tag returned some value such as image or text.
        /// </summary>
        Value,

        /// <summary>
        /// Tag was a parameter tag replaced with the parameter value.
        /// </summary>
        Parameter,

        /// <summary>
        /// Tag opened a scope and we need to continue reading the execution at the next tag.
        /// </summary>
        ScopeOpen,

        /// <summary>
        /// Tag closed a scope that we were iterating.
        /// </summary>
        ScopeClose,

        /// <summary>
        /// Tag opened a new iteration in the scope we are currently iterating.
        /// </summary>
        NextIteration,

        /// <summary>
        /// Tag did not return any values and we want to remove it from the document entirely.
        /// </summary>
        EmptyResult,

        /// <summary>
        /// Execution failed during processing and we want to halt the execution to prevent further issues.
        /// </summary>
        Failed
    }
}
