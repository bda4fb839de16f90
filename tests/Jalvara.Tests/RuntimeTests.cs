/*
 * Exercises runtime helpers: dispose-once behaviour and locked access on a ThreadSafeObject
 * subclass, the WhenAll and await extensions over task arrays, the pooled CancellationTokenSource,
 * and WeakCollection's handling of collected items. Each test builds its own objects, except the
 * pool test, which goes through the shared Pools instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Jalvara.Collections;
using Jalvara.Concurrent;
using Xunit;

namespace Jalvara.Tests;

public class RuntimeTests
{
    /// <summary>
    /// Counter counts ReleaseResources calls so the test can see how often disposal reached it, and
    /// routes Increment through the base Lock so that it fails once disposed.
    /// </summary>
    private sealed class Counter : ThreadSafeObject
    {
        public int Released;
        public int Value;

        public void Increment() => Lock(() => { Value++; });

        protected override void ReleaseResources() => Released++;
    }

    [Fact]
    public void DisposableObservable_DisposesOnce_AndLockThrowsAfterwards()
    {
        var counter = new Counter();
        counter.Increment();
        IDisposableObservable observable = counter;

        observable.Dispose();
        // The second Dispose must do nothing more: Released stays at 1.
        observable.Dispose();

        Assert.True(observable.IsDisposed);
        Assert.Equal(1, counter.Released);
        Assert.Equal(1, counter.Value);
        Assert.Throws<ObjectDisposedException>(counter.Increment);
    }

    [Fact(Timeout = 5000)]
    public async Task AwaitingTasks_CompletesWhenAllFinished_FaultedAndCancelledIncluded()
    {
        var pending = new TaskCompletionSource<int>();
        // One pending, one faulted and one cancelled task; the combined task must wait for the
        // pending one, and it is awaited without a try, so it must not throw for the other two.
        Task[] tasks = [pending.Task, Task.FromException(new InvalidOperationException()), Task.FromCanceled(new CancellationToken(true))];

        var all = tasks.WhenAll();
        Assert.False(all.IsCompleted);

        pending.SetResult(1);
        await all;
        // Awaiting the array itself gives back the same array.
        Task[] finished = await tasks;
        Assert.Equal(tasks, finished);
        // An empty array gives an already completed task.
        Assert.True(Array.Empty<Task>().WhenAll().IsCompleted);
    }

    [Fact]
    public void PooledCancellationTokenSource_CancelledSourceIsNotHandedOutAgain()
    {
        var cts = Pools.CancellationTokenSource.Get();
        cts.Cancel();
        // A returned source that was cancelled must not be reused; the next Get has to hand out an
        // uncancelled one.
        Pools.Return(cts);

        Assert.False(Pools.CancellationTokenSource.Get().IsCancellationRequested);
    }

    /// <summary>
    /// NoInlining keeps the new object out of the test method's frame, so nothing on its stack
    /// roots it and the collections below can reclaim it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddUnreferenced(WeakCollection<object> items) => items.Add(new object());

    [Fact]
    public void WeakCollection_EnumeratesLiveItems_DropsCollectedOnes()
    {
        var items = new WeakCollection<object>();
        var live = new object();
        items.Add(live);
        AddUnreferenced(items);

        // Collect, wait for finalizers, then collect again, so the weakly held object is gone
        // before enumeration.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

        Assert.Equal(new[] { live }, items);
        items.Remove(live);
        Assert.Empty(items);
        // KeepAlive keeps live reachable until after the assertions, so only the unreferenced
        // object can be collected.
        GC.KeepAlive(live);
    }
}
