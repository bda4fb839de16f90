/*
 * Hands out scoped locks as IDisposable handles whose disposal releases what the call took.
 * From(SemaphoreSlim) records the owning thread for each semaphore in a shared dictionary, so a
 * nested call on that thread gets a no-op handle instead of blocking. The DoLock overloads and
 * From<T> wrap Monitor, and one of them enters several objects in turn under a single time budget.
 * DoLockAsync maps any object to a pooled SemaphoreSlim, kept in a dictionary guarded by
 * s_locksemaphore, and counts its users so the semaphore goes back to the pool when the last one
 * releases.
 */
using Microsoft.Extensions.ObjectPool;
using Jalvara.Runtime;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvara.Logging;
using System.Runtime.CompilerServices;

namespace Jalvara
{
    internal static class LockUtils
    {
        private static readonly LogWrapper log = log4net.LogManager.GetLogger(typeof(LockUtils)).Wrapper();

        /// <summary>
        /// 3,000,000 ms, or 50 minutes; used when a caller passes no timeout to DoLock(object) or
        /// DoLockAsync.
        /// </summary>
        internal const int DefaultLockTimeout = 3000000;
        internal static object s_frameworkLock = new object();

        private static ArrayPool<List<object>> s_lockListsPool = ArrayPool<List<object>>.Shared;

        /// <summary>
        /// DoLockAsync takes its per-object semaphores from here and returns them here once their
        /// WaitCount drops to zero.
        /// </summary>
        private static ObjectPool<DynamicSemaphore> s_semaphorePool = ObjectPool.Create<DynamicSemaphore>();

        /// <summary>
        /// Maps each object currently held or awaited through DoLockAsync to its semaphore; read
        /// and written only while s_locksemaphore is held.
        /// </summary>
        private static Dictionary<object, DynamicSemaphore> s_locksemaphoreDict = new Dictionary<object, DynamicSemaphore>();
        private static ConcurrentDictionary<nint, SemaphoreLockData>? s_semaphoreDict = null;

        /// <summary>
        /// Has a count of 1, so it acts as a mutex around s_locksemaphoreDict and the WaitCount
        /// updates.
        /// </summary>
        private static SemaphoreSlim s_locksemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Records which thread holds a semaphore taken through From(SemaphoreSlim), for the
        /// reentry check and the trace output.
        /// </summary>
        private class SemaphoreLockData
        {
            public readonly int SyncID;
            public readonly SyncMode Mode;

            public SemaphoreLockData(int syncId, SyncMode mode)
            {
                SyncID = syncId;
                Mode = mode;
            }

            public override string ToString() => $"{Mode} {SyncID}";
        }

        private class DynamicSemaphore : SemaphoreSlim
        {
            public DynamicSemaphore() : base(1)
            {

            }
            /// <summary>
            /// Number of DoLockAsync callers holding or waiting for this semaphore; it changes only
            /// while s_locksemaphore is held.
            /// </summary>
            public int WaitCount { get; internal set; }
        }

        private enum SyncMode
        {
            Thread,
            Task
        }

        private static ConcurrentDictionary<nint, SemaphoreLockData> semaphoreDict
            => s_semaphoreDict ??= new ConcurrentDictionary<nint, SemaphoreLockData>();

