/*
 * Parses a chip and device identity reply and picks the chip definition for it. The constructor
 * first calls ToStruct, which chooses a layout by buffer length (49 bytes, or 64 for the USB form)
 * and fills the fields and ChipIndexName. Only then does it look up Chip through Chips.GetChip.
 * Serial, series and boot version bytes are kept raw and turned into text each time they are read.
 */
using ISPCore.Chip;
using ISPCore.Util;
using System;
using System.Linq;
using System.Text;

namespace ISPCore.Packet
{
    public class RPacketDiskSN : PacketStruct
    {
        public ChipProperty Chip { get; private set; }
        public string ChipIndexName { get; private set; }
        public byte Stage { get; private set; }

        private byte[] ChipSNByte;//MH1903
        public string ChipSN
        {
            get
            {
                return Hex.GetString(ChipSNByte);
            }
        }
        private uint ChipSeriesValue;//MH1910
        /// <summary>
        /// BitConverter returns the bytes in host order. On a little-endian host, if all four bytes
        /// are at least '0', they are reversed and read as characters, so 0x55303630 gives "U060".
        /// Otherwise each byte is printed in decimal from the highest one down, so 0 gives "0000".
        /// </summary>
        public string ChipSeries
        {
            get
            {
                var BS = BitConverter.GetBytes(ChipSeriesValue);
                if (BS[0] >= '0' && BS[1] >= '0' && BS[2] >= '0' && BS[3] >= '0')
                {
                    Array.Reverse(BS);
                    return Encoding.UTF8.GetString(BS);
                }
                return BS[3].ToString() + BS[2].ToString() + BS[1].ToString() + BS[0].ToString();

            }
        }
        private uint BootVersionValue;//MH1910
        public string BootVersion
        {
            get
            {
                // The value is split into fields as value/1024, value%1024/32 and value%32. For
                // example, 1057 gives 1, 33/32 = 1 and 1, so the text is "V1.1.1".
                return string.Format("V{0}.{1}.{2}", BootVersionValue / 1024, BootVersionValue % 1024 / 32, BootVersionValue % 32);
            }
        }
        public ushort ChipTimeout { get; private set; }
        public uint ChipKeyInfo { get; private set; }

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
        public uint DeviceKeyInfo { get; private set; }
        public uint DeviceAuthCount { get; private set; }

        public RPacketDiskSN(byte[] commandbyte, bool isUserBoot)
        {
            // ToStruct must come first, because it is what sets ChipIndexName for the GetChip
            // lookup; isUserBoot is passed on unchanged.
            ToStruct(commandbyte);
            Chip = Chips.GetChip(ChipIndexName, isUserBoot);
        }

        public byte[] ToBytes()
        {
            return new byte[0];
        }

        public void ToStruct(byte[] buffer)
        {
            // In the 49-byte form, Stage is at 0, the chip serial at 1 and the device serial at
            // 25. The name is always MH1903 here, and the series, check map and auth count stay
            // zero. A buffer of any other length leaves every field at its default.
            if (buffer.Length == 49)
            {
                Stage = buffer[0];
                ChipSNByte = buffer.Skip(1).Take(16).ToArray();
                ChipTimeout = BitConverter.ToUInt16(buffer, 17);
                BootVersionValue = BitConverter.ToUInt16(buffer, 19);
                ChipKeyInfo = BitConverter.ToUInt32(buffer, 21);

                DeviceSNByte = buffer.Skip(25).Take(16).ToArray();
                DeviceTimeout = BitConverter.ToUInt16(buffer, 41);
                DeviceKeyInfo = BitConverter.ToUInt32(buffer, 45);

                ChipIndexName = "MH1903";
            }
            else if (buffer.Length == 64)//usb
            {
                // The 64-byte form adds the series word at 32, plus a check map and an auth count;
                // multi-byte values are read in host byte order.
                Stage = buffer[0];
                ChipSNByte = buffer.Skip(4).Take(16).ToArray();
                ChipTimeout = BitConverter.ToUInt16(buffer, 20);
                ChipKeyInfo = BitConverter.ToUInt32(buffer, 24);
                BootVersionValue = BitConverter.ToUInt16(buffer, 28);
                ChipSeriesValue = BitConverter.ToUInt32(buffer, 32);

                DeviceSNByte = buffer.Skip(36).Take(16).ToArray();
                DeviceTimeout = BitConverter.ToUInt16(buffer, 52);
                DeviceCheckMap = BitConverter.ToUInt16(buffer, 54);
                DeviceKeyInfo = BitConverter.ToUInt32(buffer, 56);
                DeviceAuthCount = BitConverter.ToUInt32(buffer, 60);

                // Only these two series map to a name. Any other series leaves ChipIndexName as it
                // was, which is null on a new instance.
                switch (ChipSeries)
                {
                    case "U060":
                        ChipIndexName = "MH1706-V2";
                        break;
                    case "U061":
                        ChipIndexName = "MH1721-D-UserBoot";
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
