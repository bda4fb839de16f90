// Stand-in for Visual Studio: a plain AD7 code context (IDebugCodeContext2), in place of the one a
// debug engine hands out inside the IDE. It reports the language it is given.
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace Stubs.VisualStudio {
    public class StubCodeContext : IDebugCodeContext2 {
        public StubCodeContext(Guid languageId, string languageName = null) {
            LanguageId = languageId;
            LanguageName = languageName;
        }

        public Guid LanguageId { get; }

        public string LanguageName { get; }

        public IDebugDocumentContext2 Document { get; set; }

        public string ModuleUrl { get; set; }

        public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage) {
            pbstrLanguage = LanguageName;
            pguidLanguage = LanguageId;
            return VSConstants.S_OK;
        }

        public int GetDocumentContext(out IDebugDocumentContext2 ppSrcCxt) {
            ppSrcCxt = Document;
            return Document == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        public int GetName(out string pbstrName) {
            pbstrName = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] pinfo) {
            pinfo[0].dwFields = dwFields & enum_CONTEXT_INFO_FIELDS.CIF_MODULEURL;
            pinfo[0].bstrModuleUrl = ModuleUrl;
            return VSConstants.S_OK;
        }

        public int Add(ulong dwCount, out IDebugMemoryContext2 ppMemCxt) {
            ppMemCxt = null;
            return VSConstants.E_NOTIMPL;
        }

        public int Subtract(ulong dwCount, out IDebugMemoryContext2 ppMemCxt) {
            ppMemCxt = null;
            return VSConstants.E_NOTIMPL;
        }

        public int Compare(enum_CONTEXT_COMPARE Compare, IDebugMemoryContext2[] rgpMemoryContextSet, uint dwMemoryContextSetLen, out uint pdwMemoryContext) {
            pdwMemoryContext = 0;
            return VSConstants.E_NOTIMPL;
        }
    }
}
