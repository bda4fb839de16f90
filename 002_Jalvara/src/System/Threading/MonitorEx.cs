/*
 * Lets any object report whether the calling thread currently holds its Monitor lock, the same
 * lock that a lock statement takes.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace System.Threading
{
    public static class MonitorEx
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static bool IsEntered(this object sync) => Monitor.IsEntered(sync);
    }
}
