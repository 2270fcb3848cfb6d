/*
 * Tests FirmwareFile against files written to a per-instance temporary folder. It covers Intel HEX
 * and .bin import, fitting sections into a chip's storages, building and CRC-checking the image
 * header, packaging into .usig or .sig files, and signing the header with RSA, ECDSA or SM2 keys
 * read from PEM files. The usual order is Import, then Address and HashOption, FetchStorages,
 * UpdateHeader, and finally UpdateSignedHeader or Package. Signatures are checked with
 * BouncyCastle verifiers directly, and one test runs the example program over a serial Link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ISPCore.Chip;
using ISPCore.Encryption;
using ISPCore.FileResolver;
using ISPCore.Util;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

public sealed class FirmwareFileTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which Dispose removes with all its contents.
    /// </summary>
    private readonly string Folder = Directory.CreateTempSubdirectory("isp-fw-").FullName;
    private static readonly byte[] Image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();

    public void Dispose()
    {
        Directory.Delete(Folder, true);
    }

    private static string Record(byte type, int address, params byte[] data)
    {
        byte[] record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
        // Builds an Intel HEX line: byte count, 16-bit address high byte first, record type, then
        // data. The checksum is the two's complement of the sum of all those bytes, and everything
        // is written as uppercase hex after a colon.
        return ":" + Hex.GetString(record) + ((byte)-record.Sum(b => b)).ToString("X2");
    }

    private string Write(string name, params string[] lines)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// A .bin of Image placed in MH2457's flash, by default at its load address, with its header
    /// built.
    /// </summary>
    private FirmwareFile BinWithHeader(uint hashOption, uint address = 0x8001000)
    {
        string path = Path.Combine(Folder, "app.bin");
        File.WriteAllBytes(path, Image);
        var firmware = new FirmwareFile();
        firmware.Import(path);
        firmware.Address = address;
        firmware.HashOption = hashOption;
        // FetchStorages is called before UpdateHeader. At the default address the image fits
        // MH2457's storages, so the call returns true.
        Assert.True(firmware.FetchStorages(Chips.GetChip("MH2457", false).Storages));
        firmware.UpdateHeader();
        return firmware;
    }

    [Fact]
    public void HexImportJoinsRecordsAcrossAnExtendedLinearAddressAndSplitsAtAGap()
    {
        byte[] low = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
        byte[] high = Enumerable.Range(16, 16).Select(i => (byte)i).ToArray();
        // The first 0x0801 block puts 0xEE at 0x08010100. The 0x0800 block puts 16 bytes at
        // 0x0800FFF0, ending at 0x08010000, where the next 0x0801 block continues with 16 more
        // bytes, so those two records join. Type 5 (start address) and type 1 (end of file) close
        // the file.
        string path = Write("app.hex",
            Record(4, 0, 0x08, 0x01),
            Record(0, 0x0100, 0xEE),
            Record(4, 0, 0x08, 0x00),
            Record(0, 0xFFF0, low),
            Record(4, 0, 0x08, 0x01),
            Record(0, 0x0000, high),
            Record(5, 0, 0x08, 0x00, 0x10, 0x01),
            Record(1, 0));

        var firmware = new FirmwareFile();
        firmware.Import(path);

        // Sections come out ordered by start address even though 0xEE was read first. The gap from
        // 0x08010010 to 0x08010100 keeps 0xEE in a section of its own.
        Assert.Equal(2, firmware.SectionList.Count);
        Assert.Equal(0x0800FFF0u, firmware.SectionList[0].Start);
        Assert.Equal(low.Concat(high), firmware.SectionList[0].Binary);
        Assert.Equal(0x08010100u, firmware.SectionList[1].Start);
        Assert.Equal(new byte[] { 0xEE }, firmware.SectionList[1].Binary);
        // Address takes the lowest section start, not the start address given by the type 5
        // record.
        Assert.Equal(0x0800FFF0u, firmware.Address);
    }

    [Fact]
    public void MalformedHexIsRefused()
    {
        string good = Record(0, 0x1000, 1, 2);
        // Replacing the last two hex digits with 00 breaks the checksum.
        string badChecksum = good.Substring(0, good.Length - 2) + "00";
        var firmware = new FirmwareFile();

        Assert.Throws<FileFormatException>(() => firmware.Import(Write("bad.hex", badChecksum, Record(1, 0))));
        // This record has too few digits for its declared two data bytes plus a checksum.
        Assert.Throws<FileFormatException>(() => firmware.Import(Write("short.hex", ":0210000001", Record(1, 0))));
        Assert.Throws<FileFormatException>(() => firmware.Import(Write("nocolon.hex", good.Substring(1))));
        // A well-formed record is still refused under a .txt extension.
        Assert.Throws<FileFormatException>(() => firmware.Import(Write("app.txt", good)));
    }

    [Fact]
    public void FetchStoragesMergesSectionsPerStorageWithPadding()
    {
        // Data lies at 0x08001000 (two bytes), 0x08001004 and 0x08000000, and at 0x20018200 after
        // the upper address switches to 0x2001.
        string path = Write("app.hex",
            Record(4, 0, 0x08, 0x00),
            Record(0, 0x1000, 1, 2),
            Record(0, 0x1004, 3),
            Record(0, 0x0000, 9),
            Record(4, 0, 0x20, 0x01),
            Record(0, 0x8200, 7),
            Record(1, 0));
        var firmware = new FirmwareFile { PaddingByte = 0xFF };
        firmware.Import(path);
        firmware.HashOption = 2;

        Assert.True(firmware.FetchStorages(Chips.GetChip("MH2457", false).Storages));

        Assert.Equal(2, firmware.FetchedStorages.Count);
        FirmwareSection flash = firmware.FetchedStorages[0].LoadSection;
        Assert.Equal(0x8001000u, flash.Start);
        // The two-byte gap at 0x08001002 is filled with PaddingByte 0xFF. The byte 9 at 0x08000000
        // lies below the flash load start 0x8001000 and does not appear.
        Assert.Equal(new byte[] { 1, 2, 0xFF, 0xFF, 3 }, flash.Binary);
        Assert.Equal(0x20018200u, firmware.FetchedStorages[1].LoadSection.Start);
        // With two fetched storages the header is 100 bytes, compared with 92 for the
        // single-section images below.
        Assert.True(firmware.UpdateHeader() && firmware.Header.Length == 100);
        var imported = new FirmwareFile();
        // Packaging the unsigned header writes a file that imports back to the same header.
        imported.Import(firmware.Package(firmware.Header));
        Assert.Equal(firmware.Header, imported.Header);
        // With no storages to fit into, FetchStorages returns false.
        Assert.False(new FirmwareFile().FetchStorages(new Storage[0]));
    }

    [Fact]
    public void UpdateHeaderHashesTheImageWithSha256OrSha512()
    {
        byte[] sha256 = BinWithHeader(2).Header;
        byte[] sha512 = BinWithHeader(4).Header;

        foreach (byte[] header in new[] { sha256, sha512 })
        {
            // The header layout checked here: magic 0x5555AAAA at 0, load address at 8, image
            // length at 12, a 64-byte hash field at 24, and a CRC-32 of bytes 4 to 87 stored at
            // 88.
            Assert.Equal(92, header.Length);
            Assert.Equal(0x5555AAAAu, BitConverter.ToUInt32(header, 0));
            Assert.Equal(0x8001000u, BitConverter.ToUInt32(header, 8));
            Assert.Equal((uint)Image.Length, BitConverter.ToUInt32(header, 12));
            Assert.Equal(CRC.CalculateCRC32(header, 4, 84), BitConverter.ToUInt32(header, 88));
        }
        // A SHA-256 digest fills the first 32 bytes of the 64-byte field and the rest stays zero;
        // SHA-512 fills all 64.
        Assert.Equal(SHA256.HashData(Image).Concat(new byte[32]), sha256.Skip(24).Take(64));
        Assert.Equal(SHA512.HashData(Image), sha512.Skip(24).Take(64));
        // HashOption 3 is neither of the two options above and leaves the header invalid.
        Assert.False(BinWithHeader(3).IsHeaderValid);
    }

    [Fact]
    public void APackageImportsBackToTheSameHeaderAndImageAndADamagedOneIsRefused()
    {
        FirmwareFile firmware = BinWithHeader(2, 0x8002000);
        // An unsigned header is packaged under the image's name with a .usig extension, in the
        // same folder.
        string package = firmware.Package(firmware.Header);

        Assert.Equal(Path.Combine(Folder, "app.usig"), package);
        var imported = new FirmwareFile();
        imported.Import(package);
        Assert.Equal(firmware.Header, imported.Header);
        Assert.Equal(Image, imported.SectionList.Single().Binary);
        Assert.Equal(0x8002000u, imported.Address);
        Assert.Equal(2u, imported.HashOption);
        // A header read from a package cannot be rebuilt by UpdateHeader.
        Assert.False(imported.UpdateHeader());

        byte[] bytes = File.ReadAllBytes(package);
        // Flipping a single bit deep in the file is enough for import to refuse the package.
        bytes[400] ^= 0x01;
        File.WriteAllBytes(package, bytes);
        Assert.Throws<FileFormatException>(() => new FirmwareFile().Import(package));

        string unsignedAsSig = Path.Combine(Folder, "app.sig");
        File.Copy(firmware.Package(firmware.Header), unsignedAsSig);
        // The same unsigned content under a .sig name is refused, so the extension has to agree
        // with whether the header is signed.
        Assert.Throws<FileFormatException>(() => new FirmwareFile().Import(unsignedAsSig));

        // The storages fetched for the .bin (flash loaded from 0x8001000) do not place the package.
        firmware.Import(package);
        Assert.Equal(0x8002000u, firmware.Address);
    }

    private static SecureRandom SeededRandom()
    {
        // The fixed seed gives the same RSA key on every run, which the version-89 remark below
        // depends on.
        SecureRandom random = SecureRandom.GetInstance("SHA256PRNG", false);
        random.SetSeed(42);
        return random;
    }

    private string WritePem(string name, object key)
    {
        string path = Path.Combine(Folder, name);
        using (var writer = new StreamWriter(path))
        {
            new PemWriter(writer).WriteObject(key);
        }
        return path;
    }

    private static AsymmetricCipherKeyPair EcKeyPair(DerObjectIdentifier curve)
    {
        var generator = new ECKeyPairGenerator("EC");
        // The EC tests only verify signatures, so their keys can come from fresh randomness.
        generator.Init(new ECKeyGenerationParameters(curve, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    [Fact]
    public void AnRsaSignedHeaderIsTheHeaderRaisedToThePrivateExponent()
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(SeededRandom(), 2048));
        AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
        FirmwareFile firmware = BinWithHeader(2);
        // Under this key, version 89 signs to a value whose first byte is zero.
        firmware.Version = 89;
        firmware.UpdateHeader();
        firmware.ImportKey(WritePem("rsa.pem", pair.Private));

        Assert.Equal("RSA2048", firmware.Key.KeyTypeName);
        Assert.True(firmware.UpdateSignedHeader());

        byte[] signed = firmware.SignedHeader;
        // The result is 4 header bytes followed by the 256-byte RSA block. The zero at index 4
        // shows that the block keeps its full width even when its top byte is zero.
        Assert.Equal(260, signed.Length);
        Assert.Equal(0, signed[4]);
        Assert.Equal(firmware.Header.Take(4), signed.Take(4));
        var publicKey = (RsaKeyParameters)pair.Public;
        // Applying the public exponent recovers the plain block.
        byte[] raw = RSAEnginLite.DecryptBytes(signed.Skip(4).ToArray(), new RSAParameters
        {
            Modulus = publicKey.Modulus.ToByteArrayUnsigned(),
            Exponent = publicKey.Exponent.ToByteArrayUnsigned()
        });
        byte[] expected = firmware.Header.Skip(4).Concat(new byte[256 - 88]).ToArray();
        // The recovered value can be shorter than 256 bytes, so it is left-padded with zeros
        // before being compared with header bytes 4 onward followed by zeros.
        Assert.Equal(expected, new byte[256 - raw.Length].Concat(raw));
        // Signed output is packaged with a .sig extension.
        Assert.Equal(Path.Combine(Folder, "app.sig"), firmware.Package(signed));
    }

    [Fact]
    public void EcdsaAndSm2SignedHeadersVerify()
    {
        // For each curve the table gives the expected KeyTypeName and KeyTypeCode, the
        // BouncyCastle algorithm to verify with (null marks SM2), and the byte width of each of r
        // and s.
        var cases = new[]
        {
            (Curve: SecObjectIdentifiers.SecP256r1, Name: "ECDSA256", Code: (ushort)0, Algorithm: "SHA256WITHECDSA", Width: 32),
            (Curve: SecObjectIdentifiers.SecP384r1, Name: "ECDSA384", Code: (ushort)0x4550, Algorithm: "SHA512WITHECDSA", Width: 48),
            (Curve: GMObjectIdentifiers.sm2p256v1, Name: "SM2", Code: (ushort)0, Algorithm: null, Width: 32),
        };
        foreach (var c in cases)
        {
            AsymmetricCipherKeyPair pair = EcKeyPair(c.Curve);
            FirmwareFile firmware = BinWithHeader(2);
            // SM2 keys are written in PKCS#8 form; the others are written as plain EC private
            // keys.
            object pem = c.Algorithm == null ? new Org.BouncyCastle.OpenSsl.Pkcs8Generator(pair.Private) : (object)pair.Private;
            firmware.ImportKey(WritePem("ec.pem", pem));
            byte[] id = Chips.GetChip("MH1902T", false).SM2ID;
            // Only SM2 signing gets an ID, taken from MH1902T's chip entry; the ECDSA cases set it
            // to null.
            firmware.Key.SM2ID = c.Algorithm == null ? id : null;

            Assert.Equal(c.Name, firmware.Key.KeyTypeName);
            Assert.Equal(c.Code, firmware.Key.KeyTypeCode);
            Assert.True(firmware.UpdateSignedHeader());

            byte[] signed = firmware.SignedHeader;
            // The signed header is 24 header bytes, then r and s, then a 4-byte CRC-32. That makes
            // 92 bytes for the 32-byte curves and 124 for P-384.
            Assert.Equal(24 + 2 * c.Width + 4, signed.Length);
            Assert.Equal(firmware.Header.Take(24), signed.Take(24));
            // The CRC covers everything from byte 4 to the end of s.
            Assert.Equal(CRC.CalculateCRC32(signed, 4, 20 + 2 * c.Width), BitConverter.ToUInt32(signed, 24 + 2 * c.Width));
            ISigner verifier = c.Algorithm == null ? new SM2Signer() : SignerUtilities.GetSigner(c.Algorithm);
            verifier.Init(false, c.Algorithm == null ? new ParametersWithID(pair.Public, id) : (ICipherParameters)pair.Public);
            Assert.True(SignsImage(verifier, signed, c.Width), c.Name);
            Assert.Equal(Path.Combine(Folder, "app.sig"), firmware.Package(signed));
        }
    }

    /// <summary>
    /// Whether the r||s of an EC signed header, each width bytes from offset 24, signs Image.
    /// </summary>
    private static bool SignsImage(ISigner verifier, byte[] signed, int width)
    {
        // The raw unsigned r and s are wrapped into a DER SEQUENCE of two INTEGERs, the form that
        // BouncyCastle's ECDSA and SM2 verifiers take.
        byte[] der = new DerSequence(
            new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, signed, 24, width)),
            new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, signed, 24 + width, width))).GetEncoded();
        // The verifier is fed the raw image, so the signature must be over the image itself rather
        // than over the header.
        verifier.BlockUpdate(Image, 0, Image.Length);
        return verifier.VerifySignature(der);
    }

    [Fact]
    public void TheExampleSignsAnSm2HeaderUnderTheConnectedChipsId()
    {
        // A 29-byte S023 reply whose serial starts with "2020C" is read as MH2020C, which has an SM2 ID.
        string mh2020c = "01" + "32303230430000000000000000000000" + "41040000" + "33323053" + "00000000";
        AsymmetricCipherKeyPair pair = EcKeyPair(GMObjectIdentifiers.sm2p256v1);
        string key = WritePem("sm2.pem", new Pkcs8Generator(pair.Private));
        string bin = Path.Combine(Folder, "app.bin");
        File.WriteAllBytes(bin, Image);

        string output;
        // connect is false, so the port stays free for the example program to open; the chip
        // answers its handshake with the reply above.
        using (var link = new Link(chip => chip.ChipReply = Hex.GetBytes(mh2020c), false))
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // The example is run with the port, the .bin file and the key file as its arguments.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "ISPExample.dll"), link.Port, bin, key })
            {
                start.ArgumentList.Add(arg);
            }
            using (Process example = Process.Start(start))
            {
                output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                Assert.Equal(0, example.ExitCode);
            }
        }

        const string Logged = "log Debug: Enc Header: ";
        // The signed header is parsed from hex out of the single stdout line the example logs with
        // that prefix.
        byte[] signed = Hex.GetBytes(output.Split('\n').Single(line => line.StartsWith(Logged)).Substring(Logged.Length).Trim());
        var verifier = new SM2Signer();
        // Verifying under MH2020C's SM2 ID shows the example used the ID of the chip it connected
        // to.
        verifier.Init(false, new ParametersWithID(pair.Public, Chips.GetChip("MH2020C", false).SM2ID));
        Assert.True(SignsImage(verifier, signed, 32));
    }

    [Fact]
    public void SigningNeedsAPrivateKeyAndAKeyFileMustHoldAKey()
    {
        FirmwareFile firmware = BinWithHeader(2);
        // No key has been imported yet, so signing returns false instead of throwing.
        Assert.False(firmware.UpdateSignedHeader());

        firmware.ImportKey(WritePem("public.pem", EcKeyPair(SecObjectIdentifiers.SecP256r1).Public));
        Assert.True(firmware.Key.IsValid);
        Assert.False(firmware.Key.IsPrivateKey);
        Assert.Equal("public.pem", firmware.KeyFileName);
        // A public key alone imports as valid, but UpdateSignedHeader throws when asked to sign
        // with it.
        Assert.ThrowsAny<Exception>(() => firmware.UpdateSignedHeader());

        string empty = Path.Combine(Folder, "empty.pem");
        File.WriteAllText(empty, "no key here\n");
        Assert.Throws<FileFormatException>(() => firmware.ImportKey(empty));
        // After the failed import, Key reports itself invalid.
        Assert.False(firmware.Key.IsValid);
    }
}
