// Stand-in for the CxxDemangler package, which no package registry serves: a plain replacement
// that hands the work to libstdc++'s __cxa_demangle (GNU, c++filt-style output).
using System;
using System.Runtime.InteropServices;

namespace CxxDemangler {
    public static class CxxDemangler {
        [DllImport("libstdc++.so.6", EntryPoint = "__cxa_demangle")]
        private static extern IntPtr cxa_demangle(string mangledName, IntPtr outputBuffer, IntPtr length, out int status);

        [DllImport("libc", EntryPoint = "free")]
        private static extern void free(IntPtr ptr);

        /// <summary>
        /// Demangles an Itanium C++ ABI name. Names not starting with _Z, and names the native
        /// demangler rejects, come back unchanged; an @VERSION / @@VERSION suffix is kept.
        /// <paramref name="gccCompatibleDemangle"/> is accepted for the callers; the output is always GNU style.
        /// </summary>
        public static string Demangle(string input, bool gccCompatibleDemangle = true) {
            if (input is null || !input.StartsWith("_Z", StringComparison.Ordinal)) {
                return input!;
            }

            var at = input.IndexOf('@');
            var name = at < 0 ? input : input.Substring(0, at);
            var suffix = at < 0 ? string.Empty : input.Substring(at);
            try {
                var buffer = cxa_demangle(name, IntPtr.Zero, IntPtr.Zero, out var status);
                if (status != 0 || buffer == IntPtr.Zero) {
                    return input;
                }
                try {
                    return Marshal.PtrToStringAnsi(buffer) + suffix;
                } finally {
                    free(buffer);
                }
            } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
                return input;
            }
        }
    }
}
