/*
 * Holds two BCL helpers: one decodes bytes from a ReadOnlyMemory after copying them into a new
 * array, and one clears enum flag bits.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace System
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class JalvaraBCLExtensions
    {
        public static string GetString(this System.Text.Encoding encoding, ReadOnlyMemory<byte> memory)
        {
            return encoding.GetString(memory.ToArray());
        }

        public static unsafe T RemoveFlag<T>(this T flags, T flag) where T : unmanaged, Enum
        {
            T result;

            // Byte by byte, so enums of any size are handled.
            byte* flagBytes = (byte*)&flag;
            byte* flagsBytes = (byte*)&flags;
            byte* resultBytes = (byte*)&result;

            // Clears in each byte the bits that are set in flag, so flags 7 (0111) without flag 2
            // (0010) gives 5 (0101); the loop writes every byte of result.
            for (int i = 0; i < sizeof(T); i++)
                resultBytes[i] = (byte)(flagsBytes[i] & ~flagBytes[i]);

            return result;
        }
    }
}
