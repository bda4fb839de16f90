namespace Launcher.Settings
{
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio.Shell;

    /// <summary>
    /// Tools > Options > Debugger > MSTest Adapter page that <c>MsTestAdapterDebuggerPackage</c> registers.
    /// </summary>
    [Guid("6f1c2a4e-8d3b-4b7e-9a55-3c0e7d2b9f14")]
    public class MsTestAdapterDebuggerOptionPage : DialogPage
    {
    }
}
