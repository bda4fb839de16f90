/*
 * Runs an AesEngine in cipher feedback (CFB) mode behind ICryptoTransform, and either encrypts or
 * decrypts whole blocks depending on the flag given at construction. A feedback register, seeded
 * from the IV, is encrypted for every block. That output is XORed with the data, and the resulting
 * ciphertext is shifted into the register. The register persists across calls, so consecutive
 * TransformBlock and TransformFinalBlock calls continue one stream. Both calls go through a single
 * routine that splits the input into InputBlockSize pieces.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Jalvara.Security.Cryptography.Engines;

namespace Jalvara.Security.Cryptography.Transforms
{
    internal class CfbAesTransform : ICryptoTransform
    {
        private readonly AesEngine engine;
        private bool forEncryption;
        /// <summary>
        /// cfbV is the feedback register and cfbOutV holds its encryption; both are one engine
        /// block long.
        /// </summary>
        private readonly byte[] cfbV;
        private readonly byte[] cfbOutV;

        public CfbAesTransform(byte[] rgbKey, byte[] rgbIV, int blockSize, bool forEncryption)
        {
            engine = new AesEngine();
            this.forEncryption = forEncryption;

            // CFB only ever runs the block cipher forward, so the engine is initialised for
            // encryption even when this transform decrypts.
            engine.Init(true, rgbKey);

            InputBlockSize = blockSize;
            OutputBlockSize = blockSize;
            cfbV = new byte[engine.GetBlockSize()];
            // Exactly one engine block of the IV is copied; a shorter IV makes Array.Copy throw
            // ArgumentException.
            Array.Copy(rgbIV, cfbV, cfbV.Length);
            cfbOutV = new byte[engine.GetBlockSize()];
        }

        public bool CanReuseTransform { get; }

        public bool CanTransformMultipleBlocks { get; }

        public int InputBlockSize { get; }
        

        public int OutputBlockSize { get; }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            return EncryptBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
        }

        /// <summary>
        /// The input must be whole blocks here as well; the register is not reset.
        /// </summary>
        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            var output = new byte[inputCount];
            EncryptBlock(inputBuffer, inputOffset, inputCount, output, 0);
            return output;
        }

        /// <summary>
        /// Handles both directions despite its name. Offsets and the whole-block rule are checked
        /// before anything is written, so a rejected call leaves the output untouched. It returns
        /// the number of bytes produced, which equals inputCount.
        /// </summary>
        private int EncryptBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            Guard.NotNull(inputBuffer, nameof(inputBuffer));

            if (inputOffset + inputCount > inputBuffer.Length)
                throw new ArgumentOutOfRangeException(nameof(inputOffset));

            if (outputOffset + inputCount > outputBuffer.Length)
                throw new ArgumentOutOfRangeException(nameof(outputOffset));

            int rounds = ComputeRounds(new ReadOnlySpan<byte>(inputBuffer, inputOffset, inputCount));

            for (int i = 0; i < rounds; i++)
            {

                // Piece i starts i * InputBlockSize bytes in: with blocks of 16, piece 2 covers
                // input bytes 32 to 47 and goes to output at outputOffset + 32.
                var blk = new Span<byte>(inputBuffer, inputOffset + i*InputBlockSize, InputBlockSize);

                if (forEncryption)
                    EncryptPart(blk, outputBuffer, outputOffset + i*InputBlockSize);
                else
                    DecryptPart(blk, outputBuffer, outputOffset + i*InputBlockSize);

            }


            return rounds * InputBlockSize;
        }

        private void DecryptPart(Span<byte> blk, byte[] outputBuffer, int outputOffset)
        {
            engine.ProcessBlock(cfbV, 0, cfbOutV, 0);

            // The ciphertext is copied before anything is written, so when output and input share
            // one buffer the register still receives the original ciphertext.
            byte[] encBlk = blk.ToArray();

            // Shifts the register left by the piece length and appends the ciphertext. With a
            // 16-byte engine block and 8-byte pieces, bytes 8 to 15 move to 0 to 7 and the
            // ciphertext fills 8 to 15; with 16-byte pieces the register simply becomes the
            // ciphertext.
            Array.Copy(cfbV, blk.Length, cfbV, 0, cfbV.Length - blk.Length);
            Array.Copy(encBlk, 0, cfbV, cfbV.Length - blk.Length, blk.Length);

            for (int i = 0; i < blk.Length; i++)
            {
                outputBuffer[outputOffset + i] = (byte) (cfbOutV[i] ^ encBlk[i]);
            }
        }

        private void EncryptPart(Span<byte> blk, byte[] outputBuffer, int outputOffset)
        {
            engine.ProcessBlock(cfbV, 0, cfbOutV, 0);

            for (int i = 0; i < blk.Length; i++)
            {
                outputBuffer[outputOffset + i] = (byte) (cfbOutV[i] ^ blk[i]);
            }

            // This is the same shift as in decryption, but the ciphertext is read back from the
            // output that was just written.
            Array.Copy(cfbV, blk.Length, cfbV, 0, cfbV.Length - blk.Length);
            Array.Copy(outputBuffer, outputOffset, cfbV, cfbV.Length - blk.Length, blk.Length);
        }

        private int ComputeRounds(ReadOnlySpan<byte> data)
        {
            // For example, 48 bytes with blocks of 16 give 3 rounds, 50 bytes throw, and 0 bytes
            // give 0 rounds and an empty result.
            if (data.Length % InputBlockSize != 0)
            {
                throw new NotSupportedException();
            }

            return data.Length / InputBlockSize;
        }

        public void Dispose()
        {
            
        }
    }
}
