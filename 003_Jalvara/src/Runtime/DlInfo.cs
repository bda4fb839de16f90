/*
 * Matches the four-pointer layout that dladdr fills: the object's path and base address, then the
 * nearest symbol's name and address.
 */
using System.Diagnostics;
using static Jalvara.Runtime.UnixRuntime.Interop;

namespace Jalvara.Runtime
{
    public struct DlInfo
    {
        public nint dli_fname;
        [DebuggerDisplay("0x{ToInt64().ToString(\"X\"),nq}")]
        public nint dli_fbase;
        public nint dli_sname;
        public nint dli_saddr;
    }
}
