// Stand-in for Ninject 1.x DisposableObject: the dispose pattern with IsDisposed and DisposeMember.
using System;

namespace Ninject.Core.Infrastructure
{
    /// <summary>
    /// Base of objects that own disposable members.
    /// </summary>
    public abstract class DisposableObject : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            IsDisposed = true;
        }

        public static void DisposeMember(object member)
        {
            var disposable = member as IDisposable;
            if (disposable != null)
                disposable.Dispose();
        }
    }
}
