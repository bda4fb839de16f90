/*
 * Serialises delegates by chaining each one, under a lock, as a continuation of a single tail
 * task, so queued work runs one item at a time in submission order. Invoke queues an item and
 * blocks until it finishes, while InvokeAsync queues and returns at once; the ISynchronizeInvoke
 * members map onto these two. Complete blocks until everything queued before its first call has
 * run.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvara
{
    public sealed class SyncInvoke : ISynchronizeInvoke
    {
        /// <summary>
        /// This only reports the constructor flag; queuing does not depend on it.
        /// </summary>
        bool ISynchronizeInvoke.InvokeRequired => invokeRequired;

        private readonly bool invokeRequired;

        public SyncInvoke(bool invokeRequired = true)
        {
            this.invokeRequired = invokeRequired;
        }

        /// <summary>
        /// The tail starts completed, so the first item runs at once. Each item continues from the
        /// previous one whatever its outcome, so an item that throws does not stop later ones.
        /// </summary>
        private Task task = TaskEx.CompletedTask;
        private readonly object sync = new object();

        public void Invoke(Action action)
        {
            Task awaitable;

            lock (sync)
            {
                awaitable = task = task.ContinueWith(t => action());
            }

            // The wait happens outside the lock so that other threads can keep queueing, and the
            // item's exception is rethrown here. Calling this from inside a queued item waits on
            // work behind that item, so the call never returns.
            awaitable.GetAwaiter().GetResult();
        }

        private IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            return InvokeAsync(method, args, CancellationToken.None).AsTask();
        }

        IAsyncResult ISynchronizeInvoke.BeginInvoke(Delegate method, object[] args)
        {
            return BeginInvoke(method, args);
        }

        object ISynchronizeInvoke.EndInvoke(IAsyncResult result)
        {
            // BeginInvoke's task holds the delegate's result: this waits for it, or rethrows its
            // fault.
            return ((Task<object>)result).GetAwaiter().GetResult();
        }

        object ISynchronizeInvoke.Invoke(Delegate method, object[] args)
        {
            object result = null;
            // The closure captures DynamicInvoke's return value, and it is set before the wait in
            // Invoke(Action) ends.
            Invoke(new Action(() => result = method.DynamicInvoke(args)));
            return result;
        }

        public ValueTask InvokeAsync(Action action, CancellationToken cancellationToken = default)
        {
            return InvokeAsync(action, null, cancellationToken);
        }

        public ValueTask InvokeAsync(Delegate method, object[] args, CancellationToken cancellationToken)
        {

            Task awaitable;

            lock (sync)
            {
                // The token only cancels this continuation before it starts. Later ones still run
                // after it is cancelled, but not before the previous one has finished.
                awaitable = task = task.ContinueWith(t => method.DynamicInvoke(args), cancellationToken,
                    TaskContinuationOptions.LazyCancellation, TaskScheduler.Current);
            }
            
            // The continuation returns DynamicInvoke's result, so the wrapped task is a
            // Task<object>; AsTask hands back that same task, which is what the explicit EndInvoke
            // casts.
            return new ValueTask(awaitable);
        }

        private TaskCompletionSource completion = null;

        public void Complete()
        {
            lock (sync)
            {
                Task awaitable;

                // Only the first call chains the completion; later calls wait on the same task, so
                // work queued after the first Complete is not waited for.
                if (completion == null)
                {
                    completion = new TaskCompletionSource();
                    awaitable = task.ContinueWith(t => completion.SetCompleted());
                }
                else
                {
                    awaitable = completion.Task;
                }
            }

            completion.Task.GetAwaiter().GetResult();
        }
    }
}
