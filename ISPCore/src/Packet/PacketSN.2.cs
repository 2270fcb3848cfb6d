/*
 * Packet sent with header 0x21 and expecting 0x20, made of a one-byte Stage item and a 16-byte
 * ChipSN item.
 */
namespace ISPCore.Packet
{
    public class PacketSN : PacketBase
    {
        public PacketSN()
            : base(0x21, 0x20)
        {
			RegisterItem(new PacketItem("Stage", 0, 1, 
                PacketItem.VByteToBytes, PacketItem.VByteFromBytes));

			RegisterItem(new PacketItem("ChipSN", 0, 16, 
                PacketItem.VBytesToBytes, PacketItem.VBytesFromBytes));
            
        }
    }
}
