/*
 * A Logger that writes to a Visual Studio Output window pane, which is found or created the first
 * time Open is called. The pane lookup runs on the UI thread through the given or platform thread
 * helper. Open wraps the pane in an OutputWindowTextWriter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Jalvara.VisualStudio.Platform;
using Jalvara.VisualStudio.Threading;

namespace Jalvara.VisualStudio.Logging
{
	[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Needs redesign")]
	internal sealed class OutputWindowLogger : Logger
	{
		private readonly Lazy<IVsOutputWindowPane> pane;
		private readonly IThreadHelper threadHelper;

		protected override bool RunOnMainThread
		{
			get
			{
				return true;
			}
		}

		private IVsOutputWindowPane Pane
		{
			get
			{
				return pane.Value;
			}
		}

		public OutputWindowLogger(Guid guid, IVsOutputWindow window, string paneTitle, IThreadHelper threadHelper = null, ILogFormatter formatter = null)
			: base(formatter)
		{
			this.threadHelper = threadHelper ?? PlatformServices.ThreadService;

			// The factory runs at most once, so later calls to Open reuse the same pane.
			this.pane = new Lazy<IVsOutputWindowPane>(
				() => {
					return this.threadHelper.RunOnUiThread(() => {
						Guid paneGuid = guid;
						// An existing pane with this guid is reused. Otherwise one is created
						// under paneTitle and then fetched.
						if (window.GetPane(ref paneGuid, out IVsOutputWindowPane pane).Failed()) {
							window.CreatePane(ref paneGuid, paneTitle, 0, 0).ThrowOnFailure();
							window.GetPane(ref paneGuid, out pane).ThrowOnFailure();
							if (pane.Activate().Failed()) {
							}
						}

						return pane;
					});
				});
		}

		/// <summary>
		/// The first call triggers the pane lookup or creation on the UI thread.
		/// </summary>
		protected override TextWriter Open()
		{
			return new OutputWindowTextWriter(this.Pane);
		}
	}
}
