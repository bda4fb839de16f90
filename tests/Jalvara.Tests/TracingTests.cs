/*
 * Tests EventSourceListener forwarding EventSource events into log4net and
 * Microsoft.Extensions.Logging loggers, with a level and a predicate filter, and checks that the
 * stream and scheduler event sources emit the expected events. TestSource defines three events at
 * different levels. ListLogger records "level:message" lines under a lock, since events can be
 * written from other threads. TestStream is shared with StreamTests and exposes the last count
 * passed to OnDataAvailable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvara.Diagnostics.Debug;
using Jalvara.Diagnostics.Tracing;
using Jalvara.IO;
using Jalvara.Threading.Tasks;
using log4net.Core;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Jalvara.Tests;

public class TracingTests
{
    /// <summary>
    /// The source name is what the listeners' predicates match on.
    /// </summary>
    [EventSource(Name = "Jalvara-Tests-Tracing")]
    private sealed class TestSource : EventSource
    {
        [Event(1, Message = "x={0}", Level = EventLevel.Informational)]
        public void X(int x) => WriteEvent(1, x);

        /// <summary>
        /// Having no Message, this event is logged by name and id instead, which the filter test
        /// checks as "/NoMessage (2)'".
        /// </summary>
        [Event(2, Level = EventLevel.Warning)]
        public void NoMessage(int x) => WriteEvent(2, x);

        [Event(3, Message = "verbose {0}", Level = EventLevel.Verbose)]
        public void Chatty(int x) => WriteEvent(3, x);
    }

    private sealed class ListLogger : Microsoft.Extensions.Logging.ILogger
    {
        public readonly List<string> Lines = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => true;
        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (Lines) Lines.Add(logLevel + ":" + formatter(state, exception));
        }
        public string[] Snapshot() { lock (Lines) return Lines.ToArray(); }
    }

    [Fact]
    public void EventSourceListener_FormatsTheMessageWithThePayload_IntoLog4Net()
    {
        // Level.All is passed to NewLog, so only the listener's level can filter these events.
        var (log, memory, _) = LoggingTests.NewLog(Level.All);
        using var source = new TestSource();
        using var listener = EventSourceListener.Create(s => s.Name == "Jalvara-Tests-Tracing", log, EventLevel.Informational);

        source.X(5);

        // Informational becomes INFO, and the message template is filled from the payload, giving
        // x=5.
        Assert.Equal(new[] { "INFO:x=5" }, LoggingTests.Lines(memory));
    }

    [Fact]
    public void EventSourceListener_AppliesLevelAndFilter_AndNamesEventsWithoutMessage()
    {
        var logger = new ListLogger();
        using var source = new TestSource();
        // Warning level, plus a filter that drops any event whose first payload value is 0.
        using var listener = EventSourceListener.Create(s => s.Name == "Jalvara-Tests-Tracing", logger, EventLevel.Warning,
            e => !Equals(e.Payload![0], 0));

        source.X(1);         // Informational: above the listener's level
        source.Chatty(1);    // Verbose: above the listener's level
        source.NoMessage(0); // dropped by the filter
        source.NoMessage(7);

        // Only NoMessage(7) passes both the level and the filter.
        var line = Assert.Single(logger.Snapshot());
        Assert.StartsWith("Warning:Event raised '", line);
        Assert.EndsWith("/NoMessage (2)'", line);
    }

    [Fact]
    public void StreamAndSchedulerEvents_ReachTheirListeners()
    {
        var streamLog = new ListLogger();
        var stream = new TestStream();
        // Filtering on this stream's ID keeps events from other streams out of the count.
        using (var streamListener = EventSourceListener.Create(
            s => s.Name == SwTraceParser.Providers.ProviderNames.Streams, streamLog, EventLevel.Verbose,
            e => e.EventName!.StartsWith("Stream") && Equals(e.Payload![0], stream.ID)))
        using (stream)
        {
            stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            stream.Read(new byte[2], 0, 2);
        }
        var streamLines = streamLog.Snapshot();
        Assert.Equal(3, streamLines.Length);
        // The write raises StreamWrite and then StreamDataAvailable, and the read raises
        // StreamRead: three events, in this order.
        Assert.EndsWith("/StreamWrite (7)'", streamLines[0]);
        Assert.EndsWith("/StreamDataAvailable (9)'", streamLines[1]);
        Assert.EndsWith("/StreamRead (8)'", streamLines[2]);

        var tplLog = new ListLogger();
        // Routes the scheduler's task events into tplLog at Verbose level.
        TplTracing.Enable(tplLog, EventLevel.Verbose);
        using var scheduler = new LockTaskScheduler(1);
        var task = Task.Factory.StartNew(() => 42, CancellationToken.None, TaskCreationOptions.None, scheduler);
        Assert.Equal(42, task.Result);

        // The done event can be logged after task.Result returns, so this waits up to 5 s for it
        // before checking the rest.
        SpinWait.SpinUntil(() => tplLog.Snapshot().Any(l => l.Contains("] done Task ")), 5000);
        var lines = tplLog.Snapshot();
        Assert.Contains(lines, l => l.StartsWith("Trace:QueueTask request [Tid: " + task.Id + "]"));
        Assert.Contains(lines, l => l.StartsWith("Trace:[Thread ") && l.Contains("] created ("));
        Assert.Contains(lines, l => l.Contains("] exec task "));
        Assert.Contains(lines, l => l.Contains("] done Task "));

        // Raising ThreadUnbind directly with null logs an empty quoted name.
        EventTrace.Tpl.ThreadUnbind(Environment.CurrentManagedThreadId, null);
        Assert.Contains(tplLog.Snapshot(), l => l.EndsWith("] Unbind ''"));
    }

    internal sealed class TestStream : BlockingMemoryStream
    {
        public long Available;

        internal override void OnDataAvailable(long count)
        {
            // Stores the count before calling the base, so tests can read it from Available.
            Available = count;
            base.OnDataAvailable(count);
        }
    }
}
