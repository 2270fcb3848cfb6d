/*
 * Serializes an erase request as three 32-bit words in host order (address, sector and sector
 * size), 12 bytes in all, and parses them back in the same order. For example, address 0x1000,
 * sector 2 and size 4096 on a little-endian host give 00 10 00 00 02 00 00 00 00 10 00 00.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ISPCore.Packet
{
    /// <summary>
    /// 擦除数据翻页
    /// </summary>
    public class WPacketEraseFlash : PacketStruct
    {
        public uint Address;
        public uint Sector;
        public uint SectorSize;

        public WPacketEraseFlash(uint address, uint sector, uint sectorSize)
        {
            Address = address;
            Sector = sector;
            SectorSize = sectorSize;
        }

        public WPacketEraseFlash(byte[] commandbyte)
        {
            ToStruct(commandbyte);
        }

        public byte[] ToBytes()
        {
            List<byte> Data_List = new List<byte>();
            Data_List.AddRange(BitConverter.GetBytes(Address));
            Data_List.AddRange(BitConverter.GetBytes(Sector));
            Data_List.AddRange(BitConverter.GetBytes(SectorSize));
            return Data_List.ToArray();
        }

        public void ToStruct(byte[] commandbyte)
        {
            // Reads from fixed offsets 0, 4 and 8, so commandbyte needs at least 12 bytes; any
            // extra bytes are ignored.
            Address = BitConverter.ToUInt32(commandbyte.Take(4).ToArray(), 0);
            Sector = BitConverter.ToUInt32(commandbyte.Skip(4).Take(4).ToArray(), 0);
            SectorSize = BitConverter.ToUInt32(commandbyte.Skip(8).Take(4).ToArray(), 0);
        }
    }
}
