/*
 * A first-in, first-out queue that consumers can poll, block on or await. Enqueue and the dequeues
 * run inside the base class's Lock, so the count and two signals change together: each enqueue
 * sets both events and a dequeue that empties the queue resets both. Blocking TryDequeue waits on
 * the manual-reset event, and DequeueAsync waits on the auto-reset one from a pool task.
 */
namespace Jalvara.Collections
{
    using System.Collections.Concurrent;
    using Jalvara.Concurrent;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    [DebuggerDisplay("Count = {Count}")]
    public sealed class ObservableQueue<T> : ThreadSafeObject, IEnumerable<T>, IReadOnlyObserableQueue<T>
    {
        readonly ConcurrentQueue<T> queue = new ConcurrentQueue<T>();
        /// <summary>
        /// Auto-reset: each Set releases one waiter in DequeueAsync and then clears by itself.
        /// </summary>
        readonly AutoResetEvent semaphore = new AutoResetEvent(false);
        /// <summary>
        /// Stays set while the queue holds items, so any number of blocked TryDequeue calls see it;
        /// it is also exposed through WaitHandle.
        /// </summary>
        readonly ManualResetEventSlim waitHandle = new ManualResetEventSlim(false);

        public event EventHandler? ItemAvailable;

        public WaitHandle WaitHandle => waitHandle.WaitHandle;

        /// <summary>
        /// Walks a snapshot of the queue from its head, so index 0 is the next item to dequeue and
        /// the cost grows with the index.
        /// </summary>
        public T this[int index] => queue.ElementAt(index);

        public int Count
        {
            get
            {
                return Lock(() => queue.Count);
            }
        }

        public ObservableQueue(int capacity)
        {
        }

        public ObservableQueue()
        {
        }


        public void Enqueue(T item)
        {
            Guard.NotNull(item, nameof(item));
            bool raiseAvailable = false;
            Lock(() =>
            {
                queue.Enqueue(item);
                semaphore.Set();
                waitHandle.Set();
                // Computed inside the lock so only the enqueue that takes the queue from empty to
                // one item raises ItemAvailable, and the handler runs after the lock is released.
                raiseAvailable = queue.Count == 1;
            });
            if (raiseAvailable) ItemAvailable?.Invoke(this);
        }

        [DebuggerStepThrough]
        public ValueTask<T> DequeueAsync(CancellationToken cancellationToken)
        {
            return DequeueAsync(Timeout.InfiniteTimeSpan, cancellationToken);
        }

        public ValueTask<T> DequeueAsync(TimeSpan timeOut, CancellationToken cancellationToken)
        {
            long ts = Stopwatch.GetTimestamp();
            // Only a positive timeout bounds the wait; Timeout.InfiniteTimeSpan is -1 ms and takes
            // the unbounded branch below.
            bool wait = timeOut.TotalMilliseconds > 0;

            if (TryDequeue(out var item))
            {
                return new(item);
            }

            return new(Task.Run(() =>
            {
                while (true)
                {
                    if (wait)
                    {
                        int remainingMs;
                        try
                        {
                            // The remaining budget is the timeout less the time since the call
                            // began, e.g. 500 ms after 320 ms leaves 180 ms; zero or less, or an
                            // ArgumentOutOfRangeException here, becomes TimeoutException.
                            remainingMs = (int)(timeOut - Utils.GetElapsedTime(ts)).TotalMilliseconds;
                            if (remainingMs <= 0) throw new TimeoutException();
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            throw new TimeoutException();
                        }

                        semaphore.WaitOne(remainingMs, cancellationToken);
                    }
                    else if (timeOut == Timeout.InfiniteTimeSpan)
                    {
                        semaphore.WaitOne(Timeout.Infinite, cancellationToken);
                    }

                    // Another consumer may take the item between the wake-up and this call, so a
                    // failed attempt loops back to wait again.
                    if (TryDequeue(out item))
                    {
                        break;
                    }
                }

                return item;
            }, cancellationToken));
        }

        /// <summary>
        /// Truncates to whole milliseconds; Timeout.InfiniteTimeSpan converts to -1, which equals
        /// Timeout.Infinite.
        /// </summary>
        public bool TryDequeue(TimeSpan timeout, [NotNullWhen(true)] out T item) => TryDequeue(timeout: (int)timeout.TotalMilliseconds, out item);

        public bool TryDequeue(int timeout, [NotNullWhen(true)] out T item)
        {
            T found = default;
            bool dequeued = false;
            long ts = Stopwatch.GetTimestamp();

            while (!dequeued)
            {
                if (timeout != Timeout.Infinite)
                {
                    int remaining = (int)Utils.GetRemainingMilliseconds(timeout, ts);
                    // Expiry throws TimeoutException rather than returning false, so this overload
                    // only ever returns true.
                    if (remaining < 0 || !waitHandle.Wait(remaining))
                    {
                        throw new TimeoutException();
                    }
                }
                else
                {
                    waitHandle.Wait();
                }

                Lock(() =>
                {
                    if (dequeued = queue.TryDequeue(out found))
                    {
                        onDequeued();
                    }
                });


                if (dequeued)
                {
                    break;
                }
            }

            item = found;
            return dequeued;
        }

        /// <summary>
        /// Runs only inside Lock, so no enqueue can slip between the empty check and the resets and
        /// leave the signals cleared with an item waiting.
        /// </summary>
        private void onDequeued()
        {
            if (queue.IsEmpty)
            {
                semaphore.Reset();
                waitHandle.Reset();
            }
        }

        public bool TryDequeue([NotNullWhen(true)] out T item)
        {
            T found = default(T);
            bool dequeued = false;
            Lock(() =>
            {
                if (dequeued = queue.TryDequeue(out found)) onDequeued();
            });
            item = found;
            return dequeued;
        }

        public IEnumerator<T> GetEnumerator() => queue.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void CopyTo(T[] array, int arrayIndex)
        {
            queue.CopyTo(array, arrayIndex);
        }


    }
}
