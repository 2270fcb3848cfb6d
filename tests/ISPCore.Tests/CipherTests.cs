/*
 * Exercises the library's raw RSA helpers and its SM1 block engine. It covers an RSA round trip
 * with a fresh 2048-bit key, SM1 encrypt-then-decrypt with 16- and 32-byte keys, and the
 * exceptions SM1 raises when it is misused.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using ISPCore.Encryption;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

public class CipherTests
{
    [Fact]
    public void RawRsaRoundTripsAndRefusesInputsOver256Bytes()
    {
        using (RSA rsa = RSA.Create(2048))
        {
            RSAParameters key = rsa.ExportParameters(true);
            byte[] message = Enumerable.Range(1, 200).Select(i => (byte)i).ToArray();

            // The 200-byte message fits below the 256-byte modulus of a 2048-bit key, so it can go
            // through unpadded.
            byte[] encrypted = RSAEnginLite.EncryptBytes(message, key);

            Assert.NotEqual(message, encrypted);
            Assert.Equal(message, RSAEnginLite.DecryptBytes(encrypted, key));
            // An input longer than the 256-byte modulus comes back as an empty array rather than
            // raising an exception.
            Assert.Empty(RSAEnginLite.DecryptBytes(new byte[257], key));
        }
    }

    private static byte[] Sm1(bool encrypt, byte[] key, byte[] block)
    {
        var engine = new SM1Engine();
        // SM1KeyParameter carries the key together with the count 8; both directions are given the
        // same value.
        engine.Init(encrypt, new SM1KeyParameter(key, 8));
        byte[] output = new byte[16];
        // ProcessBlock returns the number of bytes it wrote, which here is one 16-byte block.
        Assert.Equal(16, engine.ProcessBlock(block, 0, output, 0));
        return output;
    }

    [Fact]
    public void Sm1DecryptsWhatItEncryptsWith16And32ByteKeys()
    {
        byte[] block = Enumerable.Range(0, 16).Select(i => (byte)(i * 17)).ToArray();
        byte[] key16 = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        byte[] key32 = Enumerable.Range(1, 32).Select(i => (byte)(i * 3)).ToArray();

        byte[] cipher16 = Sm1(true, key16, block);
        byte[] cipher32 = Sm1(true, key32, block);

        Assert.NotEqual(block, cipher16);
        // The same block under different keys must give different ciphertexts.
        Assert.NotEqual(cipher16, cipher32);
        Assert.Equal(block, Sm1(false, key16, cipher16));
        Assert.Equal(block, Sm1(false, key32, cipher32));
    }

    [Fact]
    public void Sm1RefusesUseBeforeInitAPlainKeyAndShortBuffers()
    {
        var engine = new SM1Engine();
        Assert.Throws<InvalidOperationException>(() => engine.ProcessBlock(new byte[16], 0, new byte[16], 0));
        Assert.Throws<ArgumentException>(() => engine.Init(true, new KeyParameter(new byte[16])));

        engine.Init(true, new SM1KeyParameter(new byte[16], 8));
        // Offset 1 in a 16-byte input leaves only 15 bytes, which is short of a whole block.
        Assert.Throws<DataLengthException>(() => engine.ProcessBlock(new byte[16], 1, new byte[16], 0));
        // Offset 8 in a 20-byte output leaves 12 bytes, so the output length check fails.
        Assert.Throws<OutputLengthException>(() => engine.ProcessBlock(new byte[16], 0, new byte[20], 8));
    }
}
