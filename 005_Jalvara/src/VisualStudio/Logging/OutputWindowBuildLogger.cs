/*
 * Writes MSBuild events for one project to a Visual Studio output pane, by default the Build pane.
 * Initialize hooks five handlers onto the event source, and Shutdown removes the same ones;
 * Dispose calls Shutdown and drops the source. Build-started and build-finished events are written
 * as banners. A start time recorded per project context lets the finish banner report the elapsed
 * time. Every line goes through writeLine, which puts the MSBuild thread id in front of it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Build.Framework;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Jalvara.VisualStudio.Utils;
using Task = System.Threading.Tasks.Task;

namespace Jalvara.VisualStudio.Logging
{
    public class OutputWindowBuildLogger : ILogger, IDisposable
    {
        /// <summary>
        /// Start times keyed by project context id. A missing context maps to
        /// InvalidProjectContextId, so such builds share one entry, and a later start overwrites an
        /// earlier one.
        /// </summary>
        private readonly Dictionary<int, DateTime> timeStamps = new Dictionary<int, DateTime>();
        private IEventSource eventSource;
        private IVsOutputWindowPane pane;
        private readonly IVsProject project;

        public LoggerVerbosity Verbosity { get; set; } = LoggerVerbosity.Normal;

        public string Parameters
        {
            get;
            set;
        }

        /// <summary>
        /// Fetches the Build pane directly when already on the UI thread. Otherwise it blocks the
        /// calling thread in JoinableTaskFactory.Run until a switch to the main thread can fetch
        /// the pane.
        /// </summary>
        public OutputWindowBuildLogger(IVsProject project) : this(ThreadHelper.CheckAccess() ? Logger.GetOutputWindowPane(VSConstants.OutputWindowPaneGuid.BuildOutputPane_guid) : ThreadHelper.JoinableTaskFactory.Run(async () =>
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return Logger.GetOutputWindowPane(VSConstants.OutputWindowPaneGuid.BuildOutputPane_guid);
        }), project)
        {
        }

        public OutputWindowBuildLogger(IVsOutputWindowPane vsOutputWindowPane, IVsProject project)
        {
            pane = vsOutputWindowPane;
            this.project = project;
        }

        /// <summary>
        /// The source is stored for Shutdown. Each call adds another set of handlers, so calling
        /// this twice without Shutdown writes every event twice.
        /// </summary>
        public void Initialize(IEventSource eventSource)
        {
            this.eventSource = eventSource;
            eventSource.BuildStarted += new BuildStartedEventHandler(onBuildStarted);
            eventSource.BuildFinished += new BuildFinishedEventHandler(onBuildFinished);
            eventSource.MessageRaised += new BuildMessageEventHandler(onMessage);
            eventSource.ErrorRaised += new BuildErrorEventHandler(onError);
            eventSource.WarningRaised += new BuildWarningEventHandler(onWarning);
        }

        public void Shutdown()
        {
            if (eventSource == null)
                return;
            // Removing freshly created delegates works because delegates to the same method on the
            // same instance compare equal.
            eventSource.BuildStarted -= new BuildStartedEventHandler(onBuildStarted);
            eventSource.BuildFinished -= new BuildFinishedEventHandler(onBuildFinished);
            eventSource.MessageRaised -= new BuildMessageEventHandler(onMessage);
            eventSource.ErrorRaised -= new BuildErrorEventHandler(onError);
            eventSource.WarningRaised -= new BuildWarningEventHandler(onWarning);
        }

        private void onBuildFinished(object sender, BuildFinishedEventArgs e)
        {
            var message = e.Message;
            DateTime timeStamp;
            // Elapsed time is appended only when a start time exists under the same key. For
            // example, a 1.25 s gap gives ", took 1250 ms", and TotalMilliseconds can also print a
            // fraction.
            if (timeStamps.TryGetValue(e.BuildEventContext?.ProjectContextId ?? BuildEventContext.InvalidProjectContextId, out timeStamp))
            {
                message += $", took {(e.Timestamp - timeStamp).TotalMilliseconds} ms";
            }

            writeLine(formatBuildState(message), e);
        }

        private string formatBuildState(string message) => $"==== {message} ====";

        private void onError(object sender, BuildErrorEventArgs e) => this.writeLine(e.Message, e);

        private void onMessage(object sender, BuildMessageEventArgs e) => this.writeLine(e.Message, e);

        private void onWarning(object sender, BuildWarningEventArgs e) => writeLine(e.Message, e);

        private void onBuildStarted(object sender, BuildStartedEventArgs e)
        {
            // MSBuild raises build started/finished without a BuildEventContext.
            timeStamps[e.BuildEventContext?.ProjectContextId ?? BuildEventContext.InvalidProjectContextId] = e.Timestamp;
            var projectName = project.GetName();
            writeLine(formatBuildState(e.Message + ", Project: " + projectName), e);
        }

        private void writeLine(string message, BuildEventArgs e)
        {
            // Each line starts with the event's thread id, e.g. "3> message". The call's result is
            // discarded, so this method does not wait for the write.
            _ = pane.OutputStringThreadSafe($"{e.ThreadId}> {message}{Environment.NewLine}").NoFail();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // Nulling the source after Shutdown makes a later Shutdown or Dispose return early.
            if (disposing)
            {
                this.Shutdown();
                this.eventSource = null;
            }
        }
    }
}
