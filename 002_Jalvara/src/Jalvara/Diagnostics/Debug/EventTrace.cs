/*
 * Routes tracing for memory streams and for LockTaskScheduler workers to two EventSource
 * instances. Streams forwards stream waits, reads, writes and data-available notices to the
 * MemoryStreamBaseEventSource, and Tpl wraps a TplEventSource with thread and task lifecycle
 * events. Most wrappers check IsEnabled first, so with no listener they skip argument work such as
 * reading DebugPrefix or calling ToString. Each source is created once in a static field, and the
 * stream wrappers reuse the outer field rather than creating a second source with the same name
 * and GUID.
 */
namespace Jalvara.Diagnostics.Debug
{
    using Diagnostics;
    using Diagnostics.Tracing;
    using IO;
    using System.Diagnostics.Tracing;
    using Threading.Tasks;
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;

    internal static class EventTrace
    {
        /// <summary>
        /// The one stream event source; the Streams wrappers reach it through s_instance.
        /// </summary>
        internal static readonly MemoryStreamBaseEventSource MemoryStreamBase = new MemoryStreamBaseEventSource();

        #region Stream
        internal static class Streams
        {
            /// <summary>
            /// Reading the outer static field runs EventTrace's type initializer first, so this
            /// holds the already-created source.
            /// </summary>
            static MemoryStreamBaseEventSource s_instance = MemoryStreamBase;

            internal static void WaitDataStart(MemoryStreamBase stream, int timeout)
            {
                // No enabled check here; the event method tests IsEnabled itself, so only the
                // stream.ID read and the call happen when nobody listens.
                s_instance.WaitDataStart(stream.ID, timeout);
            }

            internal static void WaitDataStop(MemoryStreamBase stream, bool cancelled)
            {
                s_instance.WaitDataStop(stream.ID, cancelled);
            }

            internal static void Write(MemoryStreamBase memoryStreamBase, int length)
            {
                // Returning early skips reading ID and DebugPrefix when no listener is attached.
                if (!s_instance.IsEnabled()) return;
                s_instance.StreamWrite(
                    memoryStreamBase.ID,
                    memoryStreamBase.DebugPrefix,
                    length);
            }

            internal static void Read(MemoryStreamBase memoryStreamBase, int length)
            {
                // Same early return as Write, for the read-side event.
                if (!s_instance.IsEnabled()) return;
                s_instance.StreamRead(
                    memoryStreamBase.ID,
                    memoryStreamBase.DebugPrefix,
                    length);
            }

            internal static void DataAvailable(BlockingMemoryStream blockingMemoryStream, long count)
            {
                // Unlike Write and Read, this forwards without an outer check; the event method
                // tests IsEnabled before writing the count.
                s_instance.StreamDataAvailable(blockingMemoryStream.ID, count);
            }
        }

        /// <summary>
        /// Listeners subscribe by this name or GUID; the attribute fixes both, so every instance of
        /// this class reports as the same provider.
        /// </summary>
        [EventSource(Name = "Jalvara-Runtime-Streams", Guid = "44a8f4e8-c9a9-4397-953a-5b6994bf6cb4")]
        internal sealed class MemoryStreamBaseEventSource : EventSource
        {
            internal MemoryStreamBaseEventSource() { }

            /// <summary>
            /// EventSource picks up nested classes named Tasks, Opcodes and Keywords when it builds
            /// its manifest, so these names matter.
            /// </summary>
            public class Tasks
            {
                public const EventTask Stream = (EventTask)0x1;
            }

            /// <summary>
            /// These ids are passed both to the Event attributes and to every WriteEvent or
            /// WriteEventCore call below, so the two must keep matching.
            /// </summary>
            public class EventIds
            {
                public const int WriteLockAcquired = 1;

                public const int WriteLockReleased = 2;

                public const int ReadLockAcquired = 3;

                public const int ReadLockReleased = 4;

                public const int WaitDataStart = 5;

                public const int WaitDataStop = 6;

                public const int Write = 7;

                public const int Read = 8;

                public const int DataAvailable = 9;
            }

