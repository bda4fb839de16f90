// Stand-in for Visual Studio: the IDE's debugger (IVsDebugger, IVsDebugger2) and the AD7 engine,
// process, program, thread and event objects it hands out, in place of the IDE's own. Plain in-memory
// objects: the debugger keeps the sinks and callbacks advised on it so a test can change its mode and
// send engine events as the IDE does; program and process record the calls they get. Members no job
// calls throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

// The stand-in calls its sinks on the caller's thread (no IDE main thread exists here).
#pragma warning disable VSTHRD010

namespace Stubs.VisualStudio {
    public class StubDebugger : IVsDebugger, IVsDebugger2 {
        private readonly SinkTable<IVsDebuggerEvents> sinks = new SinkTable<IVsDebuggerEvents>();
        private readonly List<IDebugEventCallback2> callbacks = new List<IDebugEventCallback2>();

        public DBGMODE Mode { get; private set; } = DBGMODE.DBGMODE_Design;

        /// <summary>The debug engines the debugger knows: id and name.</summary>
        public Dictionary<Guid, string> Engines { get; } = new Dictionary<Guid, string>();

        /// <summary>The sinks currently advised through AdviseDebuggerEvents.</summary>
        public IReadOnlyCollection<IVsDebuggerEvents> DebuggerEventSinks => sinks.Values;

        /// <summary>The callbacks currently advised through AdviseDebugEventCallback.</summary>
        public IReadOnlyCollection<IDebugEventCallback2> EventCallbacks => callbacks;

        /// <summary>Enters a mode and tells every advised sink.</summary>
        public void SetMode(DBGMODE mode) {
            Mode = mode;
            foreach (var sink in sinks.Values.ToList()) sink.OnModeChange(mode);
        }

        /// <summary>Sends an engine event, with its own IID, to every advised callback.</summary>
        public void RaiseEvent(StubDebugEvent debugEvent, IDebugEngine2 engine = null, IDebugProcess2 process = null, IDebugProgram2 program = null, IDebugThread2 thread = null) {
            var iid = debugEvent.Iid;
            foreach (var callback in callbacks.ToList()) callback.Event(engine, process, program, thread, debugEvent, ref iid, debugEvent.Attributes);
        }

        public int GetMode(DBGMODE[] pdbgmode) {
            pdbgmode[0] = Mode;
            return VSConstants.S_OK;
        }

        public int AdviseDebuggerEvents(IVsDebuggerEvents pSink, out uint pdwCookie) => sinks.Advise(pSink, out pdwCookie);

        public int UnadviseDebuggerEvents(uint dwCookie) => sinks.Unadvise(dwCookie);

        public int AdviseDebugEventCallback(object punkDebuggerEvents) {
            callbacks.Add((IDebugEventCallback2)punkDebuggerEvents);
            return VSConstants.S_OK;
        }

        public int UnadviseDebugEventCallback(object punkDebuggerEvents)
            => callbacks.Remove((IDebugEventCallback2)punkDebuggerEvents) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;

        public int EnumDebugEngines(out IVsEnumGUID ppEnum) {
            ppEnum = new StubEnumGuid(Engines.Keys);
            return VSConstants.S_OK;
        }

        public int GetEngineName(ref Guid guidEngine, out string pbstrName)
            => Engines.TryGetValue(guidEngine, out pbstrName) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;

