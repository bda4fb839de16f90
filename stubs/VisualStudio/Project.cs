// Stand-in for Visual Studio: a loaded project (IVsProject over the plain StubHierarchy) and its active
// buildable configuration (IVsBuildableProjectCfg), in place of the IDE's project system. StartBuild
// tells the advised build-status callbacks that a build began and ended.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

// The stand-in calls its sinks on the caller's thread (no IDE main thread exists here).
#pragma warning disable VSTHRD010

namespace Stubs.VisualStudio {
    public sealed class StubProject : StubHierarchy, IVsProject {
        public StubProject(string name = "Project") : base(name) { }

        /// <summary>
        /// Every IVsProject member throws NotImplementedException here, so the project answers only
        /// the hierarchy calls of StubHierarchy.
        /// </summary>
        public int IsDocumentInProject(string pszMkDocument, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid) => throw new NotImplementedException();
        public int GetMkDocument(uint itemid, out string pbstrMkDocument) => throw new NotImplementedException();
        public int OpenItem(uint itemid, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame) => throw new NotImplementedException();
        public int GetItemContext(uint itemid, out IServiceProvider ppSP) => throw new NotImplementedException();
        public int GenerateUniqueItemName(uint itemidLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName) => throw new NotImplementedException();
        public int AddItem(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, VSADDRESULT[] pResult) => throw new NotImplementedException();
    }

    public sealed class StubBuildableProjectCfg : IVsBuildableProjectCfg {
        private readonly SinkTable<IVsBuildStatusCallback> sinks = new SinkTable<IVsBuildStatusCallback>();

        /// <summary>Whether the builds StartBuild reports succeed.</summary>
        public bool Succeeds { get; set; } = true;

        public int AdviseBuildStatusCallback(IVsBuildStatusCallback pIVsBuildStatusCallback, out uint pdwCookie) => sinks.Advise(pIVsBuildStatusCallback, out pdwCookie);

        public int UnadviseBuildStatusCallback(uint dwCookie) => sinks.Unadvise(dwCookie);

        /// <summary>
        /// Each sink gets BuildBegin and BuildEnd at once, on the caller's thread. The pane and
        /// options are ignored and nothing is written to the pane. A sink that sets go to 0 still
        /// gets BuildEnd, unlike a real build, which cancels.
        /// </summary>
        public int StartBuild(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) {
            foreach (var sink in sinks.Values.ToList()) {
                int go = 1;
                sink.BuildBegin(ref go);
                sink.BuildEnd(Succeeds ? 1 : 0);
            }
            return VSConstants.S_OK;
        }

        public int get_ProjectCfg(out IVsProjectCfg ppIVsProjectCfg) => throw new NotImplementedException();
        public int StartClean(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) => throw new NotImplementedException();
        public int StartUpToDateCheck(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) => throw new NotImplementedException();
        public int QueryStatus(out int pfBuildDone) => throw new NotImplementedException();
        public int Stop(int fSync) => throw new NotImplementedException();
        public int Wait(uint dwMilliseconds, int fTickWhenMessageQNotEmpty) => throw new NotImplementedException();
        public int QueryStartBuild(uint dwOptions, int[] pfSupported, int[] pfReady) => throw new NotImplementedException();
        public int QueryStartClean(uint dwOptions, int[] pfSupported, int[] pfReady) => throw new NotImplementedException();
        public int QueryStartUpToDateCheck(uint dwOptions, int[] pfSupported, int[] pfReady) => throw new NotImplementedException();
    }
}