            public class Opcodes
            {
                /// <summary>
                /// Opcodes 0 to 10 are reserved by EventOpcode, so custom ones start at 11.
                /// </summary>
                public const EventOpcode WriteLockAcquired = (EventOpcode)(11);
                public const EventOpcode WriteLockReleased = (EventOpcode)(12);
                public const EventOpcode ReadLockAcquired = (EventOpcode)(13);
                public const EventOpcode ReadLockReleased = (EventOpcode)(14);
            }

            public static class Keywords
            {
                /// <summary>
                /// Bit flags: the WaitData events carry Stream | Concurrency, value 0x3, so
                /// enabling either keyword turns them on.
                /// </summary>
                public const EventKeywords Stream = (EventKeywords)0x1;

                public const EventKeywords Concurrency = (EventKeywords)0x2;
            }

            internal unsafe void WriteLockAcquired(string name)
            {
                // Checked first so no string is pinned and no payload is built unless a Verbose
                // listener has the Stream keyword enabled.
                if (IsEnabled(EventLevel.Verbose, Keywords.Stream))
                {
                    // fixed over a null string yields a null pointer, so null is sent as an empty
                    // string.
                    if (name is null) name = string.Empty;
                    fixed (char* namePtr = name)
                    {
                        // One descriptor for the single string argument; stackalloc keeps it off
                        // the heap, and it lives only for this call.
                        EventData* data = stackalloc EventData[1];
                        data->Size = Diagnostics.Tracing.SwTraceParser.GetStringSize(name);
                        // The pointer is valid only while the fixed block pins name, so
                        // WriteEventCore has to be called inside it.
                        data->DataPointer = (nint)namePtr;
                        WriteEventCore(EventIds.WriteLockAcquired, 1, data);
                    }
                }
            }

            /// <summary>
            /// NonEvent keeps EventSource from treating this overload as an event; a null stream
            /// passes a null name, which the string overload sends as empty.
            /// </summary>
            [NonEvent]
            public void WriteLockAcquired(MemoryStreamBase stream) => WriteLockAcquired(stream?.DebugPrefix);

            /// <summary>
            /// Same pinning scheme as WriteLockAcquired, under the WriteLockReleased id.
            /// </summary>
            public unsafe void WriteLockReleased(string name)
            {
                if (IsEnabled(EventLevel.Verbose, Keywords.Stream))
                {
                    if (name is null) name = string.Empty;
                    fixed (char* namePtr = name)
                    {
                        EventData* data = stackalloc EventData[1];
                        data->Size = Diagnostics.Tracing.SwTraceParser.GetStringSize(name);
                        data->DataPointer = (nint)namePtr;
                        WriteEventCore(EventIds.WriteLockReleased, 1, data);
                    }
                }
            }

            /// <summary>
            /// Stream overload, with the same null handling as for WriteLockAcquired.
            /// </summary>
            [NonEvent]
            public void WriteLockReleased(MemoryStreamBase stream) => WriteLockReleased(stream?.DebugPrefix);

            /// <summary>
            /// Same pinning scheme, under the ReadLockAcquired id.
            /// </summary>
            internal unsafe void ReadLockAcquired(string name)
            {
                if (IsEnabled(EventLevel.Verbose, Keywords.Stream))
                {
                    if (name is null) name = string.Empty;
                    fixed (char* namePtr = name)
                    {
                        EventData* data = stackalloc EventData[1];
                        data->Size = Diagnostics.Tracing.SwTraceParser.GetStringSize(name);
                        data->DataPointer = (nint)namePtr;
                        WriteEventCore(EventIds.ReadLockAcquired, 1, data);
                    }
                }
            }

            [NonEvent]
            public void ReadLockAcquired(MemoryStreamBase stream) => ReadLockAcquired(stream?.DebugPrefix);

            /// <summary>
            /// Same pinning scheme, under the ReadLockReleased id.
            /// </summary>
            internal unsafe void ReadLockReleased(string name)
            {
                if (IsEnabled(EventLevel.Verbose, Keywords.Stream))
                {
                    if (name is null) name = string.Empty;
                    fixed (char* namePtr = name)
                    {
                        EventData* data = stackalloc EventData[1];
                        data->Size = Diagnostics.Tracing.SwTraceParser.GetStringSize(name);
                        data->DataPointer = (nint)namePtr;
                        WriteEventCore(EventIds.ReadLockReleased, 1, data);
                    }
                }
            }

