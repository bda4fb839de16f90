namespace Jalvara.Security.Cryptography;

/// <summary>
///     A block cipher. Supports integer in-buffer and out-buffer processing, such as arrays.
/// </summary>
public interface IBlockCipher
{
    /// <summary>
    ///     Processes a singular block of bytes
    /// </summary>
    /// <param name="inBuf">The input buffer.</param>
    /// <param name="inOff">The offset at which to read input from.</param>
    /// <param name="outBuf">The output buffer.</param>
    /// <param name="outOff">The offset at which to cipher content to.</param>
    /// <returns>
    ///     The amount of bytes processed.
    /// </returns>
    int ProcessBlock(byte[] inBuf, int inOff, byte[] outBuf, int outOff);
}
