/*
 * Implements a reader-writer lock over two semaphores, one with maxReaderCount read slots and one
 * with a single write slot. A reader passes briefly through the write slot before it takes a read
 * slot. A writer keeps the write slot and drains every read slot once, so it waits for active
 * readers and holds back new ones. Thread-local flags record what the current thread holds, so
 * entering again returns a no-op handle. Each entry returns an IDisposable that releases the lock.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Jalvara.IO;
using Jalvara.Runtime;
using Jalvara.Threading.Tasks;

namespace System.Threading
{
    public class SingleReaderWriterLock : DisposableObservable
    {
        private const    int      c_defaultTimeout = 30000;
        private readonly object   sync = new object();
        private readonly int                   readerCount;
        private readonly SemaphoreSlim            readEvent;
        private readonly SemaphoreSlim           writeEvent;
        /// <summary>
        /// ThreadLocal values are seen only by the thread that set them, so the Release methods do
        /// nothing on a thread that never entered.
        /// </summary>
        private readonly ThreadLocal<bool>     readLockHeld = new ThreadLocal<bool>();
        private readonly ThreadLocal<bool>     writeLockHeld = new ThreadLocal<bool>();
        private readonly int                readTimeout;
        private readonly int               writeTimeout;
        private readonly int                adminTimeout = c_defaultTimeout;

        public bool IsReaderLockHeld => readLockHeld.Value || IsWriterLockHeld;
        
        public bool IsWriterLockHeld => writeLockHeld.Value;

        /// <summary>
        /// The defaults are one read slot and unbounded waits, so readers also exclude one another.
        /// </summary>
        public SingleReaderWriterLock()
            : this(1, Timeout.Infinite, Timeout.Infinite)
        {

        }

        public SingleReaderWriterLock(
            int maxReaderCount,
            int defaultReadTimeout,
            int defaultWriteTimeout
        )
        {
            // SemaphoreSlim rejects a maxReaderCount of zero or less, and readerCount keeps the
            // total number of slots that a writer must drain.
            this.readEvent = new SemaphoreSlim(maxReaderCount, maxReaderCount);
            this.readerCount = maxReaderCount;
            this.writeEvent = new SemaphoreSlim(1, 1);
            this.readTimeout = defaultReadTimeout;
            this.writeTimeout = defaultWriteTimeout;
        }

        /// <summary>
        /// The enter runs on a pool thread, which then gives up its held flag, so the handle
        /// releases the lock on whichever thread disposes it.
        /// </summary>
        public Task<IDisposable> EnterReaderLockAsync(int timeout)
            => TaskEx.Run(() => detach(EnterReaderLock(timeout), readLockHeld, readEvent));

        public Task<IDisposable> EnterReaderLockAsync(TimeSpan timeout)
            => TaskEx.Run(() => detach(EnterReaderLock(timeout), readLockHeld, readEvent));

        /// <summary>
        /// In the writer version of the async entry, the pool thread clears its write flag so that
        /// the handle releases the write slot directly.
        /// </summary>
        public Task<IDisposable> EnterWriterLockAsync(TimeSpan timeout)
            => TaskEx.Run(() => detach(EnterWriterLock(timeout), writeLockHeld, writeEvent));

        /// <summary>
        /// If the pool thread already held the lock, the entry returned the no-op handle, which is
        /// passed through unchanged. Otherwise the thread flag is cleared and the new handle
        /// releases the semaphore slot directly. ReleaseReaderLock and ReleaseWriterLock check the
        /// calling thread's flag, so called from another thread they would return without releasing
        /// anything.
        /// </summary>
        private static IDisposable detach(IDisposable op, ThreadLocal<bool> held, SemaphoreSlim slot)
        {
            if (op == Disposable.NoOp) return op;
            held.Value = false;
            return Disposable.From(() => slot.Release());
        }

        public IDisposable EnterReaderLock() => EnterReaderLock(readTimeout);

        /// <summary>
        /// The checked cast throws OverflowException for spans beyond int.MaxValue ms (about 24.8
        /// days), and InfiniteTimeSpan becomes -1, an unbounded wait.
        /// </summary>
        public IDisposable EnterReaderLock(TimeSpan timeout)
            => EnterReaderLock(checked((int) timeout.TotalMilliseconds));

        public IDisposable EnterReaderLock(int millisecondsTimeout)
        {
            IDisposable op;

            if (!TryEnterReadLock(millisecondsTimeout, out op ))
            {
                throw new TimeoutException();
            }

            return op;
        }

        public void ReleaseReaderLock()
        {
            ThrowIfDisposed();

            lock (sync)
            {
                // A thread that holds no read slot returns here without touching the semaphore, so
                // extra releases have no effect.
                if (!readLockHeld.Value)
                    return;

                readEvent.Release();
                readLockHeld.Value = false;
            }
        }

        public IDisposable AcquireWriterLock() => AcquireWriterLock(writeTimeout);

        public IDisposable EnterWriterLock(TimeSpan timeout, CancellationToken cancellationToken = default)
            => AcquireWriterLock(checked((int) timeout.TotalMilliseconds), cancellationToken);

        public IDisposable AcquireWriterLock(int millisecondsTimeout, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();

            // Entering again on a thread that already writes returns the no-op handle, so only the
            // outermost handle releases the lock.
            if (writeLockHeld.Value)
            {
                return Disposable.NoOp;
            }

            // A reader of this thread gives back its slot before waiting, so the writer never waits
            // for its own reader.
            if (IsReaderLockHeld)
            {
                ReleaseReaderLock();
            }

            // The token applies only to this wait: a cancellation surfaces as
            // OperationCanceledException from SemaphoreSlim, and a plain timeout as
            // TimeoutException.
            if (!writeEvent.Wait(millisecondsTimeout, cancellationToken))
                throw new TimeoutException();

            // Every read slot is taken and handed straight back, so the writer waits for the
            // active readers to leave; new readers wait for the write slot it holds.
            for (var taken = 0; taken < readerCount; ++taken)
            {
                // Each read wait gets the full timeout, so with 3 read slots and 1000 ms the whole
                // call can block for up to 4000 ms.
                if (!readEvent.Wait(millisecondsTimeout))
                {
                    // Gives back the slots taken above so a failed attempt holds nothing.
                    if (taken > 0) readEvent.Release(taken);
                    writeEvent.Release(1);
                    throw new TimeoutException();
                }
            }
            readEvent.Release(readerCount);
                
            lock (sync)
            {
                writeLockHeld.Value = true;

                // The handle calls ReleaseWriterLock, which checks this thread's flag, so it
                // releases only when it is disposed on the thread that entered.
                return Disposable.From(() => ReleaseWriterLock());
            }
        }

        public void ReleaseWriterLock()
        {
            ThrowIfDisposed();

            if (!writeLockHeld.Value)
            {
                return;
            }
            
            writeEvent.Release(1);
            writeLockHeld.Value = false;
        }

        protected override void ReleaseResources()
        {
            // Base teardown runs first and then both semaphores are disposed, after which waiting
            // on them or releasing them throws ObjectDisposedException.
            base.ReleaseResources();
            
            readEvent.Dispose();
            writeEvent.Dispose();
        }

        class LockCounter : ContextBoundObject
        {
            private int readerCount;
        }

        public bool TryEnterReadLock(
            TimeSpan timeout,
            [NotNullWhen(true)] out IDisposable? op
        ) => TryEnterReadLock(timeout.TotalMilliseconds, out op);

        public bool TryEnterReadLock(
            double totalMs,
            [NotNullWhen(true)] out IDisposable? op
        )
        {
            ThrowIfDisposed();

            // Both waits below take their limit from this stopwatch, which is built from totalMs.
            MiniStopwatch sw = new MiniStopwatch(totalMs);

            // A thread that already reads or writes gets the no-op handle, so a writer can read
            // without taking a read slot.
            if (readLockHeld.Value || IsWriterLockHeld)
            {
                op = Disposable.NoOp;
                return true;
            }
         
            sw.Start();
            try
            {
                // The write slot is held while the read slot is taken and then handed back, so a
                // reader waits for an active writer to leave and a writer sees every reader.
                if (!writeEvent.Wait(sw.RemainingMilliseconds))
                {
                    op = null;
                    return false;
                }

                if (!readEvent.Wait(sw.RemainingMilliseconds))
                {
                    // Gives back the write slot taken above so a failed attempt holds nothing.
                    writeEvent.Release(1);
                    op = null;
                    return false;
                }

                writeEvent.Release(1);

                readLockHeld.Value = true;
                op = Disposable.From(() => ReleaseReaderLock());
                return true;
            }
            finally
            {
                sw.Stop();
            }
        }
    }
}
