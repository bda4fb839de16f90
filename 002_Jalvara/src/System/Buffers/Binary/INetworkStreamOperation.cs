using System.IO;

namespace System.Buffers.Binary;

/// <summary>
/// Represents a general network-stream operation client.
/// </summary>
public interface INetworkStreamOperation
{
    /// <summary>
    /// Gets the base stream.
    /// </summary>
    Stream BaseStream { get; }
    /// <summary>
    /// Order in which multi-byte values are laid out on the stream.
    /// </summary>
    ByteOrder ByteOrder { get; }
    long Position { get; }
    long Length { get; }
    long Seek(long position, SeekOrigin origin);
}
