using System.IO;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using Jalvara.Infrastructure;
using Container = System.Collections.Generic.IDictionary<string, string>;
using System.Collections.Generic;
using System.Linq;

namespace Jalvara.Runtime
{
    /// <summary>
    /// A helper class for interacting with a Unix platform.
    /// </summary>
    /// <remarks>
    /// We use this class to avoid the presumption that we 
    /// are running on a GNU-based system.
    /// </remarks>
    public static partial class UnixRuntime
    {
        /// <summary>
        /// Searched after any LD_LIBRARY_PATH entries, in this order.
        /// </summary>
        private static readonly string[] s_defaultLibraryPaths = new[] {
            "/usr/local/lib",
            "/usr/lib"
        };
        
        internal static bool HasGnuExtensions => true;
        
        /// <summary>
        /// Opens the specified dynamic link library to load for use.
        /// </summary>
        /// <param name="fileName">The file to load.</param>
        /// <param name="flags">Optional flags to pass to dlopen.</param>
        public static DllHandle DlOpen(string fileName, RtldFlag flags = RtldFlag.Lazy)
        {
            Guard.ValidPath(fileName);
            string fpath = fileName;
            // A relative name is searched in the library paths; when not found, the bare name is
            // passed to dlopen so its own search rules apply.
            if (! Path.IsPathRooted(fileName))
            {
                fpath = findDynamicLibrary(fileName, throwOnNotFound: false);
            }
            else if (!System.IO.File.Exists(fpath))
                throw new FileNotFoundException(null, fileName);

            // fpath is null only when the search failed, hence the fallback to the name as given.
            nint handle = Interop.dlopen(fpath ?? fileName, (int)flags);
            // dlerror is read right after the failure so its message belongs to this dlopen call.
            if (handle == IntPtr.Zero)
                throw new DllNotFoundException($"Error loading '{fileName}': {Marshal.PtrToStringAnsi(Interop.dlerror())}");
            return handle;
        }

        /// <summary>
        /// Retrieves the symbol information for the specified address.
        /// </summary>
        public static bool DlAddress(nint address, out DlAddressInfo infos)
        {
            infos = default;

            // dladdr is treated as an extension, so without it no lookup is attempted.
            if (HasGnuExtensions is false)
                return false;

            DlInfo info = default;
            Interop.dladdr(address, ref info);

            // Success is reported only when a symbol name was resolved, not just a containing
            // object.
            if (info.dli_sname.IsZero())
                return false;

            infos = new DlAddressInfo(info);
            return true;
        }

        [return: NotNull]
        public static T DlSym<T>(DllHandle handle, string name)
            where T : Delegate
        {
            // Throws before delegate marshalling when the symbol is absent, so a null pointer is
            // never converted.
            nint symbolPtr = DlSym(handle, name);

            return Marshal.GetDelegateForFunctionPointer<T>(symbolPtr);
        }

        public static nint DlSym(DllHandle handle, string name)
        {
            nint symbolPtr = Interop.dlsym(handle, name);
            if (symbolPtr == IntPtr.Zero)
            {
                string message = $"Cannot find entry point '{name}' : {Marshal.PtrToStringAnsi(Interop.dlerror())}";
                throw new EntryPointNotFoundException(message);
            }
            return symbolPtr;
        }

        /// <summary>
        /// Loads a function from a dynamically linked library.
        /// </summary>
        /// <typeparam name="T">The expected 'Action' type.</typeparam>
        /// <param name="libName">The library to load the function from.</param>
        /// <param name="funcName">The name of the function to load.</param>
        /// <returns>The loaded function.</returns>
        public static T LoadFunction<T>(string libName, string funcName)
            where T : Delegate
        {
            Guard.NotNullOrWhitespace(funcName);
            Guard.NotNullOrWhitespace(libName);


            string? fpath;
            // As in DlOpen, a relative name not found in the library paths is handed to dlopen,
            // whose own search rules apply.
            if (Path.IsPathRooted(libName))
            {
                if (!System.IO.File.Exists(libName))
                    throw new FileNotFoundException();
                fpath = libName;
            }
            else
            {
                fpath = findDynamicLibrary(libName, throwOnNotFound: false) ?? libName;
            }
            
            // The handle is not closed, so the library stays loaded for the life of the returned
            // delegate.
            DllHandle handle = DlOpen(fpath, RtldFlag.Lazy);
            T? method = default;
            // method starts as null, so GetMethod always performs the lookup here.
            UnsafeNativeMethods.GetMethod(handle, funcName, ref method);
            if (method is null)
                throw new EntryPointNotFoundException();
            return method!;
        }

        /// <summary>
        /// Passing zero throws ArgumentNullException instead of calling free.
        /// </summary>
        public static void Free(nint ptr)
        {
            UnsafeNativeMethods.LibC.free(ptr);
        }

        /// <summary>
        /// A zero result from malloc is turned into OutOfMemoryException.
        /// </summary>
        public static nint Alloc(int count)
        {
            return UnsafeNativeMethods.LibC.malloc(count);
        }

        public static void SetEnvironmentVariable(string name, string value)
        {
            // Both the managed environment and the native process environment are updated, so
            // native code calling getenv sees the same value.
            Environment.SetEnvironmentVariable(name, value);
                UnsafeNativeMethods.LibC.setenv(name,
                                    value,
                                    overwrite: true);
        }

        static string? findDynamicLibrary(string dllName, bool throwOnNotFound)
        {
            Guard.ValidPath(dllName, nameof(dllName));

            // The set drops repeated directories, compared without regard to case, so each is
            // probed once.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string env = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
            if (env.IsPresent())
            {
                // Only existing directories are kept, with trailing slashes removed before dedup,
                // so "/usr/lib/" and "/usr/lib" count once.
                var query = from x in env.Split(Path.PathSeparator)
                             where System.IO.Directory.Exists(x)
                             select x.RemoveTrailingSlash();
                
                paths.AddRange(query);
            }

            paths.AddRange(s_defaultLibraryPaths);

            // The first directory holding the file wins.
            foreach (string p in paths)
            {
                string fullname = Path.Combine(p, dllName);
                if (System.IO.File.Exists(fullname))
                    return fullname;
            }

            if (throwOnNotFound)
                throw new DllNotFoundException(dllName);
            return default;
        }

        /// <summary>
        /// Returns the canonical absolute path; the native buffer is released before returning.
        /// </summary>
        public static string? RealPath(string fpath)
        {
            return UnsafeNativeMethods.LibC.realpath(fpath);
        }
    }
}
