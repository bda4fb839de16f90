/*
 * Tests for the byte-order-aware read and write helpers, the stream reader interface, byte-buffer
 * utilities, and the number and flag helpers. A private Reader adapts a MemoryStream to
 * INetworkStreamReader, so the interface's typed reads run over fixed byte arrays. Each expected
 * value comes from bytes laid out by hand in the test.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using Xunit;

namespace Jalvara.Tests;

public class BinaryTests
{
    /// <summary>
    /// Forwards every member to the wrapped stream and reports the order fixed at construction.
    /// With BigEndian, ReadUInt16 over 00 01 gives 1, not 256.
    /// </summary>
    private sealed class Reader(Stream stream, ByteOrder order) : INetworkStreamReader
    {
        public Stream BaseStream => stream;
        public ByteOrder ByteOrder => order;
        public long Position => stream.Position;
        public long Length => stream.Length;
        public bool CanSeek => stream.CanSeek;
        public long Seek(long position, SeekOrigin origin) => stream.Seek(position, origin);
        public int Read(Span<byte> span) => stream.Read(span);
    }

    [Fact]
    public void ByteOrder_ReadsAndWritesBothOrders()
    {
        var bytes = new byte[] { 1, 2, 3, 4 };
        // The same four bytes give 0x01020304 big-endian and the reversed 0x04030201
        // little-endian.
        Assert.Equal(0x01020304u, bytes.ReadUInt32(ByteOrder.BigEndian));
        Assert.Equal(0x04030201u, bytes.ReadUInt32(ByteOrder.LittleEndian));
        // Reads from offset 2, so only bytes 03 04 are used.
        Assert.Equal((short)0x0304, bytes.ReadInt16(2, ByteOrder.BigEndian));
        ReadOnlySpan<byte> guid = Enumerable.Range(0, 16).Select(i => (byte)(i * 0x11)).ToArray();
        // The bytes are 00, 11, 22 … FF. Read big-endian, they appear in the GUID text in order,
        // unlike new Guid(byte[]), which reverses the first three fields.
        Assert.Equal(new Guid("00112233-4455-6677-8899-aabbccddeeff"), guid.ReadGuid(ByteOrder.BigEndian));

        var buffer = new byte[4];
        ByteOrder.BigEndian.WriteUInt32(0x01020304, buffer);
        Assert.Equal(bytes, buffer);
        // Only the first two bytes change: 0x0102 little-endian is 02 01, and the 03 04 from the
        // earlier write stay.
        buffer.Write((ushort)0x0102, ByteOrder.LittleEndian);
        Assert.Equal(new byte[] { 2, 1, 3, 4 }, buffer);
        Assert.Equal(new byte[] { 0, 0, 0, 1 }, 1.GetBytes(ByteOrder.BigEndian));

        using var ms = new MemoryStream();
        var writer = new BinaryWriter(ms);
        writer.Write(new byte[10]);
        // Writes an 8-byte header after the 10 padding bytes: length 3 and capacity 3 as
        // little-endian ushorts, then offset 18, the end of the header. The out position 14 (10 +
        // 2 + 2) is where the offset field sits. The stream ends after the header.
        writer.WriteSecurityBuffer(new byte[3], out var position);
        Assert.Equal(14, position);
        Assert.Equal(new byte[] { 3, 0, 3, 0, 18, 0, 0, 0 }, ms.ToArray()[10..]);
    }

    [Fact]
    public void NetworkStreamReader_ReadsTypedValuesAndSkips()
    {
        // Layout: 00 01 is a ushort 1, then 00 00 00 02 is an int 2, then two skipped 9s. The last
        // 8 bytes, read little-endian, are 0x989680 = 10,000,000 ticks of 100 ns, which is one
        // second after 1601-01-01.
        var data = new byte[] { 0, 1, 0, 0, 0, 2, 9, 9, 0x80, 0x96, 0x98, 0, 0, 0, 0, 0 };
        var reader = new Reader(new MemoryStream(data), ByteOrder.BigEndian);

        Assert.Equal((ushort)1, reader.ReadUInt16());
        Assert.Equal(2, reader.ReadInt32());
        // Skip returns 6, the position after the 2 + 4 bytes already read and before the two
        // skipped ones.
        Assert.Equal(6, reader.Skip(2));
        Assert.Equal(new DateTime(1601, 1, 1, 0, 0, 1, DateTimeKind.Utc), reader.ReadFileTime(ByteOrder.LittleEndian).UtcDateTime);
        Assert.Empty(reader.Read(0));
        // A stream that ends two bytes into a four-byte value throws instead of padding with zeros.
        Assert.Throws<EndOfStreamException>(() => new Reader(new MemoryStream(new byte[] { 0, 1 }), ByteOrder.BigEndian).ReadInt32());
    }

    [Fact]
    public void ByteBuffers_HexEqualityXorPadAndConcatenate()
    {
        // Passing true puts a space between bytes. Hex digits are upper case.
        Assert.Equal("0A FF", new byte[] { 0x0A, 0xFF }.ToHex(true));
        Assert.Equal("", new byte[0].ToHex());
        Assert.True(new byte[] { 1, 2 }.BinaryEqual(new byte[] { 1, 2 }));
        Assert.False(new byte[] { 1, 2 }.BinaryEqual(new byte[] { 1, 3 }));
        Assert.True(ReadOnlySpan<byte>.Empty.BinaryEqual(ReadOnlySpan<byte>.Empty));
        Assert.True(new byte[0].BinaryEqual(ReadOnlySpan<byte>.Empty));

        var span = new byte[] { 0xFF, 0x0F, 7 };
        // The operand is shorter than the target, so only the first two bytes change: FF^0F = F0,
        // 0F^0F = 00, and 7 stays.
        span.AsSpan().Xor(new byte[] { 0x0F, 0x0F });
        Assert.Equal(new byte[] { 0xF0, 0, 7 }, span);

        // PadTo fills up to a total length, by default with zeros. Pad(1), below, appends one zero
        // byte.
        Assert.Equal(new byte[] { 1, 2, 0, 0 }, new byte[] { 1, 2 }.PadTo(4));
        Assert.Equal(new byte[] { 1, 2, 0xFF, 0xFF }, new byte[] { 1, 2 }.PadTo(4, 0xFF));
        Assert.Equal(new byte[] { 1, 0 }, new byte[] { 1 }.Pad(1));
        Assert.Equal(new byte[] { 1, 2, 3 }, new byte[] { 1 }.Concatenate(new byte[] { 2, 3 }));

        using var ms = new MemoryStream();
        new byte[] { 5, 6 }.CopyTo(ms);
        Assert.Equal(new byte[] { 5, 6 }, ms.ToArray());
    }

    /// <summary>
    /// A sits at bit 40, beyond 32 bits, so RemoveFlag is checked on a 64-bit enum and on an 8-bit
    /// one.
    /// </summary>
    [Flags]
    private enum LongFlags : long { A = 1L << 40, B = 1 }

    [Flags]
    private enum ByteFlags : byte { A = 1, B = 2 }

    [Fact]
    public void NumbersAndFlags()
    {
        Assert.Equal(120, MathEx.Factorial(5));
        Assert.Throws<OverflowException>(() => MathEx.Factorial(21));
        // 10 needs 6 more bytes to reach the next multiple of 8, which is 16. An exact multiple
        // needs 0.
        Assert.Equal(6, Utils.GetRemaining(10, 8));
        Assert.Equal(0, Utils.GetRemaining(16, 8));

        Assert.Equal(LongFlags.A, (LongFlags.A | LongFlags.B).RemoveFlag(LongFlags.B));
        Assert.Equal(ByteFlags.A, (ByteFlags.A | ByteFlags.B).RemoveFlag(ByteFlags.B));
        Assert.True(6.HasFlag(2));
        Assert.True(new byte[] { 0, 0 }.IsZero());
        // An int is written as 0x plus eight upper-case hex digits.
        Assert.Equal("0x000000FF", 255.ToHex());
    }
}
