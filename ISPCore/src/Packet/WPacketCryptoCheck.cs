/*
 * Wraps a 16-bit check map as the two-byte payload of the check-options command, written and read
 * in host byte order; ToStruct reads only the first two bytes.
 */
using System;
using System.Text;

namespace ISPCore.Packet
{
    /// <summary>
    /// 校验候选项
    /// </summary>
    public class WPacketCryptoCheck : PacketStruct
    {
        private ushort CheckMap;

        public WPacketCryptoCheck(ushort checkMap)
        {
            CheckMap = checkMap;
        }

        public byte[] ToBytes()
        {
            return BitConverter.GetBytes(CheckMap);
        }

        public void ToStruct(byte[] commandbyte)
        {
            CheckMap = BitConverter.ToUInt16(commandbyte, 0);
        }
    }
}
