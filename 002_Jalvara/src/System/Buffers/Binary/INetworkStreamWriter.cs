/*
 * Adds writing of a byte span to the stream, position and byte-order members it inherits.
 */
namespace System.Buffers.Binary;

public interface INetworkStreamWriter : INetworkStreamOperation
{
    void Write(ReadOnlySpan<byte> data);
}
