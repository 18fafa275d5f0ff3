// Stand-in for Ninject 1.x modules and the binding syntax: Bind<T>().To<TImpl>()/ToConstant(..).Only(..).Using<TBehavior>().
using System;
using Ninject.Conditions;
using Ninject.Core.Behavior;

namespace Ninject.Core
{
    /// <summary>
    /// A module that declares its bindings in Load.
    /// </summary>
    public abstract class StandardModule : IModule
    {
        public KernelBase Kernel { get; set; }

        public virtual void BeforeLoad()
        {
        }

        public abstract void Load();

        protected BindingBuilder Bind<T>()
        {
            var binding = new Binding(typeof(T));
            Kernel.AddBinding(binding);
            return new BindingBuilder(binding);
        }
    }

    /// <summary>
    /// One binding of a service type: the type or the constant it resolves to, when it applies, and how instances live.
    /// </summary>
    public class Binding
    {
        private object constant;
        private bool hasConstant;

        public Binding(Type service)
        {
            Service = service;
            Implementation = service;
            Behavior = new TransientBehavior();
        }

        public Type Service { get; private set; }

        public Type Implementation { get; internal set; }

        public ICondition Condition { get; internal set; }

        public IBehavior Behavior { get; internal set; }

        internal void SetConstant(object value)
        {
            constant = value;
            hasConstant = true;
        }

        internal object Resolve(Func<object> activate)
        {
            return hasConstant ? constant : Behavior.Resolve(activate);
        }

        internal void Release()
        {
            Behavior.Release();
        }
    }

    /// <summary>
    /// The fluent syntax that completes a binding.
    /// </summary>
    public class BindingBuilder
    {
        private readonly Binding binding;

        public BindingBuilder(Binding binding)
        {
            this.binding = binding;
        }

        public BindingBuilder To<TImplementation>()
        {
            binding.Implementation = typeof(TImplementation);
            return this;
        }

        public BindingBuilder ToConstant(object value)
        {
            binding.SetConstant(value);
            return this;
        }

        public BindingBuilder Only(ICondition condition)
        {
            binding.Condition = condition;
            return this;
        }

        public BindingBuilder Using<TBehavior>() where TBehavior : IBehavior, new()
        {
            binding.Behavior = new TBehavior();
            return this;
        }
    }
}
