/*
 * Builds a lock from wait handles: readers pass one at a time through one auto-reset event, and
 * writers pass through another. A sync holder blocks new writers by resetting a manual event that
 * EnterWriterLock waits on first. The held flags are instance-wide, not per thread. Each timed
 * wait uses 30000 ms and throws TimeoutException when that runs out.
 */
using System;
using System.Threading.Tasks;

namespace System.Threading
{
    public sealed class ReaderWriterSyncLock
    {
        private const int c_defaultTimeout = 30000;
        private readonly TaskScheduler taskScheduler;

        public bool IsReaderLockHeld { get; private set; }
        
        public bool IsWriterLockHeld { get; private set; }

        public bool IsSyncLockHeld { get; private set; }

        /// <summary>
        /// Both events are auto-reset and start signaled, so each successful wait admits exactly
        /// one caller and leaves the event unsignaled until Set.
        /// </summary>
        private readonly AutoResetEvent           readEvent = new AutoResetEvent(true);
        private readonly AutoResetEvent           writeEvent = new AutoResetEvent(true);
        private readonly ManualResetEventSlim       syncFreeEvent = new ManualResetEventSlim(true);
        private readonly AutoResetEvent           syncAcquiredEvent = new AutoResetEvent(false);
        private readonly ManualResetEventSlim       syncReleaseEvent = new ManualResetEventSlim(false);
        private readonly int       readTimeout = c_defaultTimeout;
        private readonly int       writeTimeout = c_defaultTimeout;
        private readonly int       syncTimeout = c_defaultTimeout;

        public ReaderWriterSyncLock()
        {
        }
        public void EnterSyncLock()
        {
            int index = WaitHandle.WaitAny(new AutoResetEvent[] { syncAcquiredEvent }, syncTimeout);
            if (WaitHandle.WaitTimeout == index)
                throw new TimeoutException();

            // After this reset, every later EnterWriterLock blocks on its first wait, which has no
            // timeout.
            syncFreeEvent.Reset();

            this.IsSyncLockHeld = true;
        }

        public void EnterWriterLock()
        {
            syncFreeEvent.Wait();

            // Index 0 is writeEvent and index 1 is syncAcquiredEvent, and a successful wait on
            // either auto-reset event consumes its signal.
            int index = WaitHandle.WaitAny(new AutoResetEvent[] { writeEvent, syncAcquiredEvent }, writeTimeout);

            if (WaitHandle.WaitTimeout == index)
                throw new TimeoutException();

            // Blocked on Sync Event - wait until other thread completes sync
            if(1 == index)
            {
                syncReleaseEvent.Wait();
            }

            this.IsWriterLockHeld = true;
        }

        public void EnterReaderLock()
        {
            int index = WaitHandle.WaitAny( new AutoResetEvent[] { readEvent }, readTimeout);    

            if (WaitHandle.WaitTimeout == index)
                throw new TimeoutException();

            this.IsReaderLockHeld = true;
        }

        public void ReleaseReadLock()
        {
            this.IsReaderLockHeld = false;
            // The flag is cleared before Set, so it cannot overwrite the true that a newly
            // admitted reader stores.
            readEvent.Set();
        }
    }
}
