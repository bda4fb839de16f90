using System;

namespace Jalvara.IO
{
    /// <summary>
    /// Bounds-checked block copies with 64-bit offsets and counts, in the argument order of
    /// <see cref="Array.Copy(Array, long, Array, long, long)"/>.
    /// </summary>
    internal static class BufUtils
    {
        public static void Copy(byte[] src, long srcOffset, byte[] dst, long dstOffset, long count)
            => Array.Copy(src, srcOffset, dst, dstOffset, count);

        public static void Copy(ReadOnlyMemory<byte> src, long srcOffset, byte[] dst, long dstOffset, long count)
            => src.Span.Slice(checked((int)srcOffset), checked((int)count)).CopyTo(dst.AsSpan(checked((int)dstOffset)));
    }
}
