/*
 * Computes a factory's value at most once across threads through LazyInitializer, keeping the
 * value, a flag and a lock; IsValueCreated reads that flag.
 */
using System;
using System.Threading;

namespace Selvano.Utils
{
    public class AtomicLazy<T>
    {
        public AtomicLazy(Func<T> factory)
        {
            this.factory = factory;
        }

        public T Value
        {
            get
            {
                var result = LazyInitializer.EnsureInitialized(ref _value, ref _initialized, ref _lock, factory);
                // Clears the delegate after the first read; later reads still return the stored
                // value because the initialized flag is then set.
                factory = null!;
                return result;
            }
        }

        public bool IsValueCreated
        {
            get
            {
                return Volatile.Read(ref _initialized);
            }
        }

        private T _value = default!;
        private bool _initialized = false;
        private Object _lock = default!;
        private Func<T> factory;
    }
}
