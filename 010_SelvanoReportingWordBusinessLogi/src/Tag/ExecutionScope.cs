using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Implements <see cref="IExecutionScope"/>.
    /// </summary>
    public class ExecutionScope : IExecutionScope
    {
        /// <summary>
        /// Each scope holds only its own variables; reading a key goes up the parent chain.
        /// </summary>
        private readonly IDictionary<string, string> scopeVariables;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutionScope" /> class.
        /// </summary>
        public ExecutionScope()
        {
            scopeVariables = new Dictionary<string, string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutionScope" /> class with given parent scope reference and scope opener tag.
        /// </summary>
        /// <param name="parent">The parent scope instance.</param>
        /// <param name="scopeOpener">The scope opener tag.</param>
        internal ExecutionScope(IExecutionScope parent, ITag scopeOpener)
            : this()
        {
            Parent = parent;
            ScopeOpenerTag = scopeOpener;
        }

        /// <summary>
        /// Gets the parent scope.
        /// </summary>
        public IExecutionScope Parent { get; private set; }

        /// <summary>
        /// Gets the scope opener or <code>null</code> if current scope is the root one.
        /// </summary>
        public ITag ScopeOpenerTag { get; private set; }

        /// <summary>
        /// Gets or sets a scope variable value.
        /// </summary>
        /// <param name="key">Variable key.</param>
        /// <returns>Variable value.</returns>
        public string this[string key]
        {
            get
            {
                // A key not found in this scope or any parent gives an empty string, never null.
                string value = string.Empty;
                if (scopeVariables.ContainsKey(key))
                {
                    value = scopeVariables[key];
                }
                else if (Parent != null)
                {
                    value = Parent[key];
                }

                return value;
            }

            set
            {
                // Setting a key always writes to this scope and hides a parent value with the same
                // name without changing it.
                scopeVariables[key] = value;
            }
        }

        /// <summary>
        /// Opens a new scope object.
        /// </summary>
        /// <param name="scopeOpener">The scope opener tag.</param>
        /// <returns>A new scope instance.</returns>
        public IExecutionScope OpenScope(ITag scopeOpener)
        {
            return new ExecutionScope(this, scopeOpener);
        }
    }
}
