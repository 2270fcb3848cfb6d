/*
 * Unit tests that pin down the library's helpers through their public calls: hex parsing and
 * formatting, random values, firmware section merging, item-based packet serialisation, the flash
 * option record and its byte form, and log delivery. Each test builds its own inputs and checks
 * results with xUnit assertions. Only the logging test touches shared state, the static
 * Logger.OnLog event, and it detaches its listener in a finally block so later tests do not
 * receive its messages.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Xml.Linq;
using ISPCore.Chip;
using ISPCore.FileResolver;
using ISPCore.Packet;
using ISPCore.Util;
using net.talrotix.Util;
using Xunit;

public class UtilTests
{
    [Fact]
    public void HexConvertsBytesAndTextWithSeparatorsAndStamps()
    {
        Assert.Equal(new byte[] { 0x0A, 0x1B, 0x2C }, Hex.GetBytes("0A-1B:2C"));
        // An odd digit count or a non-hex character yields an empty array rather than an
        // exception.
        Assert.Empty(Hex.GetBytes("0A1"));
        Assert.Empty(Hex.GetBytes("0G"));
        Assert.Equal("01-02-03-", Hex.GetString(new byte[] { 1, 2, 3 }, "-"));
        // With stamp index 1, no separator follows the byte at that index, so 02 and 03 run
        // together while the other bytes keep theirs.
        Assert.Equal("01-0203-", Hex.GetString(new byte[] { 1, 2, 3 }, "-", new[] { 1 }));
        // Arguments 1 and 5 reach past the three bytes, yet only bytes 1 and 2 come out, and no
        // separator is used.
        Assert.Equal("0203", Hex.GetString(new byte[] { 1, 2, 3 }, 1, 5));
        Assert.Equal("", Hex.GetString(null));
    }

    [Fact]
    public void RandHelperGivesKeyBytesAndBoundedNumbers()
    {
        Assert.Equal(32, RandHelper.GetBytes(32).Length);
        // Bounds 3 and 4 can only produce 3, which shows the upper bound is exclusive.
        Assert.Equal(3, RandHelper.GetInt(3, 4));
    }

    [Fact]
    public void MergeJoinsALaterSectionAfterPaddingAndKeepsItsOwnBytesOtherwise()
    {
        var first = new FirmwareSection(0x1000, 2) { Binary = new byte[] { 1, 2 } };
        var later = new FirmwareSection(0x1003, 1) { Binary = new byte[] { 3 } };
        var overlapping = new FirmwareSection(0x1001, 1) { Binary = new byte[] { 9 } };

        // The first section ends at 0x1001 and the later one starts at 0x1003, so the single gap
        // byte at 0x1002 gets the fill value 0xFF; End is the last byte's address.
        FirmwareSection joined = first.Merge(later, 0xFF);
        Assert.Equal(new byte[] { 1, 2, 0xFF, 3 }, joined.Binary);
        Assert.Equal(0x1003u, joined.End);

        // The overlapping section starts inside the first one, so the first section's bytes come
        // back unchanged and the fill value is unused.
        FirmwareSection kept = first.Merge(overlapping, 0);
        Assert.Equal(new byte[] { 1, 2 }, kept.Binary);
        Assert.Equal(new byte[] { 1, 2, 0, 3 }, kept.Merge(later, 0).Binary);
    }

    [Fact]
    public void ItemPacketsSerialiseOnlyWhenEveryItemHasAValue()
    {
        var packet = new PacketSN();
        // A fresh packet has no item values, so GetBytes returns null; an unknown item name also
        // gives null.
        Assert.Null(packet.GetBytes());
        Assert.Null(packet.GetItem("Missing"));

        packet.GetItem("Stage").Value = (byte)2;
        Assert.False(packet.IsPacketItemsAvailable);
        packet.GetItem("ChipSN").Value = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();

        // ChipSN was given 20 bytes, but only its first 16 are serialised, after the one-byte
        // Stage.
        Assert.Equal(new byte[] { 2 }.Concat(Enumerable.Range(1, 16).Select(i => (byte)i)), packet.GetBytes());
        Assert.Equal(0x21, packet.PacketHeader);
        byte[] sn = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        Assert.True(packet.GetItem("ChipSN").TryParse(sn, out object parsed));
        Assert.Equal(sn, parsed);
        // Starting at offset 1 leaves only 15 bytes, too few for the 16-byte item.
        Assert.False(packet.GetItem("ChipSN").TryParse(sn, 1, out parsed));
        // Offset 1 plus length 4 runs past a 3-byte buffer, so the result is null rather than an
        // exception.
        Assert.Null(PacketItem.VBytesFromBytes(new byte[3], 1, 4));
        Assert.Equal(new byte[] { 2, 3 }, PacketItem.VBytesFromBytes(new byte[] { 1, 2, 3 }, 1, 2));
    }

    [Fact]
    public void FlashOptionRoundTripsThroughItsXmlRecordAndTakesGridEdits()
    {
        var option = new WPacketFlashOption { FlashName = "W25Q64", FlashID = "4017", FlashManu = "EF", FlashSize = "8388608" };
        option.QE = new WPacketFlashOption.flashcmd(0x31, 0x02, 0x0200);
        XElement record = option.XmlRecord;

        var loaded = new WPacketFlashOption { XmlRecord = record };
        Assert.Equal(option.ToBytes(), loaded.ToBytes());
        Assert.Equal("31", loaded.CmdOptions.QE);
        Assert.Equal(24, loaded.ToBytes().Length);

        loaded.CmdOptions.Id = "9F";
        // An edit through CmdOptions updates both the XML record and the parsed command.
        Assert.Equal("9F", loaded.XmlRecord.Element("Id").Attribute("Cmd").Value);
        Assert.Equal(0x9F, loaded.Id.Cmd);

        loaded.IsFlashOptionIDNeeded = true;
        loaded.IsFlashOptionDataNeeded = true;
        byte[] full = loaded.ToBytes();
        // With the ID and data options enabled, the form grows from 24 to 40 bytes. Bytes 4 to 7
        // hold ID 0x4017 low byte first, then the manufacturer byte and a zero.
        Assert.Equal(40, full.Length);
        Assert.Equal(new byte[] { 0x17, 0x40, 0xEF, 0 }, full.Skip(4).Take(4));
    }

    [Fact]
    public void LogMessagesReachSubscribersWithTheirTypeAndFormattedText()
    {
        var units = new ConcurrentQueue<LogUnit>();
        LogEvent listener = units.Enqueue;
        Logger.OnLog += listener;
        try
        {
            // These calls are made only for the log lines they emit: a debug line from the chip
            // lookup and a warning from parsing a 20-byte buffer.
            Chips.GetChip("MH1000", false);
            new RPacketChipSN(new byte[20], false);
            Logger.Error("left {0} as it is");
        }
        finally
        {
            Logger.OnLog -= listener;
        }

        Assert.Contains(units, u => u.Type == LogType.Debug && u.Message == "Chip index name: MH1000.");
        Assert.Contains(units, u => u.Type == LogType.Warn && u.Message == "Parsing error! Chip may not be supported!");
        // Without format arguments, the placeholder text reaches subscribers unchanged.
        Assert.Contains(units, u => u.Type == LogType.Error && u.Message == "left {0} as it is");
    }
}
