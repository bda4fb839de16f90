/*
 * Exposes an RC4Engine through ICryptoTransform with a block size of one byte. The keystream
 * advances across calls, so consecutive TransformBlock calls encrypt one continuous stream. Only
 * TransformFinalBlock resets the engine, which lets the same transform start the next message from
 * the key.
 */
using System;
using System.Security.Cryptography;
using Jalvara.Security.Cryptography.Engines;

namespace Jalvara.Security.Cryptography.Transforms
{
    internal class RC4Transform : ICryptoTransform
    {
        private readonly RC4Engine cipher;

        /// <summary>
        /// AsMemory turns a null array into an empty ReadOnlyMemory, so a null key is rejected by
        /// the same empty-key check as an empty one.
        /// </summary>
        public RC4Transform(byte[] rgbKey) : this(rgbKey.AsMemory())
        {

        }

        public RC4Transform(ReadOnlyMemory<byte> rgbKey)
        {
            if (rgbKey.IsEmpty)
                throw new ArgumentException("Invalid key");

            var cipher = new RC4Engine();
            cipher.Init(rgbKey);

            this.cipher = cipher;
        }

        public bool CanReuseTransform => true;

        public bool CanTransformMultipleBlocks => false;

        public int InputBlockSize => 1;

        public int OutputBlockSize => 1;

        public void Dispose()
        {
            ((IDisposable)cipher)?.Dispose();
        }

        /// <summary>
        /// Processes all inputCount bytes and reports them as transformed; the output span runs
        /// from outputOffset to the end of outputBuffer.
        /// </summary>
        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            var inputSpan = new ReadOnlySpan<byte>(inputBuffer, inputOffset, inputCount);
            var outputSpan = outputBuffer.AsSpan(outputOffset);
            cipher.ProcessBytes(inputSpan, outputSpan);

            return inputCount;
        }

        [System.Diagnostics.DebuggerStepThrough]
        public int TransformBlock(ReadOnlySpan<byte> inputBuffer, byte[] outputBuffer, int outputOffset)
        {
            var outputSpan = outputBuffer.AsSpan(outputOffset);
            cipher.ProcessBytes(inputBuffer, outputSpan);
            return inputBuffer.Length;
        }

        /// <summary>
        /// The span overloads share the engine with the array overload, so mixing them still
        /// continues one keystream, and none of them resets it.
        /// </summary>
        public int TransformBlock(ReadOnlySpan<byte> inputBuffer, Span<byte> outputBuffer)
        {
            cipher.ProcessBytes(inputBuffer, outputBuffer);

            return inputBuffer.Length;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            var buffer = new byte[inputCount];
            TransformBlock(inputBuffer, inputOffset, inputCount, buffer, 0);
            // CanReuseTransform is true: the next message starts again from the key.
            cipher.Reset();
            return buffer;
        }
    }
}
