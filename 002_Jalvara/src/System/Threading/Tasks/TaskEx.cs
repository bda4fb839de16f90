/*
 * Holds task helpers: Run wrappers that take a scheduler, bridges that turn a cancellation token,
 * a wait handle or a timer into a Task, ValueTask conversions, fire-and-forget observation,
 * ConfigureAwait(false) shortcuts and two WhenAll variants. Each bridge follows one pattern. It
 * creates a TaskCompletionSource, registers a callback that completes or faults it, and returns
 * its Task at once for the caller to await.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Jalvara;
using Jalvara.Runtime.Core;

namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        #region .

        /// <summary>
        /// StartNew with an async delegate returns Task&lt;Task&gt;, and Unwrap gives a task that
        /// completes when the inner task does rather than when the delegate merely returns. These
        /// wrappers take an explicit scheduler, whereas Task.Run always uses the default one.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task Run(Func<object, Task> func, object state, TaskScheduler scheduler)
            => Task.Factory.StartNew(func, state, CancellationToken.None, TaskCreationOptions.None, scheduler).Unwrap();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task Run(Func<object, Task> func, object state, CancellationToken cancellationToken, TaskScheduler scheduler)
            => Task.Factory.StartNew(func, state, cancellationToken, TaskCreationOptions.None, scheduler).Unwrap();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task Run(Func<object, Task> func, object state, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler)
            => Task.Factory.StartNew(func, state, cancellationToken, creationOptions, scheduler).Unwrap();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task Run(Func<Task> func, TaskScheduler scheduler)
            => Task.Factory.StartNew(func, CancellationToken.None, TaskCreationOptions.None, scheduler).Unwrap();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task Run(Func<Task> func, CancellationToken cancellationToken, TaskScheduler scheduler)
            => Task.Factory.StartNew(func, cancellationToken, TaskCreationOptions.None, scheduler).Unwrap();


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task Run(Func<Task> func, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler)
            => Task.Factory.StartNew(
                func,
                cancellationToken,
                creationOptions,
                scheduler
            ).Unwrap();
        
        /// <summary>
        /// These overloads do the same for results: Unwrap turns Task&lt;Task&lt;T&gt;&gt; into
        /// Task&lt;T&gt; and carries over the inner result, exception or cancellation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task<T> Run<T>(Func<object, Task<T>> func, object state, TaskScheduler scheduler)
            => Task.Factory.StartNew(func, state, CancellationToken.None, TaskCreationOptions.None, scheduler).Unwrap();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task<T> Run<T>(Func<object, Task<T>> func, object state, CancellationToken cancellationToken, TaskScheduler scheduler)
            => Task.Factory.StartNew(func, state, cancellationToken, TaskCreationOptions.None, scheduler).Unwrap();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task<T> Run<T>(Func<object, Task<T>> func, object state, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler)
            => Task.Factory.StartNew(func, state, cancellationToken, creationOptions, scheduler).Unwrap();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task<T> Run<T>(Func<Task<T>> func, TaskScheduler scheduler)
            => Task.Factory.StartNew(func, CancellationToken.None, TaskCreationOptions.None, scheduler).Unwrap();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task<T> Run<T>(Func<Task<T>> func, CancellationToken cancellationToken, TaskScheduler scheduler)
            => Task.Factory.StartNew(func, cancellationToken, TaskCreationOptions.None, scheduler).Unwrap();


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task<T> Run<T>(Func<Task<T>> func, CancellationToken cancellationToken, TaskCreationOptions creationOptions, TaskScheduler scheduler)
            => Task.Factory.StartNew(
                func,
                cancellationToken,
                creationOptions,
                scheduler
            ).Unwrap();

        #endregion


        /// <summary>
        /// On cancellation the task is faulted with OperationCanceledException rather than
        /// cancelled, so awaiting it throws but its Status is Faulted. An already-cancelled token
        /// runs the callback inside Register, so the task is faulted before it is returned. A token
        /// that can never be cancelled leaves the task pending.
        /// </summary>
        public static Task AsTask(this CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource();
            cancellationToken.Register(() => tcs.SetException(new OperationCanceledException(cancellationToken)));
            return tcs.Task;
        }

        /// <summary>
        /// Makes a WaitHandle directly awaitable, so that awaiting the handle completes once it is
        /// signaled.
        /// </summary>
        public static TaskAwaiter GetAwaiter(this WaitHandle handle) => handle.AsTask().GetAwaiter();
        
        /// <summary>
        /// Registers a one-shot, untimed thread-pool wait whose callback completes the task and
        /// then unregisters the wait.
        /// </summary>
        public static Task AsTask(this WaitHandle handle)
        {
            Guard.NotNull(handle, nameof(handle));
            
            var tcs = new TaskCompletionSource();
            var @lock = new object();
            RegisteredWaitHandle? callbackhandle = null;
            
            callbackhandle = ThreadPool.RegisterWaitForSingleObject(
                handle,
                (_, _) =>
                {
                    // SetCompleted throws on a second completion, and executeOnlyOnce (the final
                    // true argument) limits the callback to a single run.
                    tcs.SetCompleted();
                    // The callback can run before RegisterWaitForSingleObject returns and assigns
                    // callbackhandle, for example when the handle is already signaled, and then
                    // the unregister step is skipped.
                    if (null != callbackhandle)
                    {
                        using (Guard.Lock(@lock))
                        {
                            callbackhandle.Unregister(null);
                        }
                    }
                },
                null,
                Timeout.Infinite,
                true
            );
            return tcs.Task;
        }

        /// <summary>
        /// The timer is not started here, so the caller must start it. The first Elapsed faults the
        /// task with TimeoutException and detaches the handler, so later elapses of an
        /// auto-resetting timer leave the task alone.
        /// </summary>
        public static Task AsTimeoutTask(this System.Timers.Timer timer)
        {
            TaskCompletionSource tcs = new TaskCompletionSource();
            timer.Elapsed += TimeoutConversionCallback;
            return tcs.Task;

            void TimeoutConversionCallback(object? o, EventArgs e)
            {
                timer.Elapsed -= TimeoutConversionCallback;
                // TrySetException copes with two Elapsed events that arrive on pool threads before
                // the handler is removed.
                tcs.TrySetException(new TimeoutException());
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static ValueTask AsValueTask(this Task<VoidResult> task) => new ValueTask(task);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static ValueTask<T> AsValueTask<T>(this Task<T> task) => new ValueTask<T>(task);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static ValueTask AsValueTask(this Task task) => new ValueTask(task);
        
        /// <summary>
        /// Runs body on the thread pool once per pass while predicate returns true, and the passes
        /// never overlap. A token already cancelled when a pass is queued makes Task.Run return a
        /// cancelled task, which ends the loop with OperationCanceledException. A body that throws
        /// ends the loop with its exception.
        /// </summary>
        internal static async Task Loop(
            Func<bool> predicate,
            Action     body,
            CancellationToken  cancellationToken)
        {
            while (predicate())
                await Task.Run(body, cancellationToken).ConfigureAwait(false);
        }
        

        /// <summary>
        /// Hands the task to a pool thread that awaits it and discards any exception, so faults and
        /// cancellations are lost without a trace and the caller never blocks.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static void FireAndForget(this Task task)
        {
            Guard.NotNull(task, nameof(task));
            
            _ = Task.Run(async () =>
            {
                try
                {
                    await task.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Swallow
                }
            });
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static void FireAndForget<T>(this ValueTask<T> task) => task.AsTask().FireAndForget();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static void FireAndForget(this ValueTask task) => task.AsTask().FireAndForget();

        /// <summary>
        /// func runs on the calling thread, so an exception it throws before returning a task
        /// reaches the caller; only the returned task's exceptions are swallowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static void FireAndForget(this Func<Task> task, CancellationToken cancellationToken = default) => task.Invoke().FireAndForget();


        /// <summary>
        /// Produces a Task by awaiting the ValueTask on a pool thread, which consumes the
        /// ValueTask, so it must not be awaited again.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task AsTask(this ValueTask task) => Task.Run(async () => await task.ConfigureAwait(false));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task<T> AsTask<T>(this ValueTask<T> task) => Task.Run(async () => await task.ConfigureAwait(false));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static ConfiguredTaskAwaitable NoAwait(this Task task)
        {
            // A null task is replaced by a completed one, so awaiting NoAwait on null returns at
            // once.
            task ??= Task.CompletedTask;
            return task.ConfigureAwait(false);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static ConfiguredValueTaskAwaitable NoAwait(this ValueTask task) => task.ConfigureAwait(false);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static ConfiguredValueTaskAwaitable<T> NoAwait<T>(this ValueTask<T> task)
        {
            Guard.NotNull(task, nameof(task));

            return task.ConfigureAwait(false);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static ConfiguredTaskAwaitable<T> NoAwait<T>(this Task<T> task)
        {
            Guard.NotNull(task, nameof(task));

            return task.ConfigureAwait(false);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        internal static Task Delay(TimeSpan pollInterval)
        {
            // Zero returns the shared completed task without creating a timer, and Task.Delay
            // handles every other value, including InfiniteTimeSpan, which never completes.
            if (pollInterval == TimeSpan.Zero)
                return System.Threading.Tasks.TaskEx.CompletedTask;
            else
                return Task.Delay(pollInterval);
        }

        /// <summary>
        /// This shortcut goes straight to Task.Run on the default pool scheduler, and an
        /// already-cancelled token gives a cancelled task without running the action.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        internal static Task Run( System.Action action, CancellationToken cancellationToken = default)
        {
            return Task.Run(action, cancellationToken);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        internal static Task<T> Run<T>(Func<T> func, CancellationToken cancellationToken = default)
        {
            return Task.Run(func, cancellationToken);
        }

        public static Task CompletedTask => Task.CompletedTask;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static Task<T> FromResult<T>(T result) => Task.FromResult(result);

        public static async Task<(T1, T2)> WhenAll<T1, T2>(Task<T1> task1, Task<T2> task2, CancellationToken cancellationToken = default)
        {
            // If the token is cancelled, OperationCanceledException is thrown and both tasks keep
            // running. Result is read only after both have finished, so it never blocks, and an
            // exception from either task is rethrown by the await first.
            await Task.WhenAll(task1, task2).WithCancellation(cancellationToken).NoAwait();
            return (task1.Result, task2.Result);
        }

        /// <summary>
        /// The returned task completes successfully once every task has finished, whether each ran
        /// to completion, faulted or was cancelled; results and exceptions are not collected.
        /// </summary>
        public static Task WhenAll<T>(this IEnumerable<Task<T>> tasks)
        {
            var tcs   = new TaskCompletionSource();
            // The sequence is enumerated once, and the continuations capture count as one shared
            // variable that Interlocked updates.
            var list  = tasks.ToList();
            int count = list.Count;
            // An empty sequence completes the returned task immediately, since no continuation
            // would ever do so.
            if (0 == count)
                tcs.SetCompleted();
            foreach (Task<T> value in list)
            {
                // The continuations are scheduled on TaskScheduler.Current as it stands when
                // WhenAll is called.
                value.ContinueWith(
                    t =>
                    {
                        // For 3 tasks count goes from 3 to 2 to 1 to 0, and only the continuation
                        // that reaches 0 completes the task, so SetCompleted runs once.
                        var newCount = Interlocked.Decrement(ref count);
                        if (0 == newCount)
                            tcs.SetCompleted();
                    },
                    TaskScheduler.Current
                );
            }

            return tcs.Task;
        }
    }
}