            [NonEvent]
            public void ReadLockReleased(MemoryStreamBase stream) => ReadLockReleased(stream?.DebugPrefix);

            /// <summary>
            /// Message fills {0} with streamId and {1} with timeout; the keywords let a listener
            /// select the event by either flag.
            /// </summary>
            [Event(EventIds.WaitDataStart, Message = "Starting wait data on stream {0} (Timeout: {1})", Level = EventLevel.Verbose, Keywords = Keywords.Stream | Keywords.Concurrency)]
            internal void WaitDataStart(long streamId, int timeout)
            {
                // The no-argument IsEnabled is true when any listener is attached; level and
                // keyword filtering happen inside WriteEvent.
                if (IsEnabled()) WriteEvent(EventIds.WaitDataStart, streamId, timeout);
            }

            /// <summary>
            /// Paired with WaitDataStart through the same streamId.
            /// </summary>
            [Event(EventIds.WaitDataStop, Message = "wait data stop on stream {0} (Cancelled: {1})", Level = EventLevel.Verbose, Keywords = Keywords.Stream | Keywords.Concurrency)]
            internal void WaitDataStop(long streamId, bool cancelled)
            {
    // Same pattern as WaitDataStart: any attached listener passes this check.
    if (IsEnabled()) WriteEvent(EventIds.WaitDataStop, streamId, cancelled);
            }

            /// <summary>
            /// No Message template; the payload is the stream ID, its debug prefix and the length,
            /// in that order.
            /// </summary>
            [Event(EventIds.Write, Level = EventLevel.Verbose, Keywords = Keywords.Stream)]
            internal void StreamWrite(long streamId, string debugPrefix, int length)
            {
                if (IsEnabled()) WriteEvent(EventIds.Write, streamId, debugPrefix, length);
            }

            [Event(EventIds.Read, Level = EventLevel.Verbose, Keywords = Keywords.Stream)]
            internal void StreamRead(long streamId, string debugPrefix, int length)
            {
                if (IsEnabled()) WriteEvent(EventIds.Read, streamId, debugPrefix, length);
            }

            [Event(EventIds.DataAvailable, Level = EventLevel.Verbose, Keywords = Keywords.Stream)]
            internal void StreamDataAvailable(long streamId, long count)
            {
                if (IsEnabled()) WriteEvent(EventIds.DataAvailable, streamId, count);
            }
        }
        #endregion


        #region Tpl

