/*
 * Subscribes to the shell debugger's mode changes and debug events and turns them into DebugStart,
 * ProcessCreated and DebugStop events. The constructor must run on the UI thread; it registers
 * both callbacks and seeds Debugging from the automation IDE mode. Engine ids from engine-create
 * events collect in a set under a lock, are read by GetDebugEngineNames and are cleared when
 * design mode returns. Dispose unregisters both callbacks.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

using Jalvara.VisualStudio.Platform;
using Jalvara.VisualStudio.Threading;

using System;
using System.Collections.Generic;
using System.Linq;

using DbgInterop = Microsoft.VisualStudio.Debugger.Interop;

namespace Jalvara.VisualStudio {
    public sealed class DebuggerService : IVsDebuggerEvents, DbgInterop.IDebugEventCallback2, IDisposable {
        private IVsDebugger debugger;
        private readonly IThreadHelper threadHelper;
        /// <summary>
        /// Cookie from AdviseDebuggerEvents, needed to unregister; Dispose skips unregistering
        /// while it is zero.
        /// </summary>
        private uint cookie;

        public event EventHandler<DebugStartEventArgs> DebugStart;
        public event EventHandler<DebugProcessCreatedEventArgs> ProcessCreated;
        public event EventHandler DebugStop;

        public bool Debugging { get; private set; }

        public DebuggerService( IVsDebugger debugger ) : this( debugger, PlatformServices.ThreadService ) { }


        private readonly object sync = new object( );
        /// <summary>
        /// Engine ids seen this session; the set is also the lock object for every access to it.
        /// </summary>
        private readonly HashSet<Guid> debuggedEngines = new HashSet<Guid>( );

        public DebuggerService( IVsDebugger debugger, IThreadHelper threadHelper ) {
            this.debugger = debugger;
            this.threadHelper = threadHelper;

            // Checked before advising, so a call from a background thread throws before any
            // callback is registered.
            threadHelper.ThrowIfNotOnUIThread( );


            ErrorHandler.ThrowOnFailure( this.debugger.AdviseDebugEventCallback( this ) );
            ErrorHandler.ThrowOnFailure( this.debugger.AdviseDebuggerEvents( this, out cookie ) );

            var dte = ServiceProvider.GlobalProvider.GetService<SDTE, EnvDTE.DTE>( );

            // A service created mid-session starts with Debugging true, so the next Run mode
            // raises no DebugStart for that session.
            Debugging = dte.Mode == EnvDTE.vsIDEMode.vsIDEModeDebug;
        }

        /// <summary>
        /// Design ends a session and Run starts one unless already debugging; Break and Enc leave
        /// the state as is. For example, Run, Break, Run raises DebugStart once, and Design
        /// followed by Run raises DebugStart again.
        /// </summary>
        int IVsDebuggerEvents.OnModeChange( DBGMODE dbgmodeNew ) {

            switch( dbgmodeNew ) {
                case DBGMODE.DBGMODE_Design:
                    Debugging = false;
                    OnDebugStop( );
                    break;

                case DBGMODE.DBGMODE_Break:
                    break;

                case DBGMODE.DBGMODE_Run:
                    if( Debugging ) break; // resumed after a break: the same session
                    Debugging = true;
                    OnDebugStart( );
                    break;

                case DBGMODE.DBGMODE_Enc:
                    break;
            }

            return VSConstants.S_OK;
        }

        private void OnDebugStop( ) {
            // The engine set is cleared before DebugStop handlers run, so a handler that calls
            // GetDebugEngineNames gets nothing.
            lock( debuggedEngines ) {
                debuggedEngines.Clear( );
            }
            DebugStop?.Invoke( this, EventArgs.Empty );
        }

        private void OnDebugStart( ) {
            // Reading the delegate into a local keeps a handler removed between the null check and
            // the call from nulling it.
            EventHandler<DebugStartEventArgs> debugStart = DebugStart;

            if( debugStart != null ) {
                // DebugStartEventArgs.Projects queries the projects on first access.
                var args = new DebugStartEventArgs( this );

                debugStart( this, args );
            }
        }

        int DbgInterop.IDebugEventCallback2.Event( DbgInterop.IDebugEngine2 pEngine,
                                                   DbgInterop.IDebugProcess2 pProcess,
                                                   DbgInterop.IDebugProgram2 pProgram,
                                                   DbgInterop.IDebugThread2 pThread,
                                                   DbgInterop.IDebugEvent2 pEvent,
                                                   ref Guid riidEvent,
                                                   uint dwAttrib ) {
            // The whole callback runs under the engine-set lock, so ProcessCreated handlers are
            // called while the lock is held.
            lock( debuggedEngines ) {
                if( pEvent is DbgInterop.IDebugEngineCreateEvent2 ) {
                    System.Diagnostics.Debug.Assert( Debugging );

                    ErrorHandler.ThrowOnFailure( pEngine.GetEngineId( out Guid id ) );
                    // The set ignores an engine id that is already present.
                    debuggedEngines.Add( id );
                } else if( pEvent is DbgInterop.IDebugProcessCreateEvent2 ) {
                    ProcessCreated?.Invoke( this, new DebugProcessCreatedEventArgs( pProcess ) );
                }
            }
            return VSConstants.S_OK;
        }

        public IEnumerable<Guid> GetDebugEngines( ) {
            // Throws unless a session is active.
            if( !Debugging ) throw new InvalidOperationException( );

            ErrorHandler.ThrowOnFailure( ( (IVsDebugger2)debugger ).EnumDebugEngines( out var enumerator ) );
            // The sequence is lazy and consumes the COM enumerator as it is iterated.
            return enumerator.AsEnumerable( );
        }

        /// <summary>
        /// An iterator: nothing runs until it is enumerated. The id snapshot is taken under the
        /// lock at the first MoveNext, and names are fetched outside the lock, so later engine
        /// events do not change a running enumeration.
        /// </summary>
        public IEnumerable<string> GetDebugEngineNames( ) {
            IVsDebugger2 dbg = (IVsDebugger2)debugger;

            Guid[] engineIds;
            lock( debuggedEngines ) {
                engineIds = debuggedEngines.ToArray( );
            }

            foreach( var id in engineIds ) {
                // A copy is needed because GetEngineName takes the id by ref, which a foreach
                // variable cannot be passed as.
                var guid = id;
                ErrorHandler.ThrowOnFailure( dbg.GetEngineName( ref guid, out var result ) );
                yield return result;
            }
        }

        public IEnumerable<IVsHierarchy> GetCurrentDebuggingProjects( ) {
            // Debuggers without IVsDebugger4 make this throw InvalidOperationException instead of
            // failing with a null reference.
            IVsDebugger4 dbg4 = debugger as IVsDebugger4;
            if( dbg4 is null ) {
                throw new InvalidOperationException( "Could not obtain the IVsDebugger4 interface." );
            }

            dbg4.EnumCurrentlyDebuggingProjects( out var hiers );
            return hiers.EnumerableFrom( );
        }

        public void Dispose( ) {
            // Unregistering happens only once a cookie has been issued, and any exception from
            // either call is discarded so Dispose does not throw.
            if( cookie != 0 ) {
                try {
                    _ = debugger.UnadviseDebuggerEvents( cookie );
                    _ = debugger.UnadviseDebugEventCallback( this );
                } catch {

                }
            }
        }
    }

}
