/*
 * Extension methods over byte arrays, spans and memory that read and write fixed-size integers and
 * Guids in a chosen ByteOrder, and that pad, join, compare, XOR, hex-format and stream bytes. Most
 * public overloads are thin adapters. They turn a byte[], Memory or ReadOnlyMemory into a span and
 * forward to one span-based worker, so the bounds and byte-order behavior lives in a few methods.
 * Any ByteOrder other than LittleEndian is handled as big-endian. Reads and writes go through
 * BinaryPrimitives on a slice, so a short buffer surfaces as an exception from Slice or
 * BinaryPrimitives rather than as a partial result.
 */
using System.Runtime.CompilerServices;
using Jalvara;
using static   System.Runtime.InteropServices.Marshal;

namespace System.Buffers.Binary
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Marshal.SizeOf gives 2, 4 and 8 for these primitives. The read workers slice exactly
        /// this many bytes from the start offset, so each read consumes one whole value and nothing
        /// more.
        /// </summary>
        private static readonly int UInt16Size = SizeOf(typeof(UInt16));
        private static readonly int UInt32Size = SizeOf(typeof(UInt32));
        private static readonly int UInt64Size = SizeOf(typeof(UInt64));
        /// <summary>
        /// On the big-endian path the Guid is built from an Int32 at offset 0, Int16s at offsets 4
        /// and 6, and the raw bytes 8 to 15, using this class's own span readers.
        /// </summary>
        public static Guid ReadGuid(this ReadOnlySpan<byte> s, ByteOrder endian)
        {
            // Only the first 16 bytes are used; fewer make Slice throw. In big-endian order the
            // first three fields are read big-endian; Guid(byte[]) reads them little-endian.
            if (endian != ByteOrder.LittleEndian)
                return new Guid(s.ReadInt32(endian, 0), s.ReadInt16(endian, 4), s.ReadInt16(endian, 6), s.Slice(8, 8).ToArray());
            return new Guid(s.Slice(0, 16).ToArray());
        }

        /// <summary>
        /// Reads index 0 only, so an empty span throws IndexOutOfRangeException from the indexer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        public static byte ReadByte(this ReadOnlySpan<byte> array)
        {
            return array[0];
        }
        public static Int16 ReadInt16(this byte[] data, ByteOrder order) => ReadInt16(data, order, 0);
        /// <summary>
        /// The byte[] overload takes the offset before the byte order, while the span worker takes
        /// it after, so this forwarder swaps them. For example, data.ReadInt16(3, order) reads
        /// bytes 3 and 4.
        /// </summary>
        public static Int16 ReadInt16(this byte[] data, int offset, ByteOrder order) => ReadInt16(data, order, offset);

        public static Int16 ReadInt16(this ReadOnlySpan<byte> array, ByteOrder byteOrder) => ReadInt16(array, byteOrder, 0);
        public static Int16 ReadInt16(this ReadOnlySpan<byte> array, ByteOrder byteOrder, int start)
        {
            // Little-endian {0x01, 0x02} at start 0 gives 0x0201, and any other order gives
            // 0x0102. Slice throws ArgumentOutOfRangeException when start + 2 passes the end.
            return byteOrder == ByteOrder.LittleEndian ? BinaryPrimitives.ReadInt16LittleEndian(array.Slice(start, UInt16Size)) : BinaryPrimitives.ReadInt16BigEndian(array.Slice(start, UInt16Size));
        }

        public static UInt16 ReadUInt16(this byte[] data, ByteOrder order) => ReadUInt16(data, order, 0);
        public static UInt16 ReadUInt16(this byte[] data, int offset, ByteOrder order) => ReadUInt16(data, order, offset);

        public static UInt16 ReadUInt16(this ReadOnlySpan<byte> array, ByteOrder byteOrder) => ReadUInt16(array, byteOrder, 0);

        public static UInt16 ReadUInt16(this ReadOnlySpan<byte> array, ByteOrder byteOrder, int start)
        {
            return byteOrder == ByteOrder.LittleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(array.Slice(start, UInt16Size)) : BinaryPrimitives.ReadUInt16BigEndian(array.Slice(start, UInt16Size));
        }

        public static Int64 ReadInt64(this byte[] array, ByteOrder byteOrder) => ReadInt64(array, byteOrder, 0);
        public static Int64 ReadInt64(this ReadOnlySpan<byte> array, ByteOrder byteOrder) => ReadInt64(array, byteOrder, 0);
        public static Int64 ReadInt64(this ReadOnlySpan<byte> array, ByteOrder byteOrder, int start)
        {
            return byteOrder == ByteOrder.LittleEndian ? BinaryPrimitives.ReadInt64LittleEndian(array.Slice(start, UInt64Size)) : BinaryPrimitives.ReadInt64BigEndian(array.Slice(start, UInt64Size));
        }

        public static UInt64 ReadUInt64(this byte[] array, ByteOrder byteOrder) => ReadUInt64(array, byteOrder, 0);
        public static UInt64 ReadUInt64(this ReadOnlySpan<byte> array, ByteOrder byteOrder) => ReadUInt64(array, byteOrder, 0);
        public static UInt64 ReadUInt64(this ReadOnlySpan<byte> array, ByteOrder byteOrder, int start)
        {
            return byteOrder == ByteOrder.LittleEndian ? BinaryPrimitives.ReadUInt64LittleEndian(array.Slice(start, UInt64Size)) : BinaryPrimitives.ReadUInt64BigEndian(array.Slice(start, UInt64Size));
        }

        public static Int32 ReadInt32(this byte[] array, ByteOrder byteOrder) => ReadInt32(array, byteOrder, 0);
        public static Int32 ReadInt32(this ReadOnlySpan<byte> array, ByteOrder byteOrder) => ReadInt32(array, byteOrder, 0);
        public static Int32 ReadInt32(this ReadOnlySpan<byte> array, ByteOrder byteOrder, int start)
        {
            return byteOrder == ByteOrder.LittleEndian ? BinaryPrimitives.ReadInt32LittleEndian(array.Slice(start, UInt32Size)) : BinaryPrimitives.ReadInt32BigEndian(array.Slice(start, UInt32Size));
        }

        public static UInt32 ReadUInt32(this byte[] array, ByteOrder byteOrder) => ReadUInt32(array, byteOrder, 0);

        /// <summary>
        /// The explicit cast is what selects the span worker. Without it, overload resolution would
        /// pick this byte[] overload itself as the exact match and call it again.
        /// </summary>
        public static UInt32 ReadUInt32(this byte[] array, ByteOrder byteOrder, int start) => ReadUInt32((ReadOnlySpan<byte>)array, byteOrder, start);

        public static UInt32 ReadUInt32(this ReadOnlySpan<byte> array, ByteOrder byteOrder) => ReadUInt32(array, byteOrder, 0);

        public static UInt32 ReadUInt32(this ReadOnlySpan<byte> array, ByteOrder byteOrder, int start)
        {
            return byteOrder == ByteOrder.LittleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(array.Slice(start, UInt32Size)) : BinaryPrimitives.ReadUInt32BigEndian(array.Slice(start, UInt32Size));
        }

        public static Guid ReadGuid(this byte[] data, int offset) => ReadGuid(data.AsSpan(), offset);

        public static Guid ReadGuid(this ReadOnlySpan<byte> data, int offset)
        {
            ReadOnlySpan<byte> span = data;

            // Input shorter than 16 bytes is rejected before any slicing, with an
            // ArgumentException that carries no message.
            if (data.Length < 16)
                throw new ArgumentException();

            // The offset is applied only when more than 16 bytes are given; with exactly 16 the
            // whole span is used whatever the offset is. For example, 20 bytes with offset 4 take
            // bytes 4 to 19, while offset 5 makes Slice throw. Guid(byte[]) then reads the first
            // three fields little-endian.
            if (data.Length > 16)
            {
                span = data.Slice(offset, 16);
            }


            return new Guid(span.ToArray());
        }

        public static byte[] PadTo(this byte[] span, Int32 count, byte val = 0) => PadTo(span.AsSpan(), count, val);

        /// <summary>
        /// Grows the input to count bytes by appending val. If the input is already that long or
        /// longer, it returns a plain copy and never truncates. For example, 3 bytes padded to 8
        /// gives size 5 and an 8-byte result, while 10 bytes padded to 8 gives size -2 and a
        /// 10-byte copy. The checked subtraction throws OverflowException if count minus the length
        /// leaves the Int32 range.
        /// </summary>
        public static byte[] PadTo(this ReadOnlySpan<byte> span, Int32 count, byte val = 0)
        {
            var size = checked(count - span.Length);
            if (size <= 0) return span.ToArray();
            return Pad(span, size, val);
        }

        /// <summary>
        /// These two overloads pass no val, so they always pad with zero.
        /// </summary>
        public static byte[] Pad(this byte[] memory, Int32 count) => Pad(memory.AsSpan(), count);

        public static byte[] Pad(this ReadOnlyMemory<byte> memory, Int32 count) => Pad(memory.Span, count);

        /// <summary>
        /// Returns a new array of memory.Length + count bytes, with the input at the front and
        /// count copies of val after it.
        /// </summary>
        public static byte[] Pad(this ReadOnlySpan<byte> memory, Int32 count, byte val = 0)
        {
            var res = new byte[checked(memory.Length + count)];
            memory.CopyTo(res);
            // A new array is already zero-filled, so the fill runs only for a nonzero pad byte.
            if (val != 0)
                res.AsSpan(memory.Length).Fill(val);
            return res;
        }

        /// <summary>
        /// Writes the value into bytes 0 to 3 of data and leaves any later bytes as they are.
        /// </summary>
        public static void WriteUInt32(this byte[] data, UInt32 value, ByteOrder order) => WriteUInt32(data.AsSpan(), 0, value, order);

        private static void WriteUInt32(Span<byte> data, int offset, UInt32 value, ByteOrder order)
        {
            // With offset 0 the whole span is passed on and BinaryPrimitives writes only its first
            // 4 bytes. A nonzero offset first slices exactly 4 bytes and throws when offset + 4
            // passes the end. On both paths, fewer than 4 available bytes raise
            // ArgumentOutOfRangeException.
            if (offset != 0)
                data = data.Slice(offset, 4);
            if (order == ByteOrder.LittleEndian)
                BinaryPrimitives.WriteUInt32LittleEndian(data, value);
            else
                BinaryPrimitives.WriteUInt32BigEndian(data, value);
        }

        /// <summary>
        /// The Write overloads are chosen by the static type of value, which decides whether 4 or 2
        /// bytes are written, always at offset 0.
        /// </summary>
        public static void Write(this byte[] data, UInt32 value, ByteOrder order) => WriteUInt32(data.AsSpan(), 0, value, order);

        public static void Write(this byte[] data, UInt16 value, ByteOrder order) => WriteUInt16(data.AsSpan(), 0, value, order);

        /// <summary>
        /// WriteInt16 takes the value before the offset, the reverse of WriteUInt16, so the
        /// arguments here follow that order.
        /// </summary>
        public static void Write(this byte[] data, Int16 value, ByteOrder order) => WriteInt16(data.AsSpan(), value, 0, order);

        public static void WriteInt16(this Span<byte> data, Int16 value, int offset, ByteOrder order)
        {
            if (offset != 0)
                data = data.Slice(offset, 2);
            if (order == ByteOrder.LittleEndian)
                BinaryPrimitives.WriteInt16LittleEndian(data, value);
            else
                BinaryPrimitives.WriteInt16BigEndian(data, value);
        }
        public static void WriteUInt16(this byte[] data, UInt16 value, ByteOrder order) => WriteUInt16(data.AsSpan(), 0, value, order);
        /// <summary>
        /// Writes data[offset] and data[offset + 1]. For example, big-endian 0x1234 at offset 2
        /// sets data[2] to 0x12 and data[3] to 0x34.
        /// </summary>
        public static void WriteUInt16(this byte[] data, Int32 offset, UInt16 value, ByteOrder order) => WriteUInt16(data.AsSpan(), offset, value, order);

        public static void WriteUInt16(this Span<byte> data, Int32 offset, UInt16 value, ByteOrder order)
        {
            if (offset != 0)
                data = data.Slice(offset, 2);
            if (order == ByteOrder.LittleEndian)
                BinaryPrimitives.WriteUInt16LittleEndian(data, value);
            else
                BinaryPrimitives.WriteUInt16BigEndian(data, value);
        }

        public static byte[] Concatenate(this ReadOnlyMemory<byte> a, ReadOnlyMemory<byte> b) => a.Span.Concatenate(b.Span);

        /// <summary>
        /// Allocates a.Length + b.Length bytes and copies a in by index. It then hands b to a
        /// CopyTo overload with a.Length as the start and b.Length as the count, so b follows a.
        /// The checked sum throws OverflowException if the total exceeds Int32.MaxValue.
        /// </summary>
        public static byte[] Concatenate(this ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
        {
            var res = new byte[checked(a.Length + b.Length)];
            for (int i = 0; i < a.Length; i++)
                res[i] = a[i];
            b.CopyTo(res, a.Length, b.Length);
            return res;
        }
        /// <summary>
        /// result may be longer than needed. Only its first a.Length + b.Length bytes are written
        /// and the rest keep their values; for example, a of 2, b of 3 and result of 8 fills
        /// indexes 0 to 4. A result that is too short throws InvalidOperationException before any
        /// write.
        /// </summary>
        public static void Concatenate(this ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, Span<byte> result)
        {
            if (result.Length < checked(a.Length + b.Length))
                throw new InvalidOperationException();
            for (int i = 0; i < a.Length; i++)
                result[i] = a[i];
            for (int i = 0; i < b.Length; i++)
                result[a.Length + i] = b[i];
        }
        public static void Concatenate(this byte[] a, System.ReadOnlyMemory<byte> b, Span<byte> result) => Concatenate(a, b.Span, result);
        public static byte[] Concatenate(this byte[] a, System.ReadOnlyMemory<byte> b) => Concatenate(a.AsSpan(), b.Span);
        public static byte[] Concatenate(this byte[] a, System.ReadOnlySpan<byte> b) => Concatenate(a.AsSpan(), b);
        public static byte[] Concatenate(this byte[] a, byte[] b) => Concatenate(a.AsSpan(), b);
        /// <summary>
        /// Yields the same bytes as Concatenate, but builds them through a MemoryStream using this
        /// class's byte-at-a-time CopyTo to Stream.
        /// </summary>
        public static byte[] Concat(this ReadOnlySpan<byte> span, ReadOnlySpan<byte> other) => span.Concat(other, 0, other.Length);

        /// <summary>
        /// span is copied whole, but only count bytes of other are appended, starting at offset.
        /// Slice throws ArgumentOutOfRangeException if that range passes the end of other.
        /// </summary>
        public static byte[] Concat(this ReadOnlySpan<byte> span, ReadOnlySpan<byte> other, Int32 offset, Int32 count)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                span.CopyTo(ms);
                other.Slice(offset, count).CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Every Stream overload below funnels into the ReadOnlySpan worker, which writes at the
        /// stream's current position.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        public static void CopyTo(this ReadOnlyMemory<byte> span, System.IO.Stream stream) => span.Span.CopyTo(stream, 0, span.Length);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        public static void CopyTo(this Memory<byte> span, System.IO.Stream stream) => span.Span.CopyTo(stream, 0, span.Length);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        public static void CopyTo(this Span<byte> span, System.IO.Stream stream) => CopyTo(span, stream, 0, span.Length);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        public static void CopyTo(this Span<byte> span, System.IO.Stream stream, Int32 offset, Int32 count) =>
            CopyTo((ReadOnlySpan<byte>)span, stream, offset, count);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        public static void CopyTo(this ReadOnlySpan<byte> span, System.IO.Stream stream) => CopyTo(span, stream,0, span.Length);

        /// <summary>
        /// offset and count index into the span, not the stream. Bytes go out one WriteByte call at
        /// a time, so an out-of-range index fails midway. With a 4-byte span, offset 2 and count 3,
        /// span[2] and span[3] are written before span[4] throws IndexOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        public static void CopyTo(this ReadOnlySpan<byte> span, System.IO.Stream stream, Int32 offset, Int32 count)
        {
            for (int i = 0; i < count; i++)
                stream.WriteByte(span[offset + i]);
        }

        public static String ToHex(this byte[] array, Boolean space = false) => ToHex(array.AsSpan(), space);
        public static String ToHex(this Span<byte> array, Boolean space = false) => ((ReadOnlySpan<byte>)array).ToHex(space);
        public static String ToHex(this ReadOnlyMemory<byte> array, Boolean space = false) => array.Span.ToHex(space);
        /// <summary>
        /// Each byte becomes two uppercase hex digits. With space set, a single blank separates
        /// bytes and none trails. The capacity is exact: {0x0A, 0xFF} gives count 4 plus 1
        /// separator, and "0A FF" is 5 characters.
        /// </summary>
        public static String ToHex(this ReadOnlySpan<byte> array, Boolean space = false)
        {
            var count = array.Length * 2;
            // The empty case must return early, because the last byte is appended outside the loop
            // and would otherwise be read at index -1.
            if (count == 0)
                return string.Empty;

            if (space)
                count += (array.Length - 1);

            var builder = new System.Text.StringBuilder(count);
            for (int i = 0; i < (array.Length - 1); i++)
            {
                builder.AppendFormat("{0:X2}", array[i]);
                if (space)
                    builder.Append(' ');
            }
            builder.AppendFormat("{0:X2}", array[(array.Length - 1)]);

            return builder.ToString();
        }

        public static Boolean BinaryEqual(this ReadOnlyMemory<byte> memory, ReadOnlySpan<byte> array) => memory.Span.BinaryEqual(array);
        
        /// <summary>
        /// Two empty memories compare equal, and the loop stops at the first byte that differs.
        /// </summary>
        public static Boolean BinaryEqual(this ReadOnlyMemory<byte> memory, ReadOnlyMemory<byte> array)
        {
            if (memory.Length != array.Length)
                return false;

            for (int i = 0; i < array.Length; i++)
            {
                if (memory.Span[i] != array.Span[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Enumerates array once and stops early, so it works for any IEnumerable, even one with no
        /// Count. Memory {1,2} against {1,2,3} fails inside the loop when i reaches 2. Against {1}
        /// it fails at the length check after the loop, since i ends at 1.
        /// </summary>
        public static Boolean SequenceEqualsSlow(this ReadOnlyMemory<byte> memory, System.Collections.Generic.IEnumerable<byte> array)
        {
            int i = 0;
            var span = memory.Span;

            foreach (var b in array)
            {
                if (i >= span.Length || span[i] != b)
                    return false;
                i = checked(i + 1);
            }
            if (i != memory.Length)
                return false;
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Boolean BinaryEqual(this Span<byte> bts, ReadOnlySpan<byte> bts2) => ((ReadOnlySpan<byte>)bts).BinaryEqual(bts2);

        public static Boolean BinaryEqual(this ReadOnlySpan<byte> bts, ReadOnlySpan<byte> bts2)
        {
            if (bts.Length != bts2.Length)
                return false;
            // Two empty spans compare equal, as in the memory-to-memory overload.
            if (bts.Length == 0 || bts2.Length == 0)
                return true;
            for (var i = 0; i < bts.Length; i++)
            {
                if (bts[i] != bts2[i])
                    return false;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        public static Boolean BinaryEqual(this byte[] bts, ReadOnlySpan<byte> bts2)
        {
            // Guard.NotNull runs on bts before its Length is read; bts2, being a span, goes
            // through no such call.
            Guard.NotNull(bts, nameof(bts));

            if (bts.Length != bts2.Length)
                return false;
            if (bts.Length == 0 || bts2.Length == 0)
                return true;
            for (var i = 0; i < bts.Length; i++)
            {
                if (bts[i] != bts2[i])
                    return false;
            }

            return true;
        }
        
        /// <summary>
        /// XORs other into span in place, over the shorter length only. A 4-byte span with a 2-byte
        /// other changes bytes 0 and 1, and any extra bytes of other are ignored.
        /// </summary>
        public static void Xor(this Span<byte> span, ReadOnlySpan<byte> other)
        {
            var len = Math.Min(span.Length, other.Length);
            for (var i = 0; i < len; i++)
                span[i] ^= other[i];
        }

        /// <summary>
        /// Copies the memory into a new array first, then writes it with a single Stream.Write
        /// call, unlike the CopyTo overloads, which write byte by byte.
        /// </summary>
        public static void WriteTo(this ReadOnlyMemory<byte> memory, System.IO.Stream stream)
        {
            var bytes = memory.ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
