/*
 * Frames packets as STX 0x02, a type byte, a 16-bit little-endian length, the data, and then a
 * CRC16 over everything before it, stored low byte first. PacketEncode builds a frame from a
 * Packet. A receiver runs PacketCheck on the raw bytes and then PacketDecode, which trusts the
 * length and does not check the CRC itself.
 */
using ISPCore.Util;
using System;
using System.Linq;

namespace ISPCore.Packet
{
    /// <summary>
    /// SCPU协议
    /// </summary>
    public class SCPUPacket
    {
        public struct Packet
        {
            public byte Header;
            public ushort Length;
            public byte[] Data;

            public Packet(byte header, int length, byte[] data)
            {
                Header = header;
                // Length is cut to 16 bits, and for encoding Data must hold at least that many
                // bytes.
                Length = (ushort)length;
                Data = data;
            }
        }

        /// <summary>
        /// SCPU编码
        /// </summary>
        /// <param name="SendPacket"></param>
        /// <returns></returns>
        public static byte[] PacketEncode(Packet SendPacket)
        {
            // These two header values skip framing: the result is the header byte repeated 100
            // times, with no length and no CRC.
            switch (SendPacket.Header)
            {
                case (byte)Header.SerialHandshake2:
                case (byte)Header.SerialHandshake1:
                    return Enumerable.Repeat(SendPacket.Header, 100).ToArray();
            }
            // The frame is 4 header bytes, plus the data, plus 2 CRC bytes. For example, 3 data
            // bytes give a 9-byte frame, with the CRC computed over bytes 0 to 6 and stored at 7
            // and 8.
            ushort ALen = (ushort)(4 + SendPacket.Length + 2);
            byte[] A = new byte[ALen];
            A[0] = 0x02;
            A[1] = SendPacket.Header;
            A[2] = unchecked((byte)(SendPacket.Length & 0xFF));
            A[3] = unchecked((byte)(SendPacket.Length >> 8 & 0xFF));
            // A zero length skips the copy, so Data may be null in that case.
            if (SendPacket.Length > 0)
            {
                Array.Copy(SendPacket.Data, 0, A, 4, SendPacket.Length);
            }
            //计算CRC
            ushort Crc = CRC.CalculateCRC16(A, 0, ALen - 2);
            A[ALen - 2] = unchecked((byte)(Crc & 0xFF));
            A[ALen - 1] = unchecked((byte)(Crc >> 8 & 0xFF));
            return A;
        }

        /// <summary>
        /// SCPU包头验证
        /// </summary>
        /// <param name="ReadBytes"></param>
        /// <returns></returns>
        public static bool PacketCheck(byte[] ReadBytes)
        {
            //包格式为：STX（02） type length(2) data(m) crc1 crc2
            int DataLen = (ReadBytes[3] << 8 | ReadBytes[2]) + 4;//计算完整数据包长度
            // Bytes after the CRC are allowed, but fewer than the declared length plus the CRC
            // fails. At least four bytes must be present, because the length is read before this
            // test.
            if (DataLen + 2 > ReadBytes.Length)
            {
                return false;
            }
            //计算CRC
            ushort Crc = CRC.CalculateCRC16(ReadBytes, 0, DataLen);
            return (Crc & 0xFF) == ReadBytes[DataLen] && (Crc >> 8 & 0xFF) == ReadBytes[DataLen + 1];
        }

        /// <summary>
        /// SCPU解码
        /// </summary>
        /// <param name="ReadBytes"></param>
        /// <returns></returns>
        public static Packet PacketDecode(byte[] ReadBytes)
        {
            // Without a leading STX the result is a default Packet: header 0, length 0, Data null.
            if (ReadBytes[0] != 0x02)
            {
                return new Packet();
            }
            Packet RecPacket = new Packet { Header = ReadBytes[1], Length = (ushort)(ReadBytes[3] << 8 | ReadBytes[2]) };
            RecPacket.Data = new byte[RecPacket.Length];
            // The copy throws if the buffer is shorter than the declared length, which is why
            // PacketCheck runs first.
            Array.Copy(ReadBytes, 4, RecPacket.Data, 0, RecPacket.Length);
            return RecPacket;
        }
    }
}
