/*
 * Turns task-scheduler events into short one-line log messages. The constructor fills a table from
 * event id to handler, and ProcessEvent looks each incoming event up there. Ids without a handler
 * fall back to the base formatting. Each handler reads the payload by position, so its indexes and
 * casts must match the order and types written for that id. Two handlers skip events tied to
 * shutdown.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;

using Jalvara.Threading.Tasks;

using System.Diagnostics.Tracing;

using static Jalvara.Diagnostics.Tracing.TplTracing;

namespace Jalvara.Diagnostics.Tracing
{
    internal sealed class TplEventListener : EventSourceListener
    {
        /// <summary>
        /// Keyed by event id; filled once in the constructor and only read afterwards.
        /// </summary>
        private readonly Dictionary<int, Action<EventWrittenEventArgs>> handlers;

        /// <summary>
        /// instantiate runs this parameterless constructor after the base fields are already set.
        /// </summary>
        public TplEventListener()
        {
            handlers = new Dictionary<int, Action<EventWrittenEventArgs>>()
            {
                { EventIds.SchedulerThreadCreated, onSchedulerThreadCreated },

                { EventIds.SchedulerTaskExecuteStart, onTaskExecute },
                { EventIds.SchedulerTaskExecuteEnd, onTaskExecuteEnd },

                { EventIds.SchedulerQueueTaskRequest, onQueueTaskRequest },

                { EventIds.SchedulerThreadStart, (arg) =>
                {
                    int Id = (int)arg.Payload[0];
                    Log($"[Thread {Id}] started", arg);
                }},

                { EventIds.WaitWorkStart, (arg) =>
                {
                    int Id = (int)arg.Payload[0];
                    Log($"[Thread {Id}] Wating", arg);
                }},

                { EventIds.WaitWorkEnd, (arg) =>
                {
                    int Id = (int)arg.Payload[0];

                    // Payload 1 is unboxed as int and then cast to the enum; waits ended by
                    // scheduler shutdown are not logged.
                    LockTaskScheduler.WorkerWaitResult waitResult = (LockTaskScheduler.WorkerWaitResult)(int)arg.Payload[1];
                    if (waitResult == LockTaskScheduler.WorkerWaitResult.SchedulerShutdown)
                    {
                        return;
                    }

                    Log($"[Thread {Id}] Wait done: {waitResult}", arg);
                }},

                { EventIds.SchedulerThreadEnd, (arg) =>
                {
                    int SchdId = (int)arg.Payload[0];
                    int ThreadId = (int)arg.Payload[1];

                    // The message is skipped only when the scheduler id still resolves and that
                    // scheduler reports it is shutting down; an id that no longer resolves is
                    // still logged.
                    if (LockTaskScheduler.TryGetScheduler(SchdId, out LockTaskScheduler scheduler))
                    {
                        if (scheduler.IsShuttingDown)
                        {
                            return;
                        }
                    }

                    Log($"[Thread {ThreadId}] destroyed (Schd {SchdId})", arg);
                }},

                { EventIds.SchedulerThreadBinding, (arg) =>
                {
                    int Id = (int)arg.Payload[0];
                    string context = (string)arg.Payload[1];

                    Log($"[Thread {Id}] Bind '{context}'", arg);
                }},

                { EventIds.SchedulerThreadUnbind, (arg) =>
                {
                    int Id = (int)arg.Payload[0];
                    string context = (string)arg.Payload[1];

                    Log($"[Thread {Id}] Unbind '{context}'", arg);
                }},
            };
        }

        private void onQueueTaskRequest(EventWrittenEventArgs arg)
        {
            int Id = (int)arg.Payload[0];
            int CurrentThreadCount = (int)arg.Payload[1];
            int MaximumThreadCount = (int)arg.Payload[2];
            int QueuedTasksCount = (int)arg.Payload[3];

            Log($"QueueTask request [Tid: {Id}] [Threads: {CurrentThreadCount}/{MaximumThreadCount}] [Queued: {QueuedTasksCount}]", arg);
        }

        private void onTaskExecuteEnd(EventWrittenEventArgs arg)
        {
            var Id = (int)arg.Payload[0];
            int taskId = (int)arg.Payload[1];

            Log($"[Thread {Id}] done Task {taskId}", arg);
        }

        private void onTaskExecute(EventWrittenEventArgs arg)
        {
            var Id = (int)arg.Payload[0];
            int taskId = (int)arg.Payload[1];
            // Convert.ChangeType yields an int whatever numeric type was boxed, whereas a direct
            // cast from object would unbox only a matching type.
            SchedulerWorkOrigin origin = (SchedulerWorkOrigin)Convert.ChangeType(arg.Payload[2], typeof(int));

            Log($"[Thread {Id}] exec task {taskId} ({origin})", arg);
        }

        private void onSchedulerThreadCreated(EventWrittenEventArgs arg)
        {
            int ManagedThreadId = (int)arg.Payload[0];
            ThreadCreationReason reason = (ThreadCreationReason)Convert.ChangeType(arg.Payload[1], typeof(int));

            string msg = null;

            // Payload 2 is read only for UnboundSchedule; for other reasons msg stays null and
            // adds nothing to the text.
            if (reason == ThreadCreationReason.UnboundSchedule)
            {
                int TaskId = (int)arg.Payload[2];
                msg = $" for task {TaskId}";
            }

            Log($"[Thread {ManagedThreadId}] created ({reason}){msg}", arg);
        }

        protected override void ProcessEvent(EventWrittenEventArgs eventData)
        {
            // Handled ids return early so the base formatter does not log the same event a second
            // time.
            if (handlers.TryGetValue(eventData.EventId, out var handler))
            {
                handler(eventData);
                return;
            }

            base.ProcessEvent(eventData);
        }
    }
}
