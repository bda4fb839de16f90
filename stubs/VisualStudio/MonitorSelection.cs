// Stand-in for Visual Studio: the IDE's selection monitor (IVsMonitorSelection), in place of the
// shell's own. It holds the active document frame and tells the advised selection-event sinks when a
// test makes another frame active, as the IDE does when the user switches documents.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

// The stand-in calls its sinks on the caller's thread (no IDE main thread exists here).
#pragma warning disable VSTHRD010

namespace Stubs.VisualStudio {
    public sealed class StubMonitorSelection : IVsMonitorSelection {
        private readonly SinkTable<IVsSelectionEvents> sinks = new SinkTable<IVsSelectionEvents>();

        public object DocumentFrame { get; set; }

        /// <summary>The sinks currently advised through AdviseSelectionEvents.</summary>
        public IReadOnlyCollection<IVsSelectionEvents> SelectionEventSinks => sinks.Values;

        /// <summary>Makes a frame the active document and tells every advised sink.</summary>
        public void ActivateDocument(object frame) {
            var old = DocumentFrame;
            DocumentFrame = frame;
            foreach (var sink in sinks.Values.ToList()) sink.OnElementValueChanged((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, old, frame);
        }

        public int GetCurrentElementValue(uint elementid, out object pvarValue) {
            pvarValue = elementid == (uint)VSConstants.VSSELELEMID.SEID_DocumentFrame ? DocumentFrame : null;
            return pvarValue == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        public int AdviseSelectionEvents(IVsSelectionEvents pSink, out uint pdwCookie) => sinks.Advise(pSink, out pdwCookie);

        public int UnadviseSelectionEvents(uint dwCookie) => sinks.Unadvise(dwCookie);

        public int GetCurrentSelection(out IntPtr ppHier, out uint pitemid, out IVsMultiItemSelect ppMIS, out IntPtr ppSC) => throw new NotImplementedException();
        public int GetCmdUIContextCookie(ref Guid rguidCmdUI, out uint pdwCmdUICookie) => throw new NotImplementedException();
        public int IsCmdUIContextActive(uint dwCmdUICookie, out int pfActive) => throw new NotImplementedException();
        public int SetCmdUIContext(uint dwCmdUICookie, int fActive) => throw new NotImplementedException();
    }
}
