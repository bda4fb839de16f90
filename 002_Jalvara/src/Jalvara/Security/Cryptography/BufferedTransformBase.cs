/*
 * Abstract base for byte transforms. The explicit IDisposable.Dispose calls Dispose(true) and then
 * sets the flag that makes CheckDisposed throw ObjectDisposedException.
 */
using System;

namespace Jalvara.Security.Cryptography
{
    internal abstract class BufferedTransformBase : IDisposable
    {
        private bool disposed;
        public abstract byte[] ProcessBytes(ReadOnlySpan<byte> input);

        protected void CheckDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
        }

        void IDisposable.Dispose()
        {
            
            Dispose(true);
            disposed = true;
        }

        protected virtual void Dispose(bool disposing)
        {
            
        }
    }
}
