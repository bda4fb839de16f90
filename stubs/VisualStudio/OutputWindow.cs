// Stand-in for Visual Studio: a plain output window (IVsOutputWindow) and its panes
// (IVsOutputWindowPane), in place of the IDE's Output tool window. Panes keep the text written to
// them and count activations; the window counts the panes it created.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Stubs.VisualStudio {
    public sealed class StubOutputWindow : IVsOutputWindow {
        private readonly Dictionary<Guid, StubOutputPane> panes = new Dictionary<Guid, StubOutputPane>();

        public IReadOnlyDictionary<Guid, StubOutputPane> Panes => panes;

        /// <summary>How many times CreatePane was called.</summary>
        public int Created { get; private set; }

        public int CreatePane(ref Guid rguidPane, string pszPaneName, int fInitVisible, int fClearWithSolution) {
            Created++;
            panes[rguidPane] = new StubOutputPane(pszPaneName) { CreatedOn = Thread.CurrentThread };
            return VSConstants.S_OK;
        }

        /// <summary>
        /// DeletePane throws in this stub, where the IDE removes the pane.
        /// </summary>
        public int DeletePane(ref Guid rguidPane) => throw new NotImplementedException();

        public int GetPane(ref Guid rguidPane, out IVsOutputWindowPane ppPane) {
            ppPane = panes.TryGetValue(rguidPane, out var pane) ? pane : null;
            return ppPane != null ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }
    }

    public sealed class StubOutputPane : IVsOutputWindowPane {
        private readonly StringBuilder text = new StringBuilder();

        public StubOutputPane(string name) => Name = name;

        public string Name { get; private set; }

        /// <summary>The thread the window created this pane on.</summary>
        public Thread CreatedOn { get; set; }

        public int Activations { get; private set; }

        public string Text { get { lock (text) return text.ToString(); } }

        public string[] Lines => Text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        public int Activate() { Activations++; return VSConstants.S_OK; }

        /// <summary>
        /// Clear throws here, whereas the Output window's pane empties its text.
        /// </summary>
        public int Clear() => throw new NotImplementedException();

        public int FlushToTaskList() => VSConstants.S_OK;

        public int GetName(ref string pbstrPaneName) { pbstrPaneName = Name; return VSConstants.S_OK; }

        public int Hide() => VSConstants.S_OK;

        public int OutputString(string pszOutputString) { lock (text) text.Append(pszOutputString); return VSConstants.S_OK; }

        public int OutputStringThreadSafe(string pszOutputString) => OutputString(pszOutputString);

        /// <summary>
        /// Only the output string is kept and the task-item arguments are ignored, whereas the IDE
        /// also adds a task list entry.
        /// </summary>
        public int OutputTaskItemString(string pszOutputString, VSTASKPRIORITY nPriority, VSTASKCATEGORY nCategory, string pszSubcategory, int nBitmap, string pszFilename, uint nLineNum, string pszTaskItemText)
            => OutputString(pszOutputString);

        public int OutputTaskItemStringEx(string pszOutputString, VSTASKPRIORITY nPriority, VSTASKCATEGORY nCategory, string pszSubcategory, int nBitmap, string pszFilename, uint nLineNum, string pszTaskItemText, string pszLookupKwd)
            => OutputString(pszOutputString);

        public int SetName(string pszPaneName) => throw new NotImplementedException();
    }
}
