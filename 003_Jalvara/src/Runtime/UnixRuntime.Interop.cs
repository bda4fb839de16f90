/*
 * Declares libdl bindings for dlopen, dlsym, dlerror and dladdr, and chooses which dlopen binding
 * to use. On first access the dlopen property probes the versioned library name. If the runtime
 * cannot load it, the property falls back to the unversioned name, and it caches the choice in a
 * static delegate. dlsym, dlerror and dladdr bind only to the versioned name.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalvara.Runtime
{
    public static partial class UnixRuntime
    {
        internal static class Interop
        {
            const string libname = "libdl.so.2";
            const string fallbackLibname = "libdl";

            private static Func<string, int, nint>? s_dlOpenCallback;

            [DllImport(libname, EntryPoint = "dlopen")]
            static internal extern nint dlopen_primary(string fname, int flags);

            [DllImport(fallbackLibname, EntryPoint = "dlopen")]
            static internal extern nint dlopen_fallback(string fname, int flags);


            [DllImport(libname, EntryPoint = "dlerror")]
            static internal extern nint dlerror();

            [DllImport(libname, EntryPoint = "dlsym")]
            static internal extern nint dlsym(nint ptr, string symName);

            [DllImport(libname, EntryPoint = "dladdr")]
            static internal extern void dladdr(nint address, ref DlInfo info);

            static internal Func<string, int, nint> dlopen
            {
                get 
                {
                    if (s_dlOpenCallback is null)
                    {
                        try
                        {
                            // Calling dlopen_primary makes the runtime bind libname; if it cannot be
                            // loaded, DllNotFoundException selects the fallback.
                            dlopen_primary(string.Empty, 0);
                            // Binding dlerror now keeps the runtime's own dlopen/dlsym for it from
                            // clearing the first failure's message later.
                            dlerror();
                            // Reached only when both probe calls return; any other exception
                            // leaves the field null, so the probe runs again on the next access.
                            s_dlOpenCallback = dlopen_primary;
                        }
                        catch (DllNotFoundException)
                        {
                            // The fallback is chosen without a probe, so if it cannot load either,
                            // DllNotFoundException surfaces on the first real dlopen call.
                            s_dlOpenCallback = dlopen_fallback;
                        }
                    }

                    return s_dlOpenCallback;
                }                
            }
        }
    }
}
