/*
 * Frames packets for a serial link. PacketEncode wraps a header byte and payload as 0x02, header,
 * little-endian length, payload and a CRC-16 stored low byte first. PacketCheck verifies that CRC
 * on received bytes, and PacketDecode extracts the header and payload. Decode does not look at the
 * CRC, so callers run PacketCheck first.
 */
using ISPCore.Util;
using System;
using System.Linq;

namespace ISPCore.Packet
{
    public class SCPUPacket
    {
        /// <summary>
        /// Length is stored apart from Data and is the count the encoder copies, so Data must hold
        /// at least Length bytes.
        /// </summary>
        public struct Packet
        {
            public byte Header;
            public UInt16 Length;
            public byte[] Data;

            public Packet(byte header, int length, byte[] data)
            {
                Header = header;
                Length = (UInt16)length;
                Data = data;
            }
        }

        public static byte[] PacketEncode(Packet SendPacket)
        {
            // These three headers are sent as 100 repeated copies of the header byte, with no
            // framing and no CRC.
            if (SendPacket.Header == 0xF8 || SendPacket.Header == 0x7C || SendPacket.Header == 0x80)
            {
                return Enumerable.Repeat<byte>(SendPacket.Header, 100).ToArray();
            }


            // Example: a 3-byte payload gives 4 + 3 + 2 = 9 bytes, with the CRC taken over bytes
            // 0–6 and stored at 7 and 8.
            UInt16 PackLength = (UInt16)(4 + SendPacket.Length + 2);

            byte[] SendBytes = new byte[PackLength];

            SendBytes[0] = 0x02;
            SendBytes[1] = SendPacket.Header;
            SendBytes[2] = (byte)(SendPacket.Length & 0xFF);
            SendBytes[3] = (byte)((SendPacket.Length >> 8) & 0xFF);

            if (SendPacket.Length > 0)
            {
                Array.Copy(SendPacket.Data, 0, SendBytes, 4, SendPacket.Length);
            }

            UInt16 crc = CRC.CalculateCRC16(SendBytes,0, (UInt16)(PackLength - 2));
            SendBytes[PackLength - 2] = (byte)(crc & 0xFF);
            SendBytes[PackLength - 1] = (byte)((crc >> 8) & 0xFF);

            return SendBytes;
        }

        public static bool PacketCheck(byte[] ReadBytes)
        {
            // Needs at least four bytes, and any bytes after the CRC are ignored.
            int Length = ((ReadBytes[3] << 8) | ReadBytes[2]) + 4;

            if (Length + 2 > ReadBytes.Length)
                return false;

            UInt16 crc = CRC.CalculateCRC16(ReadBytes, 0, Length);

            return ((crc & 0xFF) == ReadBytes[Length]) && (((crc >> 8) & 0xFF) == ReadBytes[Length + 1]);
        }

        public static Packet PacketDecode(byte[] ReadBytes)
        {
            if (ReadBytes[0] != 0x02)
            {
                // A frame without the 0x02 start byte yields a default packet: header 0, length 0
                // and null data.
                return new Packet();
            }

            Packet BackPacket = new Packet()
            {
                Header = ReadBytes[1],
                Length = (UInt16)((ReadBytes[3] << 8) | ReadBytes[2])
            };

            BackPacket.Data = new byte[BackPacket.Length];

            Array.Copy(ReadBytes, 4, BackPacket.Data, 0, BackPacket.Length);

            return BackPacket;
        }
    }
}