        public int GetDataTipValue(IVsTextLines pTextBuf, TextSpan[] pTS, string pszExpression, out string pbstrValue) => throw new NotImplementedException();
        public int QueryStatusForTextPos(VsTextPos[] pTextPos, ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText) => throw new NotImplementedException();
        public int ExecCmdForTextPos(VsTextPos[] pTextPos, ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut) => throw new NotImplementedException();
        public int LaunchDebugTargets(uint cTargets, IntPtr rgDebugTargetInfo) => throw new NotImplementedException();
        public int InsertBreakpointByName(ref Guid guidLanguage, string pszCodeLocationText) => throw new NotImplementedException();
        public int RemoveBreakpointsByName(ref Guid guidLanguage, string pszCodeLocationText) => throw new NotImplementedException();
        public int ToggleBreakpointByName(ref Guid guidLanguage, string pszCodeLocationText) => throw new NotImplementedException();
        public int IsBreakpointOnName(ref Guid guidLanguage, string pszCodeLocationText, out int pfIsBreakpoint) => throw new NotImplementedException();
        public int ParseFileRedirection(string pszArgs, out string pbstrArgsProcessed, out IntPtr phStdInput, out IntPtr phStdOutput, out IntPtr phStdError) => throw new NotImplementedException();
        public int GetENCUpdate(out object ppUpdate) => throw new NotImplementedException();
        public int AllowEditsWhileDebugging(ref Guid guidLanguageService) => throw new NotImplementedException();
        public int LaunchDebugTargets2(uint DebugTargetCount, IntPtr pDebugTargets) => throw new NotImplementedException();
        public int ConfirmStopDebugging(string pszMessage) => throw new NotImplementedException();
        public int IsEngineCompatible(ref Guid guidEngine, uint EngineCount, Guid[] pEngineGUIDs) => throw new NotImplementedException();
        public int GetConsoleHandlesForProcess(uint dwPid, out ulong pdwStdInput, out ulong pdwStdOutput, out ulong pdwStdError) => throw new NotImplementedException();
        public int ShowSource(object pUnkDebugDocContext, int fMakeActive, int fAlwaysMoveCaret, int fPromptToFindSource, int fIgnoreIfNotFound, out IVsTextView ppTextView) => throw new NotImplementedException();
        public int CreateDataTip(string bstrExpression, uint dwStyle, out IVsEnhancedDataTip ppDataTip) => throw new NotImplementedException();
        public int GetSymbolPath(out string pbstrSymbolPath, out string pbstrSymbolCachePath) => throw new NotImplementedException();
        public int GetOutputHandleForProcess(uint dwPid, out ulong pOutputHandle) => throw new NotImplementedException();
        public int InsertBreakpointByName(ref Guid guidLanguage, string pszCodeLocationText, int bUseIntellisense) => throw new NotImplementedException();
        public int ToggleUseQuickConsoleOption(int fOnOff) => throw new NotImplementedException();
        public int GetUseQuickConsoleOptionSetting(out int pfValue) => throw new NotImplementedException();
        public int GetInternalDebugMode(DBGMODE[] pdbgmode) => throw new NotImplementedException();
    }

    /// <summary>Enumerates a fixed list of GUIDs.</summary>
    public sealed class StubEnumGuid : IVsEnumGUID {
        private readonly Guid[] items;
        private int next;

        public StubEnumGuid(IEnumerable<Guid> items) => this.items = items.ToArray();

        public int Next(uint celt, Guid[] rgelt, out uint pceltFetched) {
            pceltFetched = 0;
            while (pceltFetched < celt && next < items.Length) rgelt[pceltFetched++] = items[next++];
            return pceltFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Reset() => throw new NotImplementedException();
        public int GetCount(out uint pceltCount) => throw new NotImplementedException();

        public int Skip(uint celt) => throw new NotImplementedException();
        public int Clone(out IVsEnumGUID ppEnum) => throw new NotImplementedException();
    }

    /// <summary>An engine event: the IID it is sent with and its attributes.</summary>
    public class StubDebugEvent : IDebugEvent2 {
        public StubDebugEvent(Guid iid, enum_EVENTATTRIBUTES attributes = enum_EVENTATTRIBUTES.EVENT_ASYNCHRONOUS) {
            Iid = iid;
            Attributes = (uint)attributes;
        }

        public Guid Iid { get; }

        public uint Attributes { get; }

        public int GetAttributes(out uint pdwAttrib) {
            pdwAttrib = Attributes;
            return VSConstants.S_OK;
        }
    }

    public sealed class StubEngineCreateEvent : StubDebugEvent, IDebugEngineCreateEvent2 {
        private readonly IDebugEngine2 engine;

        public StubEngineCreateEvent(IDebugEngine2 engine) : base(typeof(IDebugEngineCreateEvent2).GUID) => this.engine = engine;

        public int GetEngine(out IDebugEngine2 pEngine) {
            pEngine = engine;
            return VSConstants.S_OK;
        }
    }

    public sealed class StubProcessCreateEvent : StubDebugEvent, IDebugProcessCreateEvent2 {
        public StubProcessCreateEvent() : base(typeof(IDebugProcessCreateEvent2).GUID) { }
    }

    public sealed class StubProgramCreateEvent : StubDebugEvent, IDebugProgramCreateEvent2 {
        public StubProgramCreateEvent() : base(typeof(IDebugProgramCreateEvent2).GUID) { }
    }

    public sealed class StubProgramDestroyEvent : StubDebugEvent, IDebugProgramDestroyEvent2 {
        public StubProgramDestroyEvent() : base(typeof(IDebugProgramDestroyEvent2).GUID) { }

        /// <summary>
        /// Always reports exit code 0, where a real program-destroy event gives the exit code the
        /// program ended with.
        /// </summary>
        public int GetExitCode(out uint pdwExit) {
            pdwExit = 0;
            return VSConstants.S_OK;
        }
    }

    public sealed class StubDebugEngine : IDebugEngine2 {
        private readonly Guid id;

