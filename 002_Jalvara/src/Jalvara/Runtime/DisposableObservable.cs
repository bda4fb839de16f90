using System.Threading;

namespace Jalvara.Runtime
{
    /// <summary>
    /// Dispose runs once: the first call sets IsDisposed and calls ReleaseResources, later calls
    /// do nothing.
    /// </summary>
    public abstract class DisposableObservable : IDisposableObservable
    {
        private int disposed;

        public bool IsDisposed => Volatile.Read(ref disposed) != 0;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
                return;

            ReleaseResources();
        }

        protected void ThrowIfDisposed() => Jalvara.Extensions.ThrowIfDisposed(this);

        protected virtual void ReleaseResources()
        {
        }
    }
}
