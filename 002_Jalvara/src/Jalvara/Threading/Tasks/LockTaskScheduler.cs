/*
 * Runs work on its own background worker threads and lets a context object be bound to one worker,
 * so that all work sent for that context runs on that same thread. Framework Tasks come in through
 * QueueTask and pooled value-task sources come in through the Run overloads. Unbound work goes
 * into the shared taskQueue. Work for a bound context goes into its worker's private queue, found
 * through tnxDict. Work for a context whose binding is still pending is parked in concurrentRuns
 * until a worker binds it. Counters guarded by the lock on allWorkers decide when to add threads,
 * up to MaximumConcurrencyLevel. Each worker loops in WorkerWaiter.Wait, calls onWorkerBusy and
 * onWorkerDone around each item, and leaves on shutdown, on removal, or after an idle timeout
 * while it is unbound.
 */
using Microsoft.Extensions.ObjectPool;
using Jalvara.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;

using Jalvara.Threading;

using Thread = System.Threading.Thread;
using Jalvara.Runtime.Core;
using Jalvara.Collections;
using Jalvara.Diagnostics.Debug;
using System.Diagnostics.Tracing;

namespace Jalvara.Threading.Tasks
{
    /// <summary>
    /// A TaskScheduler with its own pool of dedicated threads. Disposing it through IDisposable
    /// runs Shutdown.
    /// </summary>
    public class LockTaskScheduler : TaskScheduler, IDisposable
    {
        /// <summary>
        /// A list of all workers
        /// </summary>
        private readonly List<Worker> allWorkers;

        /// <summary>
        /// Set by onWorkerDone after every item and reset by onWorkerBusy once no worker is free.
        /// queueTask waits on it briefly before it decides to add a thread. It is a manual-reset
        /// event, so while it stays set that wait returns at once.
        /// </summary>
        private readonly ManualResetEvent workerAvailableEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set when an unbound worker finishes an item or a context is unbound. Reset by bind once
        /// every worker is bound. The waiting loops in scheduleOnUnboundWorker and scheduleCore
        /// block on it.
        /// </summary>
        private readonly ManualResetEvent unboundedWorkerAvailable = new ManualResetEvent(false);

        // A queue used to schedule task without needing a transaction context.
        private readonly ObservableQueue<WorkTask> taskQueue = new ObservableQueue<WorkTask>();

        /// <summary>
        /// Keyed by context object. Holds items requested for a context whose first item has
        /// already started a worker or a wait, but whose binding has not happened yet. scheduleCore
        /// adds the entry, and bind drains it through RemoveConcurrentContext.
        /// </summary>
        private readonly Dictionary<object, List<ITaskContext>> concurrentRuns = new Dictionary<object, List<ITaskContext>>();

        /// <summary>
        /// Length of one idle wait of a worker. An unbound worker that receives nothing for this
        /// long leaves its thread loop.
        /// </summary>
        private readonly TimeSpan workerWaitTimeout = TimeSpan.FromSeconds(30);

        // Dict used to re-schedule TaskFactory/Actions on the assigned worker
        private readonly ConcurrentDictionary<object, Worker> tnxDict = new ConcurrentDictionary<object, Worker>();

        /// <summary>
        /// Its token's wait handle is slot 0 of every worker's wait set, so cancelling it in
        /// Shutdown wakes every idle worker.
        /// </summary>
        private readonly CancellationTokenSource shutdown = new CancellationTokenSource();

        /// <summary>
        /// Milliseconds queueTask waits for a worker to become available before it creates a thread
        /// for the availability timeout.
        /// </summary>
        internal const int c_threadCreationTimeout = 25;
        /// <summary>
        /// Number of free workers Cleanup requires beyond the SafeWorkerCount and the queued items
        /// before it removes any worker.
        /// </summary>
        internal const int c_cleanupSafetyMargin = 2;
        /// <summary>
        /// Total budget, in milliseconds, that the waiting loops spend looking for a fitting worker
        /// before they fall back to creating a thread.
        /// </summary>
        private const int c_threadWaitTimeout = 200;

        // Fast pooling of parameter
        private static readonly ListObjectPool<Worker> s_workerListPool = Pools.List<Worker>();
        /// <summary>
        /// Shared by all scheduler instances. A parameter goes back to the pool either through
        /// WorkerParameter.Release or from the waiter once it has copied the fields into a
        /// WorkTask.
        /// </summary>
        private static readonly ObjectPool<WorkerParameter> s_parameterPool = Pools.Create<WorkerParameter>();
        /// <summary>
        /// Held weakly so that TryGetScheduler can find a scheduler by its TaskScheduler.Id. Adding
        /// and searching are done under a lock on the collection itself.
        /// </summary>
        private static readonly WeakCollection<LockTaskScheduler> s_allSchedulers = new WeakCollection<LockTaskScheduler>();

        private static LockTaskScheduler s_instance;
        public static LockTaskScheduler Instance
        {
            get
            {
                // The lazy creation runs under a lock on a static object, so concurrent first
                // calls build only one shared scheduler.
                lock(s_workerListPool)
                {
                    if (s_instance == null) s_instance = new LockTaskScheduler();
                    return s_instance;
                }
            }
        }
        public const int DefaultMaximumConcurrencyLevel = 100;
       
        public LockTaskScheduler() : this(DefaultMaximumConcurrencyLevel) { }
       
        /// <summary>
        /// MaximumConcurrencyLevel is fixed here and caps nbTotalWorker. The list capacity is
        /// preset to that maximum.
        /// </summary>
        public LockTaskScheduler(int maxThreadCount)
        {
            Guard.PositiveArgument(maxThreadCount, true, nameof(maxThreadCount));
            MaximumConcurrencyLevel = maxThreadCount;

            allWorkers = new List<Worker>(MaximumConcurrencyLevel);

            // Registration uses the same lock that TryGetScheduler searches under.
            lock (s_allSchedulers)
            {
                s_allSchedulers.Add(this);
            }
        }

        // Number of work items pending completion
        private volatile int nbQueuedTasks;
        // Number of workers that currently processing a work item
        private volatile int nbBusyWorker;
        // Total number of threads in the pool
        private volatile int nbTotalWorker;
        // Number of bounded threads
        private volatile int nbBoundThreads;

        // State indicating if the scheduler is shutting down
        private volatile bool isShuttingDown;
        /// <summary>
        /// Set only at the end of Shutdown. Until then, calls during shutdown throw
        /// InvalidOperationException rather than ObjectDisposedException.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// queueTask creates threads without waiting while the total is below this count, and flags
        /// them SafeThread. Cleanup leaves this many free workers out of its count.
        /// </summary>
        public int SafeWorkerCount { get; } = 3;

        private bool hasFreeWorkers
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => NbFreeWorkers > 0;
        }

        public bool IsShuttingDown => isShuttingDown;

        /// <summary>
        /// True only on a thread running Worker.ExecuteTasks, for any scheduler instance, because
        /// it reads the thread-static current worker.
        /// </summary>
        public static bool IsPoolThread => LockTaskScheduler.Worker.IsOnPoolThread;

        /// <summary>
        /// Reads return null off a pool thread. Writes throw InvalidOperationException off a pool
        /// thread, and on a worker they bind or unbind that worker through Worker.Context.
        /// </summary>
        public static object ThreadBindingContext
        {
            get => LockTaskScheduler.Worker.CurrentContext;
            set => LockTaskScheduler.Worker.CurrentContext = value;
        }
        public override int MaximumConcurrencyLevel { get; }
        /// <summary>
        /// Works on the worker of the calling thread, whichever scheduler owns it, not necessarily
        /// this instance.
        /// </summary>
        public object CurrentContext
        {
            get => LockTaskScheduler.Worker.CurrentContext;
            set => LockTaskScheduler.Worker.CurrentContext = value;
        }
        /// <summary>
        /// nbTotalWorker already includes workers reserved in createThread before their thread
        /// starts, so concurrent creators see the reservation.
        /// </summary>
        private bool canCreateThread => Utils.Interlocked.Get(ref nbTotalWorker) < MaximumConcurrencyLevel;
        public int BoundedThreadCount
        {
            get
            {
                throwIfDisposed();
                return Utils.Interlocked.Get(ref nbBoundThreads);
            }
        }
        /// <summary>
        /// Example: 5 workers with 3 busy gives 2 free. The two counters are read one after the
        /// other, so the value is exact only under stateLock.
        /// </summary>
        private int NbFreeWorkers => Utils.Interlocked.Get(ref nbTotalWorker) - Utils.Interlocked.Get(ref nbBusyWorker);
        public int WorkerCount
        {
            get
            {
                // Takes the same monitor as stateLock, but with a plain lock that has no timeout.
                lock(allWorkers)
                {
                    return allWorkers.Count;
                }
            }
        }
        internal static bool TryGetScheduler(int id, [NotNullWhen(true)] out LockTaskScheduler scheduler)
        {
            lock (s_allSchedulers)
            {
                // Matches on TaskScheduler.Id. Schedulers already collected or removed by Shutdown
                // are not found.
                scheduler = s_allSchedulers.FirstOrDefault(x => x.Id == id);
            }

            return scheduler != null;
        }

        /// <summary>
        /// Returning false means a task is never run inline on the calling thread; it always goes
        /// through QueueTask. The check still throws once the scheduler is disposed or shutting
        /// down.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            throwIfDisposedOrShuttingdown();

