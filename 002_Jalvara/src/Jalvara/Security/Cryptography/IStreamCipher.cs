using System;

namespace Jalvara.Security.Cryptography;

/// <summary>
/// A cipher mechanism, that only processes stream data
/// </summary>
public interface IStreamCipher : IDisposable
{
    /// <summary>
    /// Resets a singular processing iteration. Immediately disposes processing data
    /// which was used in the last block.
    /// </summary>
    void Reset();
    /// <summary>
    /// Processes a specified succession of data through the mechanism.
    /// </summary>
    /// <param name="input">The input data.</param>
    /// <param name="output">The output data.</param>
    /// <param name="outOff">The output offset at which to begin writing cipher content to.</param>
    void ProcessBytes(ReadOnlySpan<byte> input, byte[] output, int outOff);
}