        /// <summary>
        /// Opens a reentrant lock to a <see cref="SemaphoreSlim"/> object
        /// </summary>
        /// <returns></returns>
        public static IDisposable From(SemaphoreSlim semaphore, int timeoutMs = Timeout.Infinite)
        {
            // The native value of the semaphore's AvailableWaitHandle is the dictionary key for
            // this semaphore; reading that property makes the semaphore allocate the wait handle
            // if it has none yet.
            var handle = semaphore.AvailableWaitHandle.SafeWaitHandle.DangerousGetHandle();
            int currentThreadId = Thread.CurrentThread.ManagedThreadId;
            var mode = SyncMode.Thread;
            var taskId = Task.CurrentId;
            var threadId = Thread.CurrentThread.ManagedThreadId;
            lock (semaphoreDict)
            {
                Debug.Assert(taskId == null || taskId == Task.CurrentId);
                Debug.Assert(threadId == Thread.CurrentThread.ManagedThreadId);
                if (semaphoreDict.TryGetValue(handle, out var syncInfo))
                {
                    if (mode != syncInfo.Mode)
                        throw new SynchronizationLockException();
                    // The current thread already holds this semaphore from an earlier From call,
                    // so it gets a no-op handle: only the outermost handle releases, and inner
                    // disposals leave the lock held.
                    if (currentThreadId == syncInfo.SyncID)
                    {
                        if (log.IsTraceEnabled)
                            log.Trace($"Semaphore '{handle.ToHex()}' already acquired for {syncInfo}");
                        return Disposable.NoOp;
                    }
                }
            }
            // Blocks for up to timeoutMs, which is infinite by default; a timeout throws and
            // leaves the dictionary untouched.
            if (!semaphore.Wait(timeoutMs))
            {
                throw new TimeoutException();
            }
            var lck = new SemaphoreLockData(currentThreadId, mode);
            if (log.IsTraceEnabled)
                log.Trace($"Semaphore '{handle.ToHex()}' acquired on {lck}");
            // The entry is added only after Wait succeeds, so an entry means the recorded thread
            // holds the semaphore.
            semaphoreDict.GetOrAdd(handle, lck);
            return Disposable.From(() =>
            {
                // Removal and Release happen together under the dictionary lock, so another
                // thread's reentry check cannot find the entry after the semaphore is free.
                lock (semaphoreDict)
                {
                    if (log.IsTraceEnabled)
                    {
                        if (!semaphoreDict.TryGetValue(handle, out var seminfo))
                        {
                            Utils.ThrowIfDebug($"Semaphore '{handle.ToHex()}' disapeared from dictionary");
                        }
                        else
                        {
                            log.Trace($"Releasing semaphore '{handle.ToHex()}' on {seminfo.Mode} {seminfo.SyncID}");
                        }
                    }
                    // we do not need to check some other caller removed it, this a safe-guard
                    var removed = semaphoreDict.TryRemove(handle, out _);
                    Debug.Assert(removed);
                    semaphore.Release();
                }
            });
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static IDisposable DoLock(int msTimeout, object obj1, object obj2, params object[] additionalObjs)
        {
            var stopwatch = new Stopwatch();
            // Objects are entered in this order, obj1 first, so callers that lock overlapping sets
            // must keep one order or two callers can each hold what the other waits for.
            var allObjs = (new[] { obj1, obj2 }).Concat(additionalObjs).ToArray();
            int i;
            var locksTook = new object[allObjs.Length];
            var scope = s_lockListsPool.Rent(1);
            stopwatch.Start();
            try
            {
                for (i = 0; i < allObjs.Length; ++i)
                {
                    var obj = allObjs[i];
                    if (obj is null) throw new ArgumentNullException();
                    // Each TryEnter gets only what remains of the budget. With msTimeout 1000 and
                    // 300 ms already spent, the next wait is 700; an infinite budget stays infinite,
                    // and a spent one tries once.
                    var remaining = msTimeout == Timeout.Infinite ? Timeout.Infinite : Math.Max(0, (int)(msTimeout - stopwatch.ElapsedMilliseconds));
                    // With a debugger attached the wait never times out, so a pause at a
                    // breakpoint does not surface as a TimeoutException.
                    if (Debugger.IsAttached) remaining = Timeout.Infinite;
                    if (!Monitor.TryEnter(obj, remaining))
                    {
                        throw new TimeoutException();
                    }
                    locksTook[i] = obj;
                }
            }
            catch (Exception)
            {
                // Exits only the objects entered so far, which fill locksTook from index 0 with no
                // gaps, then rethrows the null or timeout exception.
                for (i = 0; locksTook[i] != null; ++i) Monitor.Exit(locksTook[i]);
                throw;
            }
            finally
            {
                stopwatch.Stop();
            }

            // Disposal exits every object; an Exit that throws, for example on a thread that does
            // not own the lock, is swallowed so the remaining objects are still exited.
            return Disposable.From(() =>
            {
                foreach (var obj in allObjs)
                {
                    try { Monitor.Exit(obj); } catch (Exception) { }
                }
                s_lockListsPool.Return(scope);
            });
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        internal static IDisposable DoLock(object sync, int millisecondsTimeout = DefaultLockTimeout)
        {
            // Monitor is reentrant and tied to the thread, so the same thread may nest this lock
            // on one object, and it must dispose each handle on the thread that took it.
            if (!Monitor.TryEnter(sync, millisecondsTimeout))
            {
                throw new TimeoutException();
            }
            return Disposable.From(
                   () => Monitor.Exit(sync));
        }

        /// <summary>
        /// Same Monitor scope as DoLock(object), but the default wait is infinite instead of
        /// DefaultLockTimeout.
        /// </summary>
        public static IDisposable From<T> (T o, int timeoutMs = Timeout.Infinite) where T : class
        {
            if (!Monitor.TryEnter(o, timeoutMs))
            {
                throw new TimeoutException();
            }
            return Disposable.From(() => Monitor.Exit(o));
        }

        /// <summary>
        /// Locks the given action globally across all threads / tasks.
        /// </summary>
        internal static void FrameworkLock(Action action)
        {
            using (Guard.Lock(s_frameworkLock))
            {
                action();
            }
        }

        /// <summary>
        /// Opens a lock for the specified object.
        /// </summary>
        /// <param name="sync">Any object that can be locked (not null)</param>
        /// <param name="millisecondsTimeout"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        internal static IDisposable DoLockAsync(object sync, int millisecondsTimeout = DefaultLockTimeout)
        {
            Guard.NotNull(sync);

            DynamicSemaphore sem;

            // Takes the dictionary mutex with the caller's timeout; the lookup and the WaitCount
            // increment both happen under it.
            if (!s_locksemaphore.Wait(millisecondsTimeout))
            {
                throw new UnreachableException();
            }

            try
            {
                // The first caller for an object gets a pooled semaphore; later callers find the
                // same one and share it, even while it is held.
                if (!s_locksemaphoreDict.TryGetValue(sync, out sem))
                {
                    // Pool the objects, as we are not expecting to contend locks heavily.
                    sem = s_semaphorePool.Get();
                    s_locksemaphoreDict.Add(sync, sem);
                }
                // useful, when we stop using the object, to know when we should evict it.
                ++sem.WaitCount;
            }
            finally
            {
                s_locksemaphore.Release();
            }
            // The wait happens outside the mutex so other objects can be locked meanwhile; the
            // count is 1, so a second call for the same object blocks, even from the same thread.
            if (!sem.Wait(millisecondsTimeout))
            {
                throw new TimeoutException();
            }
            // SemaphoreSlim has no thread affinity, so unlike the Monitor handles this one can be
            // disposed on another thread, such as after an await.
            return Disposable.From(() =>
            {
                if (!s_locksemaphore.Wait(100))
                {
                    throw new UnreachableException();
                }
                // Release comes before the decrement. With two users, WaitCount falls to 1 and the
                // entry stays for the waiter; with one user it reaches 0, and the semaphore is
                // unmapped and pooled.
                sem.Release();
                --sem.WaitCount;
                try
                {
                    // Removing from the dictionary while holding the lock before putting it in the pool means we can
                    // pool the semaphores without taking the additional lock in the return handler.
                    if (sem.WaitCount == 0)
                    {
                        s_locksemaphoreDict.Remove(sync);
                        s_semaphorePool.Return(sem);
                    }
                }
                finally
                {
                    s_locksemaphore.Release();
                }
            });
        }
    }
}
