namespace Jalvara.Concurrent
{
    using Runtime;
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Threading;

    /// <summary>
    /// A class whose methods and properties are consumable from multiple threads
    /// that ensures protection of internal state by blocking on lock.
    /// </summary>
    public abstract class ThreadSafeObject : DisposableObservable
    {
        /// <summary>
        /// Private lock object, so code outside this class cannot hold the same monitor and stall
        /// Lock.
        /// </summary>
        readonly object _sync = new object();
        /// <summary>
        /// 30 * 1000 ms = 30 s wait before TimeoutException.
        /// </summary>
        readonly int _lockTimeout = 30 * 1000;
        protected ThreadSafeObject()
        {
        }


        /// <summary>
        /// Block the current thread until an exclusive lock is established.
        /// </summary>
        /// <param name="action">An action to execute in the exclusive lock context.</param>
        /// <exception cref="TimeoutException">The default lock timeout has elapsed.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough]
        protected void Lock(Action action)
        {
            // Checked before waiting, so a disposed object fails without contending for the lock.
            ThrowIfDisposed();
            if (!Monitor.TryEnter(_sync, _lockTimeout))
#pragma warning disable CA1062 // Validate arguments of public methods
            {
                throw new TimeoutException();
            }
#pragma warning restore CA1062 // Validate arguments of public methods


            // The try starts only after TryEnter succeeded, so Exit runs only when the monitor is
            // held. Monitor is reentrant, so nested Lock calls on one thread do not block.
            try
            {
                action.Invoke();
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }

        /// <summary>
        /// Block the current thread until an exclusive lock is established.
        /// </summary>
        /// <typeparam name="T">The type of the value returned by <paramref name="func"/>.</typeparam>
        /// <param name="func">A function to exectute in the exclusive lock context.</param>
        /// <exception cref="TimeoutException">The default lock timeout has elapsed.</exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough]
        protected T Lock<T>(Func<T> func)
        {
#pragma warning disable CA1062 // Validate arguments of public methods
            if (!Monitor.TryEnter(_sync, _lockTimeout)) throw new TimeoutException();
#pragma warning restore CA1062 // Validate arguments of public methods

            try
            {
                // The result is computed under the lock and returned after finally releases it.
                return func.Invoke();
            }finally
            {
                Monitor.Exit(_sync);
            }
        }
    }
}
