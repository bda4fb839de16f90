// Stand-in for Visual Studio: a plain AD7 document context (IDebugDocumentContext2), in place of the
// one a debug engine hands out inside the IDE. It names a file and a statement's line range, and
// the code context the statement compiles to.
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace Stubs.VisualStudio {
    public sealed class StubDocumentContext : IDebugDocumentContext2 {
        private readonly string filePath;
        private readonly uint startLine;
        private readonly uint endLine;

        public StubDocumentContext(string filePath, uint startLine, uint endLine) {
            this.filePath = filePath;
            this.startLine = startLine;
            this.endLine = endLine;
        }

        public int GetName(enum_GETNAME_TYPE gnType, out string pbstrFileName) {
            pbstrFileName = filePath;
            return VSConstants.S_OK;
        }

        public IDebugCodeContext2 Code { get; set; }

        public int EnumCodeContexts(out IEnumDebugCodeContexts2 ppEnumCodeCxts) {
            ppEnumCodeCxts = new StubEnumCodeContexts(Code);
            return VSConstants.S_OK;
        }

        public int GetStatementRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition) {
            pBegPosition[0].dwLine = startLine;
            pEndPosition[0].dwLine = endLine;
            return VSConstants.S_OK;
        }

        public int GetDocument(out IDebugDocument2 ppDocument) => throw new NotImplementedException();
        public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage) => throw new NotImplementedException();
        public int GetSourceRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition) => throw new NotImplementedException();
        public int Compare(enum_DOCCONTEXT_COMPARE Compare, IDebugDocumentContext2[] rgpDocContextSet, uint dwDocContextSetLen, out uint pdwDocContext) => throw new NotImplementedException();
        public int Seek(int nCount, out IDebugDocumentContext2 ppDocContext) => throw new NotImplementedException();
    }
}
