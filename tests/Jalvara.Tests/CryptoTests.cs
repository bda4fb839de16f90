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
    private static readonly byte[] Key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
    private static readonly byte[] IV = Enumerable.Range(0x64, 16).Select(i => (byte)i).ToArray();

    private static byte[] Run(ICryptoTransform transform, byte[] input) => transform.TransformFinalBlock(input, 0, input.Length);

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
        using var reference = Aes.Create();
        reference.Key = Key;
        Assert.Equal(reference.EncryptCfb(plain, IV, PaddingMode.None, 8), cipher);
        Assert.Equal(plain, Run(aes.CreateDecryptor(), cipher));
    }

    [Fact]
    public void CfbAes_DecryptInPlace_FeedsCiphertextIntoRegister()
    {
        var plain = Encoding.ASCII.GetBytes("in place text");
        using var aes = CfbAes.Create(Key);
        aes.IV = IV;
        var buffer = Run(aes.CreateEncryptor(), plain);

        aes.CreateDecryptor().TransformBlock(buffer, 0, buffer.Length, buffer, 0);

        Assert.Equal(plain, buffer);
    }

    [Fact]
    public void CfbAes_ThroughCryptoStream_FinalEmptyBlockDoesNotThrow()
    {
        using var aes = CfbAes.Create(Key);
        aes.IV = IV;
        var output = new MemoryStream();
        using (var stream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
            stream.Write(Encoding.ASCII.GetBytes("hello"));

        Assert.Equal("F6C4552186", Convert.ToHexString(output.ToArray()));
    }

    [Fact]
    public void RC4_KnownVector()
    {
        using var rc4 = NewRC4("Key");

        Assert.Equal("BBF316E8D940AF0AD3", Convert.ToHexString(Run(rc4, Encoding.ASCII.GetBytes("Plaintext"))));
    }

    [Fact]
    public void RC4_KeystreamCarriesAcrossBlocks_AndRestartsAfterFinalBlock()
    {
        using var rc4 = NewRC4("Wiki");
        var plain = Encoding.ASCII.GetBytes("pedia");
        var output = new byte[plain.Length];

        rc4.TransformBlock(plain, 0, 2, output, 0);
        rc4.TransformBlock(plain, 2, 3, output, 2);

        Assert.Equal("1021BF0420", Convert.ToHexString(output));
        rc4.TransformFinalBlock(output, 0, 0);
        Assert.Equal("1021BF0420", Convert.ToHexString(Run(rc4, plain)));
    }

    [Fact]
    public void RC4_EmptyKey_Throws()
    {
        var e = Assert.Throws<System.Reflection.TargetInvocationException>(() => NewRC4(""));
        Assert.IsType<ArgumentException>(e.InnerException);
    }
}
