/*
 * Sends EventSource events to either a log4net logger or a Microsoft.Extensions.Logging logger.
 * The static Create methods go through instantiate. It allocates the listener without running any
 * constructor, writes the selector, level and backend by reflection, and only then runs the
 * parameterless constructor. OnEventSourceCreated enables each source that the selector accepts.
 * OnEventWritten applies the optional filter and the level cut, and ProcessEvent turns each event
 * into text for the backend, which derived listeners can override and pair with Log.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

using System.Diagnostics.Tracing;

using log4net;
using log4net.Core;

namespace Jalvara.Diagnostics.Tracing
{
    public class EventSourceListener : EventListener
    {
        private readonly LoggerBackend backend;
        /// <summary>
        /// Decides which event sources get enabled; when it is null, no source is enabled.
        /// </summary>
        private readonly Predicate<System.Diagnostics.Tracing.EventSource> selector;
        private readonly System.Diagnostics.Tracing.EventLevel level;
        /// <summary>
        /// Optional extra test, assigned after construction; a null value lets every event go on to
        /// the level check.
        /// </summary>
        private Predicate<EventWrittenEventArgs> Filter;
        /// <summary>
        /// One formatting buffer shared by every ProcessEvent call, so it is only touched under a
        /// lock.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder();

        private EventSourceListener(log4net.ILog log)
        {
            backend = new Log4netLoggerBackend(log);
        }

        /// <summary>
        /// A listener built through this constructor keeps a null selector and the default level,
        /// so OnEventSourceCreated enables nothing for it.
        /// </summary>
        protected EventSourceListener(Microsoft.Extensions.Logging.ILogger log)
        {
            backend = new MSLoggerBackend(log);
        }

        /// <summary>
        /// instantiate requires a parameterless constructor of any visibility. It calls this one
        /// after the readonly fields are already set by reflection, so it must not overwrite them.
        /// </summary>
        protected EventSourceListener()
        {
        }

        protected override void OnEventSourceCreated(System.Diagnostics.Tracing.EventSource eventSource)
        {
            if (selector?.Invoke(eventSource) ?? false)
            {
                EnableEvents(eventSource, level);
            }
        }

        protected sealed override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // Events the filter rejects are dropped. EventLevel grows from Critical (1) to Verbose
            // (5), so with level Warning (3) an Error (2) event passes and an Informational (4)
            // event does not. A configured level of LogAlways (0) passes everything.
            if ((Filter != null) && !Filter(eventData))
            {
                ;
            }
            else if (level == System.Diagnostics.Tracing.EventLevel.LogAlways || eventData.Level <= level)
            {
                ProcessEvent(eventData);
            }
        }

        protected virtual void ProcessEvent(EventWrittenEventArgs eventData)
        {
            string msg;

            if (eventData.Message.IsPresent())
            {
                // The lock keeps concurrent events from clearing or appending to each other's
                // text, and the string is read before the lock is released.
                lock (sb)
                {
                    sb.Clear();
                    // Placeholders in the message index the payload, so "{0} bytes" with payload
                    // [12] yields "12 bytes"; a null payload formats against an empty array.
                    sb.AppendFormat(eventData.Message, eventData.Payload?.ToArray() ?? Array.Empty<object>());
                    msg = sb.ToString();
                }
            }
            else
            {
                // Fallback text naming the source, the event name and the numeric event id.
                msg = $"Event raised '{ eventData.EventSource }/{ eventData.EventName } ({ eventData.EventId })'";
            }

            backend.Log(msg, eventData);
        }

        protected void Log(string message, EventWrittenEventArgs eventData)
        {
            backend.Log(message, eventData);
        }

        /// <summary>
        /// Matches only sources whose Guid equals sourceId; the Informational default also passes
        /// Warning, Error and Critical events.
        /// </summary>
        public static EventSourceListener Create(Guid sourceId, Microsoft.Extensions.Logging.ILogger logger, System.Diagnostics.Tracing.EventLevel level = System.Diagnostics.Tracing.EventLevel.Informational, Predicate<EventWrittenEventArgs> filter = null) => Create<EventSourceListener>(x => x.Guid == sourceId, logger, level, filter);

        /// <summary>
        /// T needs a parameterless constructor of any visibility, or instantiate throws
        /// NotImplementedException.
        /// </summary>
        public static T Create<T>(System.Predicate<System.Diagnostics.Tracing.EventSource> selector, Microsoft.Extensions.Logging.ILogger logger, System.Diagnostics.Tracing.EventLevel level, Predicate<EventWrittenEventArgs> filter = null) where T : EventSourceListener => (T)instantiate(typeof(T), selector, logger, level, filter);

        public static EventSourceListener Create(System.Predicate<System.Diagnostics.Tracing.EventSource> selector, Microsoft.Extensions.Logging.ILogger logger, System.Diagnostics.Tracing.EventLevel level, Predicate<EventWrittenEventArgs> filter = null) => instantiate(typeof(EventSourceListener), selector, logger, level, filter);

        public static EventSourceListener Create(System.Predicate<System.Diagnostics.Tracing.EventSource> selector, log4net.ILog logger, System.Diagnostics.Tracing.EventLevel level) => instantiate(typeof(EventSourceListener), selector, logger, level, null);

        private static EventSourceListener instantiate(System.Type listenerType, System.Predicate<System.Diagnostics.Tracing.EventSource> selector, object logger, System.Diagnostics.Tracing.EventLevel level, Predicate<EventWrittenEventArgs> filter = null)
        {
            // All fields start at their defaults here and no constructor, not even the base
            // EventListener one, has run yet.
            EventSourceListener listener = (EventSourceListener)FormatterServices.GetUninitializedObject(listenerType);
            System.Diagnostics.Debug.Assert(listener != null);

            ConstructorInfo constructor = listenerType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)
                ?? throw new NotImplementedException();
            // The lookup is on EventSourceListener itself because GetField on a derived
            // listenerType does not return private fields declared in a base class; readonly
            // fields can still be written this way.
            FieldInfo field = typeof(EventSourceListener).GetField(nameof(EventSourceListener.selector), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            System.Diagnostics.Debug.Assert(field != null);
            field.SetValue(listener, selector);

            field = typeof(EventSourceListener).GetField(nameof(EventSourceListener.level), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            System.Diagnostics.Debug.Assert(field != null);
            field.SetValue(listener, level);

            LoggerBackend backend = getBackend(logger);

            field = typeof(EventSourceListener).GetField(nameof(EventSourceListener.backend), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            System.Diagnostics.Debug.Assert(field != null);
            field.SetValue(listener, backend);

            // Invoking the ConstructorInfo on the existing object runs the whole constructor chain
            // on it, field initializers included. The base constructor may report existing sources
            // to OnEventSourceCreated, which needs the selector and level already set.
            constructor.Invoke(listener, Array.Empty<object>());

            // Filter is assigned only after construction, so it is null while the constructor
            // runs.
            listener.Filter = filter;

            return listener;
        }

        /// <summary>
        /// Picks a backend from the logger's runtime type; null or any other type matches no
        /// pattern and throws NotSupportedException.
        /// </summary>
        private static LoggerBackend getBackend(object logger) => logger switch
        {
            Microsoft.Extensions.Logging.ILogger log => new MSLoggerBackend(log),
            log4net.ILog log => new Log4netLoggerBackend(log),
            LoggerBackend log => log,
            _ => throw new NotSupportedException(),
        };

        private abstract class LoggerBackend
        {
            internal abstract void Log(string msg, EventWrittenEventArgs args);
        }

        private sealed class Log4netLoggerBackend : LoggerBackend
        {
            private readonly ILog log;

            public Log4netLoggerBackend(ILog log)
            {
                this.log = log;
            }

            internal override void Log(string msg, EventWrittenEventArgs args)
            {
                // LogAlways and Verbose both become Trace; a value outside the six named levels
                // throws UnreachableException.
                Level level = args.Level switch
                {
                    System.Diagnostics.Tracing.EventLevel.Informational => Level.Info,
                    System.Diagnostics.Tracing.EventLevel.Warning => Level.Warn,
                    System.Diagnostics.Tracing.EventLevel.Error => Level.Error,
                    System.Diagnostics.Tracing.EventLevel.Verbose => Level.Trace,
                    System.Diagnostics.Tracing.EventLevel.Critical => Level.Critical,
                    System.Diagnostics.Tracing.EventLevel.LogAlways => Level.Trace,
                    _ => throw new System.Diagnostics.UnreachableException(),
                };

                log.Log(level, msg);
            }
        }

        private sealed class MSLoggerBackend : LoggerBackend
        {
            private readonly Microsoft.Extensions.Logging.ILogger log;

            public MSLoggerBackend(Microsoft.Extensions.Logging.ILogger log)
            {
                this.log = log;
            }

            internal override void Log(string msg, EventWrittenEventArgs args)
            {
                // Same mapping as the log4net backend, using Microsoft.Extensions.Logging levels.
                Microsoft.Extensions.Logging.LogLevel level = args.Level switch
                {
                    System.Diagnostics.Tracing.EventLevel.Informational => Microsoft.Extensions.Logging.LogLevel.Information,
                    System.Diagnostics.Tracing.EventLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
                    System.Diagnostics.Tracing.EventLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
                    System.Diagnostics.Tracing.EventLevel.Verbose => Microsoft.Extensions.Logging.LogLevel.Trace,
                    System.Diagnostics.Tracing.EventLevel.Critical => Microsoft.Extensions.Logging.LogLevel.Critical,
                    System.Diagnostics.Tracing.EventLevel.LogAlways => Microsoft.Extensions.Logging.LogLevel.Trace,
                    _ => throw new System.Diagnostics.UnreachableException(),
                };

                log.Log(level, msg);
            }
        }
    }
}
