// Stand-in for Visual Studio: a plain AD7 code context (IDebugCodeContext2), in place of the one a
// debug engine hands out inside the IDE. It reports the language it is given and sits at an address
// that Add and Subtract move. A disassembly stream over those addresses (one byte an instruction, the
// address as code location id) and an enumerator of code contexts go with it.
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

        public ulong Address { get; set; }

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
            // Whatever fields are asked for, only CIF_MODULEURL is reported back as filled; the
            // other CONTEXT_INFO members keep what the caller passed in.
            pinfo[0].dwFields = dwFields & enum_CONTEXT_INFO_FIELDS.CIF_MODULEURL;
            pinfo[0].bstrModuleUrl = ModuleUrl;
            return VSConstants.S_OK;
        }

        public int Add(ulong dwCount, out IDebugMemoryContext2 ppMemCxt) {
            ppMemCxt = new StubCodeContext(LanguageId, LanguageName) { Address = Address + dwCount };
            return VSConstants.S_OK;
        }

        public int Subtract(ulong dwCount, out IDebugMemoryContext2 ppMemCxt) {
            ppMemCxt = new StubCodeContext(LanguageId, LanguageName) { Address = Address - dwCount };
            return VSConstants.S_OK;
        }

        public int Compare(enum_CONTEXT_COMPARE Compare, IDebugMemoryContext2[] rgpMemoryContextSet, uint dwMemoryContextSetLen, out uint pdwMemoryContext) {
            pdwMemoryContext = 0;
            return VSConstants.E_NOTIMPL;
        }
    }

    /// <summary>A disassembly stream that starts at the code context it is opened on.</summary>
    public sealed class StubDisassemblyStream : IDebugDisassemblyStream2 {
        private ulong location;

        public StubDisassemblyStream(IDebugCodeContext2 start) => location = ((StubCodeContext)start).Address;

        public int Seek(enum_SEEK_START dwSeekStart, IDebugCodeContext2 pCodeContext, ulong uCodeLocationId, long iInstructions) {
            // Only a code context start and SEEK_START_CURRENT are handled, and other starts give
            // E_NOTIMPL; a code context of any class other than StubCodeContext throws
            // InvalidCastException on the cast.
            if (dwSeekStart == enum_SEEK_START.SEEK_START_CODECONTEXT) location = ((StubCodeContext)pCodeContext).Address;
            else if (dwSeekStart != enum_SEEK_START.SEEK_START_CURRENT) return VSConstants.E_NOTIMPL;
            location = (ulong)((long)location + iInstructions);
            return VSConstants.S_OK;
        }

        public int GetCurrentLocation(out ulong puCodeLocationId) {
            puCodeLocationId = location;
            return VSConstants.S_OK;
        }

        public int GetCodeContext(ulong uCodeLocationId, out IDebugCodeContext2 ppCodeContext) {
            // Contexts built here carry Guid.Empty as their language and no document or module
            // URL, whatever context the stream was opened on.
            ppCodeContext = new StubCodeContext(Guid.Empty) { Address = uCodeLocationId };
            return VSConstants.S_OK;
        }

        public int Read(uint dwInstructions, enum_DISASSEMBLY_STREAM_FIELDS dwFields, out uint pdwInstructionsRead, DisassemblyData[] prgDisassembly) => throw new NotImplementedException();
        public int GetCodeLocationId(IDebugCodeContext2 pCodeContext, out ulong puCodeLocationId) => throw new NotImplementedException();
        public int GetDocument(string bstrDocumentUrl, out IDebugDocument2 ppDocument) => throw new NotImplementedException();
        public int GetScope(enum_DISASSEMBLY_STREAM_SCOPE[] pdwScope) => throw new NotImplementedException();
        public int GetSize(out ulong pnSize) => throw new NotImplementedException();
    }

    /// <summary>Enumerates a fixed list of code contexts.</summary>
    public sealed class StubEnumCodeContexts : IEnumDebugCodeContexts2 {
        private readonly IDebugCodeContext2[] items;
        private int next;

        public StubEnumCodeContexts(params IDebugCodeContext2[] items) => this.items = items;

        public int Next(uint celt, IDebugCodeContext2[] rgelt, ref uint pceltFetched) {
            pceltFetched = 0;
            while (pceltFetched < celt && next < items.Length) rgelt[pceltFetched++] = items[next++];
            return pceltFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Skip(uint celt) => throw new NotImplementedException();
        public int Reset() => throw new NotImplementedException();
        public int Clone(out IEnumDebugCodeContexts2 ppEnum) => throw new NotImplementedException();
        public int GetCount(out uint pcelt) => throw new NotImplementedException();
    }
}
