/*
 * Pairs each ByteOrder with the matching BinaryPrimitives call, so a caller holding a ByteOrder
 * value can write or read signed and unsigned 16-, 32- and 64-bit integers without branching
 * itself. Every method tests only for LittleEndian, and any other value takes the big-endian path.
 * Each method touches only the first 2, 4 or 8 bytes of the span; a shorter span makes
 * BinaryPrimitives throw ArgumentOutOfRangeException. NetworkStreamReaderExtensions decodes each
 * freshly read array through these Read methods.
 */
using System.ComponentModel;

namespace System.Buffers.Binary
{
    /// <summary>
    /// EditorBrowsable(Never) only hides the class from IntelliSense listings; its methods stay
    /// public and callable.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class ByteOrderExtensions
    {
        /// <summary>
        /// Here the value comes before the destination span. For example, 0x1234 little-endian
        /// writes 0x34 then 0x12 to span[0] and span[1], while big-endian writes 0x12 then 0x34.
        /// </summary>
        public static void WriteUInt16(this ByteOrder byteOrder, UInt16 value, Span<byte> span)
        {
            if (byteOrder == ByteOrder.LittleEndian)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(span, value);
            }
            else
            {
                BinaryPrimitives.WriteUInt16BigEndian(span, value);
            }
        }
        /// <summary>
        /// For 0x01020304, little-endian gives bytes 04 03 02 01 and big-endian gives 01 02 03 04.
        /// Bytes after index 3 are left unchanged.
        /// </summary>
        public static void WriteUInt32(this ByteOrder byteOrder, UInt32 value, Span<byte> span)
        {
            if (byteOrder == ByteOrder.LittleEndian)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(span, value);
            }
            else
            {
                BinaryPrimitives.WriteUInt32BigEndian(span, value);
            }
        }
        public static void WriteUInt64(this ByteOrder byteOrder, UInt64 value, Span<byte> span)
        {
            if (byteOrder == ByteOrder.LittleEndian)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(span, value);
            }
            else
            {
                BinaryPrimitives.WriteUInt64BigEndian(span, value);
            }
        }

        /// <summary>
        /// Signed writes store the two's-complement bits, so -1 as an Int16 becomes FF FF in either
        /// order.
        /// </summary>
        public static void WriteInt16(this ByteOrder byteOrder, Int16 value, Span<byte> span)
        {
            if (byteOrder == ByteOrder.LittleEndian)
            {
                BinaryPrimitives.WriteInt16LittleEndian(span, value);
            }
            else
            {
                BinaryPrimitives.WriteInt16BigEndian(span, value);
            }
        }
        public static void WriteInt32(this ByteOrder byteOrder, Int32 value, Span<byte> span)
        {
            if (byteOrder == ByteOrder.LittleEndian)
            {
                BinaryPrimitives.WriteInt32LittleEndian(span, value);
            }
            else
            {
                BinaryPrimitives.WriteInt32BigEndian(span, value);
            }
        }
        public static void WriteInt64(this ByteOrder byteOrder, Int64 value, Span<byte> span)
        {
            if (byteOrder == ByteOrder.LittleEndian)
            {
                BinaryPrimitives.WriteInt64LittleEndian(span, value);
            }
            else
            {
                BinaryPrimitives.WriteInt64BigEndian(span, value);
            }
        }

        /// <summary>
        /// Reads take the order as the receiver and the span as the argument. Little-endian {0x34,
        /// 0x12} yields 0x1234 and big-endian yields 0x3412; any trailing bytes are ignored.
        /// </summary>
        public static UInt16 ReadUInt16(this ByteOrder byteOrder, ReadOnlySpan<byte> bts)
        {
            UInt16 n;

            if (byteOrder == ByteOrder.LittleEndian)
            {
                n = BinaryPrimitives.ReadUInt16LittleEndian(bts);
            }
            else
            {
                n = BinaryPrimitives.ReadUInt16BigEndian(bts);
            }
            return n;
        }

        public static UInt32 ReadUInt32(this ByteOrder byteOrder, ReadOnlySpan<byte> bts)
        {
            UInt32 n;

            if (byteOrder == ByteOrder.LittleEndian)
            {
                n = BinaryPrimitives.ReadUInt32LittleEndian(bts);
            }
            else
            {
                n = BinaryPrimitives.ReadUInt32BigEndian(bts);
            }
            return n;
        }
        public static UInt64 ReadUInt64(this ByteOrder byteOrder, ReadOnlySpan<byte> bts)
        {
            UInt64 n;

            if (byteOrder == ByteOrder.LittleEndian)
            {
                n = BinaryPrimitives.ReadUInt64LittleEndian(bts);
            }
            else
            {
                n = BinaryPrimitives.ReadUInt64BigEndian(bts);
            }
            return n;
        }

        public static Int16 ReadInt16(this ByteOrder byteOrder, ReadOnlySpan<byte> bts)
        {
            Int16 n;

            if (byteOrder == ByteOrder.LittleEndian)
            {
                n = BinaryPrimitives.ReadInt16LittleEndian(bts);
            }
            else
            {
                n = BinaryPrimitives.ReadInt16BigEndian(bts);
            }
            return n;
        }

        /// <summary>
        /// The sign comes from the most significant byte for the chosen order, so big-endian {0xFF,
        /// 0xFF, 0xFF, 0xFE} yields -2.
        /// </summary>
        public static Int32 ReadInt32(this ByteOrder byteOrder, ReadOnlySpan<byte> bts)
        {
            Int32 n;

            if (byteOrder == ByteOrder.LittleEndian)
            {
                n = BinaryPrimitives.ReadInt32LittleEndian(bts);
            }
            else
            {
                n = BinaryPrimitives.ReadInt32BigEndian(bts);
            }
            return n;
        }
        public static Int64 ReadInt64(this ByteOrder byteOrder, ReadOnlySpan<byte> bts)
        {
            Int64 n;

            if (byteOrder == ByteOrder.LittleEndian)
            {
                n = BinaryPrimitives.ReadInt64LittleEndian(bts);
            }
            else
            {
                n = BinaryPrimitives.ReadInt64BigEndian(bts);
            }
            return n;
        }
    }
}
