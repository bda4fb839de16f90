/*
 * Init builds a platform Aes and one transform, and every later ProcessBlock call reuses them.
 * Dispose releases both.
 */
using System.Security.Cryptography;

namespace Jalvara.Security.Cryptography.Engines
{
    /// <summary>
    /// AES on one 16-byte block (ECB, no padding); the block work is done by the platform's Aes.
    /// </summary>
    internal class AesEngine : EngineBase, IBlockCipher
    {
        private const int BlockSize = 16;
        private Aes? aes;
        private ICryptoTransform? transform;

        public void Init(bool forEncryption, byte[] key)
        {
            aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            transform = forEncryption ? aes.CreateEncryptor() : aes.CreateDecryptor();
        }

        public int GetBlockSize() => BlockSize;

        public int ProcessBlock(byte[] inBuf, int inOff, byte[] outBuf, int outOff)
        {
            ThrowIfDisposed();
            // Exactly 16 bytes are read from inOff, and the count written is returned. Init must
            // have run first, or transform is null.
            return transform!.TransformBlock(inBuf, inOff, BlockSize, outBuf, outOff);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The transform is disposed before the Aes that created it.
                transform?.Dispose();
                aes?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
