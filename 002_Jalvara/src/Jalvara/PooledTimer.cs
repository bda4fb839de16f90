/*
 * Wraps a System.Timers.Timer that an ObjectPool<PooledTimer> hands out and takes back. Handlers
 * added through Elapsed are recorded so that ReleaseCore can detach them before the timer goes
 * back to the pool. A handler attached in the constructor sets an AutoResetEvent on each elapse,
 * so callers can block on WaitHandle instead of subscribing. Release and Return detach the
 * recorded handlers and then give the instance to the pool passed in at construction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.ObjectPool;

namespace Jalvara
{
    public sealed class PooledTimer
    {
        private readonly ObjectPool<PooledTimer> pool;

        internal PooledTimer(ObjectPool<PooledTimer> pool)
        {
            Timer = new System.Timers.Timer();
            this.pool = pool;

            // Subscribed directly on Timer and not recorded in handlers, so it survives
            // ReleaseCore and keeps signalling WaitHandle on every elapse.
            Timer.Elapsed += onTimerElapsed;
        }

        /// <summary>
        /// Each handler is recorded as well as attached, so that ReleaseCore can detach exactly
        /// these; null is ignored. A handler added twice is recorded twice, and each remove drops
        /// one record and one subscription.
        /// </summary>
        public event System.Timers.ElapsedEventHandler Elapsed
        {
            add
            {
                if (value == null)
                    return;
                handlers.Add(value);
                Timer.Elapsed += value;
            }
            remove
            {
                if (value == null)
                    return;
                handlers.Remove(value);
                Timer.Elapsed -= value;
            }
        }

        private readonly List<System.Timers.ElapsedEventHandler> handlers = new List<System.Timers.ElapsedEventHandler>();

        internal System.Timers.Timer Timer { get; }

        public double Interval
        {
            get { return Timer.Interval; }
            set { Timer.Interval = value; }
        }

        private readonly AutoResetEvent waitHandle = new AutoResetEvent(false);

        public WaitHandle WaitHandle => waitHandle;

        /// <summary>
        /// Handlers attached through the converted Timer bypass the handlers list, so they stay
        /// attached after release.
        /// </summary>
        public static implicit operator System.Timers.Timer(PooledTimer timer) => timer.Timer;

        /// <summary>
        /// Stopping and then starting re-arms the timer, so a fresh full Interval countdown begins.
        /// </summary>
        public void Restart()
        {
            Timer.Stop();
            Timer.Start();
        }

        public void Start()
        {
            Timer.Start();
        }

        public void Stop()
        {
            // The wait handle is reset before stopping, so a signal from an elapse before the stop
            // is not seen by a later wait.
            waitHandle.Reset();
            Timer.Stop();
        }

        internal void ReleaseCore()
        {
            waitHandle.Reset();

            foreach (var d in handlers)
            {
                Timer.Elapsed -= d;
            }

            handlers.Clear();
        }

        /// <summary>
        /// After this call the caller must not use the instance, because the pool may hand it out
        /// again.
        /// </summary>
        internal void Release()
        {
            ReleaseCore();
            pool.Return(this);
        }

        private void onTimerElapsed(object sender, EventArgs args)
        {
            waitHandle.Set();
        }

        /// <summary>
        /// Returns the timer to the pool.
        /// </summary>
        public void Return() => Release();
    }
}
