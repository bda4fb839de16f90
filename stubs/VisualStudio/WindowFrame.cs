// Stand-in for Visual Studio: a document window frame (IVsWindowFrame, IVsWindowFrame2), in place of
// the IDE's own. Hide and CloseFrame tell the frame's advised notify sinks: hiding sends
// OnShow(FRAMESHOW_WinHidden); closing sends every sink advised when the close starts OnClose
// (IVsWindowFrameNotify2), then OnShow(FRAMESHOW_WinClosed).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

// The stand-in calls its sinks on the caller's thread (no IDE main thread exists here).
#pragma warning disable VSTHRD010

namespace Stubs.VisualStudio {
    public sealed class StubWindowFrame : IVsWindowFrame, IVsWindowFrame2 {
        private readonly SinkTable<IVsWindowFrameNotify> sinks = new SinkTable<IVsWindowFrameNotify>();

        /// <summary>The sinks currently advised through Advise.</summary>
        public IReadOnlyCollection<IVsWindowFrameNotify> NotifySinks => sinks.Values;

        public int Advise(IVsWindowFrameNotify pNotify, out uint pdwCookie) => sinks.Advise(pNotify, out pdwCookie);

        public int Unadvise(uint dwCookie) => sinks.Unadvise(dwCookie);

        public int Hide() {
            foreach (var sink in sinks.Values.ToList()) sink.OnShow((int)__FRAMESHOW.FRAMESHOW_WinHidden);
            return VSConstants.S_OK;
        }

        public int CloseFrame(uint grfSaveOptions) {
            var notified = sinks.Values.ToList();
            foreach (var sink in notified.OfType<IVsWindowFrameNotify2>()) sink.OnClose(ref grfSaveOptions);
            foreach (var sink in notified) sink.OnShow((int)__FRAMESHOW.FRAMESHOW_WinClosed);
            return VSConstants.S_OK;
        }

        public int Show() => throw new NotImplementedException();
        public int IsVisible() => throw new NotImplementedException();
        public int ShowNoActivate() => throw new NotImplementedException();
        public int SetFramePos(VSSETFRAMEPOS dwSFP, ref Guid rguidRelativeTo, int x, int y, int cx, int cy) => throw new NotImplementedException();
        public int GetFramePos(VSSETFRAMEPOS[] pdwSFP, out Guid pguidRelativeTo, out int px, out int py, out int pcx, out int pcy) => throw new NotImplementedException();
        public int GetProperty(int propid, out object pvar) => throw new NotImplementedException();
        public int SetProperty(int propid, object var) => throw new NotImplementedException();
        public int GetGuidProperty(int propid, out Guid pguid) => throw new NotImplementedException();
        public int SetGuidProperty(int propid, ref Guid rguid) => throw new NotImplementedException();
        public int QueryViewInterface(ref Guid riid, out IntPtr ppv) => throw new NotImplementedException();
        public int IsOnScreen(out int pfOnScreen) => throw new NotImplementedException();
        public int ActivateOwnerDockedWindow() => throw new NotImplementedException();
    }
}