        public StubDebugEngine(Guid id) => this.id = id;

        public int GetEngineId(out Guid pguidEngine) {
            pguidEngine = id;
            return VSConstants.S_OK;
        }

        public int EnumPrograms(out IEnumDebugPrograms2 ppEnum) => throw new NotImplementedException();
        public int Attach(IDebugProgram2[] rgpPrograms, IDebugProgramNode2[] rgpProgramNodes, uint celtPrograms, IDebugEventCallback2 pCallback, enum_ATTACH_REASON dwReason) => throw new NotImplementedException();
        public int CreatePendingBreakpoint(IDebugBreakpointRequest2 pBPRequest, out IDebugPendingBreakpoint2 ppPendingBP) => throw new NotImplementedException();
        public int SetException(EXCEPTION_INFO[] pException) => throw new NotImplementedException();
        public int RemoveSetException(EXCEPTION_INFO[] pException) => throw new NotImplementedException();
        public int RemoveAllSetExceptions(ref Guid guidType) => throw new NotImplementedException();
        public int DestroyProgram(IDebugProgram2 pProgram) => throw new NotImplementedException();
        public int ContinueFromSynchronousEvent(IDebugEvent2 pEvent) => throw new NotImplementedException();
        public int SetLocale(ushort wLangID) => throw new NotImplementedException();
        public int SetRegistryRoot(string pszRegistryRoot) => throw new NotImplementedException();
        public int SetMetric(string pszMetric, object varValue) => throw new NotImplementedException();
        public int CauseBreak() => throw new NotImplementedException();
    }

    /// <summary>A debugged process: its file name; records the calls it gets.</summary>
    public sealed class StubProcess : IDebugProcess2, IDebugProcess3 {
        private readonly string fileName;

        public StubProcess(string fileName) => this.fileName = fileName;

        public List<string> Calls { get; } = new List<string>();

        public int GetName(enum_GETNAME_TYPE gnType, out string pbstrName) {
            // gnType is ignored: every name type gets the same file name, where a real process
            // answers each type in its own form, such as a base name or a title.
            pbstrName = fileName;
            return VSConstants.S_OK;
        }

        public int CauseBreak() {
            // Only records the call: the process keeps running and no break event reaches the
            // debugger's callbacks, unlike a real process, which stops and reports the break.
            Calls.Add(nameof(CauseBreak));
            return VSConstants.S_OK;
        }

        /// <summary>Steps a thread of this process; a thread of another process can't be stepped here.</summary>
        public int Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT Step) {
            pThread.GetProgram(out var program);
            program.GetProcess(out var process);
            if (process != this) return VSConstants.E_FAIL;
            // Records the step and returns at once: no code runs and no step-complete event is
            // sent, as a real engine would send once the step ends.
            Calls.Add($"{nameof(Step)} {sk} {Step}");
            return VSConstants.S_OK;
        }

        public int GetInfo(enum_PROCESS_INFO_FIELDS Fields, PROCESS_INFO[] pProcessInfo) => throw new NotImplementedException();
        public int EnumPrograms(out IEnumDebugPrograms2 ppEnum) => throw new NotImplementedException();
        public int GetServer(out IDebugCoreServer2 ppServer) => throw new NotImplementedException();
        public int Terminate() => throw new NotImplementedException();
        public int Attach(IDebugEventCallback2 pCallback, Guid[] rgguidSpecificEngines, uint celtSpecificEngines, int[] rghrEngineAttach) => throw new NotImplementedException();
        public int CanDetach() => throw new NotImplementedException();
        public int Detach() => throw new NotImplementedException();
        public int GetPhysicalProcessId(AD_PROCESS_ID[] pProcessId) => throw new NotImplementedException();
        public int GetProcessId(out Guid pguidProcessId) => throw new NotImplementedException();
        public int GetAttachedSessionName(out string pbstrSessionName) => throw new NotImplementedException();
        public int EnumThreads(out IEnumDebugThreads2 ppEnum) => throw new NotImplementedException();
        public int GetPort(out IDebugPort2 ppPort) => throw new NotImplementedException();
        public int Execute(IDebugThread2 pThread) => throw new NotImplementedException();
        public int Continue(IDebugThread2 pThread) => throw new NotImplementedException();
        public int GetDebugReason(enum_DEBUG_REASON[] pReason) => throw new NotImplementedException();
        public int SetHostingProcessLanguage(ref Guid guidLang) => throw new NotImplementedException();
        public int GetHostingProcessLanguage(out Guid pguidLang) => throw new NotImplementedException();
        public int DisableENC(EncUnavailableReason reason) => throw new NotImplementedException();
        public int GetENCAvailableState(EncUnavailableReason[] pReason) => throw new NotImplementedException();
        public int GetEngineFilter(GUID_ARRAY[] pEngineArray) => throw new NotImplementedException();
    }

