/*
 * Abstract base that tracks disposal for cipher engines. The explicit Dispose sets the flag even
 * when an override skips base.Dispose. After that, ThrowIfDisposed throws ObjectDisposedException.
 */
using System;

namespace Jalvara.Security.Cryptography
{
    internal abstract class EngineBase : IDisposable
    {
        private bool disposed;

        protected EngineBase()
        {

        }

        void IDisposable.Dispose()
        {
            
            Dispose(true);
            disposed = true;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                disposed = true;

            
        }

        protected void ThrowIfDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
        }
    }
}
