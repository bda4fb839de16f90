/*
 * Shows the OS handle behind the semaphore's AvailableWaitHandle as hex through the IntPtr ToHex
 * extension, passing len on; the handle is created on first access.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Jalvara;

namespace System.Threading
{
    public static class SemaphoreExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string ToHex(this SemaphoreSlim semaphore, int len = 8)
            => semaphore.AvailableWaitHandle.SafeWaitHandle.DangerousGetHandle().ToHex(len);
    }
}
