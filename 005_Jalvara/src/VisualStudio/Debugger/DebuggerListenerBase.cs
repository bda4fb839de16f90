/*
 * Turns the Visual Studio debugger's two notification channels, mode changes and per-program debug
 * events, into the OnDebuggingStart and OnDebuggingStop hooks and an abstract ProcessEvent for
 * subclasses. register must run on the UI thread and advises both channels. Close later unadvises
 * them on the UI thread, switching to it when called from elsewhere. The two callbacks share
 * programCount and mode, and a stop is reported only when no programs remain and the mode is Break
 * or Design. Once disposed, both callbacks return E_UNEXPECTED.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Utilities;
using Jalvara.VisualStudio.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Jalvara.VisualStudio.Debugger
{
	public abstract class DebuggerListenerBase : IVsDebuggerEvents, IDebugEventCallback2, IDisposable
	{
		#region Pooled set

		private static readonly PooledHashSet<object> s_pool = PooledHashSet<object>.GetInstance();

		#endregion

		/// <summary>
		/// Program create events minus program destroy events. A stop needs this to be zero.
		/// </summary>
		private int programCount = 0;
		/// <summary>
		/// Starts at Design. register overwrites it with the debugger's real mode, and so does each
		/// OnModeChange.
		/// </summary>
		private DBGMODE mode = DBGMODE.DBGMODE_Design;

		/// <summary>
		/// Logger
		/// </summary>
		private protected readonly ILogger log;

		/// <summary>
		/// Cookie to release
		/// </summary>
		private protected uint cookie;

		/// <summary>
		/// Visual Studio debugger
		/// </summary>
		private protected IVsDebugger debugger;

		/// <summary>
		/// Set by doClose, or by Close when register never ran. It makes both callbacks refuse
		/// further work.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// Keeps UnadviseDebugEventCallback from being called twice across repeated Close calls.
		/// </summary>
		private bool unregistered;

		/// <summary>
		/// With this constructor the listener stays unregistered until a subclass calls register.
		/// Until then, Close only marks it disposed.
		/// </summary>
		protected DebuggerListenerBase(ILogger? log = null)
		{
			this.log = log ?? Logger.None;

			this.debugger = null;
		}

		/// <summary>
		/// Registers at once, so this constructor has to run on the UI thread.
		/// </summary>
		protected DebuggerListenerBase(IVsDebugger debugger, ILogger? log = null) : this(log)
		{
			register(debugger);
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Close can be called from any thread")]
		void IDisposable.Dispose()
		{
			// When called off the UI thread, Close only queues the unadvise work, so Dispose can
			// return before it happens.
			this.Close();
			GC.SuppressFinalize(this);
		}

		protected void register(IVsDebugger debugger)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(register));

			this.debugger = debugger;

			debugger.AdviseDebugEventCallback(this).ThrowOnFailure();

			debugger.AdviseDebuggerEvents(this, out cookie).ThrowOnFailure();

			// The mode is read after both advises. This way, if registration happens during Run, a
			// later Break and then Run does not fire a start, because start needs a Design to Run
			// change.
			this.mode = this.debugger.GetMode();
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		int IDebugEventCallback2.Event(IDebugEngine2 engine, IDebugProcess2 process, IDebugProgram2 program, IDebugThread2 thread, IDebugEvent2 debugEvent, ref Guid riidEvent, uint dwAttrib)
		{
			if (this.disposed) {
				return VSConstants.E_UNEXPECTED;
			}

			// The set drops duplicate references, such as one object passed as two arguments, so
			// each COM object is released once.
			var eventObjs = PooledHashSet<object>.GetInstance();

			eventObjs.Add(engine);
			eventObjs.Add(process);
			eventObjs.Add(program);
			eventObjs.Add(thread);
			eventObjs.Add(debugEvent);

			try {
				// Counting runs before ProcessEvent. For a destroy event, the stop hook can fire
				// before the subclass sees that event.
				if (riidEvent == typeof(IDebugProgramCreateEvent2).GUID) {
					this.programCount++;
				} else if (riidEvent == typeof(IDebugProgramDestroyEvent2).GUID) {
					this.programCount--;
					this.tryDebuggingStop();
				}

				// The HRESULT from the subclass is what the debugger receives.
				return this.ProcessEvent(engine, process, program, thread, debugEvent, riidEvent, (enum_EVENTATTRIBUTES)dwAttrib);
			} finally {
				// release all COM objects
				foreach (object eventObj in eventObjs) {
					// Null and purely managed arguments are skipped. Released objects must not be
					// kept by a subclass past ProcessEvent.
					if (eventObj != null && Marshal.IsComObject(eventObj))
						Marshal.ReleaseComObject(eventObj);
				}

				eventObjs.Free();
			}
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		int IVsDebuggerEvents.OnModeChange(DBGMODE dbgmodeNew)
		{
			// check if disposed
			if (this.disposed) {
				return VSConstants.E_UNEXPECTED;
			}

			var previous = this.mode;
			this.mode = dbgmodeNew;
			// Break is treated like Design: a stop is reported once no programs remain. Run after
			// Break resumes the same session.
			if (dbgmodeNew == DBGMODE.DBGMODE_Run && previous == DBGMODE.DBGMODE_Design) {
				this.OnDebuggingStart();
			} else if (dbgmodeNew == DBGMODE.DBGMODE_Design || dbgmodeNew == DBGMODE.DBGMODE_Break) {
				this.tryDebuggingStop();
			}

			return VSConstants.S_OK;
		}

		/// <summary>
		/// Called for every event while not disposed, inside the try, so the COM arguments are
		/// released only after it returns.
		/// </summary>
		protected abstract int ProcessEvent(IDebugEngine2 engine, IDebugProcess2 process, IDebugProgram2 program, IDebugThread2 thread, IDebugEvent2 debugEvent, Guid riidEvent, enum_EVENTATTRIBUTES dwAttrib);

		protected virtual void OnDebuggingStart()
		{
		}

		protected virtual void OnDebuggingStop()
		{
		}

		protected IVsDebugger Debugger { get { return this.debugger; } }

		/// <summary>
		/// Example: count 0 and mode Design calls OnDebuggingStop. Count 1 and mode Break does
		/// nothing.
		/// </summary>
		private void tryDebuggingStop()
		{
			if (this.programCount == 0 && (this.mode == DBGMODE.DBGMODE_Break || this.mode == DBGMODE.DBGMODE_Design)) {
				this.OnDebuggingStop();
			}
		}

		/// <summary>
		/// Can be called from any thread.
		/// </summary>
		public void Close()
		{
			if (this.debugger is null) {
				// only true if we never registered
				this.disposed = true;
			} else {
				// The debugger is captured so the queued lambda works with the instance seen at
				// call time.
				var localDebugger = this.debugger;

				if (ThreadHelper.CheckAccess()) {
					this.doClose(localDebugger);
				} else {
					// Not awaited. Failures in doClose are handed to FileAndForget instead of
					// reaching the caller.
					ThreadHelper.JoinableTaskFactory.RunAsync(async () => {
						await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
						this.doClose(localDebugger);
					}).FileAndForget();
				}
			}
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		private void doClose(IVsDebugger debugger)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(doClose));

			// During shell shutdown nothing is unadvised and disposed stays false.
			if (VsShellUtilities.ShellIsShuttingDown) {
				return;
			}

			// A zero cookie means the mode events are already unadvised.
			if (this.cookie != 0) {
				debugger.UnadviseDebuggerEvents(this.cookie).ThrowOnFailure();

				this.cookie = 0;
			}

			if (!this.unregistered) {
				debugger.UnadviseDebugEventCallback(this).ThrowOnFailure();

				this.unregistered = true;
			}

			this.disposed = true;
		}
	}
}
