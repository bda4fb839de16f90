/*
 * Subclass of BufferedTransformBase whose ProcessBytes throws NotSupportedException for any input,
 * including empty input.
 */
using System;
using Jalvara.Security.Cryptography.Engines;

namespace Jalvara.Security.Cryptography
{
    internal class BufferedBlockCipher : BufferedTransformBase
    {
        public BufferedBlockCipher()
        {

        }
        public override byte[] ProcessBytes(ReadOnlySpan<byte> input)
        {
            throw new NotSupportedException();
        }
    }
}
