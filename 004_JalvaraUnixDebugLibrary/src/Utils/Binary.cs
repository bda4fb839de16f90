/*
 * Decodes DWARF values from raw little-endian bytes. ReadAttribute advances a MemoryReader past
 * one attribute's encoding and wraps the result in an AttribValue. Strings, blocks and expressions
 * keep their contents, while every other form becomes a ulong. The GetLength overloads give fixed
 * byte widths for int sizes, address sizes and forms. The Integral helpers turn a span of up to
 * eight bytes into a number through a struct of overlapping fields.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

using Jalvara.Unix.DebugLibrary.Abbreviations;
using Jalvara.Unix.DebugLibrary.Infrastructure;

namespace Jalvara.Unix.DebugLibrary.Utils;

internal static class DwarfUtils
{
    /// <summary>
    /// True only for these four language values; any other value gives false.
    /// </summary>
    internal static bool IsCplusplus(this DwarfLanguageKind lang)
        => lang switch
        {
            DwarfLanguageKind.CPlusPlus
            or DwarfLanguageKind.CPlusPlus03
            or DwarfLanguageKind.CPlusPlus11
            or DwarfLanguageKind.CPlusPlus14 => true,
            _ => false,
        };

    /// <summary>
    /// The pointer size matters only for Addr. After the call, the reader must sit where the next
    /// attribute starts, so each case has to consume exactly the bytes of its form.
    /// </summary>
    internal static AttribValue ReadAttribute(
        DwarfAttributeKind kind,
        DwarfAttributeForm form,
        DwarfAddressSize pointerSize,
        ref MemoryReader reader)
    {
        ulong data;
        switch (form)
        {
            case DwarfAttributeForm.String:
                return new AttribValue(kind, reader.ReadString(false), form);

            case DwarfAttributeForm.Block2:
            case DwarfAttributeForm.Block4:
            case DwarfAttributeForm.Block:
            case DwarfAttributeForm.Block1:
                var rawBytes = reader.ReadBlock(form);
                return new AttribValue(kind, rawBytes, form);

            // An Exprloc is a ULEB128 length followed by that many expression bytes; a length of 3
            // reads the next three bytes.
            case DwarfAttributeForm.Exprloc:
                var length = reader.ReadULEB128();
                var expr = reader.ReadData((int)length);
                return new AttribValue(kind, expr, form);

            case DwarfAttributeForm.Data2:
            case DwarfAttributeForm.Data4:
            case DwarfAttributeForm.Data8:
            default: // rest is in data
                // Strp, LineStrp and SecOffset use ReadInt, so their width follows the reader's
                // IntSize (4 or 8 bytes). FlagPresent consumes no bytes. An unknown form throws,
                // because its byte count cannot be known.
                data = form switch
                {
                    // length-sized integer
                    DwarfAttributeForm.Strp or DwarfAttributeForm.LineStrp =>
                        reader.ReadInt(),

                    // numerical size
                    DwarfAttributeForm.Data1 => reader.ReadByte(),
                    DwarfAttributeForm.Data2 => reader.ReadUInt16(),
                    DwarfAttributeForm.Data4 => reader.ReadUInt32(),
                    DwarfAttributeForm.Data8 => reader.ReadUInt64(),
                    DwarfAttributeForm.Sdata => (ulong)reader.ReadLEB128(),

                    // machine size
                    DwarfAttributeForm.Addr => readAddress(pointerSize, ref reader),

                    // section offsets
                    DwarfAttributeForm.SecOffset =>
                        reader.ReadInt(),
                    DwarfAttributeForm.Loclistx => reader.ReadULEB128(),

                    // others
                    DwarfAttributeForm.Ref4 => reader.ReadUInt32(),
                    DwarfAttributeForm.Flag => reader.ReadByte(),
                    DwarfAttributeForm.FlagPresent => 1, // not encoded
                    _ => throw new NotSupportedException(
                        $"Unable to read attribute form {form}")
                };
                return new AttribValue(kind, data, form);
        }
    }

    /// <summary>
    /// Reads 1, 2, 4 or 8 bytes according to the address size; any other value throws.
    /// </summary>
    private static ulong readAddress(
        DwarfAddressSize pointerSize,
        ref MemoryReader reader)
    {
        return pointerSize switch
        {
            DwarfAddressSize.Bit64 => reader.ReadUInt64(),
            DwarfAddressSize.Bit32 => reader.ReadUInt32(),
            DwarfAddressSize.Bit16 => reader.ReadUInt16(),
            DwarfAddressSize.Bit8 => reader.ReadByte(),
            _ => throw new NotSupportedException(
                $"Unsupported address size {pointerSize}")
        };
    }

    internal static Integral ReadIntegral(this
        System.ReadOnlyMemory<byte> rawBytes)
    {
        return ReadIntegral(rawBytes.Span);
    }

    /// <summary>
    /// Picks the widest read that fits: 8 or more bytes read 8, 4 to 7 read 4, 2 or 3 read 2, and a
    /// single byte is read as is. The 2- and 4-byte reads are sign-extended into data, but the
    /// single byte is not. An empty span throws at rawBytes[0]. Size records the span length, not
    /// the width read, so 6 bytes give Size 6 from a 4-byte read.
    /// </summary>
    internal static Integral ReadIntegral(this
        System.ReadOnlySpan<byte> rawBytes)
    {
        long data = rawBytes.Length switch
        {
            >= 8 => BinaryPrimitives.ReadInt64LittleEndian(rawBytes),
            >= 4 => BinaryPrimitives.ReadInt32LittleEndian(rawBytes),
            >= 2 => BinaryPrimitives.ReadInt16LittleEndian(rawBytes),
            _ => rawBytes[0],
        };

        return new Integral
        {
            Size = rawBytes.Length,
            I8 = data,
        };
    }

    /// <summary>
    /// Slices exactly the size of T, so a 4-byte T taken from an 8-byte span reads only the first 4
    /// bytes. A span shorter than T throws.
    /// </summary>
    internal static T ReadIntegral<T>(ReadOnlySpan<byte> rawBytes)
        where T : unmanaged
    {
        int size = Marshal.SizeOf<T>();
        if (rawBytes.Length < size)
            throw new InvalidOperationException();

        return ReadIntegral(rawBytes.Slice(0, size))
            .ToNumber<T>();
    }

    /// <summary>
    /// Decodes UTF-8 up to the first zero byte, and len counts that terminator too: the bytes 'a',
    /// 'b', 0 give "ab" with len 3. A span with no zero byte throws InvalidDataException.
    /// </summary>
    internal static string ReadString(ReadOnlySpan<byte> str, out int len)
    {
        for (int i = 0; i < str.Length; i++)
        {
            if (str[i] == '\0')
            {
                var stringSlice = str.Slice(0, i);

                len = i + 1;
                return Encoding.UTF8.GetString(stringSlice);
            }
        }

        throw new InvalidDataException();
    }

    /// <summary>
    /// Any value other than Bit32 counts as 8 bytes, whereas GetLength throws on an unknown int
    /// size.
    /// </summary>
    internal static uint SizeOf(DwarfIntSize intSize)
        => intSize switch
        {
            DwarfIntSize.Bit32 => 4,
            _ => 8,
        };

    /// <summary>
    /// Reinterprets the bytes of val as T, starting at val's first byte. When T is smaller, only
    /// the low-address bytes are kept, and on a little-endian host these are the low-order bits.
    /// </summary>
    internal static unsafe void UnsafeCast<T, TVal>(ref T value, TVal val)
        where T : unmanaged
        where TVal : unmanaged
    {
        value = *(T*)&val;
    }

    /// <summary>
    /// Any form other than String or a block is read as 8 little-endian bytes, so rawBytes must
    /// hold at least 8 bytes or the read throws.
    /// </summary>
    internal static object ValueAsObject(
        DwarfAttributeForm form,
        ReadOnlyMemory<byte> rawBytes)
    {
        return form switch
        {
            DwarfAttributeForm.String => Encoding.UTF8.GetString(rawBytes),

            DwarfAttributeForm.Block2
            or DwarfAttributeForm.Block4
            or DwarfAttributeForm.Block
            or DwarfAttributeForm.Block1 => rawBytes.Span.ToArray(),

            _ =>
                BinaryPrimitives.ReadUInt64LittleEndian(rawBytes.Span)
        };
    }

    internal static int GetLength(DwarfIntSize size)
    {
        return size switch
        {
            DwarfIntSize.Bit32 => 4,
            DwarfIntSize.Bit64 => 8,
            _ => throw new UnreachableException()
        };
    }

    internal static int GetLength(DwarfAddressSize size)
    {
        return size switch
        {
            DwarfAddressSize.Bit8 => 1,
            DwarfAddressSize.Bit16 => 2,
            DwarfAddressSize.Bit32 => 4,
            DwarfAddressSize.Bit64 => 8,
            _ => throw new UnreachableException()
        };
    }

    /// <summary>
    /// Gives the fixed byte width of a form: 0 for FlagPresent and -1 for any form not listed. Strp
    /// and StrpSup follow the 32- or 64-bit format, while Addr follows the address size.
    /// </summary>
    internal static int GetLength(
        DwarfAttributeForm form,
        DwarfAddressSize addressSize,
        DwarfIntSize intSize)
    {
        return form switch
        {
            DwarfAttributeForm.FlagPresent => 0,
            DwarfAttributeForm.Data1 or DwarfAttributeForm.Flag or DwarfAttributeForm.Ref1 or DwarfAttributeForm.Addrx1 => 1,
            DwarfAttributeForm.Data2 or DwarfAttributeForm.Ref2 or DwarfAttributeForm.Addrx2 => 2,
            DwarfAttributeForm.Data4 or DwarfAttributeForm.Ref4 or DwarfAttributeForm.RefSup4 or DwarfAttributeForm.Addrx4 => 4,
            DwarfAttributeForm.Data8 or DwarfAttributeForm.Ref8 or DwarfAttributeForm.RefSig8 or DwarfAttributeForm.RefSup8 => 8,
            DwarfAttributeForm.Addr => GetLength(addressSize),
            DwarfAttributeForm.Strp or DwarfAttributeForm.StrpSup => GetLength(intSize),
            _ => -1
        };
    }
}

/// <summary>
/// Every numeric field shares the bytes after Size, so writing I8 also sets UI8 and the narrower
/// views to the same bits. For example, I8 = -1 reads back as UI4 0xFFFFFFFF and I2 -1.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal ref struct Integral
{
    [FieldOffset(0)]
    public int Size;

    [FieldOffset(sizeof(int))]
    public ushort UI2;

    [FieldOffset(sizeof(int))]
    public uint UI4;

    [FieldOffset(sizeof(int))]
    public ulong UI8;

    [FieldOffset(sizeof(int))]
    public short I2;

    [FieldOffset(sizeof(int))]
    public int I4;

    [FieldOffset(sizeof(int))]
    public long I8;

    /// <summary>
    /// Reinterprets the shared 8 bytes as T through UnsafeCast; on a little-endian host, a 2-byte T
    /// receives the low 16 bits.
    /// </summary>
    public T ToNumber<T>()
        where T : unmanaged
    {
        T val = default;
        DwarfUtils.UnsafeCast(ref val, UI8);

        return val;
    }

    public T ToEnum<T>()
        where T : unmanaged, Enum
    {
        T val = default;
        DwarfUtils.UnsafeCast(ref val, UI8);

        return val;
    }

    /// <summary>
    /// Yields the low 32 bits read as signed, whatever Size holds.
    /// </summary>
    public static implicit operator int(Integral value) => value.I4;

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public string ToString(string format)
    {
        // Formats with the current UI culture rather than the current culture.
        return ToString(format, System.Globalization.CultureInfo.CurrentUICulture);
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public string ToString(string format, IFormatProvider provider)
    {
        // Formats the unsigned view, so a negative I8 prints as a large unsigned number.
        return this.UI8.ToString(format, provider);
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public override string ToString()
    {
        return UI8.ToString();
    }
}
