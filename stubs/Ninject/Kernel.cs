// Stand-in for Ninject 1.x kernel: bindings from modules, constructor and [Inject] property injection, context variables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ninject.Core.Infrastructure;
using Ninject.Core.Logging;
using Ninject.Core.Parameters;

namespace Ninject.Core
{
    /// <summary>
    /// Marks the constructor or the properties the kernel injects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Property)]
    public class InjectAttribute : Attribute
    {
    }

    /// <summary>
    /// A set of bindings loaded into a kernel.
    /// </summary>
    public interface IModule
    {
        KernelBase Kernel { get; set; }

        void BeforeLoad();

        void Load();
    }

    /// <summary>
    /// What a kernel resolves with: the context variables of the request.
    /// </summary>
    public interface IContext
    {
        IDictionary<string, object> Variables { get; }
    }

    /// <summary>
    /// Components the kernel and the modules share (the logger factory).
    /// </summary>
    public class ComponentContainer
    {
        private readonly Dictionary<Type, object> components = new Dictionary<Type, object>();

        public void Connect<T>(T component)
        {
            components[typeof(T)] = component;
        }

        public T Get<T>()
        {
            object component;
            return components.TryGetValue(typeof(T), out component) ? (T)component : default(T);
        }
    }

    /// <summary>
    /// Resolves types from the bindings of its modules; concrete types without a binding are bound to themselves.
    /// </summary>
    public abstract class KernelBase : DisposableObject
    {
        private readonly List<Binding> bindings = new List<Binding>();

        protected KernelBase(params IModule[] modules)
        {
            Components = new ComponentContainer();
            Components.Connect<ILoggerFactory>(new NullLoggerFactory());

            foreach (var module in modules)
                module.Kernel = this;
            foreach (var module in modules)
                module.BeforeLoad();
            foreach (var module in modules)
                module.Load();
        }

        public ComponentContainer Components { get; private set; }

        internal void AddBinding(Binding binding)
        {
            bindings.Add(binding);
        }

        public T Get<T>()
        {
            return (T)Get(typeof(T), new Context(null, null));
        }

        public T Get<T>(IParameterCollection parameters)
        {
            // Only the context variables of the parameters are used here. Ninject 1.x also applies
            // the constructor arguments and property values the collection carries.
            return (T)Get(typeof(T), new Context(null, parameters.ContextVariables));
        }

        private object Get(Type service, Context context)
        {
            var binding = bindings.FirstOrDefault(b => b.Service == service && (b.Condition == null || b.Condition.Matches(context)));
            if (binding != null)
                return binding.Resolve(() => Activate(binding.Implementation, context));

            if (service == typeof(ILogger))
                return Components.Get<ILoggerFactory>().GetLogger(context.Target ?? service);

            if (service.IsInterface || service.IsAbstract || bindings.Any(b => b.Service == service))
                throw new InvalidOperationException("No matching binding is available for " + service.FullName + ".");

            return Activate(service, context);
        }

        private object Activate(Type type, Context context)
        {
            var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var constructor = constructors.FirstOrDefault(c => c.IsDefined(typeof(InjectAttribute), false))
                              ?? constructors.Where(c => c.IsPublic).OrderByDescending(c => c.GetParameters().Length).First();

            var arguments = constructor.GetParameters()
                .Select(p => Get(p.ParameterType, new Context(type, context.Variables)))
                .ToArray();
            var instance = constructor.Invoke(arguments);

            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                         .Where(p => p.IsDefined(typeof(InjectAttribute), true) && p.CanWrite))
            {
                property.SetValue(instance, Get(property.PropertyType, new Context(type, context.Variables)), null);
            }

            return instance;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                foreach (var binding in bindings)
                    binding.Release();
                bindings.Clear();
            }

            base.Dispose(disposing);
        }

        private class Context : IContext
        {
            public Context(Type target, IDictionary<string, object> variables)
            {
                Target = target;
                Variables = variables ?? new Dictionary<string, object>();
            }

            public Type Target { get; private set; }

            public IDictionary<string, object> Variables { get; private set; }
        }
    }

    /// <summary>
    /// The kernel built from a list of modules.
    /// </summary>
    public class StandardKernel : KernelBase
    {
        public StandardKernel(params IModule[] modules) : base(modules)
        {
        }
    }
}
