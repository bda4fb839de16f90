/*
 * Returns the shared cached empty array for T from Array.Empty, so calls allocate nothing.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace System
{
    public static class ArrayUtil
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [ DebuggerStepThrough ]
        public static T[] Empty<T>() => Array.Empty<T>();
    }
}
