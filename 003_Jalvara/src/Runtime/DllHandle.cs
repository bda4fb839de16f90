/*
 * Wraps a dlopen handle and resolves exported functions from it as delegates through
 * UnixRuntime.DlSym. Implicit conversions let it stand in for a plain nint in both directions;
 * converting zero throws ArgumentNullException, though default(DllHandle) still holds zero.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Jalvara.Runtime
{
    public struct DllHandle
    {
        internal nint Ptr;

        internal DllHandle(nint ptr)
        {
            if (ptr == IntPtr.Zero)
                throw new ArgumentNullException(nameof(ptr));
            Ptr = ptr;
        }

        public nint Handle => Ptr;

        /// <summary>
        /// Always overwrites the ref target, unlike UnsafeNativeMethods.GetMethod, which keeps a
        /// delegate that is already set.
        /// </summary>
        public void GetProcAddress<T>(string name, [NotNull] ref T @delegate)
            where T : Delegate
        {
            @delegate = GetProcAddress<T>(name);
        }

        public T GetProcAddress<T>(string name)
            where T : Delegate
        {
            return UnixRuntime.DlSym<T>(this, name);
        }

        public static implicit operator DllHandle(nint ptr)
        {
            return new DllHandle(ptr);
        }

        public static implicit operator nint(DllHandle ptr)
        {
            return ptr.Handle;
        }
    }
}
