/*
 * Tests Guard's argument checks and the lock helpers: Monitor locks from Guard.Lock, semaphore
 * locks from LockUtils.From, thread-free LockAsync, the multi-monitor DoLock, and the two
 * reader/writer locks. Contention is always tested from a separate Thread, either through
 * OnOtherThread or through a holder from HoldOnOtherThread, because a waited task could run on the
 * thread that already owns the lock.
 */
using System;
using System.Threading;
using Xunit;

namespace Jalvara.Tests;

public class GuardAndLockTests
{
    // A thread of its own: a task waited on may run inline on the waiting thread, which holds the lock.
    private static T OnOtherThread<T>(Func<T> func)
    {
        // An exception from the thread is rethrown on the caller, so Assert.Throws sees its type.
        T result = default!;
        Exception? error = null;
        var thread = new Thread(() => { try { result = func(); } catch (Exception ex) { error = ex; } });
        thread.Start();
        thread.Join();
        if (error != null) throw error;
        return result;
    }

    /// <summary>
    /// Dispose always throws. The SafeDispose call below shows that the exception does not escape.
    /// </summary>
    private sealed class Throwing : IDisposable
    {
        public void Dispose() => throw new InvalidOperationException();
    }

    [Fact]
    public void Guards_PassGoodValues_AndThrowOnBadOnes()
    {
        Assert.Equal("a", Guard.NotNullOrWhitespace("a"));
        Assert.Equal(65535, Guard.ValidPort(65535));
        Guard.ValidIpPort(65535);
        // Index 2 with count 3 ends exactly at length 5, which is allowed. Count 4 below reaches 6
        // and throws.
        Guard.ValidRange(2, "i", 3, "n", 5);
        Assert.True(Guard.ValidUri("http://h/a", UriKind.Absolute, "u").IsAbsoluteUri);
        new Throwing().SafeDispose();

        Assert.Throws<ArgumentNullException>(() => Guard.NotNullOrWhitespace(" "));
        Assert.Throws<ArgumentNullException>(() => Guard.NotNull((object?)null));
        Assert.Throws<ArgumentOutOfRangeException>(() => Guard.ValidIpPort(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Guard.ValidPort(65536));
        Assert.Throws<ArgumentOutOfRangeException>(() => Guard.ValidRange(3, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => Guard.ValidRange(2, "i", 4, "n", 5));
        Assert.Throws<ArgumentException>(() => Guard.ValidUri(new Uri("a/b", UriKind.Relative), UriKind.Absolute, "u"));
        Assert.Throws<UriFormatException>(() => Guard.ValidUri("http://", UriKind.Absolute, "u"));
    }

    [Fact]
    public void Lock_IsHeldOnlyByItsThread_AndTimesOutElsewhere()
    {
        var sync = new object();
        using (Guard.Lock(sync))
        {
            Assert.True(sync.IsEntered());
            // The owning thread re-enters at once even with timeout 0. The inner dispose leaves
            // the outer hold in place.
            using (Guard.Lock(sync, 0)) { }
            Assert.True(sync.IsEntered());
            Assert.Throws<TimeoutException>(() => OnOtherThread(() => Guard.Lock(sync, 50)));
        }
        Assert.False(sync.IsEntered());
        using (Guard.SyncRoot()) { }
    }

    [Fact]
    public void SemaphoreLock_IsReentrantOnItsThread_AndExcludesOthers()
    {
        using var semaphore = new SemaphoreSlim(1);
        // The count is 1. A nested From on the same thread neither blocks nor releases the count
        // when disposed, so CurrentCount stays 0.
        var outer = LockUtils.From(semaphore, 50);
        using (LockUtils.From(semaphore, 50)) { }
        Assert.Equal(0, semaphore.CurrentCount);
        Assert.Throws<TimeoutException>(() => OnOtherThread(() => LockUtils.From(semaphore, 50)));

        outer.Dispose();
        // Once the outer hold is released, another thread can take the count and give it back.
        OnOtherThread(() => { LockUtils.From(semaphore, 50).Dispose(); return 0; });
        Assert.Equal(1, semaphore.CurrentCount);
    }

    [Fact]
    public void LockAsync_IsNotTiedToAThread()
    {
        var sync = new object();
        var held = Guard.LockAsync(sync, 50);
        // The same thread times out on a second attempt, and the first hold can be released from
        // another thread.
        Assert.Throws<TimeoutException>(() => Guard.LockAsync(sync, 50));

        OnOtherThread(() => { held.Dispose(); return 0; });
        Guard.LockAsync(sync, 50).Dispose();
    }

    // Holds sync on a thread of its own until the returned event is set.
    private static ManualResetEventSlim HoldOnOtherThread(object sync, out Thread thread)
    {
        var taken = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        // taken.Wait makes sure the monitor is held before the caller goes on.
        thread = new Thread(() => { lock (sync) { taken.Set(); release.Wait(); } });
        thread.Start();
        taken.Wait();
        return release;
    }

    [Fact]
    public void DoLock_WaitsForAContendedMonitor_ThenTakesAll()
    {
        object a = new(), b = new();
        var release = HoldOnOtherThread(a, out var holder);
        // The timer releases a after 50 ms. DoLock with an infinite timeout waits for it, then
        // holds both.
        using var timer = new Timer(_ => release.Set(), null, 50, Timeout.Infinite);

        using (LockUtils.DoLock(Timeout.Infinite, a, b))
            Assert.True(a.IsEntered() && b.IsEntered());
        Assert.False(a.IsEntered() || b.IsEntered());
        holder.Join();
    }

    [Fact]
    public void DoLock_Timeout_ReleasesTheMonitorsAlreadyTaken()
    {
        object a = new(), b = new();
        var release = HoldOnOtherThread(b, out var holder);

        // a is taken first, and b times out. a must be released again, and the same holds when a
        // null monitor throws.
        Assert.Throws<TimeoutException>(() => LockUtils.DoLock(50, a, b));
        Assert.False(a.IsEntered());
        Assert.Throws<ArgumentNullException>(() => LockUtils.DoLock(50, a, null!));
        Assert.False(a.IsEntered());
        release.Set();
        holder.Join();
    }

    [Fact]
    public void SingleReaderWriterLock_ReaderWaitsForWriter_NestedEntersAreFree_CancelThrows()
    {
        using var rw = new SingleReaderWriterLock();
        var writer = rw.AcquireWriterLock();
        // Holding the writer also counts as holding the reader. A nested writer acquire on the
        // same thread goes through.
        Assert.True(rw.IsWriterLockHeld && rw.IsReaderLockHeld);
        using (rw.AcquireWriterLock()) { }
        Assert.True(rw.IsWriterLockHeld);

        Assert.Throws<TimeoutException>(() => OnOtherThread(() => rw.EnterReaderLock(50)));
        // An already-cancelled token throws even though the timeout is long.
        Assert.Throws<OperationCanceledException>(() => OnOtherThread(() => rw.AcquireWriterLock(5000, new CancellationToken(true))));
        writer.Dispose();
        Assert.False(rw.IsWriterLockHeld);
        var asyncWriter = rw.EnterWriterLockAsync(TimeSpan.FromSeconds(1)).Result;
        // The async writer and reader holds can be released from another thread.
        OnOtherThread(() => { asyncWriter.Dispose(); return 0; });
        var asyncReader = rw.EnterReaderLockAsync(1000).Result;
        OnOtherThread(() => { asyncReader.Dispose(); return 0; });

        using (rw.EnterReaderLock(50))
        {
            using (rw.EnterReaderLock(50)) { }
            Assert.True(rw.IsReaderLockHeld);
            // While one thread holds the reader, another thread's read fails, and so does its
            // write.
            Assert.False(OnOtherThread(() => rw.TryEnterReadLock(50, out _)));
            Assert.Throws<TimeoutException>(() => OnOtherThread(() => rw.AcquireWriterLock(50)));
        }
        Assert.False(rw.IsReaderLockHeld);
        Assert.True(OnOtherThread(() => rw.TryEnterReadLock(50, out _)));
    }

    [Fact]
    public void ReaderWriterSyncLock_ReaderPassesAgainAfterRelease()
    {
        var rw = new ReaderWriterSyncLock();
        rw.EnterReaderLock();
        rw.ReleaseReadLock();
        Assert.False(rw.IsReaderLockHeld);
        rw.EnterReaderLock();
        // After a read is released, the same thread can read again and then also take the writer.
        rw.EnterWriterLock();

        Assert.True(rw.IsReaderLockHeld && rw.IsWriterLockHeld);
    }
}
