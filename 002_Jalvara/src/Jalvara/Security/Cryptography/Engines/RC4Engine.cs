/*
 * A 256-byte permutation and two indices make up the keystream state. Init copies the key and
 * calls Reset, which rebuilds the permutation and zeroes the indices, and each ProcessBytes call
 * advances the same state.
 */
using System;

namespace Jalvara.Security.Cryptography.Engines
{
    /// <summary>
    /// RC4 stream cipher. The keystream state carries over from one ProcessBytes call to the next.
    /// </summary>
    internal class RC4Engine : EngineBase, IStreamCipher
    {
        private readonly byte[] state = new byte[256];
        private ReadOnlyMemory<byte> key;
        private int x;
        private int y;

        public void Init(ReadOnlyMemory<byte> key)
        {
            // Copied: Reset keys again from it after every message.
            this.key = key.ToArray();
            Reset();
        }

        public void Reset()
        {
            var k = key.Span;
            for (int i = 0; i < state.Length; i++)
                state[i] = (byte)i;

            for (int i = 0, j = 0; i < state.Length; i++)
            {
                // Key bytes repeat cyclically; a 5-byte key uses k[0] again at i = 5. An empty key
                // throws DivideByZeroException here.
                j = (j + state[i] + k[i % k.Length]) & 0xff;
                (state[i], state[j]) = (state[j], state[i]);
            }

            x = 0;
            y = 0;
        }

        public void ProcessBytes(ReadOnlySpan<byte> input, Span<byte> output)
        {
            ThrowIfDisposed();
            for (int i = 0; i < input.Length; i++)
            {
                x = (x + 1) & 0xff;
                y = (y + state[x]) & 0xff;
                (state[x], state[y]) = (state[y], state[x]);
                // The same step encrypts and decrypts, because XOR with the same keystream byte
                // undoes itself.
                output[i] = (byte)(input[i] ^ state[(state[x] + state[y]) & 0xff]);
            }
        }

        /// <summary>
        /// Writes input.Length bytes starting at outOff.
        /// </summary>
        public void ProcessBytes(ReadOnlySpan<byte> input, byte[] output, int outOff) => ProcessBytes(input, output.AsSpan(outOff));
    }
}
