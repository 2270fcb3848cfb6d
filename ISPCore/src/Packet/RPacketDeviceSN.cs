/*
 * Parses a fixed 24-byte reply into a device serial number, timeout, check map and key info, and
 * exposes the serial as a hex string; packing back to bytes is not supported.
 */
using ISPCore.Util;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace ISPCore.Packet
{
    public class RPacketDeviceSN : PacketStruct
    {
        private byte[] DeviceSNValue;

        public string DeviceSN
        {
            get
            {
                return Hex.GetString(DeviceSNValue);
            }
        }

        public ushort DeviceTimeout { get; private set; }

        public ushort DeviceCheckMap { get; private set; }

        public UInt32 DeviceKeyInfo { get; private set; }

        public RPacketDeviceSN(byte[] commandbyte)
        {
            ToStruct(commandbyte);
        }

        public byte[] ToBytes()
        {
            throw new NotSupportedException();
        }

        public void ToStruct(byte[] buffer)
        {
            // Layout: bytes 0–15 serial, 16–17 timeout, 18–19 check map, 20–23 key info, read in
            // host byte order; any other length leaves every field at its default.
            if (buffer.Length == 24)
            {
                DeviceSNValue = buffer.Take(16).ToArray().ToArray();

                DeviceTimeout = BitConverter.ToUInt16(buffer, 16);
                DeviceCheckMap = BitConverter.ToUInt16(buffer, 18);
                DeviceKeyInfo = BitConverter.ToUInt32(buffer, 20);
            }
        }
    }
}
