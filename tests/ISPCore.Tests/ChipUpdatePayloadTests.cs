/*
 * Checks the bytes that WPacketChipUpdate.ToBytes produces for chips looked up by name. Full
 * updates are compared against a layout rebuilt by hand in Expected. Stage-only updates should
 * shrink to the serial, or to one short block for MH1903.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using ISPCore.Chip;
using ISPCore.Packet;
using Xunit;

public class ChipUpdatePayloadTests
{
    private static readonly byte[] Key = Enumerable.Range(1, 65).Select(i => (byte)i).ToArray();

    private static WPacketChipUpdate Update(string chipName, bool isChipStageUpdate)
    {
        return new WPacketChipUpdate(Chips.GetChip(chipName, false), isChipStageUpdate, new byte[] { 9, 8, 7, 6 }, 1000, 0x0103, 5, 0x1234, Key,
            true, false, false, new string('1', 32), new string('2', 32), "", "");
    }

    private static byte[] Expected(byte map, bool otpKey, bool zeros)
    {
        // The 65-byte key is zero-padded to 264 bytes. Both the copy placed in the payload and the
        // SHA-256 digest use this padded form.
        byte[] padded = Key.Concat(new byte[264 - Key.Length]).ToArray();
        // The 0x1234 argument appears little-endian as 0x34,0x12. Sixteen 0x22 bytes (from the
        // second 32-character string) appear only in the OTP-key case, and sixteen 0x11 bytes
        // (from the first) always end the payload.
        return padded
            .Concat(new byte[] { 0, 0, 0x34, 0x12, 0x03, map })
            .Concat(zeros ? new byte[16] : new byte[0])
            .Concat(otpKey ? Enumerable.Repeat((byte)0x22, 16) : new byte[0])
            .Concat(SHA256.HashData(padded))
            .Concat(Enumerable.Repeat((byte)0x11, 16))
            .ToArray();
    }

    [Fact]
    public void S021PayloadCarriesItsOwnMapAndTheOtpKey()
    {
        Assert.Equal(Expected(0x0F, true, false), Update("MH1902S", false).ToBytes());
    }

    [Fact]
    public void S022AndS023PayloadsCarryTheirOwnSingleMap()
    {
        Assert.Equal(Expected(0x07, false, false), Update("MH1902S-SMV1", false).ToBytes());
        Assert.Equal(Expected(0x07, false, true), Update("MH1902T", false).ToBytes());
    }

    [Fact]
    public void AStageUpdateSendsOnlyTheSerial()
    {
        Assert.Equal(new byte[] { 9, 8, 7, 6 }, Update("MH1902S", true).ToBytes());
        WPacketChipUpdate s031 = Update("MH1903", true);
        // For MH1903 the stage update is 276 bytes: 4 for the serial plus the sum 2+2+2+2+264.
        Assert.Equal(4 + 2 + 2 + 2 + 2 + 264, s031.ToBytes().Length);
    }
}
