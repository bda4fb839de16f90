/*
 * Drives the extension's event listeners and debugger glue through the Stub* classes of
 * Stubs.VisualStudio, raising events the way the IDE does and recording what subscribers receive
 * in lists or counters. Set and WithoutCtor fill private fields by reflection. The Stub objects
 * hand the listeners their sinks and cookies. Each test then checks the recorded order of events
 * and, where Dispose is called, that the listener removed itself from the Stub's sink or callback
 * lists. Tests that touch a static, ShellEvents.s_listener, restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Jalvara.VisualStudio.Debugger;
using Jalvara.VisualStudio.Listeners;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Debugger.Interop.Internal;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Events;
using Microsoft.VisualStudio.Shell.Interop;
using Stubs.VisualStudio;
using Xunit;

namespace Jalvara.VisualStudio.Tests
{
    // Where a job's constructor reaches the VS SDK's WPF-bound statics (ThreadHelper, ServiceProvider.GlobalProvider,
    // SolutionEvents), which throw under Mono, the object is created without it and advised on the stand-in as the
    // constructor does; everything after that runs as in the IDE.
    public class EventsAndDebuggerTests
    {
        /// <summary>
        /// Writes a private instance field by reflection and returns the target so calls can be
        /// chained. A misspelled field name makes GetField return null and SetValue then throw
        /// NullReferenceException.
        /// </summary>
        private static object Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
            return target;
        }

        /// <summary>
        /// GetUninitializedObject allocates without running any constructor or field initializer.
        /// Every field not listed stays at its default, so callers must list each field the
        /// exercised code reads.
        /// </summary>
        private static object WithoutCtor(Type type, params (string Field, object Value)[] fields)
        {
            var target = FormatterServices.GetUninitializedObject(type);
            foreach (var (field, value) in fields) Set(target, field, value);
            return target;
        }

        private static T WithoutCtor<T>(params (string Field, object Value)[] fields) => (T)WithoutCtor(typeof(T), fields);

        /// <summary>
        /// The manager is a private nested type, so it, its events and properties, and its nested
        /// ProjectBuildStatus are reached only through reflection.
        /// </summary>
        private static readonly Type ProjectEventManager = typeof(ProjectEvents).GetNestedType("ProjectEventManager", BindingFlags.NonPublic);

        [Fact]
        public void BuildBeginAndEndOfAProjectReachTheSubscribers()
        {
            // ProjectEvents creates its manager through ThreadHelper and ServiceProvider.GlobalProvider, and reads the
            // active configuration through the latter: the manager is created without them and the project's build
            // status advised on its buildable configuration as registerBuildStatus does.
            var manager = WithoutCtor(ProjectEventManager);
            var project = new StubProject();
            var cfg = new StubBuildableProjectCfg { Succeeds = false };
            var seen = new List<string>();
            // Handlers are attached through EventInfo because the type is not accessible. Each
            // handler records whether the event's Hierarchy is this very project.
            ProjectEventManager.GetEvent("BuildBegin").AddEventHandler(manager, new EventHandler<HierarchyEventArgs>((s, e) => seen.Add($"begin {e.Hierarchy == project}")));
            ProjectEventManager.GetEvent("BuildEnd").AddEventHandler(manager, new EventHandler<ProjectBuildEndEventArgs>((s, e) => seen.Add($"end {e.Hierarchy == project} {e.Succeeded}")));
            // The status object is created and discarded; events reach it only through what its
            // constructor registered on cfg.
            Activator.CreateInstance(ProjectEventManager.GetNestedType("ProjectBuildStatus", BindingFlags.NonPublic), project, cfg, manager);

            // Starting a build on a configuration set not to succeed must yield one begin and then
            // one end that carries Succeeded false.
            cfg.StartBuild(null, 0);

            Assert.Equal(new[] { "begin True", "end True False" }, seen);
        }

        [Fact]
        public void ProjectsAreHookedOnlyByTheFirstRegistration()
        {
            // Hooking the projects starts with ThreadHelper, which throws under Mono: that is how a hook shows here.
            var registrations = ProjectEventManager.GetProperty("ProjectRegistrations");

            // The count starts at 2 and is set to 1. The setter must finish without an exception,
            // so no hook was attempted for this change.
            Assert.Null(Record.Exception(() => registrations.SetValue(WithoutCtor(ProjectEventManager, ("projectRegistrations", 2)), 1)));
        }

        [Fact]
        public void HierarchyItemEventsAreRaisedWithTheHierarchy()
        {
            var hierarchy = new StubHierarchy();
            var listener = WithoutCtor<HierarchyEventsListener>(("hierarchy", hierarchy));
            // The cookie from advising is stored in the listener, which Dispose uses to unadvise.
            hierarchy.AdviseHierarchyEvents(listener, out uint cookie);
            Set(listener, "cookie", cookie);
            var seen = new List<string>();
            listener.ItemAdded += (s, e) => seen.Add($"added {e.Hierarchy == hierarchy}");
            listener.ItemDeleted += (s, e) => seen.Add($"deleted {e.Hierarchy == hierarchy}");
            listener.FilePathChanged += (s, e) => seen.Add($"path {e.Hierarchy == hierarchy}");

            // Single also asserts that exactly one sink was advised.
            var sink = hierarchy.EventSinks.Single();
            uint item = hierarchy.Add(VSConstants.VSITEMID_ROOT, "main.cpp");
            sink.OnItemAdded(VSConstants.VSITEMID_ROOT, VSConstants.VSITEMID_NIL, item);
            // Of the two property changes, only SaveName appears in the recorded list, as
            // FilePathChanged; the Caption change must raise nothing.
            sink.OnPropertyChanged(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Caption, 0);
            sink.OnPropertyChanged(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_SaveName, 0);
            sink.OnItemDeleted(item);
            // Dispose must unadvise, leaving EventSinks empty.
            listener.Dispose();

            Assert.Equal(new[] { "added True", "path True", "deleted True" }, seen);
            Assert.Empty(hierarchy.EventSinks);
        }

        [Fact]
        public void UnloadAndCloseAreRaisedForThisProjectOnly()
        {
            // The handlers are called as SolutionEvents calls them once subscribed.
            var project = new StubProject();
            var listener = WithoutCtor<ProjectEventsListener>(("project", project));
            var seen = new List<string>();
            listener.Unloaded += (s, e) => seen.Add("unloaded");
            listener.Closed += (s, e) => seen.Add("closed");
            // Invokes the private handler with a null sender, the way SolutionEvents calls a
            // subscribed handler.
            void raise(string handler, EventArgs e) => typeof(ProjectEventsListener).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(listener, new object[] { null, e });

            // The first two events name another project and must be ignored; only the pair naming
            // this project is recorded, in order.
            raise("onBeforeUnloadProject", new LoadProjectEventArgs(new StubProject(), null));
            raise("onBeforeCloseProject", new CloseProjectEventArgs(new StubProject(), false));
            raise("onBeforeUnloadProject", new LoadProjectEventArgs(project, null));
            raise("onBeforeCloseProject", new CloseProjectEventArgs(project, false));

            Assert.Equal(new[] { "unloaded", "closed" }, seen);
        }

        [Fact]
        public void TracksTheActiveDocumentFrame()
        {
            var first = new StubWindowFrame();
            var second = new StubWindowFrame();
            // The monitor already shows first, and the tracker must pick it up during
            // construction.
            var selection = new StubMonitorSelection { DocumentFrame = first };

            using (var tracker = new ActiveDocumentTracker(selection)) {
                int changes = 0;
                tracker.DocumentsChanged += (s, e) => changes++;
                Assert.Same(first, tracker.ActiveFrame);

                selection.ActivateDocument(second);
                Assert.Same(second, tracker.ActiveFrame);

                // Activating second and then hiding it each raise DocumentsChanged once, for two
                // in all. A hidden frame leaves no active frame.
                second.Hide();
                Assert.Null(tracker.ActiveFrame);
                Assert.Equal(2, changes);
            }
            // Leaving the using block disposes the tracker, which must remove its selection sink.
            Assert.Empty(selection.SelectionEventSinks);
        }

        [Fact]
        public void AClosedFrameIsDroppedOnceAndTrackedAnewWhenActivated()
        {
            var frame = new StubWindowFrame();
            var selection = new StubMonitorSelection();

            using (var tracker = new ActiveDocumentTracker(selection)) {
                int changes = 0;
                tracker.DocumentsChanged += (s, e) => changes++;
                // Activating the same frame twice must subscribe to it only once.
                selection.ActivateDocument(frame);
                selection.ActivateDocument(frame);
                Assert.Single(frame.NotifySinks);

                frame.CloseFrame(0); // OnClose, then OnShow(WinClosed)
                // Although the close sends two notifications, the sink is removed once and the
                // frame stops being active.
                Assert.Empty(frame.NotifySinks);
                Assert.Null(tracker.ActiveFrame);
                Assert.Equal(3, changes);

                // After a close, activating the frame again subscribes to it afresh.
                selection.ActivateDocument(frame);
                Assert.Single(frame.NotifySinks);
                Assert.Same(frame, tracker.ActiveFrame);
            }
        }

        [Fact]
        public void CommandUIContextChangesAreRaised()
        {
            using (var helper = new StubThreadHelper()) {
                // The advise step fetches the selection monitor with GetServiceAsync<,> (WPF under Mono) and fails
                // inside its own task; the monitor calls the listener as below.
                var services = new StubAsyncServiceProvider { Services = { [typeof(SVsShellMonitorSelection)] = new StubMonitorSelection() } };
                // The helper is passed in directly, so this test leaves the process-wide
                // PlatformServices.ThreadService untouched.
                var listener = new UIContextChangeListener(services, helper);
                int changes = 0;
                listener.UIContextChanged += (s, e) => changes++;

                ((IVsSelectionEvents)listener).OnCmdUIContextChanged(1, 1);
                ((IVsSelectionEvents)listener).OnCmdUIContextChanged(1, 0);
                ((IDisposable)listener).Dispose();

                // Both the activation and the deactivation of context 1 raise UIContextChanged,
                // and Dispose must mark the listener disposed.
                Assert.Equal(2, changes);
                Assert.True(((IDisposableObservable)listener).IsDisposed);
            }
        }

        [Fact]
        public void ShutdownStartedIsRaisedOnceWhenTheShellReportsIt()
        {
            // The shell listener's ctor asks ServiceProvider.GlobalProvider for SVsShell: the shared listener is one
            // created without it, told of property changes as the shell does.
            var listener = (IVsShellPropertyEvents)WithoutCtor(typeof(ShellEvents).GetNestedType("ShellPropertyListener", BindingFlags.NonPublic));
            // s_listener is the static shared listener. The test installs its own listener there
            // and nulls it in finally, so later tests start clean.
            var shared = typeof(ShellEvents).GetField("s_listener", BindingFlags.Static | BindingFlags.NonPublic);
            shared.SetValue(null, listener);
            int started = 0;
            EventHandler onStarted = (s, e) => started++;
            ShellEvents.ShutdownStarted += onStarted;
            try {
                Assert.False(ShellEvents.ShellIsShuttingDown);

                // The IsModal change must be ignored. ShutdownStarted arrives twice, once as bool
                // true and once as int 1, yet the event must fire only once.
                listener.OnShellPropertyChange((int)__VSSPROPID4.VSSPROPID_IsModal, true);
                listener.OnShellPropertyChange((int)__VSSPROPID6.VSSPROPID_ShutdownStarted, true);
                listener.OnShellPropertyChange((int)__VSSPROPID6.VSSPROPID_ShutdownStarted, 1);

                Assert.True(ShellEvents.ShellIsShuttingDown);
                Assert.Equal(1, started);
            } finally {
                ShellEvents.ShutdownStarted -= onStarted;
                shared.SetValue(null, null);
            }
        }

        /// <summary>
        /// Fills the fields the ctor would set: the debugger, a fresh object for sync, and an empty
        /// set of engine ids. It then advises both callback kinds and stores the events cookie that
        /// Dispose needs.
        /// </summary>
        private static DebuggerService AdvisedService(StubDebugger debugger)
        {
            // The ctor reads DTE.Mode through ServiceProvider.GlobalProvider.
            var service = WithoutCtor<DebuggerService>(("debugger", debugger), ("sync", new object()), ("debuggedEngines", new HashSet<Guid>()));
            debugger.AdviseDebugEventCallback(service);
            debugger.AdviseDebuggerEvents(service, out uint cookie);
            return (DebuggerService)Set(service, "cookie", cookie);
        }

        [Fact]
        public void TracksTheDebugSessionItsEnginesAndProcesses()
        {
            var gdb = Guid.NewGuid();
            // Engines maps the engine id to the name that GetDebugEngineNames must return.
            var debugger = new StubDebugger { Engines = { [gdb] = "GDB" } }; // no IVsDebugger4
            var service = AdvisedService(debugger);
            var seen = new List<string>();
            service.DebugStart += (s, e) => seen.Add("start");
            service.ProcessCreated += (s, e) => seen.Add(e.Filename);
            service.DebugStop += (s, e) => seen.Add("stop");

            debugger.SetMode(DBGMODE.DBGMODE_Run);
            // Engine-create and process-create events raised while running give the session one
            // engine and one process file name.
            debugger.RaiseEvent(new StubEngineCreateEvent(new StubDebugEngine(gdb)), engine: new StubDebugEngine(gdb));
            debugger.RaiseEvent(new StubProcessCreateEvent(), process: new StubProcess("/home/u/app"));
            Assert.True(service.Debugging);
            Assert.Equal(new[] { gdb }, service.GetDebugEngines());
            Assert.Equal(new[] { "GDB" }, service.GetDebugEngineNames());

            // Returning to design mode ends the session: Debugging turns false, the engine set
            // empties, and stop follows the start and process entries.
            debugger.SetMode(DBGMODE.DBGMODE_Design);
            Assert.False(service.Debugging);
            Assert.Empty(service.GetDebugEngineNames());
            Assert.Equal(new[] { "start", "/home/u/app", "stop" }, seen);

            // Dispose must unadvise from both the debugger event sinks and the callback list.
            service.Dispose();
            Assert.Empty(debugger.DebuggerEventSinks);
            Assert.Empty(debugger.EventCallbacks);
        }

        /// <summary>
        /// Feeds a module collection from load events and logs the session start and stop callbacks
        /// raised by DebuggerListenerBase.
        /// </summary>
        private sealed class ModuleListener : DebuggerListenerBase
        {
            public DebugModuleCollection Modules { get; } = new DebugModuleCollection();

            public List<string> Log { get; } = new List<string>();

            protected override int ProcessEvent(IDebugEngine2 engine, IDebugProcess2 process, IDebugProgram2 program, IDebugThread2 thread, IDebugEvent2 debugEvent, Guid riidEvent, enum_EVENTATTRIBUTES dwAttrib)
            {
                // Internal IDE events are skipped. IsKnownVsInternalEvent is true for the
                // enter-break event and false for module loads, as asserted below.
                if (!riidEvent.IsKnownVsInternalEvent() && debugEvent is IDebugModuleLoadEvent2 moduleLoad) Modules.Process(moduleLoad);
                return VSConstants.S_OK;
            }

            protected override void OnDebuggingStart() => Log.Add("start");

            protected override void OnDebuggingStop() => Log.Add("stop");
        }

        /// <summary>
        /// Constructs the listener normally, then advises the debugger by hand on both interfaces;
        /// the events cookie is discarded.
        /// </summary>
        private static ModuleListener AdvisedListener(StubDebugger debugger)
        {
            // register and Close check ThreadHelper.
            var listener = new ModuleListener();
            debugger.AdviseDebugEventCallback(listener);
            debugger.AdviseDebuggerEvents(listener, out _);
            return listener;
        }

        [Fact]
        public void ListenerCountsProgramsAndKeepsModules()
        {
            var debugger = new StubDebugger();
            var listener = AdvisedListener(debugger);
            var code = new StubCodeContext(LanguageIds.Cpp) { ModuleUrl = "/home/u/app" };

            debugger.SetMode(DBGMODE.DBGMODE_Run);
            debugger.RaiseEvent(new StubProgramCreateEvent());
            debugger.RaiseEvent(new StubProgramCreateEvent());
            debugger.RaiseEvent(new StubModuleLoadEvent(new StubModule("/home/u/app", 0x400000), load: true));
            // The module's base address is found through the module URL of the code context.
            Assert.Equal(0x400000UL, listener.Modules.GetModuleBaseAddress(code));

            // With two programs created, one destroy plus design mode logs no stop. The second
            // destroy brings the count to zero and only then logs stop.
            debugger.RaiseEvent(new StubProgramDestroyEvent());
            debugger.SetMode(DBGMODE.DBGMODE_Design);
            Assert.Equal(new[] { "start" }, listener.Log);

            debugger.RaiseEvent(new StubProgramDestroyEvent());
            Assert.Equal(new[] { "start", "stop" }, listener.Log);

            // A listener disposed through IDisposable is closed: it handles no more events.
            ((IDisposable)listener).Dispose();
            // After Dispose, switching back to run must log nothing new.
            debugger.SetMode(DBGMODE.DBGMODE_Run);
            Assert.Equal(new[] { "start", "stop" }, listener.Log);
        }

        [Fact]
        public void AnUnloadedModuleIsForgotten()
        {
            var debugger = new StubDebugger();
            var listener = AdvisedListener(debugger);
            var module = new StubModule("/lib/libm.so.6", 0x7f0000);

            debugger.RaiseEvent(new StubModuleLoadEvent(module, load: true));
            debugger.RaiseEvent(new StubModuleLoadEvent(module, load: false));

            // Loading and then unloading the same module removes it, so looking it up by URL
            // throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => listener.Modules.GetModuleBaseAddress(new StubCodeContext(LanguageIds.C) { ModuleUrl = "/lib/libm.so.6" }));
            Assert.True(typeof(IDebugEnterBreakStateEvent).GUID.IsKnownVsInternalEvent());
            Assert.False(typeof(IDebugModuleLoadEvent2).GUID.IsKnownVsInternalEvent());
        }

        [Fact]
        public void AResumeAfterABreakStartsNoNewSession()
        {
            var debugger = new StubDebugger();
            var service = AdvisedService(debugger);
            var listener = AdvisedListener(debugger);
            int starts = 0;
            service.DebugStart += (s, e) => starts++;

            // Break followed by Run is a resume within the same session, so DebugStart fires once
            // and the listener logs start once.
            debugger.SetMode(DBGMODE.DBGMODE_Run);
            debugger.RaiseEvent(new StubProgramCreateEvent());
            debugger.SetMode(DBGMODE.DBGMODE_Break);
            debugger.SetMode(DBGMODE.DBGMODE_Run);

            Assert.Equal(1, starts);
            Assert.Equal(new[] { "start" }, listener.Log);
        }

        [Fact]
        public void StepsBreaksAndLocatesCode()
        {
            var process = new StubProcess("/home/u/app");
            var program = new StubProgram(process);
            var thread = new StubThread(program);

            // StepOver and Break go to the thread's program; Break also reaches the process, as
            // the two Calls lists show.
            thread.StepOver();
            thread.Break();

            Assert.Equal(new[] { "Step STEP_OVER STEP_STATEMENT", "CauseBreak" }, program.Calls);
            Assert.Equal(new[] { "CauseBreak" }, process.Calls);

            // Stepping through the process with its own thread succeeds and records STEP_INTO
            // after the earlier CauseBreak.
            Assert.True(process.StepInto(thread));
            // The process can't step a thread of another process: the step fails.
            Assert.False(process.StepOut(new StubThread(new StubProgram(new StubProcess("/home/u/other")))));
            Assert.Equal(new[] { "CauseBreak", "Step STEP_INTO STEP_STATEMENT" }, process.Calls);

            var location = new StubCodeContext(LanguageIds.Cpp) { Document = new StubDocumentContext("/src/app/main.cpp", 11, 12) }.GetLocation();
            // The ./ segment must not make the location differ: equality and hash code both treat
            // it as the same file.
            var sameFile = new StubDocumentContext("/src/app/./main.cpp", 11, 12).GetLocation();
            var later = new StubDocumentContext("/src/app/main.cpp", 20, 20).GetLocation();

            Assert.Equal(("/src/app/main.cpp", 11u, 12u), (location.FilePath, location.StartLine, location.EndLine));
            Assert.True(location == sameFile);
            Assert.Equal(location.GetHashCode(), sameFile.GetHashCode());
            Assert.Equal(new[] { location, later }, new[] { later, location }.OrderBy(x => x));

            // The next statement goes to the location's code; a code context seeks back and forth.
            var code = new StubCodeContext(LanguageIds.Cpp) { Address = 0x1000 };
            // The location's document context carries the code context, and SetNextStatement must
            // hand the thread that code, at address 0x1000.
            thread.SetNextStatement(new StubDocumentContext("/src/app/main.cpp", 11, 12) { Code = code }.GetLocation());
            Assert.Equal(0x1000UL, ((StubCodeContext)thread.NextStatement).Address);
            // Each offset is added to the address: 0x1000 − 2 gives 0xFFE, and 0x1000 + 3 gives
            // 0x1003.
            Assert.Equal(new[] { 0xFFEUL, 0x1003UL }, new[] { code.Seek(-2), code.Seek(3) }.Select(x => ((StubCodeContext)x).Address));
        }

        [Fact]
        public void ProcessIdsAreEqualOnlyOfTheSameKindAndValue()
        {
            // Each factory sets only the field that matches its id kind.
            AD_PROCESS_ID byGuid(Guid id) => new AD_PROCESS_ID { ProcessIdType = (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_GUID, guidProcessId = id };
            AD_PROCESS_ID bySystem(uint id) => new AD_PROCESS_ID { ProcessIdType = (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM, dwProcessId = id };
            // dwProcessId overlays the GUID's first four bytes: both GUIDs below start with 42.
            var guid = new Guid(42, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1);

            Assert.True(byGuid(guid).IsEqualTo(byGuid(guid)));
            Assert.True(bySystem(42).IsEqualTo(bySystem(42)));
            // The GUIDs share a leading 42 but differ in their other bytes, so the ids are
            // unequal.
            Assert.False(byGuid(guid).IsEqualTo(byGuid(new Guid(42, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2))));
            // The stored bytes overlap, but the kinds differ, so the ids must compare unequal.
            Assert.False(bySystem(42).IsEqualTo(byGuid(guid)));
        }

        [Fact]
        public void TheDteAsyncServiceProviderIsTheComOneWrapped()
        {
            // GetServiceProvider's provider and GetProject reach ThreadHelper; this part is handed all it needs.
            var dte = new StubDte { Services = { [typeof(SAsyncServiceProvider).GUID] = new StubComAsyncServiceProvider() } };

            // With SAsyncServiceProvider registered, the DTE yields an AsyncServiceProvider.
            // Without the service, the call throws InvalidOperationException.
            Assert.IsType<AsyncServiceProvider>(dte.Dte.GetAsyncServiceProvider());
            Assert.Throws<InvalidOperationException>(() => new StubDte().Dte.GetAsyncServiceProvider());
        }
    }
}
