/*
 * Event data for the start of a debugging session; it asks the debugger service for the projects
 * being debugged only when Projects is first read.
 */
#nullable disable

using Microsoft.VisualStudio.Shell.Interop;

using System;
using System.Collections.Generic;

namespace Jalvara.VisualStudio {
    public class DebugStartEventArgs : EventArgs {
        private readonly DebuggerService debuggerService;

        private IEnumerable<IVsHierarchy> hierarchies;

        /// <summary>
        /// The first read is stored, so later reads return that same enumerable without querying
        /// the service again.
        /// </summary>
        public IEnumerable<IVsHierarchy> Projects
            => hierarchies ??= debuggerService.GetCurrentDebuggingProjects( );

        internal DebugStartEventArgs( DebuggerService debuggerService ) {
            this.debuggerService = debuggerService;
        }
    }

}
