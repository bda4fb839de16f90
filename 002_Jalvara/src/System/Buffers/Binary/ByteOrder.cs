/*
 * Names big-endian or little-endian byte order; BigEndian is the zero default.
 */
namespace System.Buffers.Binary;

public enum ByteOrder : ushort
{
    BigEndian,
    LittleEndian
}
