/*
 * Tests LockTaskScheduler (binding a context object to one worker thread, ordering, faults,
 * cancellation, idle timeouts and cleanup), SyncInvoke's serial queue and ISynchronizeInvoke
 * surface, LazyAsync, task helper extensions, timers and stopwatches, token combining, and wait
 * helpers that throw on timeout or cancel. Several tests reach the private fields nbQueuedTasks
 * and workerWaitTimeout by reflection, so renaming those fields breaks the tests only at run time.
 * Waits are capped with Long, so that a hang shows up as a failure.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Jalvara.IO;
using Jalvara.Threading;
using Jalvara.Threading.Tasks;
using Xunit;

namespace Jalvara.Tests;

public class SchedulerAndTaskTests
{
    /// <summary>
    /// Cap for the waits in this class, so a deadlock surfaces as a timeout failure rather than a
    /// hung run.
    /// </summary>
    private static readonly TimeSpan Long = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task LockTaskScheduler_RunsBoundWorkOnOneThread()
    {
        var scheduler = new LockTaskScheduler();
        var ctx = new object();
        int thread = 0;

        // The first run on ctx records the thread it ran on; later runs on the same ctx must land
        // on that same thread.
        Assert.Equal(42, await scheduler.Run(ctx, () => { thread = Environment.CurrentManagedThreadId; return 42; }).AsTask().WaitAsync(Long));
        Assert.Equal(thread, await scheduler.Run(ctx, () => Environment.CurrentManagedThreadId).AsTask().WaitAsync(Long));
        Assert.Equal(thread, await scheduler.Run(ctx, () =>
        {
            int sent = 0;
            // Inside bound work a SynchronizationContext is current, and Send on it must run the
            // callback on the bound thread.
            SynchronizationContext.Current!.Send(_ => sent = Environment.CurrentManagedThreadId, null);
            return sent;
        }).AsTask().WaitAsync(Long));
        // The scheduler also works as a plain TaskScheduler for TaskFactory.
        Assert.Equal(7, await Task.Factory.StartNew(() => 7, CancellationToken.None, TaskCreationOptions.None, scheduler).WaitAsync(Long));
        await scheduler.Run(() => { }, TaskScheduleFlag.None).AsTask().WaitAsync(Long);
        // Once all work has run, the private queued-task counter must be back at zero.
        Assert.Equal(0, typeof(LockTaskScheduler).GetField("nbQueuedTasks", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(scheduler));

        scheduler.Unbind(ctx);
        scheduler.Shutdown();
        // After Shutdown, Run throws instead of queuing.
        Assert.Throws<ObjectDisposedException>(() => scheduler.Run(ctx, () => 1));
    }

    // A context whose worker waits before binding it until the test has parked work for it, and once it has
    // bound it (event 111) until the test has queued more.
    private sealed class HeldContext : EventListener, LockTaskScheduler.IThreadBindingContext
    {
        /// <summary>
        /// Parked and Queued are set by the test and Bound by the listener; together they form a
        /// handshake with the worker.
        /// </summary>
        public readonly ManualResetEventSlim Parked = new(), Bound = new(), Queued = new();

        /// <summary>
        /// Holds the worker in OnBind until the test has queued the first five items, so all five
        /// are pending before any of them runs.
        /// </summary>
        public void OnBind(LockTaskScheduler.Worker worker) => Parked.Wait(Long);

        protected override void OnEventSourceCreated(EventSource source)
        {
            // Only this source's events are enabled; event 111 comes from it.
            if (source.Name == "Jalvara-Ldap-Server") EnableEvents(source, EventLevel.Informational);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            // Payload index 1 is compared with this context's ToString, so only the bind event for
            // this context counts; the thread writing the event is then held inside the listener
            // until the second batch is queued.
            if (e.EventId == 111 && Equals(e.Payload![1], ToString())) { Bound.Set(); Queued.Wait(Long); }
        }
    }

    [Fact]
    public async Task LockTaskScheduler_RunsOneContextsWorkInTheOrderItWasQueued()
    {
        using var ctx = new HeldContext();
        var scheduler = new LockTaskScheduler(1);
        var order = new ConcurrentQueue<int>();
        Func<int, Task> run = i => scheduler.Run(ctx, () => order.Enqueue(i)).AsTask();

        // Items 0 to 4 are queued while the worker is held in OnBind, and items 5 to 9 while it is
        // held in the bind event.
        var runs = Enumerable.Range(0, 5).Select(run).ToList();
        ctx.Parked.Set();
        Assert.True(ctx.Bound.Wait(Long));
        runs.AddRange(Enumerable.Range(5, 5).Select(run));
        ctx.Queued.Set();

        await Task.WhenAll(runs).WaitAsync(Long);
        // Despite being queued at those two different stages, all ten must run in queue order, 0
        // to 9.
        Assert.Equal(Enumerable.Range(0, 10), order);
        scheduler.Shutdown();
    }

    [Fact]
    public async Task LockTaskScheduler_FaultedOrCancelledWork_CompletesItsAwaiter()
    {
        var scheduler = new LockTaskScheduler();
        var ctx = new object();
        // A first run binds ctx before the faulting item is queued.
        await scheduler.Run(ctx, () => 0).AsTask().WaitAsync(Long);

        var faulted = scheduler.Run(ctx, new Func<int>(() => throw new InvalidOperationException()));
        // Running more work afterwards shows the worker outlived the exception, and the fault must
        // still reach the first awaiter.
        await scheduler.Run(ctx, () => 0).AsTask().WaitAsync(Long);
        await Assert.ThrowsAsync<InvalidOperationException>(() => faulted.AsTask().WaitAsync(Long));

        using var gate = new ManualResetEventSlim();
        using var cts = new CancellationTokenSource();
        // The blocker keeps the bound worker busy, so the cancellable item is still queued when
        // its token fires; gate is released only after Cancel.
        var blocker = scheduler.Run(ctx, () => gate.Wait());
        var cancelled = scheduler.Run(ctx, () => 1, cts.Token).AsTask();
        cts.Cancel();
        gate.Set();
        // The cancelled item's awaiter must end with an OperationCanceledException rather than
        // hang.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.WaitAsync(Long));
        scheduler.Shutdown();
    }

    /// <summary>
    /// Sets the private idle wait timeout by reflection, so workers give up after a short idle
    /// time.
    /// </summary>
    private static LockTaskScheduler WithIdleTimeout(TimeSpan idle)
    {
        var scheduler = new LockTaskScheduler();
        typeof(LockTaskScheduler).GetField("workerWaitTimeout", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(scheduler, idle);
        return scheduler;
    }

    [Fact]
    public async Task LockTaskScheduler_AfterIdleWorkersLeave_WorkStillRuns()
    {
        var unbound = WithIdleTimeout(TimeSpan.FromMilliseconds(50));
        var bound = WithIdleTimeout(TimeSpan.FromMilliseconds(50));
        var ctx = new object();
        await unbound.Run(() => { }).WaitAsync(Long);
        int thread = await bound.Run(ctx, () => Environment.CurrentManagedThreadId).AsTask().WaitAsync(Long);

        // 200 ms is four times the 50 ms idle timeout, giving the workers of both schedulers time
        // to go idle before the next runs.
        await Task.Delay(200);

        await unbound.Run(() => { }).WaitAsync(Long);
        // After the idle period, the bound context must still report the same thread id.
        Assert.Equal(thread, await bound.Run(ctx, () => Environment.CurrentManagedThreadId).AsTask().WaitAsync(Long));
        unbound.Shutdown();
        bound.Shutdown();

        var cleaned = new LockTaskScheduler();
        var contexts = Enumerable.Range(0, 6).Select(_ => new object()).ToArray();
        await Task.WhenAll(contexts.Select(c => cleaned.Run(c, () => { }).AsTask())).WaitAsync(Long);
        await Task.Delay(50);
        // Once all six contexts have finished, Cleanup is expected to return 0, and a cleaned
        // context can still take work afterwards.
        Assert.Equal(0, cleaned.Cleanup());
        await cleaned.Run(contexts[0], () => { }).AsTask().WaitAsync(Long);
        cleaned.Shutdown();
    }

    [Fact]
    public async Task SyncInvoke_RunsActionsOneAfterAnotherInOrder()
    {
        var invoker = new SyncInvoke();
        var order = new ConcurrentQueue<int>();

        // Five items are queued asynchronously, then one is run through the synchronous Invoke;
        // the expected order is 0 to 5.
        var pending = Enumerable.Range(0, 5).Select(i => invoker.InvokeAsync(() => order.Enqueue(i)).AsTask()).ToArray();
        invoker.Invoke(() => order.Enqueue(5));
        // Complete is called before awaiting, and the already queued items must still finish.
        invoker.Complete();

        await Task.WhenAll(pending).WaitAsync(Long);
        Assert.Equal(Enumerable.Range(0, 6), order);

        ISynchronizeInvoke sync = invoker;
        // The argument array is passed to the delegate: 21 * 2 = 42, and below 41 + 1 = 42.
        Assert.Equal(42, sync.Invoke(new Func<int, int>(x => x * 2), new object[] { 21 }));
        Assert.Equal(42, sync.EndInvoke(sync.BeginInvoke(new Func<int, int>(x => x + 1), new object[] { 41 })));
        var faulted = sync.BeginInvoke(new Action(() => throw new InvalidOperationException()), null);
        Assert.True(faulted.AsyncWaitHandle.WaitOne(Long));
        // EndInvoke wraps the delegate's exception in a TargetInvocationException.
        var fault = Assert.Throws<TargetInvocationException>(() => sync.EndInvoke(faulted));
        Assert.IsType<InvalidOperationException>(fault.InnerException);
    }

    [Fact]
    public async Task SyncInvoke_CancelledInvoke_DoesNotLetTheNextOneOverlap()
    {
        var invoker = new SyncInvoke();
        using var gate = new ManualResetEventSlim();
        using var cts = new CancellationTokenSource();
        using var thirdRan = new ManualResetEventSlim();
        bool firstRunning = true, overlapped = false;

        // first blocks on gate, second is cancelled while queued behind it, and third records
        // whether first was still running when it started.
        var first = invoker.InvokeAsync(() => { gate.Wait(); firstRunning = false; }).AsTask();
        var second = invoker.InvokeAsync(() => { }, cts.Token).AsTask();
        cts.Cancel();
        var third = invoker.InvokeAsync(() => { overlapped = firstRunning; thirdRan.Set(); }).AsTask();

        // Gives third up to 100 ms; if cancelling second had let the queue move on, third would
        // run now and see firstRunning still true.
        thirdRan.Wait(100);
        gate.Set();
        await third.WaitAsync(Long);
        Assert.False(overlapped);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second);
    }

    [Fact]
    public async Task LazyAsync_RunsItsFactoryOnce()
    {
        int calls = 0;
        // calls goes from 0 to 1 on the first evaluation, giving 1 * 10 = 10.
        var lazy = new LazyAsync<int>(() => ++calls * 10);

        // Construction alone does not run the factory.
        Assert.Equal(0, calls);
        Assert.Equal(10, await lazy.Value);
        Assert.Equal(10, await lazy.Value);
        Assert.Equal(1, calls);
        // A factory that returns a Task<int> is accepted too, and its result is unwrapped.
        Assert.Equal(5, await new LazyAsync<int>(() => Task.FromResult(5)).Value);
    }

    [Fact]
    public async Task TaskPlumbing_RunsWaitsAndRethrows()
    {
        // WhenAll over two tasks of different types yields a tuple of their results.
        Assert.Equal((1, "b"), await TaskEx.WhenAll(Task.FromResult(1), Task.FromResult("b")));
        Assert.Equal(3, await TaskEx.Run(() => Task.FromResult(3), TaskScheduler.Default));

        var fault = new InvalidOperationException();
        var mixed = new[] { Task.FromResult(1), Task.FromException<int>(fault) };
        // Awaited without a try, so WhenAll over this array must complete even though one task
        // faulted.
        await TaskEx.WhenAll(mixed).WaitAsync(Long);

        var tcs = new TaskCompletionSource<int>();
        // On a faulted task, RethrowOrGetResult throws the same exception instance and also faults
        // the given TaskCompletionSource with it.
        Assert.Same(fault, Assert.Throws<InvalidOperationException>(() => mixed[1].RethrowOrGetResult(tcs)));
        Assert.Same(fault, tcs.Task.Exception!.InnerException);
        Assert.Equal(1, mixed[0].RethrowOrGetResult(new TaskCompletionSource<int>()));
        // Unwrap of an AggregateException with a single inner exception returns that inner
        // exception.
        Assert.Same(fault, new AggregateException(fault).Unwrap());
        // IsFatal looks inside an AggregateException: an OutOfMemoryException inside it counts as
        // fatal.
        Assert.True(Fx.IsFatal(new AggregateException(new OutOfMemoryException())));
        Assert.False(Fx.IsFatal(fault));

        var later = new TaskCompletionSource<int>();
        later.SetAsyncResult(9);
        Assert.Equal(9, await later.Task.WaitAsync(Long));
        // A token that is already cancelled turns into a task that ends cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new CancellationToken(true).AsTask());
    }

    [Fact]
    public void NonGenericRethrowOrGetResult_CompletesAfterOnCompleted_AndPassesItsFault()
    {
        // The non-generic TaskCompletionSource is looked up by full name in TaskEx's assembly, and
        // the overload that takes it is then found by reflection.
        var tcsType = typeof(TaskEx).Assembly.GetType("System.Threading.Tasks.TaskCompletionSource", true)!;
        var rethrow = typeof(Extensions).GetMethod("RethrowOrGetResult", new[] { typeof(Task), tcsType, typeof(Action) })!;
        var fault = new InvalidOperationException();

        var tcs = Activator.CreateInstance(tcsType)!;
        var seen = TaskStatus.Created;
        // The callback records the status of the tcs task while it runs; it must not be
        // RanToCompletion yet, so the tcs completes only after the callback.
        rethrow.Invoke(null, new object[] { Task.CompletedTask, tcs, new Action(() => seen = ((Task)tcsType.GetProperty("Task")!.GetValue(tcs)!).Status) });
        Assert.NotEqual(TaskStatus.RanToCompletion, seen);

        tcs = Activator.CreateInstance(tcsType)!;
        // An exception thrown by the callback becomes the fault of the tcs task.
        rethrow.Invoke(null, new object[] { Task.CompletedTask, tcs, new Action(() => throw fault) });
        Assert.Same(fault, ((Task)tcsType.GetProperty("Task")!.GetValue(tcs)!).Exception!.InnerException);
    }

    [Fact]
    public async Task WithCancellation_EndsTheWaitOnCancelOrTimeout()
    {
        var never = new TaskCompletionSource<int>().Task;
        using var cts = new CancellationTokenSource(50);

        // The token fires after 50 ms and ends the wait on a task that never completes.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => never.WithCancellation(cts.Token).WaitAsync(Long));
        var timeout = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => never.WithCancellationTimeout(TimeSpan.FromMilliseconds(50)).WaitAsync(Long));
        // The timeout variant throws an OperationCanceledException whose inner exception is a
        // TimeoutException.
        Assert.IsType<TimeoutException>(timeout.InnerException);
        // Without a WaitAsync cap, so a zero timeout must fail at once rather than hang.
        var zero = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => never.WithCancellationTimeout(TimeSpan.Zero));
        Assert.IsType<TimeoutException>(zero.InnerException);
        // With an infinite timeout, a completed task simply yields its result.
        Assert.Equal(4, await Task.FromResult(4).WithCancellationTimeout(Timeout.InfiniteTimeSpan));
    }

    [Fact]
    public void TimeBudgets_MeasureAndExpire()
    {
        using var fired = new ManualResetEventSlim();
        // AsTimer gives a value that converts to a CancellationToken, which fires after 50 ms.
        var timer = TimeSpan.FromMilliseconds(50).AsTimer();
        ((CancellationToken)timer).Register(fired.Set);

        var start = Stopwatch.GetTimestamp();
        var sw = Stopwatch.StartNew();
        var mini = new MiniStopwatch(60);
        mini.Start();
        Assert.True(fired.Wait(Long));
        // With the timer token already fired, WaitOne throws a cancellation rather than waiting 5
        // s.
        Assert.Throws<OperationCanceledException>(() => new ManualResetEvent(false).WaitOne(5000, timer));
        Thread.Sleep(20);

        // At least the 50 ms of the timer has passed by here; the lower bound of 45 leaves some
        // slack for timer jitter.
        Assert.InRange(Utils.GetElapsedMilliseconds(start), 45, 5000);
        Assert.InRange(Utils.GetElapsedTime(start).TotalMilliseconds, 45, 5000);
        // Timeout(-1) passes infinite through unchanged.
        Assert.Equal(-1, sw.Timeout(-1));
        // Timeout(60000) returns what is left of 60 s after the time already spent, so just under
        // 60000.
        Assert.InRange(sw.Timeout(60000), 50000, 60000);
        // Some 70 ms or more have passed (the 50 ms timer plus the 20 ms sleep), so a 40 ms budget
        // is already spent and throws.
        Assert.Throws<TimeoutException>(() => sw.Timeout(40));
        // The 60 ms MiniStopwatch budget has also run out, so reading Counter throws.
        Assert.Throws<TimeoutException>(() => mini.Counter);
        // An infinite budget reports -1 as remaining.
        Assert.Equal(-1, new MiniStopwatch(Timeout.Infinite).RemainingMilliseconds);
        // Expected count of whole seconds between the Unix epoch and the given UTC instant.
        Assert.Equal(1577836800, Epoch.Unix.TotalSeconds(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
        // Converting the instant to local time does not change the result, which is seconds * 1e9
        // nanoseconds.
        Assert.Equal(1577836800e9, Epoch.Unix.TotalNanoSeconds(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime()));
    }

    [Fact]
    public void Combine_CancelsWhenEitherTokenDoes()
    {
        using var a = new CancellationTokenSource();
        using var b = new CancellationTokenSource();

        // Combining with None returns the original token.
        Assert.Equal(a.Token, a.Token.Combine(CancellationToken.None));
        // Combining with a source gives a token that fires when either side is cancelled.
        var both = a.Token.Combine(b);
        Assert.False(both.IsCancellationRequested);
        b.Cancel();
        Assert.True(both.IsCancellationRequested);
    }

    [Fact]
    public void Enter_ThrowsOnTimeout_AndOnCancel()
    {
        // The int, TimeSpan and long overloads of Enter turn a timed-out wait into a
        // TimeoutException.
        Assert.Throws<TimeoutException>(() => new SemaphoreSlim(0).Enter(50, CancellationToken.None));
        Assert.Throws<TimeoutException>(() => new ManualResetEvent(false).Enter(50));
        Assert.Throws<TimeoutException>(() => new ManualResetEventSlim(false).Enter(50L));
        // A token that is already cancelled throws OperationCanceledException even with a long
        // timeout.
        Assert.Throws<OperationCanceledException>(() => new SemaphoreSlim(0).Enter(TimeSpan.FromSeconds(5), new CancellationToken(true)));
        Assert.Throws<OperationCanceledException>(() => new ManualResetEvent(false).WaitOne(5000, new CancellationToken(true)));

        var semaphore = new SemaphoreSlim(1);
        // A successful Enter takes one count, leaving 0.
        semaphore.Enter(50, CancellationToken.None);
        Assert.Equal(0, semaphore.CurrentCount);
    }
}
