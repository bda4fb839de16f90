/*
 * Tests the extension's logging and wait-dialog code against stubs: output-window pane creation,
 * level filtering, moving writes to the main thread, formatting MSBuild build events, appending to
 * a file and reporting progress. Tests that need a thread helper set a StubThreadHelper as the
 * static PlatformServices.ThreadService and reset it to null in a finally block, so no other test
 * sees it. StringLogger stands in for a real sink by keeping output in memory and recording how
 * often and on which thread it was opened. Formatter drops the timestamp so that whole lines can
 * be compared exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvara.VisualStudio.Logging;
using Jalvara.VisualStudio.Platform;
using Jalvara.VisualStudio.Threading;
using Microsoft.Build.Framework;
using Microsoft.VisualStudio.Shell;
using Stubs.VisualStudio;
using Xunit;

namespace Jalvara.VisualStudio.Tests
{
    public class LoggingAndDialogTests
    {
        /// <summary>
        /// In-memory Logger whose Open hands back one shared StringWriter, so every entry the base
        /// class writes can be read back through Lines.
        /// </summary>
        private sealed class StringLogger : Logger
        {
            private readonly IThreadHelper mainThread;

            public StringLogger(ILogFormatter formatter = null, IThreadHelper mainThread = null) : base(formatter) => this.mainThread = mainThread;

            public StringWriter Writer { get; } = new StringWriter();

            public int Opened { get; private set; }

            public bool OpenedOnMainThread { get; private set; }

            /// <summary>
            /// Passing a thread helper is what makes the base class treat this logger as a
            /// main-thread logger; without one, writes stay on the caller's thread.
            /// </summary>
            protected override bool RunOnMainThread => mainThread != null;

            protected override TextWriter Open()
            {
                Opened++;
                // With no helper the null-conditional gives null, and null == true is false, so
                // OpenedOnMainThread stays false.
                OpenedOnMainThread = mainThread?.CheckAccess() == true;
                return Writer;
            }

            /// <summary>
            /// RemoveEmptyEntries drops the empty piece after the final newline, so Lines holds
            /// only the written entries.
            /// </summary>
            public string[] Lines => Writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        private sealed class Formatter : ILogFormatter
        {
            /// <summary>
            /// The timestamp is ignored, so output such as "[Warning] warning" does not depend on
            /// when the test runs.
            /// </summary>
            public string Format(LogLevel level, string message, DateTimeOffset dt) => $"[{level}] {message}";
        }

        [Fact]
        public void OutputWindowLoggerCreatesAndActivatesItsPaneOnceOnTheMainThread()
        {
            using (var helper = new StubThreadHelper()) {
                // The logger reaches the main thread through this static service, so it must be
                // set before the logger is used.
                PlatformServices.ThreadService = helper;
                try {
                    var window = new StubOutputWindow();
                    var guid = Guid.NewGuid();
                    var logger = new OutputWindowLogger(guid, window, "Jalvara", helper);

                    // The writer over the pane is the SDK's OutputWindowTextWriter, which needs WPF: under
                    // Mono the write fails once the pane exists, so the pane is what is checked.
                    Record.Exception(() => logger.Log(LogLevel.Error, "a"));
                    Record.Exception(() => logger.Log(LogLevel.Error, "b"));

                    var pane = window.Panes[guid];
                    // Two logged entries still give one created pane that was activated once,
                    // which shows the pane is set up lazily and only one time.
                    Assert.Equal((1, "Jalvara", 1), (window.Created, pane.Name, pane.Activations));
                    Assert.Same(helper.Context.MainThread, pane.CreatedOn);
                } finally {
                    PlatformServices.ThreadService = null;
                }
            }
        }

        [Fact]
        public void AnExistingPaneIsReusedAsIs()
        {
            using (var helper = new StubThreadHelper()) {
                PlatformServices.ThreadService = helper;
                try {
                    var window = new StubOutputWindow();
                    var guid = Guid.NewGuid();
                    // The pane exists before the logger does, so the logger has to find it instead
                    // of creating it.
                    window.CreatePane(ref guid, "Existing", 1, 0);

                    Record.Exception(() => new OutputWindowLogger(guid, window, "Jalvara", helper).Log(LogLevel.Error, "a"));

                    // Created stays at 1 (the test's own call), the name is still "Existing" and
                    // there are no activations, so the logger neither renamed nor activated the
                    // existing pane.
                    Assert.Equal((1, "Existing", 0), (window.Created, window.Panes[guid].Name, window.Panes[guid].Activations));
                } finally {
                    PlatformServices.ThreadService = null;
                }
            }
        }

        [Fact]
        public void LoggerKeepsEntriesAtOrAboveTheMinimumAndAlwaysLogAlways()
        {
            // With a minimum of Warning, Verbose and Information are dropped, while LogAlways gets
            // through even though it is not among the higher levels kept here.
            var logger = new StringLogger(new Formatter()) { MinimumLevel = LogLevel.Warning };

            logger.Log(LogLevel.Verbose, "dropped");
            logger.Log(LogLevel.Information, "dropped");
            logger.Log(LogLevel.LogAlways, "always");
            logger.Log(LogLevel.Warning, "warning");
            logger.Log(LogLevel.Error, "error");

            Assert.Equal(new[] { "[LogAlways] always", "[Warning] warning", "[Error] error" }, logger.Lines);
            // Three entries were written but Open ran once, so the writer is opened on first use
            // and then reused.
            Assert.Equal(1, logger.Opened);

            var plain = new StringLogger();
            plain.Log(LogLevel.Information, "hello");
            // The default formatter puts text before the level, so only the end of the line is
            // checked.
            Assert.EndsWith(" Information: hello", plain.Lines.Single());
        }

        [Fact]
        public async Task AMainThreadLoggerWritesOnTheMainThread()
        {
            using (var helper = new StubThreadHelper()) {
                PlatformServices.ThreadService = helper;
                try {
                    var logger = new StringLogger(new Formatter(), helper);

                    logger.Log(LogLevel.Error, "sync");
                    IOutputWindow window = logger;
                    window.WriteLine("{0}+{1}", 1, 2);
                    await window.WriteLineAsync(CancellationToken.None, "{0}", "async");

                    Assert.True(logger.OpenedOnMainThread);
                    Assert.Equal(new[] { "[Error] sync", "1+2", "async" }, logger.Lines);
                } finally {
                    PlatformServices.ThreadService = null;
                }
            }
        }

        /// <summary>
        /// A fixed UTC start makes durations exact; the finish event at Start plus 1250 ms must
        /// give "took 1250 ms".
        /// </summary>
        private static readonly DateTime Start = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        [Fact]
        public void BuildLoggerWritesBuildLinesWithTheDurationToThePane()
        {
            var pane = new StubOutputPane("Build");
            var source = new StubEventSource();
            var logger = new OutputWindowBuildLogger(pane, new StubProject("App"));
            logger.Initialize(source);

            var started = new BuildStartedEventArgs("Build started.", null, Start);
            source.Raise(started);
            // A project start adds no line of its own; the header takes the project name from
            // StubProject instead.
            source.Raise(new ProjectStartedEventArgs("Project started.", null, "App.csproj", "Build", null, null));
            source.Raise(new BuildMessageEventArgs("Compiling", null, "Csc", MessageImportance.High));
            source.Raise(new BuildWarningEventArgs(null, "CS0168", "a.cs", 1, 1, 1, 1, "unused variable", null, "Csc"));
            source.Raise(new BuildErrorEventArgs(null, "CS1002", "a.cs", 2, 1, 2, 1, "; expected", null, "Csc"));
            source.Raise(new BuildFinishedEventArgs("Build FAILED.", null, false, Start.AddMilliseconds(1250)));

            // Every line has the event's thread id as a "n>" prefix, and all events are raised on
            // the test thread, so one id covers them all.
            int t = started.ThreadId;
            Assert.Equal(new[] {
                $"{t}> ==== Build started., Project: App ====",
                $"{t}> Compiling",
                $"{t}> unused variable",
                $"{t}> ; expected",
                $"{t}> ==== Build FAILED., took 1250 ms ====",
            }, pane.Lines);
        }

        [Fact]
        public void DurationOnlyAfterAStartAndNothingAfterDispose()
        {
            var pane = new StubOutputPane("Build");
            var source = new StubEventSource();
            var logger = new OutputWindowBuildLogger(pane, new StubProject("App"));
            // Calling Shutdown before Initialize must neither throw nor stop the logger from
            // handling events afterwards.
            logger.Shutdown();
            logger.Initialize(source);

            var finished = new BuildFinishedEventArgs("Build succeeded.", null, true, Start);
            // With no BuildStarted first, there is no start time, so the footer leaves out the
            // duration.
            source.Raise(finished);
            Assert.Equal($"{finished.ThreadId}> ==== Build succeeded. ====", pane.Lines.Single());

            logger.Dispose();
            // A second Dispose must not throw; after the first, raised events add nothing to the
            // pane.
            logger.Dispose();
            source.Raise(new BuildStartedEventArgs("Build started.", null, Start));
            source.Raise(new BuildMessageEventArgs("Compiling", null, "Csc", MessageImportance.High));
            source.Raise(finished);
            Assert.Single(pane.Lines);
        }

        [Fact]
        public void FileLoggerAppendsLinesToItsFile()
        {
            var path = Path.GetTempFileName();
            try {
                // Content written in advance shows that the logger appends instead of overwriting
                // the file.
                File.WriteAllText(path, "earlier" + Environment.NewLine);
                var logger = new FileLogger(path);

                logger.Log(LogLevel.Warning, "first");
                logger.WriteLine("second {0}", 2);

                // FileShare.ReadWrite lets the file be read while the logger may still hold it
                // open for writing.
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                    var lines = reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    Assert.Equal(3, lines.Length);
                    Assert.Equal("earlier", lines[0]);
                    Assert.EndsWith(" Warning: first", lines[1]);
                    Assert.Equal("second 2", lines[2]);
                }
            } finally {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Records reports at once on the calling thread, unlike Progress&lt;T&gt;, which posts
        /// each report through the captured synchronization context.
        /// </summary>
        private sealed class Recorder : IProgress<ThreadedWaitDialogProgressData>
        {
            public List<ThreadedWaitDialogProgressData> Reports { get; } = new List<ThreadedWaitDialogProgressData>();

            public void Report(ThreadedWaitDialogProgressData value) => Reports.Add(value);
        }

        [Fact]
        public void WaitDialogControllerReportsEachStepAsCancelableProgress()
        {
            // ThreadedWaitDialog.RunAsync hands the controller the dialog session's progress and the linked
            // token; the session itself (ThreadedWaitDialogHelper.StartWaitDialog) needs WPF.
            var progress = new Recorder();
            using (var cts = new CancellationTokenSource()) {
                var controller = new WaitDialogController(progress, cts.Token);

                controller.Step("Copying");
                controller.Step("Linking");

                Assert.Equal(new[] { "Copying", "Linking" }, progress.Reports.Select(r => r.ProgressText));
                Assert.All(progress.Reports, r => Assert.True(r.IsCancelable));
                // Message holds the text of the last step.
                Assert.Equal("Linking", controller.Message);
            }
        }
    }
}
