/*
 * Parses a fixed 49-byte reply that carries a stage byte plus a chip identity block and a device
 * identity block, then turns the stored raw values into display strings for the serials, chip
 * series and boot version. The constructor parses through ToStruct, and ToBytes always throws.
 */
using ISPCore.Util;
using System;
using System.Linq;
using System.Text;

namespace ISPCore.Packet
{
    public class RPacketDiskSN : PacketStruct
    {
        public string ChipIndexName { get; private set; }
        public byte Stage { get; private set; }
        private byte[] ChipSNByte;

        public string ChipSN
        {
            get
            {
                return Hex.GetString(ChipSNByte);
            }
        }

        private uint ChipSeriesValue = 0;

        public string ChipSeries
        {
            get
            {
                byte[] bs = BitConverter.GetBytes(ChipSeriesValue);

                // When all four bytes are at or above 0x30 they are read as text, most significant
                // byte first; otherwise the decimal values of the bytes are joined, e.g. bytes
                // 1,2,3,4 (low byte first) give "4321".
                if (bs[0] >= 0x30 && bs[1] >= 0x30 && bs[2] >= 0x30 && bs[3] >= 0x30)
                {
                    Array.Reverse(bs);
                    return Encoding.UTF8.GetString(bs);
                }
                else
                    return bs[3].ToString() + bs[2].ToString() + bs[1].ToString() + bs[0].ToString();
            }
        }

        private uint BootVersionValue = 0;

        public string BootVersion
        {
            get
            {
                // Major is bits 10 and up, minor bits 5–9 and patch bits 0–4; for example 1090
                // gives 1, 66/32 = 2 and 1090 % 32 = 2, so the result is "V1.2.2".
                return string.Format("V{0}.{1}.{2}", BootVersionValue / 1024, (BootVersionValue % 1024) / 32, BootVersionValue % 32);
            }
        }

        public ushort ChipTimeout { get; private set; }

        public UInt32 ChipKeyInfo { get; private set; }

        private byte[] DeviceSNByte;

        public string DeviceSN
        {
            get
            {
                return Hex.GetString(DeviceSNByte);
            }
        }

        public ushort DeviceTimeout { get; private set; }

        public ushort DeviceCheckMap { get; private set; }

        public UInt32 DeviceKeyInfo { get; private set; }

        public RPacketDiskSN(byte[] commandbyte)
        {
            ToStruct(commandbyte);
        }

        public byte[] ToBytes()
        {
            throw new NotSupportedException();
        }

        public void ToStruct(byte[] buffer)
        {
            // Offsets: 0 stage, 1–16 chip serial, 17–18 chip timeout, 19–20 boot version, 21–24
            // chip key info, 25–40 device serial, 41–42 device timeout, 45–48 device key info; any
            // other length changes nothing.
            if (buffer.Length == 49)//0x30+1
            {
                Stage = buffer[0];

                ChipSNByte = buffer.Skip(1).Take(16).ToArray().ToArray();

                ChipTimeout = BitConverter.ToUInt16(buffer, 17);

                BootVersionValue = BitConverter.ToUInt16(buffer, 19);

                ChipKeyInfo = BitConverter.ToUInt32(buffer, 21);

                DeviceSNByte = buffer.Skip(25).Take(16).ToArray().ToArray();

                DeviceTimeout = BitConverter.ToUInt16(buffer, 41);

                DeviceKeyInfo = BitConverter.ToUInt32(buffer, 45);

                ChipIndexName = "MH1903";
            }
        }
    }
}