        internal static class Tpl
        {
            /// <summary>
            /// A separate provider from the stream source, with its own name and GUID, so listeners
            /// enable the two independently.
            /// </summary>
            [EventSource(Guid = "DF552D0D-470F-4976-843F-53807D9C52E9", Name = "Jalvara-Ldap-Server")]
            internal sealed class TplEventSource : EventSource
            {
/// <summary>
/// The single keyword; every scheduler event below is tagged with it, so listeners filter these
/// events only by level.
/// </summary>
public static class Keywords
{ 
    public const EventKeywords Scheduler = (EventKeywords)0x1; 
 }
                /// <summary>
                /// Ids come from TplTracing.EventIds, and each WriteEvent call passes the same id
                /// its attribute declares.
                /// </summary>
                [Event(TplTracing.EventIds.SchedulerThreadStart, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerThreadStart(int managedThreadId)
                {
                    WriteEvent(TplTracing.EventIds.SchedulerThreadStart, managedThreadId);
                }

                [Event(TplTracing.EventIds.SchedulerThreadEnd, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerThreadEnd(int schedulerId, int managedThreadId)
                {
                    // Logs the scheduler id first and then the thread, matching the parameter
                    // order the event declares.
                    WriteEvent(TplTracing.EventIds.SchedulerThreadEnd, schedulerId, managedThreadId);
                }

                [Event(TplTracing.EventIds.SchedulerQueueTaskRequest, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerQueueTaskRequest(int taskId, int nbBusyWorkers, int nbTotalWorkers, int nbQueuedTasks)
                {
                    WriteEvent(TplTracing.EventIds.SchedulerQueueTaskRequest, taskId, nbBusyWorkers, nbTotalWorkers, nbQueuedTasks);
                }

                /// <summary>
                /// Enum arguments are written as their int values, so the payload holds plain
                /// integers.
                /// </summary>
                [Event(TplTracing.EventIds.SchedulerThreadCreated, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerThreadCreated(int managedThreadId, ThreadCreationReason reason, int taskId)
                {
                    WriteEvent(TplTracing.EventIds.SchedulerThreadCreated, managedThreadId, (int)reason, taskId);
                }

                [Event(TplTracing.EventIds.SchedulerTaskExecuteStart, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerTaskExecuteStart(int managedThreadId, int taskId, SchedulerWorkOrigin reason)
                {
                    WriteEvent(TplTracing.EventIds.SchedulerTaskExecuteStart, managedThreadId, taskId, (int)reason);
                }

                [Event(TplTracing.EventIds.SchedulerTaskExecuteEnd, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerTaskExecuteEnd(int managedThreadId, int taskId, TaskStatus status)
                {
                    WriteEvent(TplTracing.EventIds.SchedulerTaskExecuteEnd, managedThreadId, taskId, (int)status);
                }

                /// <summary>
                /// Fired when wait for work has begun.
                /// </summary>
                [Event(TplTracing.EventIds.WaitWorkStart, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerWaitWorkStart(int tid)
                {
                    WriteEvent(TplTracing.EventIds.WaitWorkStart, tid);
                }

                /// <summary>
                /// Fired when wait for work has ended.
                /// </summary>
                [Event(TplTracing.EventIds.WaitWorkEnd, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerWaitWorkEnd(int tid, int index)
                {
                    WriteEvent(TplTracing.EventIds.WaitWorkEnd, tid, index);
                }

                [Event(TplTracing.EventIds.SchedulerThreadShutdown, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerThreadShutdown(int tid)
                {
                    WriteEvent(TplTracing.EventIds.SchedulerThreadShutdown, tid);
                }

                /// <summary>
                /// Expression-bodied, but otherwise like the other events: the id in the attribute
                /// and in WriteEvent must match.
                /// </summary>
                [Event(TplTracing.EventIds.SchedulerShutdownEnd, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerShutdownEnd(int id) => WriteEvent(TplTracing.EventIds.SchedulerShutdownEnd, id);

                [Event(TplTracing.EventIds.SchedulerShutdownStart, Level = EventLevel.Verbose, Keywords = Keywords.Scheduler)]
                internal void SchedulerShutdownStart(int id) => WriteEvent(TplTracing.EventIds.SchedulerShutdownStart, id);

                /// <summary>
                /// Informational rather than Verbose, so the binding events reach sessions that do
                /// not ask for Verbose.
                /// </summary>
                [Event(TplTracing.EventIds.SchedulerThreadBinding, Level = EventLevel.Informational, Keywords = Keywords.Scheduler)]
                internal void SchedulerThreadBinding(int tid, string str)
                {
                    // The string is passed as given; ThreadBinding replaces a null ToString result
                    // with an empty string before calling.
                    WriteEvent(TplTracing.EventIds.SchedulerThreadBinding, tid, str);
                }

                [Event(TplTracing.EventIds.SchedulerThreadUnbind, Level = EventLevel.Informational, Keywords = Keywords.Scheduler)]
                internal void SchedulerThreadUnbind(int tid, string str)
                {
                    WriteEvent(TplTracing.EventIds.SchedulerThreadUnbind, tid, str);
                }
            }

            /// <summary>
            /// Created once when Tpl is first used; all wrappers below share it.
            /// </summary>
            private static readonly TplEventSource Instance = new TplEventSource();

            /// <summary>
            /// A session enabled at Verbose also passes this Informational check.
            /// </summary>
            internal static bool InfoEnabled => Instance.IsEnabled(EventLevel.Informational, TplEventSource.Keywords.Scheduler);
            /// <summary>
            /// Passes only for sessions enabled at Verbose with the Scheduler keyword.
            /// </summary>
            internal static bool VerboseEnabled => Instance.IsEnabled(EventLevel.Verbose, TplEventSource.Keywords.Scheduler);

            internal static void CreateNewThread(int managedThreadId, ThreadCreationReason reason, Task? forTask)
            {
                if (VerboseEnabled)
                {
                    // A missing task is logged with id -1, e.g. CreateNewThread(5, reason, null)
                    // writes taskId -1.
                    Instance.SchedulerThreadCreated(managedThreadId, reason, forTask ?.Id ?? -1);
                }
            }


            internal static void QueueTask(Task? task, int nbBusyWorkers, int nbTotalWorkers, int nbQueuedTasks)
            {
                // Same -1 convention as CreateNewThread for a null task.
                if (VerboseEnabled) Instance.SchedulerQueueTaskRequest(task?.Id ?? -1, nbBusyWorkers, nbTotalWorkers, nbQueuedTasks);
            }

            internal static void ShutdownStart(LockTaskScheduler lockTaskScheduler)
            {
                // The scheduler's Id pairs this with ShutdownEnd for the same scheduler.
                if (InfoEnabled) Instance.SchedulerShutdownStart(lockTaskScheduler.Id);
            }

            internal static void ShutdownEnd(LockTaskScheduler lockTaskScheduler)
            {
                if (InfoEnabled) Instance.SchedulerShutdownEnd(lockTaskScheduler.Id);
            }

            internal static void TaskExecuteStart(LockTaskScheduler.Worker worker, int taskId, SchedulerWorkOrigin reason)
            {
                // Precondition: called on the worker's own thread; debug builds assert it, and the
                // event records the current thread id.
                Debug.Assert(worker.ThreadId == Environment.CurrentManagedThreadId);
                if (VerboseEnabled) Instance.SchedulerTaskExecuteStart(Environment.CurrentManagedThreadId, taskId, reason);
            }

            internal static void TaskExecuteEnd(LockTaskScheduler.Worker worker, int taskId, TaskStatus status)
            {
                // The thread id comes from the worker's Thread, not the caller, so this needs no
                // same-thread call.
                if (VerboseEnabled) Instance.SchedulerTaskExecuteEnd(worker.Thread.ManagedThreadId, taskId, status);
            }

            internal static void ThreadEnd(int schedulerId)
            {
                // Records the calling thread, so it names the ending thread only when called on
                // that thread.
                if (InfoEnabled) Instance.SchedulerThreadEnd(schedulerId, Environment.CurrentManagedThreadId);
            }

            internal static void ThreadStart()
            {
                if (InfoEnabled) Instance.SchedulerThreadStart(Environment.CurrentManagedThreadId);
            }


            internal static void WorkerShutdown(LockTaskScheduler.Worker worker)
            {
                // Uses the worker's thread id, so the calling thread does not affect what is
                // logged.
                if (VerboseEnabled) Instance.SchedulerThreadShutdown(worker.Thread.ManagedThreadId);
            }

            internal static void WorkerShutdownFailed(LockTaskScheduler.Worker worker)
            {
            }

            internal static void WorkWaitEnd(int id, int index)
            {
                if (VerboseEnabled)
                {
                    // The raw wait index is converted by Worker.ToResult and the result is logged
                    // as an int; the conversion is skipped when Verbose is off.
                    var result = LockTaskScheduler.Worker.ToResult(index);
                    Instance.SchedulerWaitWorkEnd(Environment.CurrentManagedThreadId, (int)result);
                }
            }

            internal static void WorkWaitStart()
            {
                // Records the waiting thread; WorkWaitEnd later logs the same thread's result.
                if (VerboseEnabled) Instance.SchedulerWaitWorkStart(Environment.CurrentManagedThreadId);
            }


            internal static void ThreadBinding(int threadId, object value)
            {
                if (InfoEnabled)
                {
                    // value itself is dereferenced, so it must not be null; only a null ToString
                    // result becomes an empty string.
                    var valueString = value.ToString() ?? string.Empty;
                    Instance.SchedulerThreadBinding(threadId, valueString);
                }
            }

            internal static void ThreadUnbind(int threadId, object? oldValue)
            {
                if (InfoEnabled)
                {
                    // Unlike ThreadBinding, a null oldValue is allowed and is logged as an empty
                    // string.
                    var oldValueString = oldValue?.ToString() ?? string.Empty;
                    Instance.SchedulerThreadUnbind(threadId, oldValueString);
                }
            }
        }

        #endregion


    }
}
