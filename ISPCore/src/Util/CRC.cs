/*
 * Checksums for frames and firmware files. CalculateCRC16 is CRC-16/CCITT-FALSE (polynomial
 * 0x1021, initial value 0xFFFF, not reflected, no final xor; "123456789" gives 0x29B1).
 * CalculateCRC32 is the common CRC-32 (reflected polynomial 0xEDB88320, initial value and final xor
 * 0xFFFFFFFF; "123456789" gives 0xCBF43926). Both run over length bytes from offset.
 */
namespace ISPCore.Util
{
    using System.Collections.Generic;

    public static class CRC
    {
        public static ushort CalculateCRC16(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Takes a byte array or a List of bytes alike.
        /// </summary>
        public static uint CalculateCRC32(IList<byte> data, int offset, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
