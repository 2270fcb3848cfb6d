/*
 * Builds and parses a download payload: a 4-byte address in host order followed by the data bytes.
 * ToBytes and ToStruct are inverses of each other. NackInfo and IsLastPacket travel with the
 * object but are never written to the payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ISPCore.Packet
{
    /// <summary>
    /// 发送数据
    /// </summary>
    public class WPacketDownload : PacketStruct
    {
        public uint Address;
        public byte[] Data;
        public string NackInfo;
        public bool IsLastPacket;

        public WPacketDownload(uint address, byte[] data)
        {
            Address = address;
            Data = data;
        }

        public WPacketDownload(byte[] commandbyte)
        {
            ToStruct(commandbyte);
        }

        public WPacketDownload(byte[] commandbyte, string nackInfo)
        {
            ToStruct(commandbyte);
            NackInfo = nackInfo;
        }

        public byte[] ToBytes()
        {
            List<byte> Data_List = new List<byte>();
            Data_List.AddRange(BitConverter.GetBytes(Address));
            Data_List.AddRange(Data);
            return Data_List.ToArray();
        }

        public void ToStruct(byte[] commandbyte)
        {
            // commandbyte needs at least 4 bytes. Everything after the address becomes Data, which
            // may be empty.
            Address = BitConverter.ToUInt32(commandbyte.Take(4).ToArray(), 0);
            Data = commandbyte.Skip(4).Take(commandbyte.Length - 4).ToArray();
        }
    }
}
