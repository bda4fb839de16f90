/*
 * Reaches libc functions at run time instead of through static imports. The first use of each
 * function opens libc.so.6 through UnixRuntime.DlOpen, resolves the symbol with dlsym, and caches
 * the delegate in a static field for later calls. The timeval and fd_set structs build the
 * arguments for select. A select failure becomes an ErrnoException carrying the errno the runtime
 * saved after the call, while the malloc, free and realpath wrappers turn null results into
 * exceptions.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

using Jalvara.Runtime;
using static Jalvara.Infrastructure.UnsafeNativeMethods.LibC;
using System.Diagnostics.CodeAnalysis;

namespace Jalvara.Infrastructure
{
    /// <summary>
    /// Error from a failed libc call; the parameterless constructor takes its message from strerror
    /// of the current errno.
    /// </summary>
    [Serializable]
    internal class ErrnoException : Exception
    {
        /// <summary>
        /// Captured when the exception is constructed, so the exception must be created right after
        /// the failing call, before another call that saves errno overwrites it.
        /// </summary>
        public int Errno { get; } = UnsafeNativeMethods.LibC.Errno;

        public ErrnoException() : base(UnsafeNativeMethods.LibC.strerror())
        {
        }
 
        public ErrnoException(string message) : base(message)
        {
        }
 
        public ErrnoException(string message, Exception innerException) : base(message, innerException)
        {
        }
 
        protected ErrnoException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
        
    }

    internal static class UnsafeNativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct timeval
        {
            public long tv_sec;
            public long tv_usec;

            internal static timeval FromMilliseconds(int timeoutMs)
            {
                return new timeval { tv_sec = timeoutMs / 1000, tv_usec = (timeoutMs % 1000) * 1000 };
            }

            static public implicit operator timeval(long ms)
            {
                // Negative milliseconds are rejected here, so FDSocket.Select with a negative
                // timeout throws before select is called.
                if (ms < 0)
                    throw new ArgumentOutOfRangeException();

                // Same split as FromMilliseconds, e.g. 1250 ms gives tv_sec 1 and tv_usec 250000.
                return new timeval { tv_sec = ms / 1000, tv_usec = (ms % 1000) * 1000 };
            }

            static public implicit operator timeval(TimeSpan timeSpan)
            {
                // Keeps whole seconds only: a TimeSpan of 1.5 seconds becomes tv_sec 1 and tv_usec
                // 0.
                return new timeval { tv_sec = (int)timeSpan.TotalSeconds };
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct timeval32
        {
            public int tv_sec;
            public int tv_usec;
            public static implicit operator timeval32(TimeSpan timeSpan)
            {
                return new timeval32 { tv_sec = (int)timeSpan.TotalSeconds };
            }
        }

        //https://man7.org/linux/man-pages/man2/select.2.html
        // int select(int nfds, fd_set* readfds, fd_set* writefds,
        //     fd_set* exceptfds, struct timeval* timeout);

        [StructLayout(LayoutKind.Sequential)]
        private struct fd_set
        {
            /// <summary>
            /// Number of 64-bit words in the bitmap; FD_SET picks word fd / 64, so a descriptor at
            /// or past Size * 64 indexes beyond the array and throws IndexOutOfRangeException.
            /// </summary>
            private const int Size = 543;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = Size)]
            public long[] fds_bits;

            /// <summary>
            /// Builds count fd_sets, each with a freshly allocated fds_bits.
            /// </summary>
            internal static fd_set[] Build(int count)
            {
                var result = new fd_set[count];
                for (int i = 0; i < count; i++)
                {
                    result[i] = Build();
                }
                return result;
            }

            internal static fd_set Build()
            {
                return new fd_set { fds_bits = new long[Size] };
            }
        }

        private delegate int select32Fn(int nfd, int[]? readfds, int[]? writefds, int[]? exceptfds, ref timeval timeout);
        /// <summary>
        /// SetLastError makes the runtime save errno after each select call, which is what Errno
        /// and ErrnoException read.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        private delegate int selectFn(int nfd, fd_set[]? readfds, fd_set[]? writefds, fd_set[]? exceptfds, ref timeval timeout);
        private delegate int setenvFn(string name, string value, bool overwrite);
        private delegate int strerrorFn(int errno, StringBuilder buffer, int bufSize);

        private static selectFn? s_select64;
        private static select32Fn? s_select32;
        private static strerrorFn? s_strerror;
        private static setenvFn? s_setenv;

        private static mallocFn? s_mallocFn;
        private static freeFn? s_freeFn;

        private static realpathFn? s_realpath;

        /// <summary>
        /// Resolves name from the library only while the cached delegate is still null, so later
        /// calls cost one null check; a missing symbol throws EntryPointNotFoundException from
        /// UnixRuntime.DlSym.
        /// </summary>
        internal static void GetMethod<T>(this DllHandle handle,
                                                string name,
                                                [NotNull] ref T method)
                                                where T: Delegate
        {
            method ??= handle.GetProcAddress<T>(name);
        }

        private static readonly object sync = new object();

        internal static class LibC
        {

            static DllHandle s_handle;
            const int NFDBITS = 64;

            /// <summary>
            /// Not a rooted path, so DlOpen first looks for it in LD_LIBRARY_PATH and the default
            /// library directories, and otherwise lets dlopen search for it.
            /// </summary>
            internal static string Name => "libc.so.6";

            internal static DllHandle Dll
            {
                get 
                {
                    if (s_handle == IntPtr.Zero)
                    {
                        s_handle = Runtime.UnixRuntime.DlOpen(Name, RtldFlag.Lazy);
                    }
                    return s_handle;
                }
            }

            private class Names
            {
                internal const string select = nameof(select);
                /// <summary>
                /// The XSI variant of strerror_r, which matches strerrorFn's int result and
                /// caller-supplied buffer.
                /// </summary>
                internal const string strerror_r = "__xpg_strerror_r";
                internal const string setenv = nameof(setenv);
                internal const string malloc = nameof(malloc);
                internal const string free = nameof(free);
                internal const string realpath = nameof(realpath);
            }

            /// <summary>
            /// Sets the bit for descriptor x: fd 70 gives word 70 / 64 = 1 and mask 1 &lt;&lt; 6.
            /// </summary>
            static void FD_SET(long x, ref fd_set p)
            {
                var n = x / NFDBITS;
                var mask = 1L << (int)(x % NFDBITS);
                p.fds_bits[n] |= mask;
            }

            /// <summary>
            /// Waits until one of readFds is readable or the timeout passes and returns the count
            /// of ready descriptors, with 0 meaning the timeout passed; only the read set reaches
            /// select.
            /// </summary>
            internal static int select(int[] readFds, int[]? writeFds, int[]? exceptFds, timeval timeval)
            {
                int ret = 0;
                if (Environment.Is64BitProcess)
                {
                    // select takes one fd_set for all the read descriptors.
                    var fdRead = fd_set.Build(1);
                    // select needs one more than the highest descriptor: fds 3 and 7 give nfd 7
                    // and pass 8, and an empty array passes 1.
                    int nfd = 0;
                    for (int i = 0; i < readFds.Length; i++)
                    {
                        int fd = readFds[i];
                        nfd = Math.Max(fd, nfd);
                        FD_SET(fd, ref fdRead[0]);
                    }

                    GetMethod(Dll, LibC.Names.select, ref s_select64);
                    ret = s_select64!(nfd + 1, fdRead, null, null, ref timeval);
                }
                else
                {
                    // 32-bit processes bind the delegate but are not supported, so this path
                    // always throws.
                    GetMethod(Dll, LibC.Names.select, ref s_select32);
                    throw new PlatformNotSupportedException();
                }
                
                // -1 becomes an ErrnoException whose message comes from strerror of the errno
                // saved by SetLastError.
                if (ret == - 1)
                    throw new ErrnoException();
                return ret;
            }

            internal static int Errno
            {
                get 
                {
                    // errno as saved by the runtime right after the last call made with SetLastError.
                    return Marshal.GetLastWin32Error();
                }
            }

            internal static string strerror() => strerror(Errno);

            internal static string strerror(int errnum)
            {
                GetMethod(Dll, Names.strerror_r, ref s_strerror);
                var sb = new StringBuilder(512);
                // XSI strerror_r fills the buffer, whose capacity is passed.
                s_strerror(errnum, sb, sb.Capacity);
                return sb.ToString();
            }

            internal static void free(nint ptr)
            {
                if (ptr.IsZero())
                    throw new ArgumentNullException();
                GetMethod(Dll, Names.free, ref s_freeFn);
                s_freeFn(ptr);
            }

            internal static nint malloc(int count)
            {
                GetMethod(Dll, Names.malloc, ref s_mallocFn);
                var h = s_mallocFn(count);
                // A null result from malloc becomes OutOfMemoryException, including for a count of
                // 0 if libc returns null for it.
                if (h.IsZero())
                    throw new OutOfMemoryException();
                return h;
            }

            /// <summary>
            /// overwrite is marshaled as a 4-byte integer by default, so true reaches libc as
            /// nonzero and an existing variable is replaced.
            /// </summary>
            internal static void setenv(string name, string value, bool overwrite)
            {
                GetMethod(Dll, Names.setenv, ref s_setenv);
                // int setenv(const char* name, const char* value, int overwrite);
                s_setenv(name, value, overwrite);
            }

            internal static string? realpath(string fpath)
            {
                GetMethod(Dll, Names.realpath, ref s_realpath);
                nint namePtr = IntPtr.Zero;
                try
                {
                    // A zero resolved-path buffer makes realpath allocate the result with malloc,
                    // which is why the finally block hands it to free.
                    namePtr = s_realpath(fpath, IntPtr.Zero);
                    // A null result, such as for a path that does not exist, throws a plain
                    // Exception; namePtr stays zero, so nothing is freed.
                    ThrowStrError(namePtr.IsNonZero());

                    return Marshal.PtrToStringAnsi(namePtr);
                }
                finally
                {
                    if (namePtr.IsNonZero())
                        free(namePtr);
                }

            }

            private static void ThrowStrError([DoesNotReturnIf(false)] bool condition)
            {
                if (!condition)
                    throw new Exception();
            }
        }

        delegate nint realpathFn(string path, nint resolvedPath);

        delegate nint mallocFn(int count);

        delegate void freeFn(nint ptr);
    }
}
