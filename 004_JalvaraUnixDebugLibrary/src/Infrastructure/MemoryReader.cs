/*
 * Forward-only little-endian cursor over a byte buffer for parsing DWARF data. Every read slices
 * Buffer past the bytes it consumed and adds their count to Offset, so Offset is the number of
 * bytes read since construction and Buffer is what remains. Being a struct, a copy advances on its
 * own; callers pass it by ref to share progress, or copy it back to keep it. IntSize picks 4- or
 * 8-byte reads for offset-sized fields and is set by ReadUnitLength from the unit's length prefix.
 * Reads past the end throw from the span indexer or Slice.
 */
#nullable enable

using Jalvara.Unix.DebugLibrary.Utils;
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Jalvara.Unix.DebugLibrary.Infrastructure;

[DebuggerDisplay(@"Length = {Buffer.Length.ToString(""D""),nq}, Offset = {Offset.ToString(""D""),nq}")]
[DebuggerTypeProxy(typeof(MemoryReaderDebugView))]
internal struct MemoryReader
{
    public ReadOnlyMemory<byte> Buffer;
    public ulong Offset;
    public DwarfIntSize IntSize;

    /// <summary>
    /// True while bytes remain; Offset plays no part.
    /// </summary>
    public bool CanRead => Buffer.Length > 0;

    public MemoryReader(ReadOnlyMemory<byte> buffer, DwarfIntSize intSize = DwarfIntSize.Bit32)
    {
        Offset = 0;
        Buffer = buffer;
        IntSize = intSize;
    }

    private void toEnum<T, TVal>(ref T value, TVal val)
        where T : unmanaged, Enum
        where TVal : unmanaged
    {
        DwarfUtils.UnsafeCast(ref value, val);
    }

    public bool ReadBool()
    {
        return ReadByte() != 0;
    }

    public int ReadSByte()
    {
        // Sign-extended: the byte 0xFF gives -1.
        sbyte value = (sbyte)Buffer.Span[0];
        Advance(1);
        return value;
    }

    public byte ReadByte()
    {
        byte value = Buffer.Span[0];
        Advance(1);
        return value;
    }

    public void Read<T>(ref T val)
        where T : unmanaged, Enum
    {
        val = Read<T>();
    }

    public T Read<T>()
        where T : unmanaged, Enum
    {
        // The number of bytes read follows the enum's underlying type: a byte-backed enum takes 1,
        // an int-backed one 4.
        var type = Enum.GetUnderlyingType(typeof(T));
        Integral value = DwarfUtils.ReadIntegral(Buffer.Slice(0, Marshal.SizeOf(type)));

        Advance(value.Size);

        return value.ToEnum<T>();
    }

    public T ReadUInt16<T>()
        where T : unmanaged, Enum
    {
        var val = ReadUInt16();
        T value = default;
        toEnum(ref value, val);
        return value;
    }

    public uint ReadUInt16()
    {
        ushort value = BinaryPrimitives.ReadUInt16LittleEndian(Buffer.Span);
        Advance(2);
        return value;
    }

    public ulong ReadUInt64()
    {
        ulong value = BinaryPrimitives.ReadUInt64LittleEndian(Buffer.Span);
        Advance(8);
        return value;
    }

    public uint ReadUInt32()
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(Buffer.Span);
        Advance(4);
        return value;
    }

    public void Advance(int offset)
    {
        // Both move together, so Offset always equals the bytes sliced off Buffer.
        Offset += (ulong)offset;
        Buffer = Buffer.Slice(offset);
    }

    internal ulong ReadInt() =>
        ReadInt(IntSize);

    internal ulong ReadInt(DwarfIntSize intSize)
    {
        // Any size other than 32 or 64 bits throws.
        return intSize switch
        {
            DwarfIntSize.Bit64 => ReadUInt64(),
            DwarfIntSize.Bit32 => ReadUInt32(),
            _ => throw new UnreachableException()
        };
    }

    internal void ReadULEB128<T>(ref T value)
        where T : unmanaged, Enum
    {
        var val = ReadULEB128();
        toEnum(ref value, val);
    }

    internal long ReadLEB128()
    {
        var value = LEB128.ReadLEB128(Buffer.Span, out int read);
        Advance(read);
        return value;
    }

    internal ulong ReadULEB128()
    {
        var value = LEB128.ReadULEB128(Buffer.Span, out int read);
        Advance(read);
        return value;
    }

    internal ReadOnlyMemory<byte> ReadData(int len)
    {
        // A zero length returns Empty without advancing.
        if (len == 0) return ReadOnlyMemory<byte>.Empty;

        var value = Buffer.Slice(0, len);
        Advance(len);
        return value;
    }

    internal string ReadString(bool allowEmpty = false)
    {
        // A string starting with its NUL is empty; it is accepted and its terminator skipped only
        // when allowEmpty is set, otherwise InvalidDataException is thrown.
        if (Buffer.Span[0] == 0)
        {
            if (allowEmpty)
            {
                Advance(1);
                return string.Empty;
            }
            throw new InvalidDataException();
        }

        var value = DwarfUtils.ReadString(Buffer.Span, out int read);
        Advance(read);
        return value;
    }

    internal ReadOnlyMemory<byte> ReadBlock(DwarfAttributeForm form)
    {
        // The form sets the prefix width: Block2 with bytes 03 00 gives length 3, and then 3 data
        // bytes are taken.
        var len = form switch
        {
            DwarfAttributeForm.Block1 => (int)ReadByte(),
            DwarfAttributeForm.Block2 => (int)ReadUInt16(),
            DwarfAttributeForm.Block4 => (int)ReadUInt32(),
            DwarfAttributeForm.Block => (int)ReadULEB128(),
            _ => throw new UnreachableException(),
        };

        return ReadData(len);
    }

    internal uint ReadUnitLength() =>
        ReadUnitLength(out _, out _);

    internal uint ReadUnitLength(out int read, out DwarfIntSize intSize)
    {
        var length = ReadUInt32();
        intSize = DwarfIntSize.Bit32;
        read = 4;
        // Values 0xFFFFFFF0 and above are reserved escapes; only 0xFFFFFFFF, meaning a 64-bit
        // length follows, is accepted.
        if (length >= 0xFFFFFFF0)
        {
            if (length != 0xFFFFFFFF)
            {
                throw new InvalidOperationException($"Unsupported unit length prefix 0x{length:x8}");
            }
            length = (uint)ReadUInt64();
            read += 8;
            intSize = DwarfIntSize.Bit64;
        }

        // Stored on the reader so later ReadInt calls use the unit's offset size; read reports 4
        // or 12 bytes consumed.
        IntSize = intSize;
        return length;
    }

    [DebuggerDisplay(@"{Value}", Name = "[{Index}]")]
    private struct Kvp
    {
        public Kvp(int index, byte Value)
        {
            Index = index;
            this.Value = Value;
        }

        public int Index { get; }
        public byte Value { get; }
    }

    /// <summary>
    /// The debugger view shows only the remaining bytes, not those already read.
    /// </summary>
    private class MemoryReaderDebugView
    {
        private readonly MemoryReader rdr;

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public ReadOnlyMemory<byte> Items => rdr.Buffer;

        public MemoryReaderDebugView(MemoryReader rdr)
        {
            this.rdr = rdr;
        }
    }
}
