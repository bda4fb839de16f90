/*
 * Turns the raw pointers of a DlInfo filled by dladdr into a managed path, base address, symbol
 * name and symbol address.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalvara.Runtime
{
    public readonly struct DlAddressInfo
    {
        public string PathName { get; init; }
        public nint Address { get; init; }
        public string SymbolName { get; init; }
        public nint SymbolAddress { get; init; }

        internal DlAddressInfo(DlInfo infos)
        {
            PathName = Marshal.PtrToStringAnsi(infos.dli_fname);
            Address = infos.dli_fbase;
            // Without a symbol name, the symbol fields stay null and zero, and dli_saddr is not
            // read.
            if (infos.dli_sname.IsNonZero())
            {
                SymbolName = Marshal.PtrToStringAnsi(infos.dli_sname);
                SymbolAddress = infos.dli_saddr;
            }
            else
            {
                SymbolName = null;
                SymbolAddress = IntPtr.Zero;
            }
        }
    }
}
