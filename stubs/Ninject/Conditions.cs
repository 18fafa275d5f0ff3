// Stand-in for Ninject 1.x conditions: When.Context.Variable(name).EqualTo(value).
using Ninject.Core;

namespace Ninject.Conditions
{
    /// <summary>
    /// Tells whether a conditional binding applies to a request.
    /// </summary>
    public interface ICondition
    {
        bool Matches(IContext context);
    }

    /// <summary>
    /// Entry point of the condition syntax.
    /// </summary>
    public static class When
    {
        public static ContextConditions Context
        {
            get { return new ContextConditions(); }
        }
    }

    /// <summary>
    /// Conditions on the request's context.
    /// </summary>
    public class ContextConditions
    {
        public VariableCondition Variable(string name)
        {
            return new VariableCondition(name);
        }
    }

    /// <summary>
    /// Conditions on one context variable.
    /// </summary>
    public class VariableCondition
    {
        private readonly string name;

        public VariableCondition(string name)
        {
            this.name = name;
        }

        public ICondition EqualTo(object value)
        {
            return new EqualToCondition(name, value);
        }

        private class EqualToCondition : ICondition
        {
            private readonly string name;
            private readonly object value;

            public EqualToCondition(string name, object value)
            {
                this.name = name;
                this.value = value;
            }

            public bool Matches(IContext context)
            {
                object actual;
                return context.Variables.TryGetValue(name, out actual) && Equals(actual, value);
            }
        }
    }
}
