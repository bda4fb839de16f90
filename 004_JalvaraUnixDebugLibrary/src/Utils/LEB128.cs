namespace Jalvara.Unix.DebugLibrary.Utils;

/// <summary>
/// Little-endian base 128 variable-length integers (DWARF 5, 7.6). An empty span reads 0 with
/// read = 0.
/// </summary>
internal static class LEB128
{
    public static ulong ReadULEB128(ReadOnlySpan<byte> data, out int read)
    {
        ulong result = 0;
        int shift = 0;
        read = 0;
        while (read < data.Length)
        {
            byte b = data[read++];
            if (shift < 64)
                result |= (ulong)(b & 0x7f) << shift;
            shift += 7;
            if ((b & 0x80) == 0)
                break;
        }
        return result;
    }

    public static long ReadLEB128(ReadOnlySpan<byte> data, out int read)
    {
        var result = ReadULEB128(data, out read);
        // Sign bit of the last byte extends the value.
        int shift = 7 * read;
        if (read > 0 && shift < 64 && (data[read - 1] & 0x40) != 0)
            result |= ~0UL << shift;
        return (long)result;
    }
}
