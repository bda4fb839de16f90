/*
 * Holds key bytes as ReadOnlyMemory<byte>. Converting from memory only wraps it, while converting
 * to byte[] copies the bytes into a new array on every conversion.
 */
using System;

namespace Jalvara.Security.Cryptography
{
    public readonly struct CryptoKey
    {
        public ReadOnlyMemory<byte> Key { get; }

        public int Length => Key.Length;

        public CryptoKey(ReadOnlyMemory<byte> key)
        {
            Key = key;
        }

        public static implicit operator byte[](CryptoKey key) => key.Key.ToArray();

        public static implicit operator CryptoKey(ReadOnlyMemory<byte> key) => new CryptoKey(key);
    }
}