            return false;
        }

        /// <summary>
        /// Snapshot of the shared queue only. Items in workers' private queues or parked in
        /// concurrentRuns are not reported. Items from the Run overloads have no Task and are
        /// filtered out.
        /// </summary>
        protected override IEnumerable<Task> GetScheduledTasks()
        {
            throwIfDisposedOrShuttingdown();

            Task[] tasks;
            lock (allWorkers)
            {
                tasks = taskQueue.Select(x => x.Task).Where(x => x != null).ToArray();
            }

            return tasks;
        }

        protected override bool TryDequeue(Task task)
        {
            throwIfDisposedOrShuttingdown();

            // The base TaskScheduler implementation returns false, so a queued framework task
            // can't be pulled back out.
            return base.TryDequeue(task);
        }

        protected override void QueueTask(Task task)
        {
            // The framework Task is wrapped in a pooled TaskContext tied to this scheduler, and
            // its Id is carried as the token. TaskContext ignores that token when it executes.
            var taskContext = TaskContext.Get(Guard.NotNull(task, nameof(task)), this);
            queueTask(new WorkTask(taskContext, task.Id, TaskScheduleFlag.None));
        }

        /// <summary>
        /// Routes one item. RequiredUnboundContext items go straight to an idle unbound worker. All
        /// other items go onto the shared queue, after which the counters decide whether to add a
        /// thread, either at once or after a short wait for a worker to free up.
        /// </summary>
        private void queueTask(WorkTask task)
        {
            throwIfDisposedOrShuttingdown();

            var flags = task.Flags;
            if (flags.HasFlag(TaskScheduleFlag.RequiredUnboundContext))
            {
                scheduleOnUnboundWorker(task);
            }
            else
            {
                int nb_busy, nb_threads, nbqueued;
                // The counters are read and the item is enqueued under one lock, so the snapshot
                // matches the queue as it was when this item entered it.
                using (stateLock())
                {
                    nb_busy = Utils.Interlocked.Get(ref nbBusyWorker);
                    nb_threads = Utils.Interlocked.Get(ref nbTotalWorker);
                    // nbqueued already includes this item. It is decremented when a worker takes
                    // the item, in onWorkerBusy.
                    nbqueued = Interlocked.Increment(ref nbQueuedTasks);
                    taskQueue.Enqueue(task);

                    EventTrace.Tpl.QueueTask(task.Task, nb_busy, nb_threads, nbqueued);
                }

                checkConsistency(nb_busy, nb_threads, nbqueued);
                using (stateLock())
                {
                    // Example: 4 threads, 2 busy and 3 queued gives 2 free minus 3 queued, which
                    // is -1 and below zero, so a worker is needed. With 3 queued and 3 free, no
                    // thread is added.
                    if (!shouldCreateWorker(nb_threads, nb_busy, nbqueued, task.Flags)) return;

                    // While the pool is below SafeWorkerCount a thread is created at once, flagged
                    // SafeThread and with no initial item. It will pick up the item from the
                    // shared queue.
                    if (nb_threads < SafeWorkerCount)
                    {
                        createThread(ThreadCreationReason.SafeWorkerCount);
                        return;
                    }
                }

                // Above the safe count, the code first waits up to c_threadCreationTimeout ms for
                // a worker to signal availability. Only if none does are the counters checked
                // again, fresh and under the lock, before a thread is created.
                if (canCreateThread)
                {
                    // We should wait a bit to check that scheduled work 
                    // do not get scheduled on these thread, and
                    // create more threads only we must
                    if (!workerAvailableEvent.WaitOne(c_threadCreationTimeout))
                    {
                        using (stateLock())
                        {
                            if (shouldCreateWorker(task.Flags))
                                createThread(ThreadCreationReason.AvailabilityTimeout);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands the item to the first worker that is neither working nor bound, putting it on that
        /// worker's private queue with no thread context. If none is idle, startWaitingLoop either
        /// adds a thread or waits for an unbound worker.
        /// </summary>
        private void scheduleOnUnboundWorker(WorkTask task)
        {
            using (stateLock())
            {
                foreach (var worker in allWorkers)
                {
                    if (worker.IsWorking || worker.IsBounded)
                        continue;

                    worker.ScheduleFast(task.TaskContext);
                    return;
                }
            }

            startWaitingLoop(ThreadCreationReason.UnboundRequest, unboundedWorkerAvailable,
                x => !x.IsBounded, task.TaskContext);
        }

        /// <summary>
        /// Creates a thread at once, with the item as its initial parameter, when the maximum
        /// allows it. Otherwise it waits on the handle and, on each wake, gives the item to the
        /// first idle worker accepted by the predicate. Once the c_threadWaitTimeout budget is
        /// spent it creates a thread if it now can, or else waits on the handle with no timeout.
        /// </summary>
        private void startWaitingLoop(
            ThreadCreationReason reason, WaitHandle workerWaitHandle,
            Predicate<Worker> predicate, ITaskContext taskContext, object context = null)
        {
            var st = Stopwatch.GetTimestamp();
            // Right after the timestamp this is about the full 200 ms. The loop below shrinks it
            // as time passes.
            int thread_timeout = c_threadWaitTimeout -
            (int)Utils.GetElapsedMilliseconds(st);

            bool createThreadNow = false;
            using (stateLock())
            {
                createThreadNow = canCreateThread;
            }

            if (createThreadNow)
            {
                createThread(reason, taskContext);
                return;
            }

            while (true)
            {
                if (workerWaitHandle.WaitOne(thread_timeout))
                {
                    using (stateLock())
                    {
                        foreach (var worker in allWorkers)
                        {
                            if (worker.IsWorking) continue;
                            // A null predicate accepts every idle worker.
                            if (predicate != null && !predicate(worker)) continue;

                            worker.ScheduleFast(taskContext, context);
                            return;
                        }
                    }
                }

                // Example: 150 ms after the start, the next wait gets 200 - 150 = 50 ms.
                thread_timeout = c_threadWaitTimeout -
                    (int)Utils.GetElapsedMilliseconds(st);


                if (thread_timeout <= 0)
                {
                    if (!canCreateThread)
                    {
                        // Once the budget is spent and the maximum is reached, waiting without a
                        // timeout is the only way left to get a worker.
                        thread_timeout = -1;
                        continue;
                    }

                    createThread(ThreadCreationReason.UnboundSchedule, taskContext, context);
                    break;
                }
            }
        }

        /// <summary>
        /// The Conditional attribute removes every call to this method from builds that don't
        /// define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private static void checkConsistency(int nbBusyWorkers, int nbTotalWorkers, int nbQueuedTasks)
        {
            Debug.Assert(nbQueuedTasks >= 0, $"Invalid number of queued task: {nbQueuedTasks}");
            Debug.Assert(nbBusyWorkers <= nbTotalWorkers, $"Invalid worker consistency {nbBusyWorkers}/{nbTotalWorkers}");
        }

        /// <summary>
        /// Reads fresh counters under the lock. The monitor is reentrant, so callers that already
        /// hold stateLock can call it.
        /// </summary>
        private bool shouldCreateWorker(TaskScheduleFlag flags = TaskScheduleFlag.None)
        {            
            using (stateLock())
            {
                int nb_busy = Utils.Interlocked.Get(ref nbBusyWorker);
                int nb_threads = Utils.Interlocked.Get(ref nbTotalWorker);
                int nb_queued = Utils.Interlocked.Get(ref nbQueuedTasks);

                return shouldCreateWorker(nb_threads, nb_busy, nb_queued, flags);
            }
        }

        /// <summary>
        /// Answers whether queued items outnumber free workers; the flags do not affect the answer.
        /// Example: 3 workers, 1 busy and 2 queued gives 2 - 2 = 0, which is false. With 3 queued
        /// it gives -1, which is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private static bool shouldCreateWorker(
            int nbTotalWorker, int nbBusyWorkers, int nbQueuedTasks, TaskScheduleFlag flags)
        {
            int totalFreeWorkers = nbTotalWorker - nbBusyWorkers;
            int result = totalFreeWorkers - nbQueuedTasks;
            return result < 0;
        }

        /// <summary>
        /// Create a new worker thread in the pool.
        /// If a task is already known upon thread creation
        /// it is mandatory to add it here as this avoid unscheduling 
        /// the thread AFTER the creation loop started of synchronizing
        /// </summary>
        /// <param name="reason">The creation reason</param>
        /// <param name="taskContext">The task context if already known</param>
        /// <param name="threadContext">The thread context if already known</param>
        /// <param name="token">The task token</param>
        private void createThread(
            ThreadCreationReason reason,
            ITaskContext taskContext = null,
            object threadContext = null,
            short token = 0)
        {
            // Throws during shutdown, so no thread is started after Shutdown has taken its
            // snapshot of the workers.
            throwIfDisposedOrShuttingdown();

            Worker worker;
            var state = default(WorkerState);
            // Safe threads are skipped by doCleanup and are never removed by it.
            if (reason == ThreadCreationReason.SafeWorkerCount)
            {
                state |= WorkerState.SafeThread;
            }
            Thread thread;
            WorkerParameter workParameter;
            using (stateLock())
            {
                // The worker is counted under the lock before its thread exists, so
                // canCreateThread already includes it and concurrent creators respect
                // MaximumConcurrencyLevel. Its id is only the list size at creation and goes into
                // the thread name.
                worker = new Worker(this, allWorkers.Count, state);
                allWorkers.Add(worker);                
                Interlocked.Increment(ref nbTotalWorker);
            }

            // Each worker gets its own thread running ExecuteTasks. As a background thread it
            // doesn't keep the process alive.
            thread = new Thread(worker.ExecuteTasks)
            {
                IsBackground = true
            };
            // Assigned before Start so that ThreadId and IsOnLocalThread work once the thread
            // begins running.
            worker.Thread = thread;

            EventTrace.Tpl.CreateNewThread(thread.ManagedThreadId, reason, taskContext?.Task);

            workParameter = null;
            // A worker created with an initial item is counted busy before it starts, so it is not
            // seen as free. ExecuteTasks balances this with onWorkerDone after running that item.
            // It was not taken from the shared queue, so the queued counter stays unchanged.
            if (taskContext != null || threadContext != null)
            {
                workParameter = createParameter(taskContext, threadContext, token);
                onWorkerBusy(worker, false);
            }

            // The parameter, which may be null, is passed to ExecuteTasks. Both initial binding
            // and the first item happen there on the new thread.
            thread.Start(workParameter);
        }

        /// <summary>
        /// Wraps the action in a pooled completion source that carries the caller's
        /// ExecutionContext and cancellation token, then routes it like any other item. The
        /// returned ValueTask is tied to the source's current token, so it must be consumed once.
        /// </summary>
        public ValueTask Run(Action action,
                        TaskScheduleFlag flags,
                        CancellationToken cancellationToken = default,
                        TaskCreationOptions options = TaskCreationOptions.None)
        {
            throwIfDisposedOrShuttingdown();

            var core = SchedulerTaskCompletionSourceCore.Get(action,
                ExecutionContext.Capture(), cancellationToken);

            queueTask(new WorkTask(core, core.InternalToken, flags));
            return new ValueTask(core, core.InternalToken);
        }

        /// <summary>
        /// Like the void Run, but the ValueTask&lt;T&gt; yields the function's result.
        /// </summary>
        public ValueTask<T> Run<T>(Func<T> action,
                        TaskScheduleFlag flags,
                        CancellationToken cancellationToken = default,
                        TaskCreationOptions options = TaskCreationOptions.None)
        {
            throwIfDisposedOrShuttingdown();

            var core = SchedulerTaskCompletionSourceCore<T>.Get(action, 
                ExecutionContext.Capture(), cancellationToken);

            queueTask(new WorkTask(core, core.InternalToken, flags));
            return new ValueTask<T>(core, core.InternalToken);
        }

        /// <summary>
        /// The factory runs on the worker bound to tnx and returns a Task. Unwrap turns the
        /// ValueTask&lt;Task&gt; into one Task that completes when that inner Task completes.
        /// </summary>
        public ValueTask Run(object tnx, Func<Task> action,
                        CancellationToken cancellationToken = default,
                        TaskCreationOptions options = TaskCreationOptions.None)
        {
            var ret = scheduleCore(tnx, action, out _,
                    cancellationToken, options);

            return new ValueTask(ret.AsTask().Unwrap());
        }

        /// <summary>
        /// The action is adapted to a VoidResult-returning source. The non-generic ValueTask reads
        /// the same source through IValueTaskSource.
        /// </summary>
        public ValueTask Run(object tnx, Action action,
                            CancellationToken cancellationToken = default,
                            TaskCreationOptions options = TaskCreationOptions.DenyChildAttach)
        {
            throwIfDisposedOrShuttingdown();

            var taskContext = SchedulerTaskCompletionSourceCore.Get(action,
                        ExecutionContext.Capture(), cancellationToken);
            scheduleCore<VoidResult>(tnx, taskContext, cancellationToken, options);
            return new ValueTask(taskContext, taskContext.InternalToken);
        }

        /// <summary>
        /// Like the Func&lt;Task&gt; overload, but the unwrapped task carries the inner Task's
        /// result.
        /// </summary>
        public ValueTask<T> Run<T>(object tnx, Func<Task<T>> action,
                        CancellationToken cancellationToken = default,
                        TaskCreationOptions options = TaskCreationOptions.DenyChildAttach)
        {
            var t = scheduleCore(tnx, action, out var ctx, cancellationToken, options);

            return new ValueTask<T>(t.AsTask().Unwrap());
        }

        public ValueTask<T> Run<T>(object tnx, Func<T> action,
                        CancellationToken cancellationToken = default,
                        TaskCreationOptions options = TaskCreationOptions.DenyChildAttach)
        {
            return scheduleCore(tnx, action, out var ctx, cancellationToken, options);
        }

        /// <summary>
        /// When ExecutionContext flow is suppressed no context is captured, and the callback later
        /// runs in whatever context the worker thread has.
        /// </summary>
        private ValueTask<T> scheduleCore<T>(
            object tnx, Func<T> factory, out ITaskContext taskContext,
            CancellationToken cancellationToken = default,
            TaskCreationOptions options = TaskCreationOptions.DenyChildAttach)
        {
            var ec = ExecutionContext.IsFlowSuppressed() ? null
                   : ExecutionContext.Capture();

            var ctx = SchedulerTaskCompletionSourceCore<T>.Get(
                    factory, ec, cancellationToken);

            taskContext = ctx;

            return scheduleCore<T>(tnx, ctx, cancellationToken, options);
        }

        /// <summary>
        /// Sends one item for context tnx down one of three paths. If tnx is already bound, the
        /// item goes onto its worker's private queue. If the binding is pending, the item is parked
        /// in concurrentRuns. On the first request, a parking entry is registered and then either a
        /// new thread or a waiting loop delivers the item together with tnx.
        /// </summary>
        private ValueTask<T> scheduleCore<T>(
            object tnx, ITaskContext ctx,
            CancellationToken cancellationToken = default,
            TaskCreationOptions options = TaskCreationOptions.DenyChildAttach)
        {
            throwIfDisposedOrShuttingdown();
            Guard.NotNull(tnx, nameof(tnx));
            // The cast requires ctx to be a SchedulerTaskCompletionSourceCore<T>; any other
            // ITaskContext throws InvalidCastException.
            var task = (IValueTaskSource<T>)ctx;
            var token = ctx.InternalToken;
            using (stateLock())
            {
                if (tnxDict.TryGetValue(tnx, out var worker))
                {
                    // Only this path checks cancellation before scheduling. A cancelled token
                    // throws OperationCanceledException to the caller.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Passing tnx with the item lets ExecuteTasks confirm or switch the worker's
                    // context before it runs the item.
                    worker.ScheduleFast(ctx, tnx);
                    return new ValueTask<T>(task, token);
                }

                // Checks concurrent list
                if(concurrentRuns.TryGetValue(tnx, out var concurrentList))
                {
                    concurrentList.Add(ctx);
                    return new ValueTask<T>(task, token);
                }
                // The first request for an unbound context registers an empty parking list.
                // RemoveConcurrentContext drains and removes it as the worker binds.
                concurrentRuns.Add(tnx, new List<ITaskContext>());
                Debug.Assert(concurrentRuns.Count > 0);
                Console.WriteLine($"Adding concurrent run: {tnx.GetHashCode()}");
            }

            // Under the maximum, the new worker starts with both the item and tnx. ExecuteTasks
            // sets Context to tnx before anything else, which binds it and drains anything parked
            // in the meantime.
            if (Utils.Interlocked.Get(ref nbTotalWorker) < MaximumConcurrencyLevel)
            {
                createThread(ThreadCreationReason.BoundSchedule, ctx, tnx, token);
                return new ValueTask<T>(task, token);
            }

            // At the maximum, the code waits for an unbound worker in slices, starting with the
            // full c_threadWaitTimeout budget.
            var st = Stopwatch.GetTimestamp();
            int thread_timeout = c_threadWaitTimeout;

            while (true)
            {
                if (unboundedWorkerAvailable.WaitOne(thread_timeout))
                {
                    using (stateLock())
                    {
                        // The first unbound worker in list order is taken even if it is busy. The
                        // item waits in its private queue, and the worker binds tnx when it
                        // reaches the item.
                        if (tryGetUnboundedWorker(out var worker))
                        {
                            Console.WriteLine($"Found unbounded worker {worker.ThreadId}");
                            worker.ScheduleFast(ctx, tnx);
                            break;
                        }
                    }

                    // The budget is recomputed only after a wake that found no unbound worker. A
                    // plain timeout leads to creating a thread, or to another wait of the same
                    // length.
                    thread_timeout = c_threadWaitTimeout -
                        (int)Utils.GetElapsedMilliseconds(st);

                    Console.WriteLine($"Wait time: {thread_timeout}");

                    if (thread_timeout <= 0)
                    {
                        if (!canCreateThread)
                        {
                            // At the maximum with the budget spent, waiting with no timeout is the
                            // only way left.
                            thread_timeout = -1;

                            continue;
                        }

                        createThread(ThreadCreationReason.UnboundSchedule, ctx, tnx, token);
                        break;
                    }
                }
                else
                {
                    if (canCreateThread)
                    {
                        createThread(ThreadCreationReason.UnboundSchedule, ctx, tnx, token);
                        break;
                    }
                }
            }

            return new ValueTask<T>(task, token);
        }
        /// <summary>
        /// Returns the parked items for the context and drops its entry, so later requests for it
        /// no longer find it pending. Returns null when nothing was registered. bind calls it while
        /// already holding the reentrant lock.
        /// </summary>
        internal ITaskContext[] RemoveConcurrentContext(object threadContext)
        {
            using (stateLock())
            {
                if (concurrentRuns.TryGetValue(threadContext, out var list))
                {
                    var results = list.ToArray();
                    concurrentRuns.Remove(threadContext);
                    return results;
                }
            }
            return null;
        }
        /// <summary>
        /// Carries the thread context and token of a WorkTask. Its Flags are not copied.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private static WorkerParameter createParameter(WorkTask task)
                => createParameter(task.TaskContext,
                                   task.ThreadContext,
                                   task.Token);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private static WorkerParameter createParameter(
                ITaskContext taskContext,
                object threadContext,
                int token = 0)
        {
            // The instance is pooled, so Flags keeps whatever value the last Release left in it,
            // which is None.
            var p = s_parameterPool.Get();
            p.ThreadContext = threadContext;
            p.TaskContext = taskContext;
            p.Token = token;
            return p;
        }
        /// <summary>
        /// Returns the first worker without the Bounded flag, whether or not it is busy. The caller
        /// must hold stateLock, because the list is iterated directly.
        /// </summary>
        private bool tryGetUnboundedWorker([NotNullWhen(true)] out Worker worker)
        {
            foreach (var w in allWorkers)
            {
                if (!w.IsBounded)
                {
                    worker = w;
                    return true;
                }
            }
            worker = null;
            return false;
        }

        public Task Run<T>(Func<T> action, CancellationToken cancellationToken = default)
        {
            // This and the following overloads go through TaskFactory with this scheduler, which
            // ends in QueueTask and the shared queue. The Func<Task> forms are unwrapped so the
            // returned Task follows the inner Task.
            return Task.Factory.StartNew(action, cancellationToken,
                    TaskCreationOptions.DenyChildAttach, this);
        }

        public Task Run<T>(Func<Task<T>> action, CancellationToken cancellationToken = default)
        {
            return Task.Factory.StartNew(action, cancellationToken,
                    TaskCreationOptions.DenyChildAttach, this).Unwrap();
        }

        public Task Run(Func<Task> action, CancellationToken cancellationToken = default)
        {
            return Task.Factory.StartNew(action, cancellationToken,
                    TaskCreationOptions.DenyChildAttach, this).Unwrap();
        }

        public Task Run(Action action, CancellationToken cancellationToken = default)
        {
            return Task.Factory.StartNew(action, cancellationToken,
                    TaskCreationOptions.DenyChildAttach, this);
        }

        /// <summary>
        /// Request cleanup of threads
        /// </summary>
        internal int Cleanup()
        {
            // Everything below runs under stateLock, including doCleanup, which reads and changes
            // allWorkers without a lock of its own.
            int result = 0;
            using (stateLock())
            {
                // Example: 10 workers with 2 busy gives 8 free, minus 3 safe gives 5. With 1
                // queued, 5 - 1 = 4 exceeds the margin of 2, so cleanup goes ahead. At 4 or fewer
                // it returns 0.
                int nbAvailable = NbFreeWorkers - SafeWorkerCount;
                int queued = Utils.Interlocked.Get(ref nbQueuedTasks);

                if (nbAvailable - queued <= c_cleanupSafetyMargin) return 0;

                // The pooled list is returned in finally, even when doCleanup throws.
                var list = s_workerListPool.Get();

                try
                {
                    result = doCleanup(list);
                }
                finally
                {
                    s_workerListPool.Return(list);
                }
            }
            return result;
        }

        /// <summary>
        /// The first pass sorts the workers. Safe threads are kept. Unbound workers in the tail of
        /// the list are promoted to safe until the safe count is filled. Idle, unbound workers with
        /// empty private queues become removal candidates. The second pass removes each candidate
        /// and signals it to exit.
        /// </summary>
        private int doCleanup(List<Worker> allocatedList)
        {
            int safeCount = 0;
            int safeHeadCount = SafeWorkerCount;
            int total = allWorkers.Count;

            for (int i = 0; i < total; i++)
            {
                var worker = allWorkers[i];

                if (worker.IsSafeThread)
                {
                    ++safeCount;
                    // Each existing safe thread lowers the number of tail workers still to
                    // promote. Example: 6 workers with one safe thread at index 0 leaves 2 to
                    // promote, so unbound workers at indexes 4 and 5 (4 >= 6 - 2) are marked safe.
                    --safeHeadCount;
                    continue;
                }

                // Condition to keep some worker head alive
                if (!worker.IsBounded && safeHeadCount > 0 &&
                    i >= (total - safeHeadCount))
                {
                    worker.MarkSafe();
                    continue;
                }

                // Worker is sleeping AND unbound AND has no task scheduled AND is not removed yet -> Remove
                if (!worker.IsWorking && !worker.IsBounded && worker.NbScheduledTasks <= 0 &&
                    !worker.IsRemoved)
                {
                    allocatedList.Add(worker);
                    continue;
                }
            }

            if (allocatedList.Count == 0) return 0;

            int nbRemoved = 0;
            foreach (var worker in allocatedList)
            {
                // The worker leaves the list here. nbTotalWorker drops only when its own thread
                // leaves its loop.
                bool success = allWorkers.Remove(worker);
                Debug.Assert(success);

                // We want every thread to end gracefully only exit if a worker
                // is idle and has not task scheduled (Main thread is executing work item )
                if (!worker.Remove())
                {
                    // A worker that refuses removal because it became bound meanwhile is put back
                    // in the list before the exception propagates.
                    allWorkers.Add(worker);
                    throw new NotImplementedException();
                }

                EventTrace.Tpl.WorkerShutdown(worker);

                ++nbRemoved;
            }
            return nbRemoved;
        }

        /// <summary>
        /// Looks up the worker bound to the object and queues an unbinding item on it. The
        /// unbinding runs on that worker's thread, after everything already queued there. An object
        /// that is not bound throws KeyNotFoundException, with the current bindings listed in the
        /// message.
        /// </summary>
        public void Unbind(object @object)
        {
            throwIfDisposedOrShuttingdown();

            // Unbind must be atomic and assure workers are not unbounded AFTER 
            // the lock is unlocked as it may cause worker to fail
            // Or cause worker to finalize thread bounds after work item are scheduled
            // a worker may still swich context at any moment

            using (stateLock())
            {
                if (!tnxDict.TryGetValue(@object, out var worker))
                {
                    Console.WriteLine($"{@object} not found");

                    string message = $"Object {@object} was not found bound to this scheduler";

                    message += "\nContext List:\n\t" +
                            string.Join("\n\t", tnxDict.Select(x => $"Thread {x.Value?.ThreadId}: {x.Key}: {x.Key}"));

                    throw new KeyNotFoundException(message);
                }

                // A scheduler may be shutdown before all thread bound clean
                worker.Unbind();
            }
        }

        /// <summary>
        /// Called from Worker.Context on the worker's own thread. It records the binding and hands
        /// over any parked work. It returns false when this same worker is already bound to the
        /// context, and throws when another worker holds it.
        /// </summary>
        private bool bind(object transaction, Worker worker)
        {
            Debug.Assert(transaction != null);
            Debug.Assert(Worker.IsOnPoolThread);

            using (stateLock())
            {
                if (tnxDict.TryGetValue(transaction, out var boundWorker))
                {
                    if (boundWorker != worker)
                        throw new Exception($"Context '{transaction}' already bound to context {boundWorker.ThreadId} (Request by {worker.ThreadId})");
                    return false;
                }
                tnxDict[transaction] = worker;
                // Work parked for this context before it was bound is handed to the worker under
                // the same lock, so it runs before any work queued once the binding is seen.
                foreach (var pending in RemoveConcurrentContext(transaction) ?? Array.Empty<ITaskContext>())
                    worker.ScheduleFast(pending, transaction);

                // Check binding was assingned
                Debug.Assert(tnxDict.TryGetValue(transaction, out var tnx) && tnx == worker);

                // Example: with 4 workers, the bind that makes 4 bound resets the event, so
                // waiters stop waking for an unbound worker that doesn't exist.
                if(Interlocked.Increment(ref nbBoundThreads) == allWorkers.Count)
                {
                    unboundedWorkerAvailable.Reset();
                }
            }

            return true;
        }

        /// <summary>
        /// Reverses bind for the worker's own thread. The mapping is removed, the bound count
        /// drops, and unboundedWorkerAvailable is set because this worker can now take another
        /// context. Nothing changes once shutdown has begun.
        /// </summary>
        private void unbind(object transaction, Worker worker)
        {
            
            Debug.Assert(tnxDict.ContainsKey(transaction));
            Debug.Assert(Worker.IsOnPoolThread);

            using (stateLock())
            {
                if (isShuttingDown) return;

                // This could fail to unbind a worker if ...
                // We've added binding blocker to prever Task.Run to happen before complete binding (not sure this will happend)
                // OR a concurrent unbinfd was requested
                if (!tnxDict.TryRemove(transaction, out var boundWorker))
                {
                    throw new NotImplementedException();
                }

                if(boundWorker != worker)
                {
                    throw new NotImplementedException();
                }

                Console.WriteLine($"Unbount context {transaction} on {Id} / {Environment.CurrentManagedThreadId} / {tnxDict.GetHashCode()}");
                Interlocked.Decrement(ref nbBoundThreads);
                unboundedWorkerAvailable.Set();
            }
        }

        /// <summary>
        /// The flag is set before the token is cancelled, so new scheduling calls throw
        /// InvalidOperationException while waiting workers wake and leave. Each worker's thread is
        /// joined for a limited time, and only then is the scheduler marked disposed and
        /// unregistered.
        /// </summary>
        public void Shutdown()
        {
            if (isShuttingDown) return;
            EventTrace.Tpl.ShutdownStart(this);

            isShuttingDown = true;
            shutdown.Cancel();
            Worker[] workers;
            using (stateLock())
            {
                // A snapshot is taken so that the joins below run without holding stateLock, which
                // exiting workers need in order to remove themselves.
                workers = allWorkers.ToArray();
            }

            foreach (var worker in workers)
                worker.Dispose();

            allWorkers.Clear();
            isDisposed = true;

            s_allSchedulers.Remove(this);
            EventTrace.Tpl.ShutdownEnd(this);
        }

        /// <summary>
        /// Marks one more worker busy. When none remain free, workerAvailableEvent is reset so that
        /// queueTask's short wait can time out and add a thread.
        /// </summary>
        private void onWorkerBusy(Worker worker, bool dequeued)
        {
            using (stateLock())
            {
                int nb = Interlocked.Increment(ref nbBusyWorker);
                Debug.Assert(nb <= nbTotalWorker);

                if (!hasFreeWorkers)
                    workerAvailableEvent.Reset();

                // Every item queueTask counted on the shared queue is uncounted once a worker
                // takes it, whether or not it carries a Task.
                if (dequeued)
                {
                    // Handle raw task queue dequeue PER worker
                    Debug.Assert(nbQueuedTasks > 0);
                    Interlocked.Decrement(ref nbQueuedTasks);
                }
            }
        }

        /// <summary>
        /// Marks the worker free again. workerAvailableEvent is always set.
        /// unboundedWorkerAvailable is set only if the worker ends the item unbound. ExecuteTasks
        /// calls tryUnbind before this, so a worker that just unbound counts as unbound here.
        /// </summary>
        private void onWorkerDone(Worker worker)
        {
            bool workerAvailable = false;

            using (stateLock())
            {
                Interlocked.Decrement(ref nbBusyWorker);

                // For framework task, we want to notify caller for available 
                // for scheduling free if we can ran new task without extra threads
                workerAvailable = !worker.IsBounded;

            }
            workerAvailableEvent.Set();

            if (workerAvailable)
                unboundedWorkerAvailable.Set();
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Shutdown();
            }
        }

        /// <summary>
        /// After Shutdown finishes, this throws ObjectDisposedException. While Shutdown is running,
        /// it throws InvalidOperationException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private void throwIfDisposedOrShuttingdown()
        {
            throwIfDisposed();
            if (isShuttingDown) throw new InvalidOperationException();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private void throwIfDisposed()
        {
            if (isDisposed) throw new ObjectDisposedException(ToString());
        }

        /// <summary>
        /// Every counter and list change serializes on the allWorkers monitor. The returned struct
        /// is meant for a using block, and because the monitor is reentrant, nested stateLock calls
        /// on one thread are allowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private FastLock stateLock() => new FastLock(allWorkers);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private void stateLock(Action action)
        {
            using (stateLock())
            {
                action();
            }
        }

        /// <summary>
        /// A pooled unit of work. Execute and SetException take the token the item was scheduled
        /// with, and Release gives the instance back to its pool after the worker has run it.
        /// </summary>
        internal interface ITaskContext
        {
            short InternalToken { get; }
            Task Task { get; }
            void SetException(Exception ex, int token);
            void Execute(int token);
            void Release();
        }

        /// <summary>
        /// Acquires the monitor in its constructor. With a debugger attached it waits without a
        /// limit. Otherwise it throws if the monitor isn't free within 100 ms.
        /// </summary>
        private readonly struct FastLock : IDisposable
        {
            private readonly object @lock;
            public FastLock(object @lock)
            {
                if (Debugger.IsAttached)
                {
                    Monitor.Enter(@lock);
                }
                else
                {
                    if (!Monitor.TryEnter(@lock, 100))
                    {
                        throw new NotImplementedException();
                    }
                }
                this.@lock = @lock;
            }
            public void Dispose()
            {
                // Exits only if the current thread holds the monitor. Each nested FastLock
                // releases one level of the reentrant count.
                if (Monitor.IsEntered(@lock)) Monitor.Exit(@lock);
            }
        }

        /// <summary>
        /// Pairs a context object with a list of task contexts. The constructor leaves the list
        /// null.
        /// </summary>
        private readonly struct ConcurrentRun
        {
            public readonly object ThreadContext;
            public readonly List<ITaskContext> ScheduledContext;

            public ConcurrentRun(object threadContext)
            {
                ScheduledContext = null;
                ThreadContext = threadContext;
            }
        }
        

        /// <summary>
        /// Defaults for the context types: Task is null and InternalToken is 0 unless a subclass
        /// overrides them, and SetException throws NotImplementedException.
        /// </summary>
        private abstract class ContextBase : ITaskContext
        {
            public virtual Task Task { get; }
            public abstract void Execute(int token);
            public virtual void SetException(Exception ex, int token)
            {
                throw new NotImplementedException();
            }

            public virtual short InternalToken { get; }

            protected ContextBase() { }
            public abstract void Release();
        }

        /// <summary>
        /// A pooled wrapper around a plain Action, or an Action&lt;object&gt; with its state.
        /// ThreadSynchronizationContext and Worker.Unbind use it to put callbacks on a worker's
        /// private queue.
        /// </summary>
        private sealed class WorkerContext : ContextBase
        {
            private static readonly ObjectPool<WorkerContext> s_pool =
                Pools.Create(() => new WorkerContext());

            private Action action;
            private Action<object> stateAction;
            private object state;

            internal static WorkerContext Get(Action<object> action, object state)
            {
                var pw = s_pool.Get();
                pw.stateAction = action;
                pw.state = state;
                return pw;
            }
            internal static WorkerContext Get(Action action)
            {
                var pw = s_pool.Get();
                pw.action = action;
                return pw;
            }
            internal WorkerContext() { }

            public override void Execute(int token)
            {
                // A plain action takes precedence. Because Release clears both delegates, running
                // an instance after its release throws UnreachableException.
                if (action != null) action();
                else if (stateAction != null) stateAction(state);
                else throw new UnreachableException();
            }
            /// <summary>
            /// The fields are cleared before the instance returns to the pool, so a reused instance
            /// can't run a stale delegate or keep its state alive.
            /// </summary>
            public override void Release()
            {
                action = null;
                stateAction = null;
                state = null;
                s_pool.Return(this);
            }
        }

        /// <summary>
        /// Wraps a framework Task queued through QueueTask. It runs the Task through the owning
        /// scheduler's TryExecuteTask, which returns false when the Task has already run or been
        /// cancelled.
        /// </summary>
        private sealed class TaskContext : ContextBase
        {
            private static readonly ObjectPool<TaskContext> s_pool =
                Pools.Create(() => new TaskContext());

            private Task task;
            private LockTaskScheduler scheduler;
            internal static TaskContext Get(Task task, LockTaskScheduler scheduler)
            {
                var tc = s_pool.Get();
                tc.task = task;
                tc.scheduler = scheduler;
                return tc;
            }
            public override Task Task => task;
            private TaskContext() { }

            public override void Execute(int token)
            {
                if (!scheduler.TryExecuteTask(task))
                {

                }
            }
            public override void Release()
            {
                s_pool.Return(this);
            }
        }

        /// <summary>
        /// Adapts a void Action into a Func&lt;VoidResult&gt;, so void work shares the generic
        /// completion source.
        /// </summary>
        private sealed class SchedulerTaskCompletionSourceCore
        {
            internal static SchedulerTaskCompletionSourceCore<VoidResult> Get(Action factory,
                    ExecutionContext execContext, CancellationToken cancellationToken)
            {
                return SchedulerTaskCompletionSourceCore<VoidResult>.Get(() =>
                {
                    factory();
                    return default(VoidResult);
                }, execContext, cancellationToken);
            }
        }

        /// <summary>
        /// A pooled IValueTaskSource that runs a callback on a worker and completes awaiting
        /// ValueTasks. Get initializes it, and the worker calls Execute with the matching token,
        /// which stores a result or an exception and runs any registered continuation. The awaiter
        /// uses GetStatus, OnCompleted and GetResult, while the worker calls Release after running
        /// it.
        /// </summary>
        [DebuggerDisplay("Tid: {InternalToken}")]
        private sealed class SchedulerTaskCompletionSourceCore<T> : ContextBase, IValueTaskSource<T>, IValueTaskSource
        {
            internal enum State
            {
                HasResult = 1 << 0,
                Cancelled = 1 << 1,
                ReturnedResult = 1 << 2,
                ReleaseRequested = 1 << 3

            }

            /// <summary>
            /// Static per closed generic type, so each T numbers its tokens independently.
            /// </summary>
            private static int s_tokenIndex = default;
            private static readonly ObjectPool<SchedulerTaskCompletionSourceCore<T>> s_pool =
                Pools.Create(() => new SchedulerTaskCompletionSourceCore<T>());

            private readonly object sync = new object();
            private Func<T> callback;
            private readonly object callbackState;
            private CancellationTokenRegistration subscription;
            internal ValueTaskSourceStatus Status;
            internal T Result;

            private Action<object> continuation;
            private object continuationState;
            internal ExceptionDispatchInfo exception;



            /// <summary>
            /// Holds a SynchronizationContext or TaskScheduler captured in OnCompleted.
            /// runCompletions uses it to decide where the continuation runs.
            /// </summary>
            private object capturedContext;
            private State state;
            private ExecutionContext executionContext;
            /// <summary>
            /// Holds a value from 1 to 32767 while the source is live, and -1 after release, so old
            /// ValueTasks fail validateToken.
            /// </summary>
            private int token;
            // Set once Execute (or SetException) has settled the outcome; whichever of it and
            // OnCompleted comes second runs the continuation.
            private bool completed;

            private SchedulerTaskCompletionSourceCore() { }

            internal static SchedulerTaskCompletionSourceCore<T>
                Get(Func<T> factory, ExecutionContext execContext, CancellationToken cancellationToken)
            {
                var core = s_pool.Get();
                core.Init(factory, execContext, cancellationToken);
                return core;
            }

            internal void Init(Func<T> callback, ExecutionContext context, CancellationToken cancellationToken)
            {
                this.callback = callback;
                this.token = AllocToken();
                this.executionContext = context;
                // If the caller's token is cancelled, the Cancelled flag is set. Execute checks
                // that flag before it runs the callback, and executeCallback checks it again
                // after. doRelease disposes the registration.
                this.subscription = cancellationToken.Register(() => IsCancelled = true);
            }

            /// <summary>
            /// Keeps tokens within 1..32767 and never returns 0 or a negative value. Example:
            /// counter 32767 gives 32767, while counter 32768 gives (32767 % 32767) + 1 = 1. Tokens
            /// then repeat, and validation compares only the current token.
            /// </summary>
            private short AllocToken()
            {
                int id = Interlocked.Increment(ref s_tokenIndex);
                if(id > short.MaxValue || id <= 0)
                {
                    id = (int)((uint)(id - 1) % short.MaxValue) + 1;
                }

                return checked((short)id);
            }


            public override short InternalToken => checked((short)token);

            /// <summary>
            /// The source counts as finished once it has a result, a Cancelled flag or a stored
            /// exception. doRelease asserts this.
            /// </summary>
            public bool IsFinished => HasResult || IsCancelled || HasException;
            public bool IsCancelled
            {
                get => state.HasFlag(State.Cancelled);
                set => setFlags(State.Cancelled, value);
            }
            public bool HasException => exception != null;

            public bool ReleaseRequested
            {
                get => state.HasFlag(State.ReleaseRequested);
                set => setFlags(State.ReleaseRequested, value);
            }
            public bool HasReturnedResult
            {
                get => state.HasFlag(State.ReturnedResult);
                set => setFlags(State.ReturnedResult, value);
            }

            public bool HasResult
            {
                get => state.HasFlag(State.HasResult);
                set => setFlags(State.HasResult, value);
            }

            /// <summary>
            /// Marks the result as returned and reads it under the lock. It then rethrows any
            /// stored exception, inside the captured ExecutionContext when there is one. If the
            /// worker has already asked for release, the source goes back to the pool here, after
            /// the value has been copied out.
            /// </summary>
            public T GetResult(short token)
            {
                validateToken(token);
                T result;
                lock (sync)
                {
                    HasReturnedResult = true;
                    result = Result;

                    if (exception != null) throwException();
                    if (ReleaseRequested)
                        doRelease();
                }
                return result;
            }

            /// <summary>
            /// Reports Pending until the source has both completed and a registered continuation,
            /// so an awaiter that checks status first always goes on to call OnCompleted. After
            /// that, an OperationCanceledException gives Canceled, any other exception, a Cancelled
            /// flag or a missing result gives Faulted, and a result gives Succeeded.
            /// </summary>
            public ValueTaskSourceStatus GetStatus(short token)
            {
                lock (sync)
                {
                    validateToken(token);
                    return continuation != null && completed ?
                        (exception != null || IsCancelled || !HasResult) ?
                            ((exception?.SourceException is OperationCanceledException) ?
                            ValueTaskSourceStatus.Canceled :
                            ValueTaskSourceStatus.Faulted)
                            : ValueTaskSourceStatus.Succeeded : ValueTaskSourceStatus.Pending;
                }
            }

            /// <summary>
            /// Records the continuation and, if the flags ask for it, captures the ExecutionContext
            /// and a scheduling target. A non-default SynchronizationContext is preferred over a
            /// non-default TaskScheduler. Registering a different continuation throws. If the work
            /// has already completed, the continuation runs at once on this thread, outside the
            /// lock.
            /// </summary>
            public void OnCompleted(Action<object> continuation, object state, short token, 
                                    ValueTaskSourceOnCompletedFlags flags)
            {
                bool callCont = false;
                lock (sync)
                {
                    if ((flags & ValueTaskSourceOnCompletedFlags.FlowExecutionContext) != 0)
                    {
                        executionContext = ExecutionContext.Capture();
                    }
                    if ((flags & ValueTaskSourceOnCompletedFlags.UseSchedulingContext) != 0)
                    {
                        var sc = SynchronizationContext.Current;

                        if (sc != null && sc.GetType() != typeof(SynchronizationContext))
                        {
                            capturedContext = sc;
                        }
                        else
                        {
                            var ts = TaskScheduler.Current;
                            if (ts != TaskScheduler.Default)
                            {
                                capturedContext = ts;
                            }
                        }
                    }

                    if (this.continuation != null && this.continuation != continuation)
                    {
                        throw new InvalidOperationException();
                    }

                    // Stored before completed is read inside the same lock. Either Execute finds
                    // this continuation, or this method finds completed set, so the continuation
                    // is run exactly once.
                    this.continuation = continuation;
                    this.continuationState = state;

                    // Verify if status was completed or raced
                    callCont = completed;
                }
                if (callCont)
                    continuation(state);
            }


            /// <summary>
            /// Has no effect once a result exists, so a late cancellation can't override a finished
            /// callback.
            /// </summary>
            internal void SetCancelled()
            {
                lock (sync)
                {
                    if (HasResult)
                    {
                        return;
                    }

                    this.IsCancelled = true;
                }
            }

            /// <summary>
            /// Used when a worker can't bind the item's thread context. The exception completes the
            /// source, and any registered continuation is dispatched.
            /// </summary>
            public override void SetException(Exception ex, int token)
            {
                validateToken(token);

                lock (sync)
                {
                    exception = ExceptionDispatchInfo.Capture(ex);
                    completed = true;

                    if (continuation != null) runCompletions();
                }
            }

            internal void SetResult(T result)
            {
                lock (this.sync)
                {
                    this.Result = result;

                    HasResult = true;
                    Status = ValueTaskSourceStatus.Succeeded;
                }
            }

            /// <summary>
            /// Sets or clears one State bit.
            /// </summary>
            private void setFlags(State flag, bool value) =>
                state = value ? (state | flag) : (state & ~flag);

            /// <summary>
            /// Runs the callback unless cancellation was seen first, in which case an
            /// OperationCanceledException is stored instead. The callback runs inside the captured
            /// ExecutionContext when there is one. Afterwards completed is set under the lock, and
            /// a continuation that is already registered is dispatched; otherwise OnCompleted runs
            /// it when it arrives.
            /// </summary>
            public override void Execute(int token)
            {
                validateToken(token);
                State state;
                lock (sync)
                {
                    state = this.state;
                }
                if (state.HasFlag(State.Cancelled))
                {
                    // Execution was canceled: the awaiter gets OperationCanceledException
                    exception = ExceptionDispatchInfo.Capture(new OperationCanceledException());
                }
                else if (executionContext == null)
                {
                    executeCallback(null);
                }
                else
                {
                    ExecutionContext.Run(executionContext,
                            c => ((SchedulerTaskCompletionSourceCore<T>)c).executeCallback(null), this);
                }
                lock (sync)
                {
                    var cont = continuation;
                    completed = true;
                    if (cont != null)
                        runCompletions();
                }
            }

            /// <summary>
            /// Posts the continuation to a captured SynchronizationContext, starts it on a captured
            /// TaskScheduler, or otherwise starts it on the default scheduler. On this path the
            /// continuation never runs inline on the worker that completed the work.
            /// </summary>
            private void runCompletions()
            {
                Action<object> cont;
                object state;
                // Read state while with lock!
                lock (sync)
                {
                    cont = continuation;
                    state = continuationState;
                }
                switch (capturedContext)
                {
                    case SynchronizationContext sc:
                        sc.Post(s =>
                        {
                            var t = (Tuple<Action<object>, object>)s;
                            t.Item1(t.Item2);
                        }, Tuple.Create(cont, state));

                        break;
                    case TaskScheduler ts:
                        Task.Factory.StartNew(cont,
                            state,
                            CancellationToken.None,
                            TaskCreationOptions.DenyChildAttach,
                            ts);

                        break;
                    default:
                        Task.Factory.StartNew(cont, state,
                            CancellationToken.None,
                            TaskCreationOptions.DenyChildAttach,
                            TaskScheduler.Default);
                        break;
                }

            }

            /// <summary>
            /// A mismatch throws InvalidOperationException, for example when an old ValueTask is
            /// used after the source has been released or reused under a new token.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [DebuggerStepThrough]
            private void validateToken(int token)
            {
                if (token != this.InternalToken)
                {
                    throw new InvalidOperationException();
                }
            }

            /// <summary>
            /// Resets the flags, continuation, exception and captured contexts. It sets the token
            /// to -1 so old ValueTasks fail validation, and disposes the cancellation registration
            /// before the instance is returned to the pool.
            /// </summary>
            private void doRelease()
            {
                Debug.Assert(IsFinished);

                // Reset core.
                token = -1;
                state = (State)0;
                continuation = null;
                continuationState = null;
                exception = null;
                completed = false;
                executionContext = null;
                capturedContext = null;

                unregisterCancellation();

                // Return to the pool.
                s_pool.Return(this);
            }

            /// <summary>
            /// Whichever of the worker's Release and the awaiter's GetResult comes second returns
            /// the source to the pool. Example: if the worker releases first, ReleaseRequested is
            /// set, and the later GetResult sees it and calls doRelease.
            /// </summary>
            public override void Release()
            {
                if (HasReturnedResult)
                    doRelease();
                else ReleaseRequested = true;
            }

            private void unregisterCancellation()
            {
                subscription.Dispose();
            }

            /// <summary>
            /// Used by a void ValueTask, which has no result to read. It only rethrows a stored
            /// exception, under the lock.
            /// </summary>
            void IValueTaskSource.GetResult(short token)
            {
                lock (sync)
                {
                    if (exception != null) throwException();
                }
            }

            /// <summary>
            /// ExceptionDispatchInfo rethrows with the original stack trace. The throw happens
            /// inside the captured ExecutionContext when there is one.
            /// </summary>
            private void throwException()
            {
                Debug.Assert(exception != null);

                if (executionContext != null)
                    ExecutionContext.Run(executionContext,
                            _ => exception.Throw(), null);
                else exception.Throw();
            }

            /// <summary>
            /// Runs the callback and stores either its result or the exception it threw. If
            /// cancellation arrived while the callback ran, the result is discarded and an
            /// OperationCanceledException is stored.
            /// </summary>
            private void executeCallback(object contextState)
            {
                try
                {
                    var res = callback();
                    lock (sync)
                    {
                        if (!IsCancelled)
                        {
                            Result = res;
                            HasResult = true;
                        }
                        else exception = ExceptionDispatchInfo.Capture(new OperationCanceledException());
                    }
                }
                catch (Exception ex)
                {
                    exception = ExceptionDispatchInfo.Capture(ex);
                }

            }
        }

        /// <summary>
        /// Installed as the SynchronizationContext of each worker thread. Continuations that
        /// capture it are put on that worker's private queue, so they stay on the same thread and
        /// its bound context.
        /// </summary>
        private sealed class ThreadSynchronizationContext : SynchronizationContext
        {
            private readonly Worker worker;
            internal int ThreadId => worker.ThreadId;

            /// <summary>
            /// AutoResetEvents are pooled per context to wake callers blocked in Send.
            /// </summary>
            private ObjectPool<AutoResetEvent> eventPool =
                Pools.Create(() => new AutoResetEvent(false));

            public ThreadSynchronizationContext(Worker worker)
            {
                this.worker = worker;
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                // On the worker's own thread the callback runs inline, as queuing it behind the
                // blocked worker would never let it run.
                if (worker.IsOnLocalThread)
                {
                    d(state);
                    return;
                }

                // Off the worker's thread, Send queues the callback and blocks until it has run.
                // The wrapper sets the event in finally, so the caller wakes even if the callback
                // throws.
                var evt = eventPool.Get();
                Action<object> action = s =>
                {
                    try
                    {
                        d(s);
                    }
                    finally
                    {
                        evt.Set();
                    }
                };
                var ctx = WorkerContext.Get(action, state);

                try
                {
                    // Passing a null thread context leaves the worker's current binding unchanged
                    // when the item runs.
                    worker.ScheduleFast(ctx, null);
                    evt.WaitOne();
                }
                finally
                {
                    eventPool.Return(evt);
                }       
            }
            public override void OperationCompleted()
            {
                base.OperationCompleted();
            }
            /// <summary>
            /// Queues the callback without waiting. A null thread context keeps the worker's
            /// binding as it is.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                Action<object> action = new Action<object>(d);
                var ctx = WorkerContext.Get(action, state);
                worker.ScheduleFast(ctx, null);
            }
        }

        /// <summary>
        /// Bit flags held in Worker.state. Bounded means a context is set, Waiting means the worker
        /// is inside its wait, Removed means Remove has signalled it, and SafeThread protects it
        /// from cleanup.
        /// </summary>
        [Flags]
        internal enum WorkerState
        {
            Bounded = 1 << 0,
            Waiting = 1 << 1,
            Removed = 1 << 2,
            SafeThread = 1 << 3,
            UnbindRequested = 1 << 4
        }

        internal enum WorkerWaitResult
        {
            SchedulerShutdown = 1,
            UnboundWorkItem = 2,
            Timeout = 2,
            BoundWorkItem = 3,
            LocalRemoval = 4
        }
        /// <summary>
        /// A context object implementing this is told which worker it is bound to. The call happens
        /// on that worker's thread, before the binding is registered with the scheduler.
        /// </summary>
        internal interface IThreadBindingContext
        {
            void OnBind(Worker worker);
        }
        /// <summary>
        /// One dedicated thread with a private queue and an optional bound context. Its state bits
        /// are changed with compare-and-swap so that scheduler threads can read them without the
        /// worker's cooperation.
        /// </summary>
        internal sealed class Worker
        {
            /// <summary>
            /// Set at the start of ExecuteTasks, so static members can find the worker running on
            /// the current thread; it stays null on every other thread.
            /// </summary>
            [ThreadStatic]
            private static Worker s_currentWorker;


            private Delegate freeDelegate;
            private Delegate busyDelegate;
            internal Thread Thread;

            private bool isDisposed;
            private int state;

            /// <summary>
            /// Handlers are combined into plain delegate fields. ExecuteTasks subscribes the onFree
            /// and onBusy handlers.
            /// </summary>
            private event EventHandler OnBusy
            {
                add
                {
                    busyDelegate = Delegate.Combine(busyDelegate, value);
                }
                remove
                {
                    busyDelegate = Delegate.RemoveAll(busyDelegate, value);
                }
            }
            private event EventHandler OnFree
            {
                add
                {
                    freeDelegate = Delegate.Combine(freeDelegate, value);
                }
                remove
                {
                    freeDelegate = Delegate.RemoveAll(freeDelegate, value);
                }
            }
            internal static object CurrentContext
            {
                get
                {
                    // Off a pool thread, the read returns null instead of throwing.
                    if (!IsOnPoolThread) return null;
                    return LockTaskScheduler.Worker.s_currentWorker.Context;
                }
                set
                {
                    ThrowIfNotOnPoolThread();
                    LockTaskScheduler.Worker.s_currentWorker.Context = value;
                }
            }

            /// <summary>
            /// Only the worker's own thread may set it. A non-null value runs OnBind, flags the
            /// worker as Bounded and registers the binding with bind, which also drains parked
            /// items. Changing directly from one context to another throws
            /// InvalidThreadContextException, so null must be set in between. Setting null clears
            /// the flag and calls unbind.
            /// </summary>
            public object Context
            {
                get => context.Value;
                set
                {
                    ThrowIfNotOnLocalThread();

                    var oldCtx = context.Value;
                    if (oldCtx == value) return;

                    context.Value = value;
                    if (value != null)
                    {
                        if (oldCtx != null)
                        {
                            // We changed context without unbinding first
                            throw new InvalidThreadContextException();
                        }

                        bindingContext = value as IThreadBindingContext;
                        bindingContext?.OnBind(this);
                        addFlag(WorkerState.Bounded);

                        if (!scheduler.bind(value, this))
                        {
                            throw new NotImplementedException();
                        }

                        EventTrace.Tpl.ThreadBinding(Thread.ManagedThreadId, value);
                    }
                    else
                    {
                        if (oldCtx != null)
                        {
                            bindingContext = null;
                            removeFlag(WorkerState.Bounded);
                            EventTrace.Tpl.ThreadUnbind(Thread.ManagedThreadId, oldCtx);

                            scheduler.unbind(oldCtx, this);
                        }
                    }
                }
            }

            /// <summary>
            /// A ThreadLocal, so reads from any thread other than the worker's return that thread's
            /// slot, not this worker's context.
            /// </summary>
            private readonly ThreadLocal<object> context = new ThreadLocal<object>();
            private LockTaskScheduler.IThreadBindingContext bindingContext;
            private readonly LockTaskScheduler scheduler;
            private readonly int id;

            /// <summary>
            /// Signalled by Remove. It is slot 4 of the waiter's handles and makes the waiter
            /// return false.
            /// </summary>
            private ManualResetEvent localRemoval = new ManualResetEvent(false);
            /// <summary>
            /// The worker's private queue. It is fed by ScheduleFast from the scheduler, by the
            /// synchronization context and by Unbind, and the waiter watches it in slot 1.
            /// </summary>
            private readonly ObservableQueue<WorkerParameter> scheduledTasks =
                        new ObservableQueue<WorkerParameter>();
            private readonly WorkerWaiter waiter;

            internal bool IsOnLocalThread => Environment.CurrentManagedThreadId ==
                                        Thread.ManagedThreadId;

            [MemberNotNullWhen(returnValue: true, nameof(s_currentWorker))]
            internal static bool IsOnPoolThread
            {
                [MemberNotNullWhen(returnValue: true, nameof(s_currentWorker))]
                get => s_currentWorker != null;
            }

            /// <summary>
            /// True whenever the Waiting flag is clear, which includes startup, binding and running
            /// an item.
            /// </summary>
            public bool IsWorking => !hasFlag(WorkerState.Waiting);
            public int NbScheduledTasks
            {
                get
                {
                    return scheduledTasks.Count;
                }
            }
            public bool IsRemoved => hasFlag(WorkerState.Removed);

            internal bool IsSafeThread => state.HasFlag((int)WorkerState.SafeThread);
            public bool IsBounded => hasFlag(WorkerState.Bounded);

            internal int ThreadId => Thread.ManagedThreadId;

            [MemberNotNull(nameof(s_currentWorker))]
            internal static void ThrowIfNotOnPoolThread()
            {
                if (!IsOnPoolThread) throw new InvalidOperationException();
            }

            private void ThrowIfNotOnLocalThread()
            {
                if (!IsOnLocalThread) throw new Exception();
            }

            /// <summary>
            /// Thread stays null until createThread assigns it. The waiter built here captures the
            /// scheduler's shared queue, shutdown token and idle timeout.
            /// </summary>
            internal Worker(LockTaskScheduler scheduler, int id, WorkerState initialState)
            {
                this.scheduler = scheduler;
                this.id = id;
                this.Thread = null;
                state = (int)initialState;

                waiter = new WorkerWaiter(this);
            }

            /// <summary>
            /// Thread body. It installs the worker's synchronization context, applies an initial
            /// thread context and item if given, then loops: wait, switch context if needed, mark
            /// busy, execute, release, maybe unbind, mark done. On leaving the loop the worker
            /// removes itself from the scheduler's list and counts.
            /// </summary>
            internal void ExecuteTasks(object parameterObject)
            {
                ITaskContext ctx;
                int token;
                s_currentWorker = this;

                var syncContext = new ThreadSynchronizationContext(this);
                SynchronizationContext.SetSynchronizationContext(syncContext);

                var parameter = (LockTaskScheduler.WorkerParameter)parameterObject;
                ctx = parameter?.TaskContext;
                // Stays -1 when the thread starts with no parameter, in which case no initial item
                // runs.
                token = -1;

                // When the thread starts with a parameter, the context is bound before the first
                // item runs. Binding moves the items parked for that context in concurrentRuns onto
                // this worker's queue.
                if (parameter != null)
                {
                    token = ctx.InternalToken;
                    if (parameter.ThreadContext != null)
                    {
                        try
                        {
                            Context = parameter.ThreadContext;
                        }
                        catch (Exception ex)
                        {
                            // A failed initial binding completes the item with the exception, and
                            // the item is dropped without running.
                            setException(ex);
                            //If an exception was found, completed the task with exception.
                            ctx.Release();    // Release component for other threads
                            ctx = null;
                        }
                    }
                    // The values have been copied into locals, so the parameter can go back to the
                    // pool.
                    parameter.Release();
                    parameter = null;
                }

                EventTrace.Tpl.ThreadStart();
                // id is the size of the worker list when the worker was created, so names can
                // repeat after workers leave.
                System.Threading.Thread.CurrentThread.Name = $"Scheduler Worker {id}";

                OnFree += onFree;
                OnBusy += onBusy;

                if (ctx != null)
                {
                    EventTrace.Tpl.TaskExecuteStart(this, token, SchedulerWorkOrigin.Parameter);
                    
                    // Initial items come from the Run and scheduleCore paths, whose tokens are
                    // always at least 1.
                    Debug.Assert(token > 0);
                    ctx.Execute(token);

                    EventTrace.Tpl.TaskExecuteEnd(this, token, System.Threading.Tasks.TaskStatus.Created);
                    // We must notify scheduler even if worker will be disposed as a work item may be waiting for the worker to be available
                    scheduler.onWorkerDone(this);
                }

                while (true)
                {
                    // False means shutdown, removal, or an idle timeout while unbound, and the
                    // worker then leaves its loop.
                    if(!waiter.Wait(out var waitResult))
                    {
                        break;
                    }
                    // Clearing Waiting makes IsWorking true, so scheduler scans stop treating this
                    // worker as idle.
                    removeFlag(WorkerState.Waiting);

                    checkNotDisposed();

                    // Only items taken from the shared queue have this origin. It tells
                    // onWorkerBusy to decrement the queued counter.
                    bool isUnboundRequest = waitResult.Reason == SchedulerWorkOrigin.BoundlessWorkItem;
                    Debug.Assert(waitResult.Task.HasValue);

                    var threadContext = waitResult.Task.Value.ThreadContext;
                    ctx = waitResult.Task.Value.TaskContext;
                    token = ctx.InternalToken;

                    // A null thread context leaves the binding as it is. A different context is
                    // applied through the Context setter, which throws if another context is still
                    // bound.
                    if (threadContext != null && threadContext != Context)
                    {
                        try
                        {
                            this.Context = threadContext;
                        }
                        catch (Exception ex)
                        {
                            setException(ex);
                            //If an exception was found, completed the task with exception.
                            ctx.Release();

                            // A failed switch skips the busy and done accounting and tryUnbind,
                            // and the worker goes back to waiting.
                            continue;
                        }
                    }

                    // The queued-task counter is decremented only for items taken from the shared
                    // queue. Work from a worker's own queue leaves the counter untouched.
                    scheduler.onWorkerBusy(this, isUnboundRequest);
                    try
                    {
                        EventTrace.Tpl.TaskExecuteStart(this, token, waitResult.Reason);
                        ctx.Execute(token);
                    }                    
                    finally
                    {
                        // Release runs in finally, so a pooled item is handed back even when
                        // Execute throws.
                        ctx.Release();
                    }

                    tryUnbind();
                    scheduler.onWorkerDone(this);

                    EventTrace.Tpl.TaskExecuteEnd(this, token, System.Threading.Tasks.TaskStatus.Created);
                }
                // A worker that left no longer counts, so queued work can create a new one.
                using (scheduler.stateLock())
                {
                    scheduler.allWorkers.Remove(this);
                    Interlocked.Decrement(ref scheduler.nbTotalWorker);
                }
                EventTrace.Tpl.ThreadEnd(scheduler.Id);

                // Reports a failure into the current item. If the report itself fails, for example
                // because the item's type does not support SetException, the failure is swallowed.
                void setException(Exception exception)
                {
                    try
                    {
                        ctx?.SetException(exception, token);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Unbinds only when the private queue is empty and UnbindRequested is set. Both are
            /// checked under the queue's lock.
            /// </summary>
            private void tryUnbind()
            {
                lock (scheduledTasks)
                {
                    if (scheduledTasks.Count == 0 && hasFlag(WorkerState.UnbindRequested))
                    {
                        Context = null;
                        removeFlag(WorkerState.UnbindRequested);
                    }
                }
            }

            /// <summary>
            /// Queues an item that sets Context to null on the worker's own thread. The unbinding
            /// therefore happens after all work already queued there and goes through
            /// scheduler.unbind.
            /// </summary>
            internal void Unbind()
            {
                // Locks the waiter object, the same monitor Wait uses while it changes its state.
                lock (waiter)
                {
                    scheduledTasks.Enqueue(createParameter(
                            WorkerContext.Get(() => Context = null), null));
                }

            }
            private void onBusy(object sender, EventArgs e)
            {
            }

            private void onFree(object sender, EventArgs e)
            {
            }

            /// <summary>
            /// Queues work on this worker only. The waiter picks it up through the queue's wait
            /// handle, ahead of the shared queue.
            /// </summary>
            internal void ScheduleFast(WorkTask task)
            {
                scheduledTasks.Enqueue(createParameter(task));
            }

            internal void ScheduleFast(ITaskContext taskContext, object threadContext = null)
                => scheduledTasks.Enqueue(createParameter(taskContext, threadContext));

            /// <summary>
            /// With no forbidden bits, this and addFlag always succeed, retrying under contention.
            /// </summary>
            private void removeFlag(WorkerState state)
            {
                atomicRemoveState((int)state, 0);
            }

            private void addFlag(WorkerState state)
            {
                atomicStateUpdate((int)state, 0);
            }

            /// <summary>
            /// Sets bits unless a forbidden bit is present. One compare-and-swap covers the common
            /// case, and a contended update falls to a loop that retries against the latest
            /// observed value. Example: state Waiting (2), setting Removed (4) with Bounded (1)
            /// forbidden gives 2 &amp; 1 = 0, so 2 becomes 6.
            /// </summary>
            private bool atomicStateUpdate(int newBits, int illegalBits)
            {
                // Assure not locked
                int currentState = state;
                return ((currentState & illegalBits) == 0) &&
                    (Interlocked.CompareExchange(ref state, currentState | newBits, currentState) == currentState
                        || atomicStateUpdateSlow(newBits, illegalBits));
            }

            private bool atomicStateUpdateSlow(int newBits, int illegalBits)
            {
                int currentState = state;
                while (true)
                {
                    if ((currentState & illegalBits) != 0)
                        return false;

                    int sawState = Interlocked.CompareExchange(ref state, currentState | newBits, currentState);

                    if (sawState == currentState)
                        return true;

                    currentState = sawState;
                }
            }

            /// <summary>
            /// Mirrors atomicStateUpdate, but clears the given bits instead of setting them.
            /// </summary>
            private bool atomicRemoveState(int newBits, int illegalBits)
            {
                // Assure not locked
                int currentState = state;
                return ((currentState & illegalBits) == 0) &&
                        (Interlocked.CompareExchange(ref state, currentState & ~newBits, currentState) == currentState
                            || atomicRemoveStateSlow(newBits, illegalBits));
            }

            private bool atomicRemoveStateSlow(int newBits, int illegalBits)
            {
                int currentState = state;
                while (true)
                {
                    if ((currentState & illegalBits) != 0)
                        return false;

                    int sawState = Interlocked.CompareExchange(ref state, currentState & ~newBits, currentState);

                    if (sawState == currentState)
                        return true;

                    currentState = sawState;
                }
            }

            private bool hasFlag(WorkerState flag)
            {
                int s = Utils.Interlocked.Get(ref state);
                return (s & (int)flag) != 0;
            }

            /// <summary>
            /// Joins the worker's thread for up to 3 seconds, and only from another thread, because
            /// a thread can't join itself. A join that times out is traced but does not throw. The
            /// worker is then marked disposed, so a later pass through its loop throws
            /// ObjectDisposedException.
            /// </summary>
            internal void Dispose()
            {
                if (Thread != null && Thread != System.Threading.Thread.CurrentThread
                    && Thread.ThreadState.HasFlag(System.Threading.ThreadState.Background))
                {
                    if (!Thread.Join(3000))
                    {
                        EventTrace.Tpl.WorkerShutdownFailed(this);
                    }
                }

                Thread = null;
                isDisposed = true;
                waiter.Dispose();
            }

            private void checkNotDisposed()
            {
                if (isDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
            }

            internal bool Remove()
            {
                // Expects an idle worker with an empty private queue. Signalling localRemoval
                // wakes its waiter, which returns false, and the thread leaves its loop. A bound
                // worker refuses the Removed flag and is not signalled.
                Debug.Assert(scheduledTasks.Count == 0 && !IsWorking);
                // Bounded is the forbidden bit, so a worker that bound a context after it was
                // chosen is not flagged or signalled.
                if (!atomicStateUpdate((int)WorkerState.Removed, (int)(WorkerState.Bounded)))
                    return false;
                localRemoval.Set();
                return true;
            }

            /// <summary>
            /// Refused once the worker is flagged Removed, so a worker already leaving is not made
            /// safe.
            /// </summary>
            internal void MarkSafe()
            {
                atomicStateUpdate((int)WorkerState.SafeThread,
                    (int)(WorkerState.Removed));
            }

            /// <summary>
            /// False only when the given context is a worker's context belonging to the calling
            /// thread.
            /// </summary>
            private static bool canPost(SynchronizationContext sync)
            {
                var syncCtx = sync as ThreadSynchronizationContext;
                return syncCtx == null || (syncCtx.ThreadId != Environment.CurrentManagedThreadId);
            }

            /// <summary>
            /// Translates a waiter handle index into a WorkerWaitResult. Indexes outside the five
            /// slots throw.
            /// </summary>
            internal static WorkerWaitResult ToResult(int index)
            {
                switch (index)
                {
                    case WorkerWaiter.ShutdownTokenIndex:
                        return WorkerWaitResult.SchedulerShutdown;
                    case WorkerWaiter.WorkQueueIndex:
                        return WorkerWaitResult.UnboundWorkItem;
                    case WorkerWaiter.TimeoutIndex:
                        return WorkerWaitResult.Timeout;
                    case WorkerWaiter.ScheduledWorkIndex:
                        return WorkerWaitResult.BoundWorkItem;
                    case WorkerWaiter.LocalRemoveIndex:
                        return WorkerWaitResult.LocalRemoval;
                    default:
                        throw new UnreachableException();
                }
            }

            /// <summary>
            /// What Wait hands back: the item taken and whether it came from the private or the
            /// shared queue.
            /// </summary>
            private readonly struct WaiterResult
            {
                public readonly WorkTask? Task;
                public readonly SchedulerWorkOrigin Reason;

                public WaiterResult(WorkTask? task, SchedulerWorkOrigin reason)
                {
                    Reason = reason;
                    Task = task;
                }
            }

            /// <summary>
            /// Blocks a worker on five handles at once. WaitAny returns the lowest signalled index,
            /// so shutdown comes before private work, private work before shared work, and shared
            /// work before the timer and removal.
            /// </summary>
            private sealed class WorkerWaiter : IDisposable
            {
                private readonly ObjectPool<CancellationTokenSource> ctsPool;
                private readonly WaitHandle[] handles;
                private readonly Worker worker;
                private readonly ObservableQueue<WorkTask> workQueue;
                private readonly CancellationToken shutdownToken;
                private readonly ObservableQueue<WorkerParameter> scheduledTasks;
                private readonly TimeSpan waitTimeout;
                private enum WaiterState
                {
                    Idle, Waiting
                }
                /// <summary>
                /// Guards against nested waits on one worker; Wait asserts the waiter is Idle
                /// before it starts.
                /// </summary>
                private WaiterState state = WaiterState.Idle;
                private const int s_countWaitHandle = 5;
                internal const int ShutdownTokenIndex = 0;
                internal const int ScheduledWorkIndex = 1;
                internal const int WorkQueueIndex = 2;
                internal const int TimeoutIndex = 3;
                internal const int LocalRemoveIndex = 4;
                public WorkerWaiter(Worker worker)
                {
                    this.worker = worker;
                    shutdownToken = worker.scheduler.shutdown.Token;
                    workQueue = worker.scheduler.taskQueue;
                    waitTimeout = worker.scheduler.workerWaitTimeout;
                    this.ctsPool = Pools.CancellationTokenSource;
                    scheduledTasks = worker.scheduledTasks;

                    handles = new WaitHandle[s_countWaitHandle];
                    handles[ShutdownTokenIndex] = shutdownToken.WaitHandle;
                    handles[WorkQueueIndex] = workQueue.WaitHandle;
                    handles[ScheduledWorkIndex] = scheduledTasks.WaitHandle;
                    handles[LocalRemoveIndex] = this.worker.localRemoval;
                }

                public bool Wait([NotNullWhen(true)] out WaiterResult waitResult)
                {
                    lock (this) // Lock internal state as other thread may queue work after we are done checking
                    {
                        Debug.Assert(state == WaiterState.Idle);
                        state = WaiterState.Waiting;
                    }

                    do
                    {
                        var tmr = Pools.Timers.Get();
                        // A pooled timer is rearmed on every pass, and its handle replaces the
                        // previous one.
                        handles[TimeoutIndex] = tmr.WaitHandle;
                        // Each pass restarts the timer with the full idle timeout, so any wake
                        // that loops back begins a new 30-second period.
                        tmr.Interval = waitTimeout.TotalMilliseconds;
                        tmr.Start();

                        EventTrace.Tpl.WorkWaitStart();

                        // Set just before blocking, so scheduler scans see the worker as idle only
                        // while it is inside WaitAny.
                        worker.addFlag(WorkerState.Waiting);
                        var index = WaitHandle.WaitAny(handles);

                        // A wake on the shared queue is traced only after the dequeue succeeds,
                        // because another worker may take the item first.
                        if (index != WorkQueueIndex)
                        {
                            EventTrace.Tpl.WorkWaitEnd(worker.id, index);
                        }

                        lock (this)
                        {
                            state = WaiterState.Idle;
                        }
                        Pools.Timers.Return(tmr);
                        switch (index)
                        {
                            // Shutdown, the idle timeout from workerWaitTimeout (30 s) of an unbound
                            // worker and a local removal all return false, which ends the worker thread.
                            case ShutdownTokenIndex: // scheduler Shutdown
                            case TimeoutIndex:       // Requested timeout
                            case LocalRemoveIndex:
                                // A bound worker stays, as later work for its context must run on it.
                                if (index == TimeoutIndex && worker.IsBounded) continue;
                                waitResult = default;
                                return false;
                            case ScheduledWorkIndex: // Scheduled on bound thread
                                {
                                    // A wake on the private queue must find an item there;
                                    // otherwise it throws NotImplementedException.
                                    if (!scheduledTasks.TryDequeue(out var bp))
                                    {
                                        throw new NotImplementedException();
                                    }

                                    Debug.Assert(bp.TaskContext != null);

                                    var tsk = new WorkTask(bp.TaskContext, bp.Token, bp.Flags, bp.ThreadContext);
                                    // The pooled parameter is returned once its fields have been
                                    // copied into the WorkTask.
                                    LockTaskScheduler.s_parameterPool.Return(bp);

                                    // BoundedWorkItem tells the loop not to touch the shared-queue
                                    // counter.
                                    waitResult = new WaiterResult(tsk, SchedulerWorkOrigin.BoundedWorkItem);
                                    return true;
                                }
                            case WorkQueueIndex: // Unbound Work queued
                                {
                                    if (!workQueue.TryDequeue(out var bp))
                                    {
                                        // Race seen in between the wait handle changes
                                        // couldn't find a better solution
                                        // Should not endure a lot of time badly
                                        // Happen when shutdown has been requested too
                                        continue;
                                    }
                                    EventTrace.Tpl.WorkWaitEnd(worker.id, index);

                                    waitResult = new WaiterResult(bp, SchedulerWorkOrigin.BoundlessWorkItem);
                                    return true;
                                }
                            default:
                                throw new NotImplementedException();
                        }
                    } while (true);
                }

                /// <summary>
                /// Nothing is released here; the handles belong to the queues, the shutdown token,
                /// the timer pool and the worker.
                /// </summary>
                public void Dispose()
                {
                }
            }
        }

        /// <summary>
        /// An immutable description of one item: the unit of work, its token, its flags and an
        /// optional thread context. Task is null unless the item wraps a framework Task.
        /// </summary>
        internal readonly struct WorkTask
        {
            public readonly ITaskContext TaskContext;
            public readonly int Token;
            public Task Task => TaskContext.Task;
            public readonly object ThreadContext;
            public readonly TaskScheduleFlag Flags;

            public WorkTask(ITaskContext taskContext, int token, TaskScheduleFlag flags, object threadContext = null)
            {
                TaskContext = taskContext;
                Token = token;
                Flags = flags;
                ThreadContext = threadContext;
            }
        }
        /// <summary>
        /// A pooled, mutable carrier for one item. It is passed to a new thread at start and stored
        /// in workers' private queues. Release clears its references before the instance returns to
        /// the pool.
        /// </summary>
        private sealed class WorkerParameter
        {
            internal object ThreadContext;
            internal ITaskContext TaskContext;
            internal int Token;
            internal TaskScheduleFlag Flags;

            internal void Release()
            {
                this.ThreadContext = null;
                this.Flags = TaskScheduleFlag.None;
                this.TaskContext = null;

                LockTaskScheduler.s_parameterPool.Return(this);
            }
        }       
    }
}
