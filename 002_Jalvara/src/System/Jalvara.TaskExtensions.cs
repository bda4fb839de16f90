/*
 * Stops awaiting a task once a token is cancelled or a timeout passes, without stopping the task
 * itself. Each ValueTask overload converts to Task, runs the Task version and wraps the result
 * back. Each generic Task version awaits the non-generic one and then reads Result. The core
 * methods race the task against a TaskCompletionSource that a token registration completes, and
 * the winner of that race decides whether to throw or to await the task.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace System
{
    public static class TaskExtensions
    {

        public static ValueTask<T> WithCancellation<T>(this ValueTask<T> task, CancellationToken token)
            => new ValueTask<T>(WithCancellation(task.AsTask(), token));

        public static ValueTask WithCancellation(this ValueTask task, CancellationToken token)
            => new ValueTask(WithCancellation(task.AsTask(), token));
        
        public static async Task WithCancellation(this Task task, CancellationToken token)
        {
            // The token callback completes this source; the static lambda receives it as state, so
            // no closure is captured.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            var registration = token.Register(
                static src =>
                {
                    Debug.Assert(src != null);
                    ((TaskCompletionSource<bool>) src).TrySetResult(true);
                },
                tcs
            );

            // Disposing the registration after the race keeps the callback from firing later for a
            // task that already won.
            using (registration)
            {
                // If the token wins, the OperationCanceledException carries that token, and the
                // original task keeps running without being awaited here.
                if (await Task.WhenAny(task, tcs.Task).ConfigureAwait(false) != task)
                {
                    throw new OperationCanceledException(token);
                }
            }

            // This is reached only when task finished first, and awaiting it rethrows its
            // exception or returns normally.
            await task.ConfigureAwait(false);
        }

        public static ValueTask<T> WithCancellationTimeout<T>(this ValueTask<T> task, TimeSpan timeout)
            => new ValueTask<T>(WithCancellationTimeout(task.AsTask(), timeout));
        
        public static ValueTask WithCancellationTimeout(this ValueTask task, TimeSpan timeout)
            => new ValueTask(WithCancellationTimeout(task.AsTask(), timeout));

        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken token)
        {
            await WithCancellation((Task) task, token).ConfigureAwait(false);

            // This does not block, because the await above returns only after task has completed.
            return task.Result;
        }

        public static async Task WithCancellationTimeout(this Task task, TimeSpan timeout)
        {
            // InfiniteTimeSpan (-1 ms) skips the timer and just awaits the task.
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                await task.ConfigureAwait(false);
                return;
            }

            // A zero or negative timeout other than -1 ms throws at once without waiting on task
            // at all.
            if (timeout.TotalMilliseconds <= 0)
            {
                // By standard conventions TimeoutException should be thrown when timed out
                // However DB reader and writes throw OperationCanceledException when user request cancellation.
                // We need to distinct this two and therefore throw OperationCanceledException for timeouts.
                throw new OperationCanceledException(null, new TimeoutException());
            }

            var cancellationSource = new CancellationTokenSource();
            TaskCompletionSource<bool> tcs  = new TaskCompletionSource<bool>();

            using System.Timers.Timer timer = new System.Timers.Timer(timeout.TotalMilliseconds);
            // When the interval elapses the timer cancels the source, so a 250 ms timeout gives an
            // Interval of 250; the using disposes the timer when the method ends.
            timer.Elapsed += (o, e) => cancellationSource.Cancel();

            CancellationTokenRegistration registration =
                cancellationSource.Token.Register(
                    static src =>
                    {
                        Debug.Assert(src != null);
                        ((TaskCompletionSource<bool>) src).TrySetResult(true);
                    },
                    tcs
                );

            using (registration)
            {
                timer.Start();

                // A timeout surfaces as OperationCanceledException that wraps a TimeoutException
                // and carries the internal source's token, not any caller token.
                if (await Task.WhenAny(task, tcs.Task).ConfigureAwait(false) == tcs.Task)
                {
                    throw new OperationCanceledException(
                        null,
                        new TimeoutException(),
                        cancellationSource.Token
                    );
                }
            }

            await task.ConfigureAwait(false);
        }
        
        public static async Task<T> WithCancellationTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            await WithCancellationTimeout((Task) task, timeout).ConfigureAwait(false);

            return task.Result;
        }
    }
}
