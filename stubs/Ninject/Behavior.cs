// Stand-in for Ninject 1.x behaviors: how long an activated instance lives.
using System;
using Ninject.Core.Infrastructure;

namespace Ninject.Core.Behavior
{
    /// <summary>
    /// Decides whether a binding activates a new instance or hands back one it holds.
    /// </summary>
    public interface IBehavior
    {
        object Resolve(Func<object> activate);

        void Release();
    }

    /// <summary>
    /// A new instance on every request (the default).
    /// </summary>
    public class TransientBehavior : IBehavior
    {
        public object Resolve(Func<object> activate)
        {
            return activate();
        }

        public void Release()
        {
        }
    }

    /// <summary>
    /// One instance per kernel, disposed with the kernel.
    /// </summary>
    public class SingletonBehavior : IBehavior
    {
        private readonly object sync = new object();
        private object instance;

        public object Resolve(Func<object> activate)
        {
            lock (sync)
                return instance ?? (instance = activate());
        }

        public void Release()
        {
            DisposableObject.DisposeMember(instance);
            instance = null;
        }
    }
}
