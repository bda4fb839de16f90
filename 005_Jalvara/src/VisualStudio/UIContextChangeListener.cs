/*
 * Raises UIContextChanged whenever the shell reports a command UI context change, by advising
 * IVsMonitorSelection for selection events. Advising runs as a fire-and-forget task started from
 * the constructor, so notifications begin only once that task reaches the main thread. Disposing
 * unadvises the same way. Selection and element-value callbacks are declined with E_NOTIMPL.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Jalvara.VisualStudio.Threading;
using Task = System.Threading.Tasks.Task;

namespace Jalvara.VisualStudio
{
  public class UIContextChangeListener : IVsSelectionEvents, IDisposableObservable
  {
    private readonly IAsyncServiceProvider serviceProvider;
    private readonly IThreadHelper threadHelper;
    private IVsMonitorSelection selectionMonitor;
    private uint cookie;
    private bool disposed;

    bool IDisposableObservable.IsDisposed => disposed;

    public event EventHandler UIContextChanged;

    public UIContextChangeListener(IAsyncServiceProvider serviceProvider) : this(serviceProvider, Platform.PlatformServices.ThreadService)
    {
    }

    public UIContextChangeListener(IAsyncServiceProvider serviceProvider, IThreadHelper threadHelper)
    {
      Guard.NotNull(serviceProvider, nameof(serviceProvider));

      this.serviceProvider = serviceProvider;
      this.threadHelper = threadHelper;

      AdviseSelectionEvents();
    }

    private void AdviseSelectionEvents()
    {
      threadHelper.RunAsync(async () =>
      {
        // The service is fetched asynchronously before switching threads. Only the advise call
        // runs on the main thread.
        selectionMonitor = await serviceProvider.GetServiceAsync<SVsShellMonitorSelection, IVsMonitorSelection>();
        await threadHelper.SwitchToMainThreadAsync();
        // A failing HRESULT becomes an exception inside the task instead of being returned to the
        // constructor.
        ErrorHandler.ThrowOnFailure(selectionMonitor.AdviseSelectionEvents(this, out cookie));
      }).FileAndForget();
    }

    private void UnadviseSelectionEvents()
    {
      threadHelper.RunAsync(async () =>
      {
        await threadHelper.SwitchToMainThreadAsync();
        // The cookie is cleared only when the unadvise succeeds. If the advise task has not yet
        // stored the monitor or cookie, nothing is unadvised.
        if (cookie != 0 && selectionMonitor != null && ErrorHandler.Succeeded(selectionMonitor.UnadviseSelectionEvents(cookie)))
        {
          cookie = 0;
        }
      }).FileAndForget();
    }

    int IVsSelectionEvents.OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld, IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew) => VSConstants.E_NOTIMPL;

    int IVsSelectionEvents.OnElementValueChanged(uint elementid, object varValueOld, object varValueNew) => VSConstants.E_NOTIMPL;

    int IVsSelectionEvents.OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
    {
      // Raised for every context cookie and for both activation and deactivation. Neither value is
      // passed to handlers.
      UIContextChanged?.Invoke(this, EventArgs.Empty);
      return VSConstants.S_OK;
    }

    #region IDisposable Support
    void IDisposable.Dispose()
    {
      // The disposed flag is set before the unadvise task is even scheduled, so IsDisposed reports
      // true right away.
      disposed = true;
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected void Dispose(bool disposing)
    {
      // Only an explicit Dispose unadvises. A call with disposing false does nothing.
      if (!disposing) return;

      UnadviseSelectionEvents();
    }
    #endregion
  }
}
