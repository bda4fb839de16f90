/*
 * Extension methods over arrays, ArraySegment, Span and Memory for copying ranges, filling,
 * cutting segments, finding one segment's elements as a contiguous run inside another, comparing
 * tails, and testing buffers for all zeros. Segment helpers take offsets relative to the segment's
 * start and add the segment's Offset to reach the underlying array. Most overloads are thin
 * wrappers around one worker: the ToArray forms call the three-argument ToArray, EndsWith calls
 * its comparer form, and FindIn, IndexOf and BinarySearch call the comparer BinarySearch.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Jalvara;

namespace System;

[EditorBrowsable(EditorBrowsableState.Never)]
public static partial class Extensions
{
    /// <summary>
    /// Returns only the bytes TransformBlock reports as written, copied out of a scratch buffer
    /// as long as the input.
    /// </summary>
    public static byte[] TransformBlock(this System.Security.Cryptography.HashAlgorithm algorithm, byte[] data, int len = 16)
    {
        // HashAlgorithm.TransformBlock copies its input to the output buffer while absorbing it
        // into the running hash. The returned bytes therefore equal data, and the hash still needs
        // TransformFinalBlock before it can be read.
        var buffer = new byte[data.Length];
        var length = algorithm.TransformBlock(
            data, 0,
            data.Length, buffer,
            0);

        var final = new byte[length];
        Array.Copy(buffer, final, length);
        return final;
    }

    public static void CopyTo<T>(this T[] array, Memory<T> target, int dstIndex, int count)
    {

        // When the Memory wraps an array, the copy goes straight into that array at the segment's
        // Offset plus dstIndex, through the element-by-element CopyTo overload of this class. For
        // example, Offset 4 and dstIndex 3 start writing at index 7.
        if (MemoryMarshal.TryGetArray<T>(target, out ArraySegment<T> segment))
        {
            array.CopyTo(segment.Array!, checked(segment.Offset + dstIndex), count);
            return;
        }

        // Memory not backed by an array goes through a pooled buffer. Rent may return a longer
        // array, so only its first count slots are used. In both paths the source is read from
        // index 0.
        var rented = System.Buffers.ArrayPool<T>.Shared.Rent(count);
        try
        {
            Array.Copy(array, 0, rented, 0, count);
            rented.AsSpan(0, count).CopyTo(target.Span.Slice(dstIndex));
        }
        finally
        {
            // Returning in finally puts the pooled array back even when the copy throws, for
            // example when target has fewer than dstIndex + count slots.
            System.Buffers.ArrayPool<T>.Shared.Return(rented);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void CopyTo<T>(this T[] src, T[] target)
        => src.CopyTo(target, 0);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void Fill<T>(this Span<T> dest, T item)
    {
        for (int i = 0; i < dest.Length; i++)
            dest[i] = item;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void Fill<T>(this Memory<T> dest, T item)
        => dest.Span.Fill(item);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void Fill<T>(this T[] dest, T item)
        => dest.AsSpan().Fill(item);

    /// <summary>
    /// Calls the factory once per slot, so each element gets its own value, such as a fresh object.
    /// It returns the same array so the call can be chained.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static T[] Fill<T>(this T[] dest, Func<T> item)
    {
        for (int i = 0; i < dest.Length; i++)
            dest[i] = item();
        return dest;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static T[] ToArray<T>(this ArraySegment<T> segment, int count)
        => segment.ToArray(0, count);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static T[] ToArray<T>(this ArraySegment<T> segment)
        => segment.ToArray(0, segment.Count);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static T[] ToArray<T>(this ArraySegment<T> segment, int offsetInSegment, int count)
    {
        // A default segment with no array yields an empty array before the argument checks run. A
        // real segment with count 0 throws, including an empty segment passed through the
        // one-argument ToArray.
        if (segment.Array is null) return ArrayUtil.Empty<T>();
        if (!(count > 0)) throw new ArgumentOutOfRangeException(nameof(count));
        if (offsetInSegment < 0) throw new ArgumentOutOfRangeException(nameof(offsetInSegment));

        // The length is clipped to what remains after the offset: Count 10, offset 4 and count 8
        // give 6 elements, copied from Array[Offset + 4].
        var len = Math.Min(segment.Count - offsetInSegment, count);
        var array = new T[len];
        Array.Copy(segment.Array, checked(segment.Offset + offsetInSegment), array, 0, len);
        return array;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static ArraySegment<T> Segment<T>(this ArraySegment<T> segment, int offset)
    {
        // Takes everything after offset: Offset 5, Count 10 and offset 3 give a segment at Offset
        // 8 with Count 7 over the same array, so writes through it show in the parent.
        int count = checked(segment.Count - offset);
        return segment.Segment(offset, count);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static ArraySegment<T> Segment<T>(this ArraySegment<T> segment, int offset, int count)
    {
        if (segment.Array is null) throw new ArgumentOutOfRangeException(nameof(segment));
        if ((offset + count) > segment.Count)
            throw new ArgumentOutOfRangeException();
        return new ArraySegment<T>(segment.Array, segment.Offset + offset, count);
    }

    /// <summary>
    /// One past the last element, as an absolute array index: Offset 5 and Count 10 give 15.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static int End<T>(this ArraySegment<T> segment) => checked(segment.Offset + segment.Count);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static ArraySegment<T> AsSegment<T>(this T[] memory, int offset, int count)
        => new ArraySegment<T>(memory, offset, count);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static ArraySegment<T> AsSegment<T>(this T[] memory, int count)
        => new ArraySegment<T>(memory, 0, count);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static ArraySegment<T> AsSegment<T>(this T[] memory)
        => new ArraySegment<T>(memory, 0, memory.Length);

    /// <summary>
    /// The span is copied into a new array, so the segment never aliases the span's memory.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static ArraySegment<T> AsSegment<T>(this ReadOnlySpan<T> memory)
        => new ArraySegment<T>(memory.ToArray(), 0, memory.Length);

    /// <summary>
    /// The index is relative to the segment: Offset 4 and index 2 read Array[6]. A segment with no
    /// array throws NullReferenceException.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static T Get<T>(this ArraySegment<T> segment, int index)
        => (segment.Array ?? throw new NullReferenceException())[checked(segment.Offset + index)];

    /// <summary>
    /// The arguments are swapped: this looks for the receiver's elements inside array, not the
    /// other way round.
    /// </summary>
    public static int FindIn<T>(this ArraySegment<T> segment, ArraySegment<T> array)
        => array.BinarySearch(segment, Comparer<T>.Default);

    public static int FindIn<T>(this ArraySegment<T> segment, ArraySegment<T> array, IComparer<T> comparer)
        => array.BinarySearch(segment, comparer);

    public static int BinarySearch<T>(this ArraySegment<T> segment, ArraySegment<T> array)
        => segment.BinarySearch(array, Comparer<T>.Default);

    /// <summary>
    /// Scans segment linearly, not by halving, for the first position where all of array's elements
    /// appear in order. The result is relative to the segment's start: segment [1,2,3,2,3] and
    /// array [2,3] match at the second element, giving 1. No match gives -1.
    /// </summary>
    public static int BinarySearch<T>(this ArraySegment<T> segment, ArraySegment<T> array, IComparer<T> comparer)
    {
        Guard.NotNull(segment);
        Guard.NotNull(array);

        // A pattern longer than the segment, or an empty side, can never match, so either case
        // returns -1 before the arrays are touched.
        if (segment.Count < array.Count) return -1;
        if (array.Count == 0 || segment.Count == 0) return -1;

        Debug.Assert(array.Array is not null);
        Debug.Assert(segment.Array is not null);

        int len = array.Count;
        int max = checked(segment.Offset + segment.Count);

        // The bound i + len <= max keeps each candidate window inside the segment: Offset 2, Count
        // 5 and len 2 try i from 2 to 5.
        for (int i = segment.Offset; (i + len) <= max; i++)
        {
            bool mismatch = false;
            for (int j = 0; j < len; j++)
            {
                var left = segment.Array[i + j];
                var right = array.Array[array.Offset + j];

                var result = comparer.Compare(left, right);

                if (result != 0)
                {
                    mismatch = true;
                    break;
                }
            }

            if (!mismatch)
            {
                return i - segment.Offset;
            }
        }

        return -1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool EndsWith<T>(this ArraySegment<T> segment, T[] other)
        => segment.EndsWith(other.AsSegment(), Comparer<T>.Default);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool EndsWith<T>(this ArraySegment<T> segment, ArraySegment<T> other)
        => segment.EndsWith(other, Comparer<T>.Default);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool EndsWith<T>(this ArraySegment<T> segment, ArraySegment<T> other, IComparer<T> comparer)
    {
        // An empty receiver or an empty other counts as no match, so an empty suffix is never
        // reported as present.
        if (segment.Count == 0)
        {
            return false;
        }

        if (other.Count == 0 || other.Count > segment.Count) return false;

        Debug.Assert(segment.Array is not null);
        Debug.Assert(other.Array is not null);

        for (int i = 0; i < other.Count; i++)
        {
            // Lines up other with the last other.Count elements: Offset 2, Count 5 and other.Count
            // 2 compare Array[5] and Array[6] with other's two elements.
            var left = segment.Array[segment.Offset + segment.Count - other.Count + i];
            var right = other.Array[other.Offset + i];
            if (comparer.Compare(left, right) != 0)
                return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static int IndexOf<T>(this ArraySegment<T> segment, T[] array, IComparer<T> comparer)
        => segment.BinarySearch(new ArraySegment<T>(array), comparer);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static string GetString(this System.Text.Encoding encoding, ArraySegment<byte> segment)
    {
        // Returning early lets a default segment, whose Array is null, decode to an empty string.
        if (segment.Count == 0) return string.Empty;
        Debug.Assert(segment.Array is not null);
        return encoding.GetString(segment.Array, segment.Offset, segment.Count);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void CopyTo(this byte[] array, System.IO.Stream stream)
    {
        Guard.NotNull(stream);
        if (array.Length == 0) return;
        System.IO.StreamExtension.Write(stream, array);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void CopyTo(this ArraySegment<byte> segment, nint ptr)
    {
        Guard.NotNull(ptr);

        if (segment.Count == 0) return;
        Debug.Assert(segment.Array is not null);
        // Copies Count bytes starting at Array[Offset] to unmanaged memory at ptr. The caller must
        // make sure ptr points to at least Count writable bytes.
        System.Runtime.InteropServices.Marshal.Copy(segment.Array, segment.Offset, ptr, segment.Count);
    }

    /// <summary>
    /// Each IsZero overload returns true for empty input, because nothing is rejected by the loop
    /// or by Enumerable.All. The array forms go through LINQ, so a null array throws
    /// ArgumentNullException.
    /// </summary>
    public static bool IsZero(this ReadOnlySpan<byte> @this)
    {
        for (int i = 0; i < @this.Length; i++)
            if (@this[i] != 0) return false;
        return true;
    }

    public static bool IsZero(this Span<byte> @this)
    {
        for (int i = 0; i < @this.Length; i++)
            if (@this[i] != 0) return false;
        return true;
    }

    public static bool IsZero(this byte[] @this)
        => System.Linq.Enumerable.All(@this, x => x == 0);

    public static bool IsZero(this ReadOnlySpan<int> @this)
    {
        for (int i = 0; i < @this.Length; i++)
            if (@this[i] != 0) return false;
        return true;
    }

    public static bool IsZero(this Span<int> @this)
    {
        for (int i = 0; i < @this.Length; i++)
            if (@this[i] != 0) return false;
        return true;
    }

    public static bool IsZero(this int[] @this)
        => System.Linq.Enumerable.All(@this, x => x == 0);

    public static bool IsZero(this ReadOnlySpan<uint> @this)
    {
        for (int i = 0; i < @this.Length; i++)
            if (@this[i] != 0) return false;
        return true;
    }

    public static bool IsZero(this Span<uint> @this)
    {
        for (int i = 0; i < @this.Length; i++)
            if (@this[i] != 0) return false;
        return true;
    }

    public static bool IsZero(this uint[] @this)
        => System.Linq.Enumerable.All(@this, x => x == 0);
}
