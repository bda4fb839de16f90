namespace System.Buffers.Binary;

/// <summary>
/// A reader wrapper around a stream, which reads binary data in the network byte.
/// <para/>
/// Useful for protocol-stream reading of network binary types
/// </summary>
/// <remarks>
/// Rationale:
/// The driving motivating to establish this API is control of NetworkStream reading,
/// given a customized binary-format reader code pipline. Network-stream reading
/// contributes effecently to modern networking scenario(s) and proivides a memory-efficient
/// means of network-array and network "plain of old binary data type" processing.
/// </remarks>
public interface INetworkStreamReader : INetworkStreamOperation
{
    /// <summary>
    /// Check this before calling Seek; a non-seekable stream, such as a network stream, cannot
    /// seek.
    /// </summary>
    bool CanSeek { get; }
    /// <summary>
    /// Reads into the span; the int result counts the bytes read.
    /// </summary>
    int Read(Span<byte> span);
}
