// Stand-in for Visual Studio: the cookie table behind the stand-ins' Advise/Unadvise pairs, as the IDE
// hands out a cookie per advised sink and takes it back on unadvise.
using System.Collections.Generic;
using Microsoft.VisualStudio;

namespace Stubs.VisualStudio {
    internal sealed class SinkTable<T> : Dictionary<uint, T> {
        private uint nextCookie = 1;

        public int Advise(T sink, out uint cookie) {
            cookie = nextCookie++;
            this[cookie] = sink;
            return VSConstants.S_OK;
        }

        public int Unadvise(uint cookie) => Remove(cookie) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
    }
}
