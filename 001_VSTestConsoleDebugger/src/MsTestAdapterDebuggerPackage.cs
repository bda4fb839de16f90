namespace VSTestConsoleDebugger
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Launcher.Settings;
    using Microsoft.VisualStudio.Shell;
    using Task = System.Threading.Tasks.Task;

    /// <summary>
    /// Package that registers the MSTest adapter debugger options page.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid("2b335ceb-bb9b-4eaa-bee1-9b178047909f")]
    [ProvideOptionPage(typeof(MsTestAdapterDebuggerOptionPage), "Debugger", "MSTest Adapter", 113, 114, true)]
    public sealed class MsTestAdapterDebuggerPackage : AsyncPackage
    {
        #region Package Members

        /// <summary>
        /// Overrides the base initialization and does no work after the switch, so loading the
        /// package only makes the registered options page available. Passing the token lets the
        /// switch end early with cancellation if package loading is cancelled before the main
        /// thread is reached.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // When initialized asynchronously, the current thread may be a background thread at this point.
            // Do any initialization that requires the UI thread after switching to the UI thread.
            await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
        }

        #endregion
    }
}
