/*
 * Event data for a newly created debugged process; it keeps the process and queries its file name
 * each time Filename is read.
 */
#nullable disable

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

using System;

using DbgInterop = Microsoft.VisualStudio.Debugger.Interop;

namespace Jalvara.VisualStudio {
    public class DebugProcessCreatedEventArgs : EventArgs {
        private readonly DbgInterop.IDebugProcess2 process;

        public string Filename {
            get {
                // Every read asks the process again, and a failing HRESULT throws instead of
                // yielding null.
                ErrorHandler.ThrowOnFailure( process.GetName( enum_GETNAME_TYPE.GN_FILENAME, out var result ) );
                return result;
            }
        }

        internal DebugProcessCreatedEventArgs( DbgInterop.IDebugProcess2 process ) {
            this.process = process;
        }
    }

}
