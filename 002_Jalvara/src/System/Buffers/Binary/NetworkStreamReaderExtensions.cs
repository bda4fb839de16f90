/*
 * Reads whole values from an INetworkStreamReader. The Int32 Read pulls exactly the requested
 * number of bytes, and the typed readers decode that array through the ByteOrder extensions, using
 * either an explicit order or the reader's own ByteOrder property. Seek and Skip move the position
 * through the reader's Seek.
 */
using System.ComponentModel;
using Jalvara;
using static   System.ArrayUtil;

namespace System.Buffers.Binary
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class NetworkStreamReaderExtensions
    {
        public static void Read(this INetworkStreamReader reader, Byte[] buffer) => reader.Read((Span<byte>)buffer);

        /// <summary>
        /// The checked cast throws OverflowException for counts above Int32.MaxValue instead of
        /// passing a negative length on.
        /// </summary>
        public static Byte[] Read(this INetworkStreamReader reader, UInt32 count) => reader.Read(checked((Int32)count));

        public static Byte[] Read(this INetworkStreamReader reader, Int32 count)
        {
            Guard.PositiveArgument(count, true, nameof(count));
            // A zero count returns an empty array without calling the reader at all.
            if (count == 0) return Empty<byte>();
            var array = new Byte[count];
            // A read may return fewer bytes than asked for, so reads repeat until the array is full.
            for (int offset = 0, read; offset < count; offset += read)
            {
                read = reader.Read(((Span<byte>)array).Slice(offset));
                // A zero-byte read is taken as end of stream. So a stream that ends partway
                // through a value throws EndOfStreamException, and the bytes already read are
                // dropped.
                if (read == 0) throw new IO.EndOfStreamException();
            }
            return array;
        }

        public static Byte ReadByte(this INetworkStreamReader reader) => reader.Read(1)[0];

        /// <summary>
        /// The 16 bytes go to Guid(byte[]) exactly as read, so the reader's ByteOrder plays no part
        /// and the first three fields are taken little-endian.
        /// </summary>
        public static Guid ReadGuid(this INetworkStreamReader reader)
        {
            var bytes = reader.Read(16);
            return new Guid(bytes);
        }

        /// <summary>
        /// Overloads without a ByteOrder use the reader's ByteOrder property as it stands at the
        /// moment of the call.
        /// </summary>
        public static Int16 ReadInt16(this INetworkStreamReader reader) => reader.ReadInt16(reader.ByteOrder);

        public static Int16 ReadInt16(this INetworkStreamReader reader, ByteOrder byteOrder)
        {
            var arr = reader.Read(2);
            return byteOrder.ReadInt16(arr);
        }

        public static Int32 ReadInt32(this INetworkStreamReader reader)
        {
            var arr = reader.Read(4);
            return reader.ByteOrder.ReadInt32(arr);
        }

        public static UInt16 ReadUInt16(this INetworkStreamReader reader) => reader.ReadUInt16(reader.ByteOrder);

        public static UInt16 ReadUInt16(this INetworkStreamReader reader, ByteOrder byteOrder)
        {
            var arr = reader.Read(2);
            return byteOrder.ReadUInt16(arr);
        }

        public static UInt32 ReadUInt32(this INetworkStreamReader reader, ByteOrder byteOrder)
        {
            var arr = reader.Read(4);
            return byteOrder.ReadUInt32(arr);
        }

        public static UInt32 ReadUInt32(this INetworkStreamReader reader)
        {
            var arr = reader.Read(4);
            return reader.ByteOrder.ReadUInt32(arr);
        }

        public static UInt64 ReadUInt64(this INetworkStreamReader reader) => reader.ReadUInt64(reader.ByteOrder);

        public static UInt64 ReadUInt64(this INetworkStreamReader reader, ByteOrder order)
        {
            var arr = reader.Read(8);
            return order.ReadUInt64(arr);
        }

        /// <summary>
        /// Seek counts from the start of the stream, not from the current position.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public static Int64 Seek(this INetworkStreamReader reader, Int64 count) => reader.Seek(count, IO.SeekOrigin.Begin);

        /// <summary>
        /// Returns the position before skipping, so Skip(4) at position 10 returns 10 and seeks 4
        /// bytes forward from the current position. A zero count makes no Seek call, and a negative
        /// count throws.
        /// </summary>
        public static Int64 Skip(this INetworkStreamOperation reader, Int32 count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count), count, null);
            var pos = reader.Position;
            if (count > 0)
                reader.Seek(count, IO.SeekOrigin.Current);
            return pos;
        }

        public static Int64 ReadInt64(this INetworkStreamReader reader) => reader.ReadInt64(reader.ByteOrder);

        public static Int64 ReadInt64(this INetworkStreamReader reader, ByteOrder byteOrder)
        {
            var data = reader.Read(8);
            return byteOrder.ReadInt64(data);
        }

        public static DateTimeOffset ReadFileTime(this INetworkStreamReader stream) => stream.ReadFileTime(stream.ByteOrder);

        public static DateTimeOffset ReadFileTime(this INetworkStreamReader stream, ByteOrder byteOrder)
        {
            // The 8 bytes are a Windows file time. DateTimeOffset.FromFileTime converts it to
            // local time and throws ArgumentOutOfRangeException for values outside its range.
            var fileTime = ReadInt64(stream, byteOrder);
            return DateTimeOffset.FromFileTime(fileTime);
        }
    }
}
