// Stand-in for Ninject 1.x request parameters: With.Parameters.ContextVariable(name, value).
using System.Collections.Generic;

namespace Ninject.Core.Parameters
{
    /// <summary>
    /// Parameters passed with a request to the kernel.
    /// </summary>
    public interface IParameterCollection
    {
        IDictionary<string, object> ContextVariables { get; }
    }

    /// <summary>
    /// Entry point of the parameter syntax.
    /// </summary>
    public static class With
    {
        public static ParameterCollection Parameters
        {
            get { return new ParameterCollection(); }
        }
    }

    /// <summary>
    /// The parameters of one request.
    /// </summary>
    public class ParameterCollection : IParameterCollection
    {
        private readonly Dictionary<string, object> contextVariables = new Dictionary<string, object>();

        public IDictionary<string, object> ContextVariables
        {
            get { return contextVariables; }
        }

        public ParameterCollection ContextVariable(string name, object value)
        {
            contextVariables[name] = value;
            return this;
        }
    }
}
