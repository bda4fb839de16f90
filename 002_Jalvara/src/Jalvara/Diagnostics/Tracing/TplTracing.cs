/*
 * Turns on logging of one task-scheduler event source by attaching a TplEventListener to it, and
 * defines the event ids and keyword that listener works with.
 */
using Microsoft.Extensions.Logging;

using System.Diagnostics.Tracing;

using Jalvara.Threading.Tasks;

using System;

namespace Jalvara.Diagnostics.Tracing
{
    public static class TplTracing
    {
        /// <summary>
        /// Keeps the listener referenced; each Enable call replaces the stored one.
        /// </summary>
        private static TplEventListener s_listener;

        public static void Enable(ILogger log, System.Diagnostics.Tracing.EventLevel level)
        {
            // The selector matches one source by a fixed Guid, and events pass when their level is
            // at or below the given level.
            s_listener = EventSourceListener.Create<TplEventListener>(x => x.Guid == new Guid("DF552D0D-470F-4976-843F-53807D9C52E9"), log, level);
        }

        /// <summary>
        /// TplEventListener dispatches on these values; ids 108 to 110 have no handler there and
        /// use the base formatting.
        /// </summary>
        internal static class EventIds
        {
            internal const int SchedulerThreadStart = 100;

            internal const int SchedulerThreadEnd = 101;

            internal const int SchedulerQueueTaskRequest = 102;

            internal const int SchedulerThreadCreated = 103;

            internal const int SchedulerTaskExecuteStart = 104;

            internal const int SchedulerTaskExecuteEnd = 105;

            internal const int WaitWorkStart = 106;

            internal const int WaitWorkEnd = 107;

            internal const int SchedulerThreadShutdown = 108;

            internal const int SchedulerShutdownStart = 109;

            internal const int SchedulerShutdownEnd = 110;

            internal const int SchedulerThreadBinding = 111;

            internal const int SchedulerThreadUnbind = 112;
        }

        public static class Keyworkds
        {
            public const EventKeywords Scheduler = (EventKeywords)1;
        }
    }
}
