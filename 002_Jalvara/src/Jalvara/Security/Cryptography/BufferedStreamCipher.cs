/*
 * Adapts an IStreamCipher to BufferedTransformBase. Each ProcessBytes call allocates an output
 * array the same length as the input and has the cipher fill it from offset 0. A null cipher is
 * rejected at construction.
 */
using System;
using System.Security.Cryptography;
using Jalvara.Security.Cryptography.Engines;

namespace Jalvara.Security.Cryptography
{
    internal class BufferedStreamCipher : BufferedTransformBase
    {
        private readonly IStreamCipher streamCipher;

        public BufferedStreamCipher(IStreamCipher streamCipher)
        {
            this.streamCipher = streamCipher ?? throw new ArgumentNullException(nameof(streamCipher));
        }

        public override byte[] ProcessBytes(ReadOnlySpan<byte> input)
        {
            byte[] cipherText = new byte[input.Length];
            streamCipher.ProcessBytes(input, cipherText, 0);
            return cipherText;
        }
    }
}
