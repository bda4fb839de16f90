using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jalvara.Security.Cryptography;
using Xunit;

namespace Jalvara.Tests;

public class CipherPlumbingTests
{
    private delegate byte[] SpanToArray(ReadOnlySpan<byte> input);

    private static readonly byte[] Key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
    private static readonly byte[] IV = Enumerable.Range(0x64, 16).Select(i => (byte)i).ToArray();

    [Fact]
    public void KeyTransformsAndStreamCipher_JoinUp()
    {
        var key = new CryptoKey(Key.AsMemory());
        using var aes = CfbAes.Create((byte[])key);
        aes.IV = IV;
        var plain = Encoding.ASCII.GetBytes("hello");

        // TransformBlock over a span gives what the transform writes: "hello" → F6C4552186.
        Assert.Equal("F6C4552186", Convert.ToHexString(aes.CreateEncryptor().TransformBlock(plain.AsSpan())));

        // The hash helper feeds the hash and hands back the bytes it copied, however many.
        var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        using var sha = SHA256.Create();
        Assert.Equal(data, sha.TransformBlock(data));
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        Assert.Equal(SHA256.HashData(data), sha.Hash);

        // BufferedStreamCipher over the RC4 engine: the classic "Key"/"Plaintext" vector.
        var asm = typeof(CfbAes).Assembly;
        var rc4 = Activator.CreateInstance(asm.GetType("Jalvara.Security.Cryptography.Engines.RC4Engine", true)!, true)!;
        rc4.GetType().GetMethod("Init")!.Invoke(rc4, new object[] { (ReadOnlyMemory<byte>)Encoding.ASCII.GetBytes("Key") });
        var buffered = Activator.CreateInstance(asm.GetType("Jalvara.Security.Cryptography.BufferedStreamCipher", true)!, rc4)!;
        var process = (SpanToArray)Delegate.CreateDelegate(typeof(SpanToArray), buffered, "ProcessBytes");
        Assert.Equal("BBF316E8D940AF0AD3", Convert.ToHexString(process(Encoding.ASCII.GetBytes("Plaintext"))));
    }

    [Fact]
    public void TransformBlockSpan_ReturnsOnlyTheBytesWritten()
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.IV = IV;
        var cipher = aes.EncryptCbc(new byte[20], IV);

        // A padding decryptor holds back the last block until the final call.
        var decryptor = aes.CreateDecryptor();
        Assert.Equal(new byte[16], decryptor.TransformBlock(cipher.AsSpan()));
        Assert.Equal(new byte[4], decryptor.TransformFinalBlock(Array.Empty<byte>(), 0, 0));
    }
}
