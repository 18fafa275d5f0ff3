namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Interface which describes a tag execution scope. Each instance of a scope is used
    /// to capture the execution state within a given code segment boundaries. Scopes are
    /// identified by their opener tags, so each scope
    /// would be tied to a specific opener.
    /// </summary>
    public interface IExecutionScope
    {

        /// <summary>
        /// Returns the scope within which this scope instance has been created
        /// </summary>
        /// <value>The parent scope of this scope</value>
        IExecutionScope Parent { get; }

        /// <summary>
        /// The tag which was the original opener for this scope.
        /// </summary>
        /// <value>The opener tag.</value>
        ITag ScopeOpenerTag { get; }

        /// <summary>
        /// Returns the value of the variable set with the given key.
        /// </summary>
        /// <value>The value of variable as a string.</value>
        /// <param name="key">The variable name to return.</param>
        string this[string key] { get; set; }

        /// <summary>
        /// Opens a new scope which is the sub-scope of this scope current scope instance.  
        /// </summary>
        /// <returns>The opened scope.</returns>
        /// <param name="scopeOpener">Scope opener.</param>
        IExecutionScope OpenScope(ITag scopeOpener);

    }

}
