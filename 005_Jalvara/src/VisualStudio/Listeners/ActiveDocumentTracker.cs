/*
 * Tracks the document window frames that have become active, and which one is active now. The
 * constructor seeds from the current SEID_DocumentFrame value and then advises selection events.
 * Each later document-frame change goes through trackNewActiveWindowFrame, which attaches one
 * FrameListener per new frame and sets ActiveFrame. A FrameListener calls RemoveFrame when its
 * frame is hidden, deactivated or closed. DocumentsChanged is raised after every add or activation
 * and after every removal. Dispose unadvises only the selection events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Events;
using Microsoft.VisualStudio.Shell.Interop;
using Jalvara.VisualStudio.Platform;
using Jalvara.VisualStudio.Threading;

namespace Jalvara.VisualStudio.Listeners
{
	/// <summary>
	/// Tracks active document frames in Visual Studio
	/// </summary>
	public class ActiveDocumentTracker : IVsSelectionEvents, IDisposable
	{
		/// <summary>
		/// Fires after any change occurs to the tracked document frames.
		/// </summary>
		public event EventHandler DocumentsChanged;

		/// <summary>
		/// Selection-events cookie, used only by Dispose.
		/// </summary>
		private readonly uint cookie;
		private readonly IVsMonitorSelection monitorSelection;
		/// <summary>
		/// Stays null until the first frame is tracked.
		/// </summary>
		private List<FrameListener> listeners;
		private readonly IThreadHelper threadContext;

		private IThreadHelper ThreadContext
		{
			get
			{
				return threadContext ?? PlatformServices.ThreadService;
			}
		}

		/// <summary>
		/// Cleared to null when the active frame's listener is removed.
		/// </summary>
		public IVsWindowFrame ActiveFrame { get; private set; }

		[
		SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		public ActiveDocumentTracker(IVsMonitorSelection monitorSelection)
		{
			// If the query fails, or no document frame is current, the tracker starts empty.
			if (monitorSelection.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, out object frame)
			.Succeeded()
			&& frame is IVsWindowFrame windowFrame) {
				// This runs before the constructor returns, so no handler can be subscribed yet
				// and this first DocumentsChanged reaches nobody.
				trackNewActiveWindowFrame(windowFrame);
			}

			// NOTE: looks like IVsSelectionEvents is the only interface that has a chance to work from other than UI thread...
			monitorSelection.AdviseSelectionEvents(this, out cookie).ThrowOnFailure();
			this.monitorSelection = monitorSelection;
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		public void Dispose()
		{
			// The HRESULT is discarded. Frame listeners stay advised on their frames.
			_ = monitorSelection.UnadviseSelectionEvents(cookie);
		}

		#region Privates

		private void RemoveFrame(FrameListener frameListener)
		{
			// Frames are compared by reference.
			if (frameListener.Frame == ActiveFrame) {
				ActiveFrame = null;
			}

			bool removed = this.listeners.Remove(frameListener);
			// The assert is checked only in debug builds. Disconnect's flag keeps the same
			// listener from being removed twice.
			Debug.Assert(removed);

			this.DocumentsChanged?.Invoke(this, EventArgs.Empty);
		}

		private void trackNewActiveWindowFrame(IVsWindowFrame windowFrame)
		{
			// A frame that is already tracked gets no second listener. It still becomes
			// ActiveFrame and still raises DocumentsChanged.
			if (this.listeners is null || !this.listeners.Any(x => x.Frame == windowFrame)) {
				var frameListener = new FrameListener(this, windowFrame);

				(this.listeners ?? (this.listeners = new List<FrameListener>()))
				.Add(frameListener);
			}

			this.ActiveFrame = windowFrame;

			DocumentsChanged?.Invoke(this, EventArgs.Empty);
		}

		#endregion Privates

		#region IVsSelectionEvents

		int IVsSelectionEvents.OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld, IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew)
		{
			return VSConstants.E_NOTIMPL;
		}

		int IVsSelectionEvents.OnElementValueChanged(uint elementid, object varValueOld, object varValueNew)
		{
			// A null new value, or any other element id, is ignored, so ActiveFrame keeps its
			// previous frame.
			if (elementid == (uint)VSConstants.VSSELELEMID.SEID_DocumentFrame
				&& varValueNew is IVsWindowFrame windowFrame) {
				this.trackNewActiveWindowFrame(windowFrame);
			}

			return VSConstants.S_OK;
		}

		int IVsSelectionEvents.OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
		{
			return VSConstants.E_NOTIMPL;
		}

		#endregion

		/// <summary>
		/// Links one window frame to the tracker and removes it from the tracker on its first hide
		/// or close notification.
		/// </summary>
		private class FrameListener : IVsWindowFrameNotify2, IVsWindowFrameNotify
		{
			private readonly IVsWindowFrame2 windowFrame;
			private readonly uint cookie;
			private readonly ActiveDocumentTracker documentTracker;
			private bool disconnected;

			public IVsWindowFrame Frame
			{
				get
				{
					return (IVsWindowFrame)this.windowFrame;
				}
			}

			public FrameListener(ActiveDocumentTracker documentTracker, IVsWindowFrame windowFrame)
			{
				// The frame must implement IVsWindowFrame2, or the cast throws.
				this.windowFrame = (IVsWindowFrame2)windowFrame;

				this.windowFrame.Advise(this, out this.cookie).ThrowOnFailure();

				this.documentTracker = documentTracker;
			}

			int IVsWindowFrameNotify.OnShow(int fShow)
			{
				// Example: switching tabs sends TabDeactivated, which drops the old document.
				// Reactivating it later adds a new listener. Other show states do nothing.
				switch ((__FRAMESHOW)fShow) {
					case __FRAMESHOW.FRAMESHOW_WinHidden:
					case __FRAMESHOW.FRAMESHOW_TabDeactivated:
					case __FRAMESHOW.FRAMESHOW_WinClosed:
						return Disconnect();
				}

				return VSConstants.S_OK;
			}

			private int Disconnect()
			{
				// Only the first hide/close notification disconnects; a repeated one finds the frame gone.
				if (this.disconnected) return VSConstants.S_OK;
				this.disconnected = true;

				// The frame is removed from the tracker before its notifications are unadvised.
				this.documentTracker.RemoveFrame(this);

				if (!this.cookie.IsNil())
					windowFrame.Unadvise(this.cookie).ThrowOnFailure();

				return VSConstants.S_OK;
			}

			int IVsWindowFrameNotify.OnMove()
			{
				return VSConstants.E_NOTIMPL;
			}

			int IVsWindowFrameNotify.OnSize()
			{
				return VSConstants.E_NOTIMPL;
			}

			int IVsWindowFrameNotify.OnDockableChange(int fDockable)
			{
				return VSConstants.E_NOTIMPL;
			}

			int IVsWindowFrameNotify2.OnClose(ref uint pgrfSaveOptions)
			{
				// A close can arrive both here and as WinClosed through OnShow, and only the first
				// one takes effect.
				return Disconnect();
			}
		}
	}
}
