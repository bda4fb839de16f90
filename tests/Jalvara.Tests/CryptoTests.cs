/*
 * Tests for the cipher code: CfbAes is held to .NET's AES CFB8 under a fixed key and IV, and the
 * internal RC4 transform, RC4 engine and BufferedStreamCipher are built by reflection. Span-based
 * TransformBlock helpers are checked on an AES-CFB transform, a SHA-256 hash and a padding CBC
 * decryptor. Keystream state across calls, in-place decryption and CryptoStream's empty final
 * block are covered too.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jalvara.Security.Cryptography;
using Xunit;

namespace Jalvara.Tests;

public class CryptoTests
{
    private delegate byte[] SpanToArray(ReadOnlySpan<byte> input);

    /// <summary>
    /// Key is bytes 0x00 to 0x0F and IV is 0x64 to 0x73, fixed so that ciphertexts can be pinned as
    /// hex.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
    private static readonly byte[] IV = Enumerable.Range(0x64, 16).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Pushes the whole input through one final-block call and returns the result.
    /// </summary>
    private static byte[] Run(ICryptoTransform transform, byte[] input) => transform.TransformFinalBlock(input, 0, input.Length);

    // .NET's own AES CFB8 under Key and IV, the reference CfbAes is held to.
    private static byte[] DotNetCfb8(byte[] plain)
    {
        using var reference = Aes.Create();
        reference.Key = Key;
        // An 8-bit feedback size with no padding works byte by byte, so 5 input bytes give 5
        // output bytes.
        return reference.EncryptCfb(plain, IV, PaddingMode.None, 8);
    }

    // RC4Transform is internal; it is reached the way a caller inside the library builds it.
    private static ICryptoTransform NewRC4(string key)
        => (ICryptoTransform)Activator.CreateInstance(
            typeof(CfbAes).Assembly.GetType("Jalvara.Security.Cryptography.Transforms.RC4Transform", true)!,
            new object[] { Encoding.ASCII.GetBytes(key) })!;

    [Fact]
    public void CfbAes_EncryptsLikeDotNetCfb8_AndDecryptRoundTrips()
    {
        var plain = Encoding.ASCII.GetBytes("hello");
        using var aes = CfbAes.Create(Key);
        aes.IV = IV;

        var cipher = Run(aes.CreateEncryptor(), plain);

        Assert.Equal("F6C4552186", Convert.ToHexString(cipher));
        Assert.Equal(DotNetCfb8(plain), cipher);
        Assert.Equal(plain, Run(aes.CreateDecryptor(), cipher));
    }

    [Fact]
    public void CfbAes_DecryptInPlace_FeedsCiphertextIntoRegister()
    {
        var plain = Encoding.ASCII.GetBytes("in place text");
        using var aes = CfbAes.Create(Key);
        aes.IV = IV;
        var buffer = Run(aes.CreateEncryptor(), plain);

        // Input and output are the same array. Each ciphertext byte has to enter the feedback
        // register before its slot is overwritten with plaintext.
        aes.CreateDecryptor().TransformBlock(buffer, 0, buffer.Length, buffer, 0);

        Assert.Equal(plain, buffer);
    }

    [Fact]
    public void CfbAes_ThroughCryptoStream_FinalEmptyBlockDoesNotThrow()
    {
        using var aes = CfbAes.Create(Key);
        aes.IV = IV;
        var output = new MemoryStream();
        // Disposing the CryptoStream makes a final-block call with no bytes left, which must add
        // nothing to the output.
        using (var stream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
            stream.Write(Encoding.ASCII.GetBytes("hello"));

        Assert.Equal(DotNetCfb8(Encoding.ASCII.GetBytes("hello")), output.ToArray());
    }

    [Fact]
    public void RC4_KnownVector()
    {
        using var rc4 = NewRC4("Key");

        // A standard RC4 test vector: key "Key", plaintext "Plaintext".
        Assert.Equal("BBF316E8D940AF0AD3", Convert.ToHexString(Run(rc4, Encoding.ASCII.GetBytes("Plaintext"))));
    }

    [Fact]
    public void RC4_KeystreamCarriesAcrossBlocks_AndRestartsAfterFinalBlock()
    {
        using var rc4 = NewRC4("Wiki");
        var plain = Encoding.ASCII.GetBytes("pedia");
        var output = new byte[plain.Length];

        // Two pieces of 2 and 3 bytes give the same output as one 5-byte pass, so the keystream
        // carries on between calls.
        rc4.TransformBlock(plain, 0, 2, output, 0);
        rc4.TransformBlock(plain, 2, 3, output, 2);

        Assert.Equal("1021BF0420", Convert.ToHexString(output));
        // A final block of length zero resets the keystream, so the next run starts from the
        // beginning again.
        rc4.TransformFinalBlock(output, 0, 0);
        Assert.Equal("1021BF0420", Convert.ToHexString(Run(rc4, plain)));
    }

    [Fact]
    public void RC4_EmptyKey_Throws()
    {
        // Activator wraps a constructor's exception in TargetInvocationException. The
        // ArgumentException from the empty key is the inner one.
        var e = Assert.Throws<System.Reflection.TargetInvocationException>(() => NewRC4(""));
        Assert.IsType<ArgumentException>(e.InnerException);
    }

    [Fact]
    public void KeyTransformsAndStreamCipher_JoinUp()
    {
        var key = new CryptoKey(Key.AsMemory());
        using var aes = CfbAes.Create((byte[])key);
        aes.IV = IV;
        var plain = Encoding.ASCII.GetBytes("hello");

        // Keyed through CryptoKey, TransformBlock over a span gives what the transform writes.
        Assert.Equal(DotNetCfb8(plain), aes.CreateEncryptor().TransformBlock(plain.AsSpan()));

        // The hash helper feeds the hash and hands back the bytes it copied, however many.
        var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        using var sha = SHA256.Create();
        // 3000 bytes is not a multiple of SHA-256's 64-byte block. The helper still returns every
        // input byte it copied, and an empty final call leaves the same hash as hashing in one
        // shot.
        Assert.Equal(data, sha.TransformBlock(data));
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        Assert.Equal(SHA256.HashData(data), sha.Hash);

        // BufferedStreamCipher over the RC4 engine: the classic "Key"/"Plaintext" vector.
        var asm = typeof(CfbAes).Assembly;
        // Passing true lets Activator use a non-public constructor. Init must be called before the
        // engine is wrapped.
        var rc4 = Activator.CreateInstance(asm.GetType("Jalvara.Security.Cryptography.Engines.RC4Engine", true)!, true)!;
        rc4.GetType().GetMethod("Init")!.Invoke(rc4, new object[] { (ReadOnlyMemory<byte>)Encoding.ASCII.GetBytes("Key") });
        var buffered = Activator.CreateInstance(asm.GetType("Jalvara.Security.Cryptography.BufferedStreamCipher", true)!, rc4)!;
        // Binding by name to SpanToArray picks the ProcessBytes overload that takes a
        // ReadOnlySpan<byte> and returns byte[].
        var process = (SpanToArray)Delegate.CreateDelegate(typeof(SpanToArray), buffered, "ProcessBytes");
        Assert.Equal("BBF316E8D940AF0AD3", Convert.ToHexString(process(Encoding.ASCII.GetBytes("Plaintext"))));
    }

    [Fact]
    public void TransformBlockSpan_ReturnsOnlyTheBytesWritten()
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.IV = IV;
        // 20 zero bytes with the default PKCS7 padding give 32 bytes of ciphertext.
        var cipher = aes.EncryptCbc(new byte[20], IV);

        // A padding decryptor holds back the last block until the final call.
        var decryptor = aes.CreateDecryptor();
        Assert.Equal(new byte[16], decryptor.TransformBlock(cipher.AsSpan()));
        // The held-back block holds the last 4 data bytes and 12 padding bytes, so the final call
        // yields 4 bytes.
        Assert.Equal(new byte[4], decryptor.TransformFinalBlock(Array.Empty<byte>(), 0, 0));
    }
}
