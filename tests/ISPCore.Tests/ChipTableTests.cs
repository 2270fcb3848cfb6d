/*
 * Checks that the handshake replies the chip sends (13-, 17-, 29- and 37-byte ChipSN, 28-byte
 * DeviceSN, 49- and 64-byte DiskSN) are parsed into the right chip profile and fields. It also
 * checks that Chips.GetChip hands out independent profiles and how ChipProperty copies from a
 * parent and reports its stage. The ChipStandIn's default reply strings serve as fixtures, so
 * changing them changes what these tests expect.
 */
using System;
using System.Linq;
using System.Text;
using ISPCore.Chip;
using ISPCore.Packet;
using ISPCore.Util;
using Xunit;

public class ChipTableTests
{
    /// <summary>
    /// Builds a 13-byte reply: byte 02, four serial bytes, then 41 04 00 00, which the tests below
    /// read as boot version V1.2.1. The series comes last as ASCII stored backwards, so "1902" is
    /// sent as "2091".
    /// </summary>
    private static byte[] ChipReply13(string serialHex, string series)
    {
        return Hex.GetBytes("02" + serialHex + "41040000").Concat(Encoding.ASCII.GetBytes(series).Reverse()).ToArray();
    }

    [Fact]
    public void A13ByteReplyWithAZeroSerialIsMH1902SWithItsStorages()
    {
        var reply = new RPacketChipSN(ChipReply13("00000000", "1902"), false);

        Assert.Equal("MH1902S", reply.ChipIndexName);
        Assert.Equal("V1.2.1", reply.BootVersion);
        ChipProperty chip = reply.Chip;
        Assert.Equal("MH1902S", chip.Name);
        Assert.Equal(CoreEnum.S021, chip.Core);
        // Assert.Same requires the profile to share the static CheckMapS021 instance, not an equal
        // copy.
        Assert.Same(ChipProperty.CheckMapS021, chip.CheckBitMap);
        Assert.Equal(32768u, chip.MaxMSDTransferSize);
        Assert.True(chip.HasExternalFlash);
        Storage flash = chip.Storages.Single(s => s.Type == StorageType.Flash);
        Assert.Equal(0x1001000u, flash.LoadStart);
        Storage sram = chip.Storages.Single(s => s.Type == StorageType.SRAM);
        Assert.Equal(0x20008200u, sram.LoadStart);
        // End is inclusive, so End + 1 is the first address past SRAM.
        Assert.Equal(0x20010000u, sram.End + 1);
    }

    /// <summary>
    /// A serial of 00000000 gives plain MH1902S (see the test above); each of these values selects
    /// a different variant of the same "1902" series.
    /// </summary>
    [Theory]
    [InlineData("12345678", "MH1902S-BT")]
    [InlineData("41000000", "MH1902S-SM")]
    [InlineData("81000000", "MH1904")]
    [InlineData("01D4A351", "MH1902H")]
    public void The13ByteSerialPicksTheVariant(string serial, string name)
    {
        Assert.Equal(name, new RPacketChipSN(ChipReply13(serial, "1902"), false).Chip.Name);
    }

    [Fact]
    public void TheSecondSmVariantMovesItsFlashHeader()
    {
        // Four more bytes ("002" and a zero) make a 17-byte reply. With a zero serial this selects
        // the SM variant on core S022, whose flash load start moves by 0x20000, from 0x1001000 to
        // 0x1021000.
        byte[] reply = ChipReply13("00000000", "1902").Concat(new byte[] { 0x30, 0x30, 0x32, 0 }).ToArray();
        ChipProperty chip = new RPacketChipSN(reply, false).Chip;

        Assert.Equal("MH1902S-SM", chip.Name);
        Assert.Equal(CoreEnum.S022, chip.Core);
        Assert.Equal(0x1021000u, chip.Storages[0].LoadStart);
    }

    [Fact]
    public void An49ByteDiskReplyIsMH1903()
    {
        // The 49-byte default disk reply: device serial bytes D0..DF come back as uppercase hex,
        // and timeout bytes E8 03 read little-endian give 1000.
        var reply = new RPacketDiskSN(Hex.GetBytes(Stubs.ChipStandIn.DefaultDiskReply), false);

        Assert.Equal("MH1903", reply.Chip.Name);
        Assert.Equal(0x20040200u, reply.Chip.Storages.Single(s => s.Type == StorageType.SRAM).LoadStart);
        Assert.Equal("D0D1D2D3D4D5D6D7D8D9DADBDCDDDEDF", reply.DeviceSN);
        Assert.Equal(1000, reply.DeviceTimeout);
    }

