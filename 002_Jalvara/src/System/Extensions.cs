/*
 * Assorted extensions: typed service lookup, running an ICryptoTransform over a span, in-place
 * rotation of arrays and spans, element copies and prepends into new arrays, slicing with a
 * negative start that counts from the end, a Contains that takes a StringComparison, raising an
 * EventHandler and restarting a timer. The Rotate overloads call the Span version, which picks
 * LRotate or RRotate. The Copy, CopyTo and Prepend overloads call ReadOnlySpan workers that copy
 * element by element.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
namespace System;

public static partial class Extensions
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static T GetService<T>(this IServiceProvider sp, bool required = false) where T : class
    {
        // When required is false, a missing service comes back as null despite the non-nullable
        // return type; when required is true it throws ServiceNotFoundException.
        var value = (T?)sp.GetService(typeof(T));
        if (required && value is null)
            throw new ServiceNotFoundException();
        return value!;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static byte[] TransformBlock(this ICryptoTransform transform, ReadOnlyMemory<byte> data)
        => transform.TransformBlock(data.Span);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static byte[] TransformBlock(this ICryptoTransform transform, ReadOnlySpan<byte> data)
    {
        // The output is sized to the input, then cut to the byte count TransformBlock reports
        // (a decryptor that holds back its last block writes fewer).
        var final = new byte[data.Length];
        // ICryptoTransform only takes arrays, so the span is first copied into a temporary array.
        var written = transform.TransformBlock(data.ToArray(), 0, data.Length, final, 0);
        Array.Resize(ref final, written);
        return final;

    }

    public static void Rotate<T>(this T[] buffer, RotateDirection direction, int count)
        => buffer.AsSpan().Rotate(direction, count);

    public static void Rotate<T>(this Memory<T> buffer, RotateDirection direction, int count)
        => buffer.Span.Rotate(direction, count);

    public static void Rotate<T>(this Span<T> buffer, RotateDirection direction, int count)
    {
        // A rotation by 0 or by the full length leaves the order unchanged, so both return early.
        // Negative counts and counts past the length throw. Example: Left 2 on [1,2,3,4,5] gives
        // [3,4,5,1,2], and Right 2 gives [4,5,1,2,3].
        if (count == 0 || count == buffer.Length) return;
        if (count < 0)
            throw new NotImplementedException();
        if (count > buffer.Length) throw new ArgumentOutOfRangeException();
        switch (direction)
        {
            case RotateDirection.Right:
                RRotate(buffer, count);
                break;

            case RotateDirection.Left:
                LRotate(buffer, count);
                break;

            default:
                throw new InvalidOperationException();
        }
    }

    private static void LRotate<T>(this Span<T> span, int count)
    {
        // Saves the first count elements and moves the rest forward in ascending order, so each
        // source is read before it is overwritten. The saved elements are then written at the
        // tail.
        var rotated = new T[count];
        span.Slice(0, count).CopyTo(rotated);
        var len = span.Length;

        for (int j = count; j < len; j++)
        {
            span[j - count] = span[j]; // shift-left
        }

        rotated.CopyTo(span.Slice(len - count));
    }

    private static void RRotate<T>(this Span<T> span, int count)
    {
        var rotated = new T[count];
        var len = span.Length;
        span.Slice(len - count).CopyTo(rotated);

        // The shift runs from the end downward for the same reason: going upward would overwrite
        // elements before they are moved.
        for (int j = (len - 1 - count); j >= 0; j--)
        {
            span[j + count] = span[j]; // shift-right
        }

        rotated.CopyTo(span);
    }

    public static Memory<T> Copy<T>(this ReadOnlyMemory<T> span)
    {
        // The result wraps a new array, so later writes to it do not reach the source.
        var data = new T[span.Length];
        span.CopyTo(data);
        return data;
    }

    public static T[] Copy<T>(this ReadOnlySpan<T> span, int start)
    {
        var length = span.Length - start;
        return span.Copy(start, length);
    }

    public static void CopyTo<T>(this T[] span, T[] dst, int dstIndex, int count)
        => new ReadOnlySpan<T>(span).CopyTo(dst, dstIndex, count);

    public static void CopyTo<T>(this Span<T> span, T[] dst, int dstIndex, int count)
        => ((ReadOnlySpan<T>)span).CopyTo(dst, dstIndex, count);

    public static void CopyTo<T>(this ReadOnlySpan<T> span, T[] dst, int dstIndex, int count)
    {
        // Copies the first count elements of span into dst starting at dstIndex. An out-of-range
        // index throws partway through, leaving the elements already written in place.
        for (int i = 0; i < count; i++)
            dst[dstIndex + i] = span[i];
    }

    public static T[] Copy<T>(this T[] span)
        => new ReadOnlySpan<T>(span).Copy(0, span.Length);

    public static T[] Copy<T>(this T[] span, int start, int count)
        => new ReadOnlySpan<T>(span).Copy(start, count);

    public static T[] Copy<T>(this ReadOnlySpan<T> span, int start, int count)
    {
        var data = new T[count];
        for (int i = 0; i < count; i++)
            data[i] = span[start + i];
        return data;
    }


    public static T[] Prepend<T>(this T[] span, int count)
        => new ReadOnlySpan<T>(span).Prepend(count, default!);

    public static T[] Prepend<T>(this T[] span, int count, T val)
        => new ReadOnlySpan<T>(span).Prepend(count, val);

    public static T[] Prepend<T>(this ReadOnlySpan<T> span, int count, T val)
    {
        // The original elements move right by count and the first count slots are filled with val:
        // [7,8] with count 2 and val 0 gives [0,0,7,8]. The two-argument array form fills with
        // default.
        T[] result = new T[span.Length + count];
        span.CopyTo(result, count, span.Length);
        for (int i = 0; i < count; i++)
            result[i] = val;
        return result;
    }

    public static ArraySegment<T> AsSegment<T>(this ReadOnlyMemory<T> memory, int offset, int count)
        => new ArraySegment<T>(memory.ToArray(), offset, count);

    public static ArraySegment<T> AsSegment<T>(this ReadOnlyMemory<T> memory)
        => memory.AsSegment(0, memory.Length);

    public static ReadOnlyMemory<T> SliceEx<T>(this T[] memory, int start)
    {
        // A negative start counts from the end and returns the last -start elements: length 10
        // with start -3 gives Slice(7, 3). A non-negative start behaves like Slice(start).
        if (start < 0)
        {
            int val = Math.Abs(start);
            int pos = memory.Length - val;
            return memory.AsMemory().Slice(pos, val);
        }
        else
        {
            return memory.AsMemory().Slice(start);
        }
    }

    public static ReadOnlyMemory<T> SliceEx<T>(this ReadOnlyMemory<T> memory, int start)
    {
        if (start < 0)
        {
            int val = Math.Abs(start);
            int pos = memory.Length - val;
            return memory.Slice(pos, val);
        }
        else
        {
            return memory.Slice(start);
        }
    }

    public static Memory<T> SliceEx<T>(this Memory<T> memory, int start)
    {
        if (start < 0)
        {
            int val = Math.Abs(start);
            int pos = memory.Length - val;
            return memory.Slice(pos, val);
        }
        else
        {
            return memory.Slice(start);
        }
    }

    public static Span<T> SliceEx<T>(this Span<T> memory, int start)
    {
        if (start < 0)
        {
            int val = Math.Abs(start);
            int pos = memory.Length - val;
            return memory.Slice(pos, val);
        }
        else
        {
            return memory.Slice(start);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void CopyTo<T>(this Memory<T> memory, Span<T> span)
        => memory.Span.CopyTo(span);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void CopyTo<T>(this ReadOnlyMemory<T> memory, Span<T> span)
        => memory.Span.CopyTo(span);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool All<T>(this Span<T> span, Func<T, bool> predicate)
    {
        // An empty span returns true, since no element fails the predicate.
        for (int i = 0; i < span.Length; i++)
        {
            if (!predicate(span[i])) return false;
        }

        return true;
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool Contains(this string str, string pattern, StringComparison comparison)
    {
        // For the three IgnoreCase values both strings are lowered first; the search then uses
        // the given comparison.
        if (comparison is StringComparison.OrdinalIgnoreCase
            or StringComparison.InvariantCultureIgnoreCase
            or StringComparison.CurrentCultureIgnoreCase)
        {
            str = str.ToLower();
            pattern = pattern.ToLower();
        }

        // An empty pattern always counts as contained, because IndexOf returns 0 for it.
        return str.IndexOf(pattern, comparison) >= 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void Invoke(this EventHandler? handler, object? sender)
    {
        // A null handler, meaning no subscribers, is skipped; subscribers receive EventArgs.Empty.
        if (handler is null) return;
        handler(sender, EventArgs.Empty);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void Restart(this System.Timers.Timer timer)
    {
        // Stopping before starting makes the timer count a full Interval again from now.
        timer.Stop();
        timer.Start();
    }
}
