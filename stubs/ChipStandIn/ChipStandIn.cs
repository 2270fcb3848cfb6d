/*
 * STAND-IN FOR THE CHIP (a device, not rebuilt here): it serves the chip end of a serial link, such
 * as one end of a socat pseudo-terminal pair, so that the library can be run without hardware.
 * It speaks the frame protocol with the library's own Packets and SCPUPacket:
 * - a burst of raw 0xF8 bytes gets one ChipSN frame (0x81), a later burst of 0x7C one DeviceSN
 *   frame (0x82); repeats of a burst are ignored, and 0xF8 after the device reply starts a new
 *   handshake. An MSDHandshake1 frame gets a DiskSN frame (0x83).
 * - every other frame gets the reply header Commands expects: Ack (0x80) carrying the command's
 *   header byte; FlashIDResult with 3 bytes; BootCheckResult and ReadBootCheckResult 00 00;
 *   CryptoCheckResult with the check map it was sent (all pass); ResponseKey with 256 random bytes;
 *   EncryptedFirmware with every payload byte xored with 0x5A (the fixed transformation). EraseFlash
 *   is answered after half a second.
 * - an FWHeader that does not start with the 0x5555AAAA marker gets a NACK (0x80, 0x29, code 00 01),
 *   and a header it does not know a NACK with code FF FF. Headers named in Silent get no answer.
 * It prints one line for each frame it answers: header, length, and the address of each FWData.
 */
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Threading;
    using ISPCore.Packet;
    using ISPCore.Util;

    public class ChipStandIn : IDisposable
    {
        /// <summary>
        /// 29 bytes that RPacketChipSN reads as MH2457: stage 1, serial "2457" and 12 bytes, boot
        /// version 1089 (V1.2.1), series "S034", flash size 0.
        /// </summary>
        public const string DefaultChipReply = "01" + "32343537000102030405060708090A0B" + "41040000" + "34333053" + "00000000";
        /// <summary>
        /// 24 bytes: 16 serial bytes, timeout 1000, check map 0x00FF, key info 0.
        /// </summary>
        public const string DefaultDeviceReply = "D0D1D2D3D4D5D6D7D8D9DADBDCDDDEDF" + "E803" + "FF00" + "00000000";
        /// <summary>
        /// 49 bytes, read as MH1903: stage 1, chip serial, timeout, boot version 1057 (V1.1.1), key
        /// info, device serial, device timeout, 4 reserved bytes, device key info.
        /// </summary>
        public const string DefaultDiskReply = "01" + "C0C1C2C3C4C5C6C7C8C9CACBCCCDCECF" + "E803" + "2104" + "00000000"
            + "D0D1D2D3D4D5D6D7D8D9DADBDCDDDEDF" + "E803" + "0000" + "00000000";

        public byte[] ChipReply = Hex.GetBytes(DefaultChipReply);
        public byte[] DeviceReply = Hex.GetBytes(DefaultDeviceReply);
        public byte[] DiskReply = Hex.GetBytes(DefaultDiskReply);
        /// <summary>
        /// Command headers left unanswered, so the library's timeout path runs.
        /// </summary>
        public HashSet<byte> Silent = new HashSet<byte>();
        public Action<string> Print = Console.WriteLine;

        private readonly SerialPort Port;
        private readonly Packets Pack = new Packets();
        private Thread Worker;
        private volatile bool Running;
        private bool InFrame;
        private byte HandshakeState;

        public ChipStandIn(string portName)
        {
            Port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One) { ReadTimeout = 50 };
        }

        public void Start()
        {
            Port.Open();
            Running = true;
            Worker = new Thread(Serve) { IsBackground = true };
            Worker.Start();
        }

        public void Dispose()
        {
            Running = false;
            Worker?.Join();
            Port.Close();
        }

        private void Serve()
        {
            var buffer = new byte[4096];
            while (Running)
            {
                int count;
                try
                {
                    count = Port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                for (int i = 0; i < count; i++)
                {
                    Take(buffer[i]);
                }
            }
        }

        private void Take(byte b)
        {
            if (!InFrame && (b == (byte)Header.SerialHandshake1 || b == (byte)Header.SerialHandshake2))
            {
                // State 0: idle; 1: chip reply sent; 2: device reply sent.
                if (b == (byte)Header.SerialHandshake1 && HandshakeState != 1)
                {
                    HandshakeState = 1;
                    Print("chip: SerialHandshake1 burst -> ChipSN");
                    Reply(Header.ChipSN, ChipReply);
                }
                else if (b == (byte)Header.SerialHandshake2 && HandshakeState == 1)
                {
                    HandshakeState = 2;
                    Print("chip: SerialHandshake2 burst -> DeviceSN");
                    Reply(Header.DeviceSN, DeviceReply);
                }
                return;
            }
            InFrame |= b == 0x02;
            if (InFrame && Pack.DealReadByte(b))
            {
                InFrame = false;
                byte[] frame = Pack.ReadyToRead();
                if (SCPUPacket.PacketCheck(frame))
                {
                    Answer(SCPUPacket.PacketDecode(frame));
                }
            }
        }

        private void Answer(SCPUPacket.Packet packet)
        {
            var header = (Header)packet.Header;
            byte[] data = packet.Data;
            string line = string.Format("chip: {0} (0x{1:X2}), {2} bytes", header, packet.Header, data.Length);
            if (header == Header.FWData && data.Length >= 4)
            {
                line += string.Format(", address 0x{0:X8}", BitConverter.ToUInt32(data, 0));
            }
            if (Silent.Contains(packet.Header))
            {
                Print(line + ": left unanswered");
                return;
            }
            Print(line);
            switch (header)
            {
                case Header.MSDHandshake1:
                    Reply(Header.DiskSN, DiskReply);
                    return;
                case Header.FlashID:
                    Reply(Header.FlashIDResult, new byte[] { 0x17, 0x40, 0xEF });
                    return;
                case Header.BootCheck:
                    Reply(Header.BootCheckResult, new byte[2]);
                    return;
                case Header.ReadBootCheck:
                    Reply(Header.ReadBootCheckResult, new byte[2]);
                    return;
                case Header.CryptoCheck:
                    Reply(Header.CryptoCheckResult, data);
                    return;
                case Header.RequestKey:
                    Reply(Header.ResponseKey, RandHelper.GetBytes(256));
                    return;
                case Header.EncryptFirmware:
                    var encrypted = new byte[data.Length];
                    for (int i = 0; i < data.Length; i++)
                    {
                        encrypted[i] = (byte)(data[i] ^ 0x5A);
                    }
                    Reply(Header.EncryptedFirmware, encrypted);
                    return;
                case Header.FWHeader:
                    if (data.Length < 4 || BitConverter.ToUInt32(data, 0) != 0x5555AAAA)
                    {
                        Reply(Header.Ack, new byte[] { 0x29, 0x00, 0x01 });
                        return;
                    }
                    break;
                case Header.FWData:
                case Header.EraseFlash:
                    Thread.Sleep(500);
                    break;
                case Header.MSDHandshake2:
                case Header.WaferComplete:
                case Header.ChipUpdate:
                case Header.ChipUpdateNoSN:
                case Header.VCPCompleted:
                case Header.WriteFlashOption:
                case Header.EnterSMBranch:
                case Header.ImportSmKey:
                case Header.SetReadProtection:
                case Header.SetWriteProtection:
                case Header.ClearWriteProtection:
                case Header.SetFlashKey:
                case Header.SetSNRange:
                case Header.SetSeed:
                    break;
                default:
                    Reply(Header.Ack, new byte[] { 0x29, 0xFF, 0xFF });
                    return;
            }
            Reply(Header.Ack, new byte[] { packet.Header });
        }

        private void Reply(Header reply, byte[] data)
        {
            byte[] frame = SCPUPacket.PacketEncode(new SCPUPacket.Packet((byte)reply, data.Length, data));
            Port.Write(frame, 0, frame.Length);
        }
    }
}
