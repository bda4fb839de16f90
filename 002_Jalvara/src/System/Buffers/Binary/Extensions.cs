/*
 * Converts integers to fixed-size little- or big-endian byte arrays and writes them through a
 * BinaryWriter. Narrowing conversions are checked, so out-of-range values throw instead of
 * wrapping. Each Write… helper builds its bytes with the matching Get… method, passes them to
 * BinaryWriter.Write, and returns the writer so calls can be chained. WriteSecurityBuffer uses the
 * 16- and 32-bit writers to emit an eight-byte header made of a length, the same length again, and
 * an offset.
 */
using Jalvara;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Buffers.Binary
{
    public static class Extensions
    {
        /// <summary>
        /// Writes only the header and never the bytes of bts: two identical 16-bit copies of
        /// bts.Length, then a 32-bit offset equal to the stream position just past that offset
        /// field. A length above 65535 throws OverflowException. Example: starting at position 10,
        /// the two lengths fill 10–13, position is captured as 14, and the offset written is 18.
        /// The out position points at the offset field, so a caller can seek back and overwrite it.
        /// </summary>
        public static BinaryWriter WriteSecurityBuffer(
            this BinaryWriter writer,
            byte[] bts,
            out long position)
        {
            WriteUInt16LittleEndian(writer, checked((ushort)bts.Length));
            WriteUInt16LittleEndian(writer, checked((ushort)bts.Length));
            // Marshal.SizeOf of UInt32 is 4, the width of the offset field being written.
            int offsetFieldSize = Marshal.SizeOf(typeof(System.UInt32));

            position = writer.BaseStream.Position;
            WriteUInt32LittleEndian(writer, checked(writer.BaseStream.Position + offsetFieldSize));

            return writer;
        }

        public static BinaryWriter WriteUInt32LittleEndian (
            this BinaryWriter writer,
            long val)
        {
            byte[] bts = GetUInt32LittleEndian(val);
            writer.Write(bts);
            return writer;
        }

        public static BinaryWriter WriteUInt32LittleEndian(
            this BinaryWriter writer,
            uint val)
        {
            byte[] bts = GetUInt32LittleEndian(val);
            writer.Write(bts);
            return writer;
        }

        public static BinaryWriter WriteUInt16LittleEndian(
            this BinaryWriter writer,
            long val)
            => WriteUInt16LittleEndian(writer, checked((UInt16)val));

        public static BinaryWriter WriteUInt16LittleEndian(
            this BinaryWriter writer,
            UInt16 val)
        {
            byte[] bts = GetUInt16LittleEndian(val);
            writer.Write(bts);
            return writer;
        }

        public static byte[] GetUInt32LittleEndian(
            this long val)
        {
            // Convert.ToUInt32 throws OverflowException for negative values or values above
            // uint.MaxValue rather than truncating them.
            UInt32 converted = Convert.ToUInt32(val);
            byte[] bytes = new byte[Marshal.SizeOf(typeof(UInt32))];
            BinaryPrimitives.WriteUInt32LittleEndian(new Span<byte>(bytes), converted);
            return bytes;
        }
        /// <summary>
        /// A negative input throws OverflowException in Convert.ToUInt64, so the result never
        /// carries a two's-complement pattern.
        /// </summary>
        public static byte[] GetUInt64LittleEndian(this Int64 val)
            => GetUInt64LittleEndian(Convert.ToUInt64(val));

        public static byte[] GetUInt64LittleEndian(this UInt64 val)
        {
            byte[] bytes = new byte[Marshal.SizeOf(typeof(UInt64))];
            BinaryPrimitives.WriteUInt64LittleEndian(new Span<byte>(bytes), val);
            return bytes;
        }

        public static byte[] GetUInt32LittleEndian(this UInt32 val)
        {
            byte[] bytes = new byte[Marshal.SizeOf(typeof(UInt32))];
            BinaryPrimitives.WriteUInt32LittleEndian(new Span<byte>(bytes), val);
            return bytes;
        }

        public static byte[] GetUInt16LittleEndian(this UInt16 val)
        {
            byte[] bytes = new byte[Marshal.SizeOf(typeof(UInt16))];
            BinaryPrimitives.WriteUInt16LittleEndian(new Span<byte>(bytes), val);
            return bytes;
        }

        public static byte[] GetInt32LittleEndian(this int val)
            => val.GetBytes(ByteOrder.LittleEndian);

        public static byte[] GetInt32BigEndian(this int val)
            => val.GetBytes(ByteOrder.BigEndian);

        /// <summary>
        /// The result is always four bytes, and any ByteOrder value other than the two handled ones
        /// throws ArgumentOutOfRangeException. Example: 1 yields 01 00 00 00 little-endian and 00
        /// 00 00 01 big-endian.
        /// </summary>
        public static byte[] GetBytes(this int val, ByteOrder byteOrder)
        {
            byte[] bytes = new byte[4];
            switch (byteOrder)
            {
                case ByteOrder.BigEndian:
                    BinaryPrimitives.WriteInt32BigEndian(new Span<byte>(bytes), val);
                    break;
                case ByteOrder.LittleEndian:
                    BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(bytes), val);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(byteOrder));
            }
            return bytes;
        }

    }

}
