/*
 * Checks SCPUPacket framing and Packets buffering without any serial port. Frames encoded from a
 * header and data pass PacketCheck and decode back. The CRC helpers match standard check values,
 * and handshake headers become plain repeated bytes. Packets rebuilds frames from single incoming
 * bytes and queues outgoing ones.
 */
using System.Linq;
using System.Text;
using ISPCore.Packet;
using ISPCore.Util;
using Xunit;

public class FrameTests
{
    [Fact]
    public void EncodedFramePassesCheckAndDecodesBackAndAFlippedByteFails()
    {
        byte[] frame = SCPUPacket.PacketEncode(new SCPUPacket.Packet(0x21, 3, new byte[] { 1, 2, 3 }));

        // Three data bytes give a nine-byte frame, so framing adds six bytes.
        Assert.Equal(9, frame.Length);
        Assert.True(SCPUPacket.PacketCheck(frame));
        SCPUPacket.Packet packet = SCPUPacket.PacketDecode(frame);
        Assert.Equal(0x21, packet.Header);
        Assert.Equal(new byte[] { 1, 2, 3 }, packet.Data);

        // Changing a single bit of the frame must make PacketCheck fail.
        frame[5] ^= 0x01;
        Assert.False(SCPUPacket.PacketCheck(frame));
    }

    [Fact]
    public void ChecksumsGiveTheirCheckValues()
    {
        byte[] check = Encoding.ASCII.GetBytes("123456789");
        // "123456789" is the usual CRC check input. 0x29B1 is the CRC-16/CCITT-FALSE check value
        // and 0xCBF43926 the standard CRC-32 one.
        Assert.Equal(0x29B1, CRC.CalculateCRC16(check, 0, 9));
        Assert.Equal(0xCBF43926u, CRC.CalculateCRC32(check, 0, 9));
        // The list overload honours the offset, skipping the leading 0xFF.
        Assert.Equal(0xCBF43926u, CRC.CalculateCRC32(new byte[] { 0xFF }.Concat(check).ToList(), 1, 9));
    }

    [Fact]
    public void HandshakeHeadersAreRawBurstsWithoutFraming()
    {
        byte[] burst = SCPUPacket.PacketEncode(new SCPUPacket.Packet(0xF8, 0, null));
        // Header 0xF8 with no data goes out as 100 copies of the header byte, with no length or
        // CRC.
        Assert.Equal(100, burst.Length);
        Assert.All(burst, b => Assert.Equal(0xF8, b));
    }

    [Fact]
    public void PacketsReassemblesFramesFromAByteStreamAndSkipsNoise()
    {
        var packets = new Packets();
        byte[] first = SCPUPacket.PacketEncode(new SCPUPacket.Packet(0x81, 2, new byte[] { 0xAA, 0xBB }));
        byte[] empty = SCPUPacket.PacketEncode(new SCPUPacket.Packet(0x80, 0, null));
        byte[] stream = new byte[] { 0xF8, 0xF8 }.Concat(first).Concat(empty).ToArray();

        // DealReadByte returns true only on the byte that completes a frame, so the two leading
        // 0xF8 bytes are passed over.
        int completed = stream.Count(b => packets.DealReadByte(b));

        Assert.Equal(2, completed);
        Assert.Equal(first, packets.ReadyToRead());
        Assert.Equal(empty, packets.ReadyToRead());
        // Once nothing is left, ReadyToRead returns an empty array rather than null.
        Assert.Empty(packets.ReadyToRead());
    }

    [Fact]
    public void WriteQueueHandsOutFramesInOrderAndTrimsABacklogToTheNewest15()
    {
        var packets = new Packets();
        packets.AddWritebuffer(new byte[] { 1 });
        packets.AddWritebuffer(new byte[] { 2 });
        Assert.Equal(new byte[] { 1 }, packets.ReadyToWrite());
        Assert.Equal(new byte[] { 2 }, packets.ReadyToWrite());
        Assert.Empty(packets.ReadyToWrite());

        for (byte i = 0; i < 20; i++)
        {
            packets.AddWritebuffer(new byte[] { i });
        }
        // After 20 queued frames the first read still returns frame 0 and the next returns frame
        // 5, so frames 1 to 4 were dropped.
        Assert.Equal(new byte[] { 0 }, packets.ReadyToWrite());
        Assert.Equal(new byte[] { 5 }, packets.ReadyToWrite());
    }
}
