/*
 * Writes a whole byte array to a stream in one call.
 */
namespace System.IO;

internal static class StreamExtension
{
    public static void Write(Stream stream, byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
}
