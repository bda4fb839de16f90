using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Microsoft.Extensions.ObjectPool;
using Jalvara.Runtime.ObjectPool;

namespace Jalvara
{
    /// <summary>
    /// Lazily created shared pools. Each property builds its pool on first access and then keeps
    /// returning that same pool.
    /// </summary>
    public static class Pools
    {
        private static ObjectPool<CancellationTokenSource> s_cancellationTokenSource;

        public static ObjectPool<CancellationTokenSource> CancellationTokenSource => s_cancellationTokenSource ?? (s_cancellationTokenSource = ObjectPool.Create(new PooledCancellationTokenSourcePolicy()));


        /// <summary>
        ///     Gets the current <see cref="CancellationTokenSource"/>  to the pool and add the <see cref="CancellationTokenSource"/>  to
        ///     the queue.
        /// </summary>
        /// <remarks>
        ///     If the queue is full the <see cref="CancellationTokenSource"/>  is discarded and
        ///     be collected by the GC.
        /// </remarks>
        /// <param name="cts">The CancellationTokenSource to be returned.</param>
        public static void Return(CancellationTokenSource cts) => CancellationTokenSource.Return(cts);

        private static ObjectPool<StringBuilder> s_stringBuilders;

        /// <summary>
        ///     Gets the object pool for <see cref="StringBuilder"/>
        /// </summary>
        public static ObjectPool<StringBuilder> StringBuilders
        {
            get
            {
                return s_stringBuilders ??
                       (s_stringBuilders = ObjectPool.Create(new StringBuilderPooledObjectPolicy()));
            }
        }

        private static ObjectPool<List<string>> s_strings;

        public static ObjectPool<List<string>> Strings
        {
            get
            {
                return s_strings ?? (s_strings = new ListObjectPool<string>());
            }
        }

        /// <summary>
        ///     Creates a new pool of <see cref="List{T}"/> instances.
        /// </summary>
        /// <typeparam name="T">The type of the item.</typeparam>
        public static ListObjectPool<T> List<T>() => new ListObjectPool<T>();

        /// <summary>
        ///     Creates a new instance of <see cref="ObjectPool{T}"/> using the default policy.
        /// </summary>
        /// <typeparam name="T">The type that will be instantiated.</typeparam>
        public static ObjectPool<T> Create<T>()
            where T : class, new()
        {
            return ObjectPool.Create<T>();
        }

        /// <summary>
        ///     Creates a new instance of <see cref="ObjectPool{T}"/> using the specific factory method.
        /// </summary>
        /// <typeparam name="T">The type that will be instantiated.</typeparam>
        /// <param name="factory">The factory that will instantiate new instances as the pool requests for them.</param>
        public static ObjectPool<T> Create<T>(Func<T> factory, Action<T> onReturn = null)
            where T: class
        {
            // Every call builds a separate pool. The factory and the optional onReturn callback
            // are handed to FactoryObjectPoolPolicy, with a MaximumRetained of 10.
            return new DefaultObjectPool<T>(new FactoryObjectPoolPolicy<T>(factory, 10, onReturn), 10);
        }

        public static TimerPool Timers { get; } = new TimerPool();

        public sealed class TimerPool : DefaultObjectPool<PooledTimer>
        {
            /// <summary>
            /// Always resolves to the shared Timers instance. Timers handed out by Get(int, Action)
            /// therefore go back to that pool, whichever TimerPool created them.
            /// </summary>
            private static TimerPool s_pool => Timers;

            internal TimerPool()
                : this(new TimerPoolPolicy())
            {

            }

            internal TimerPool(TimerPoolPolicy policy) : base(policy)
            {
                // The policy exists before the pool does, so its back-reference is filled in here.
                // Create reads it, so every PooledTimer it builds can later return itself through
                // Release.
                policy.Pool = this;
            }

            internal class TimerPoolPolicy : PooledObjectPolicy<PooledTimer>
            {
                internal TimerPool Pool = default;

                internal TimerPoolPolicy()
                {
                    Pool = null;
                }

                public override PooledTimer Create()
                {
                    return new PooledTimer(Pool);
                }

                public override bool Return(PooledTimer obj)
                {
                    // Stops the timer, detaches every handler added through PooledTimer.Elapsed and
                    // resets the wait handle, so a pooled timer never elapses while idle. The
                    // interval is left as it is.
                    obj?.Stop();
                    obj?.ReleaseCore();

                    // Always true, so every returned timer is offered back to the pool.
                    return true;
                }
            }

            /// <summary>
            /// Starts a pooled timer that calls onTimeout on an elapse. The handler removes itself
            /// before calling onTimeout, and the timer goes back to the shared pool even if
            /// onTimeout throws.
            /// </summary>
            public PooledTimer Get(int milliseconds, Action<System.Timers.Timer> onTimeout)
            {
                var ret = Get();
                ret.Interval = milliseconds;
                // Subscribed through PooledTimer.Elapsed, so the handler is recorded and removed
                // again when the timer is returned.
                ret.Elapsed += onElapsed;
                ret.Start();

                return ret;

                void onElapsed(object sender, EventArgs e)
                {
                    ret.Elapsed -= onElapsed;

                    try
                    {
                        // ret converts implicitly to the underlying System.Timers.Timer.
                        onTimeout(ret);
                    }
                    finally
                    {
                        s_pool.Return(ret);
                    }
                }
            }
        }
    }
}
