/*
 * Describes the chip serial packet: a one-byte Stage and a 16-byte ChipSN, sent with header 0x21
 * and answered by 0x20.
 */
using ISPCore.Chip;
using ISPCore.Util;
using net.talrotix.Util;

namespace ISPCore.Packet
{
    public class PacketSN : PacketBase
    {
        public PacketSN() : base(0x21, 0x20)
        {
            RegisterItem(new PacketItem("Stage", 0, 1, PacketItem.VByteToBytes, PacketItem.VByteFromBytes));
            RegisterItem(new PacketItem("ChipSN", 0, 16, PacketItem.VBytesToBytes, PacketItem.VBytesFromBytes));
        }
    }
}
