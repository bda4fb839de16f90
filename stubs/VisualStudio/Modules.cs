// Stand-in for Visual Studio: the AD7 modules a debug engine reports (IDebugModule2) and its module
// load/unload event (IDebugModuleLoadEvent2), in place of the ones the IDE's debugger hands out. A module
// answers its URL and load address.
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace Stubs.VisualStudio {
    public sealed class StubModule : IDebugModule2 {
        private readonly string url;
        private readonly ulong loadAddress;

        public StubModule(string url, ulong loadAddress) {
            this.url = url;
            this.loadAddress = loadAddress;
        }

        public int GetInfo(enum_MODULE_INFO_FIELDS dwFields, MODULE_INFO[] pinfo) {
            pinfo[0].dwValidFields = dwFields & (enum_MODULE_INFO_FIELDS.MIF_URL | enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS);
            pinfo[0].m_bstrUrl = url;
            pinfo[0].m_addrLoadAddress = loadAddress;
            return VSConstants.S_OK;
        }

        public int ReloadSymbols_Deprecated(string pszUrlToSymbols, out string pbstrDebugMessage) => throw new NotImplementedException();
    }

    /// <summary>Reports one module as loaded or unloaded.</summary>
    public sealed class StubModuleLoadEvent : StubDebugEvent, IDebugModuleLoadEvent2 {
        private readonly IDebugModule2 module;
        private readonly bool load;

        public StubModuleLoadEvent(IDebugModule2 module, bool load) : base(typeof(IDebugModuleLoadEvent2).GUID) {
            this.module = module;
            this.load = load;
        }

        public int GetModule(out IDebugModule2 pModule, ref string pbstrDebugMessage, ref int pbLoad) {
            pModule = module;
            pbLoad = load ? 1 : 0;
            return VSConstants.S_OK;
        }
    }
}