    [Fact]
    public void The64ByteDiskReplyReadsTheDeviceBlockAfterItsSerial()
    {
        // Field layout of the 64-byte reply: series at 32, stored reversed; device serial at
        // 36-51; timeout at 52; check map at 54; key info at 56; auth count at 60. Bytes 0-31 stay
        // zero.
        byte[] reply = new byte[64];
        Encoding.ASCII.GetBytes("060U").CopyTo(reply, 32);
        Enumerable.Repeat((byte)0xDD, 16).ToArray().CopyTo(reply, 36);
        BitConverter.GetBytes((ushort)1000).CopyTo(reply, 52);
        BitConverter.GetBytes((ushort)0x00FF).CopyTo(reply, 54);
        BitConverter.GetBytes(0x12345678u).CopyTo(reply, 56);
        BitConverter.GetBytes(7u).CopyTo(reply, 60);

        var disk = new RPacketDiskSN(reply, false);

        Assert.Equal("U060", disk.ChipSeries);
        Assert.Equal("MH1706-V2", disk.ChipIndexName);
        // Each 0xDD byte prints as "DD", so 16 bytes give 32 'D' characters.
        Assert.Equal(new string('D', 32), disk.DeviceSN);
        Assert.Equal(1000, disk.DeviceTimeout);
        Assert.Equal(0x00FF, disk.DeviceCheckMap);
        Assert.Equal(0x12345678u, disk.DeviceKeyInfo);
        Assert.Equal(7u, disk.DeviceAuthCount);
    }

    [Fact]
    public void GetChipHandsOutCopiesAndKnowsNoUserBootOrUnknownName()
    {
        // The profile is changed after it is fetched, and a second fetch must still show the
        // defaults (stage 0, two storages). This shows that GetChip does not hand back the shared
        // table entry.
        ChipProperty first = Chips.GetChip("MH2457", false);
        first.StageValue = 3;
        first.Storages = new Storage[0];

        ChipProperty second = Chips.GetChip("MH2457", false);
        Assert.Equal(0, second.StageValue);
        Assert.Equal(2, second.Storages.Length);
        Assert.Null(Chips.GetChip("MH2457", true));
        Assert.Null(Chips.GetChip("MH9999", false));
        Assert.Null(Chips.GetChip(null, false));
    }

    [Fact]
    public void DerivedProfilesCopyEveryCapabilityFromTheirParent()
    {
        // A child built from a parent with a null second argument keeps the parent's name and
        // every capability flag and size.
        var parent = new ChipProperty("P") { Storages = new Storage[0], IsSupportDataRegion = true, IsSupportChipStage = true, MaxMSDTransferSize = 5 };
        var child = new ChipProperty(parent, null);

        Assert.Equal("P", child.Name);
        Assert.True(child.IsSupportDataRegion);
        Assert.True(child.IsSupportChipStage);
        Assert.Equal(5u, child.MaxMSDTransferSize);
        Assert.Throws<ArgumentNullException>(() => new ChipProperty((string)null));
    }

    [Fact]
    public void StageSkipsChipOnlyWithoutChipStageSupport()
    {
        // A StageValue of 2 reads as Device unless IsSupportChipStage is set, in which case it
        // reads as Chip.
        var chip = new ChipProperty("X") { StageValue = 2 };
        Assert.Equal(StageEnum.Device, chip.Stage);
        chip.IsSupportChipStage = true;
        Assert.Equal(StageEnum.Chip, chip.Stage);
    }

    [Fact]
    public void ReplyLayoutsReadTheirFields()
    {
        byte[] reply29 = Hex.GetBytes(Stubs.ChipStandIn.DefaultChipReply);
        var chip = new RPacketChipSN(reply29, false);
        Assert.Equal("S034", chip.ChipSeries);
        Assert.Equal("MH2457", chip.ChipIndexName);

        // Four extra bytes make the device reply 28 bytes; those trailing bytes 07 00 00 00 are
        // read as the auth count 7.
        var device = new RPacketDeviceSN(Hex.GetBytes(Stubs.ChipStandIn.DefaultDeviceReply + "07000000"));
        Assert.Equal(1000, device.DeviceTimeout);
        Assert.Equal(0x00FF, device.DeviceCheckMap);
        Assert.Equal(7u, device.DeviceAuthCount);

        // In a 37-byte reply the series sits at offset 29, stored reversed ("230S" reads "S032").
        // Together with byte 9 and the little-endian word at 33, it selects MH2101-V3-BF.
        byte[] reply37 = new byte[37];
        Encoding.ASCII.GetBytes("230S").CopyTo(reply37, 29);
        reply37[9] = 0x18;
        BitConverter.GetBytes(0x440B0000u).CopyTo(reply37, 33);
        Assert.Equal("MH2101-V3-BF", new RPacketChipSN(reply37, false).ChipIndexName);
    }
}