    /// <summary>A program of a process; records the calls it gets.</summary>
    public sealed class StubProgram : IDebugProgram2 {
        private readonly IDebugProcess2 process;

        public StubProgram(IDebugProcess2 process) => this.process = process;

        public List<string> Calls { get; } = new List<string>();

        public int GetProcess(out IDebugProcess2 ppProcess) {
            ppProcess = process;
            return VSConstants.S_OK;
        }

        public int Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT Step) {
            // Unlike StubProcess.Step, any thread is accepted and only recorded; nothing runs and
            // no step-complete event follows.
            Calls.Add($"{nameof(Step)} {sk} {Step}");
            return VSConstants.S_OK;
        }

        public int CauseBreak() {
            // Records the call only; the program does not break and no event is raised.
            Calls.Add(nameof(CauseBreak));
            return VSConstants.S_OK;
        }

        public int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 ppDisassemblyStream) {
            // dwScope is ignored, and the context must be a StubCodeContext or the stream's
            // constructor throws InvalidCastException; a real program limits the stream to the
            // scope asked for.
            ppDisassemblyStream = new StubDisassemblyStream(pCodeContext);
            return VSConstants.S_OK;
        }

        public int EnumThreads(out IEnumDebugThreads2 ppEnum) => throw new NotImplementedException();
        public int GetName(out string pbstrName) => throw new NotImplementedException();
        public int Terminate() => throw new NotImplementedException();
        public int Attach(IDebugEventCallback2 pCallback) => throw new NotImplementedException();
        public int CanDetach() => throw new NotImplementedException();
        public int Detach() => throw new NotImplementedException();
        public int GetProgramId(out Guid pguidProgramId) => throw new NotImplementedException();
        public int GetDebugProperty(out IDebugProperty2 ppProperty) => throw new NotImplementedException();
        public int Execute() => throw new NotImplementedException();
        public int Continue(IDebugThread2 pThread) => throw new NotImplementedException();
        public int GetEngineInfo(out string pbstrEngine, out Guid pguidEngine) => throw new NotImplementedException();
        public int EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum) => throw new NotImplementedException();
        public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes) => throw new NotImplementedException();
        public int EnumModules(out IEnumDebugModules2 ppEnum) => throw new NotImplementedException();
        public int GetENCUpdate(out object ppUpdate) => throw new NotImplementedException();
        public int EnumCodePaths(string pszHint, IDebugCodeContext2 pStart, IDebugStackFrame2 pFrame, int fSource, out IEnumCodePaths2 ppEnum, out IDebugCodeContext2 ppSafety) => throw new NotImplementedException();
        public int WriteDump(enum_DUMPTYPE DUMPTYPE, string pszDumpUrl) => throw new NotImplementedException();
    }

    /// <summary>A thread of a program, without frames; keeps the code context its next statement is set to.</summary>
    public sealed class StubThread : IDebugThread2 {
        private readonly IDebugProgram2 program;

        public StubThread(IDebugProgram2 program) => this.program = program;

        public IDebugCodeContext2 NextStatement { get; private set; }

        public int GetProgram(out IDebugProgram2 ppProgram) {
            ppProgram = program;
            return VSConstants.S_OK;
        }

        public int EnumFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, out IEnumDebugFrameInfo2 ppEnum) {
            // Reports success but hands back no enumerator, so a caller that walks the frames gets
            // null, where a real thread enumerates its stack frames.
            ppEnum = null;
            return VSConstants.S_OK;
        }

        public int SetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext) {
            // The frame is ignored and the thread does not move; the context is only kept in
            // NextStatement for a test to read.
            NextStatement = pCodeContext;
            return VSConstants.S_OK;
        }

        public int GetName(out string pbstrName) => throw new NotImplementedException();
        public int SetThreadName(string pszName) => throw new NotImplementedException();
        public int CanSetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext) => throw new NotImplementedException();
        public int GetThreadId(out uint pdwThreadId) => throw new NotImplementedException();
        public int Suspend(out uint pdwSuspendCount) => throw new NotImplementedException();
        public int Resume(out uint pdwSuspendCount) => throw new NotImplementedException();
        public int GetThreadProperties(enum_THREADPROPERTY_FIELDS dwFields, THREADPROPERTIES[] ptp) => throw new NotImplementedException();
        public int GetLogicalThread(IDebugStackFrame2 pStackFrame, out IDebugLogicalThread2 ppLogicalThread) => throw new NotImplementedException();
    }
}
