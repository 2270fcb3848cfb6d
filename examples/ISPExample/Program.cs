/*
 * Example: drives the library as a programming tool would.
 *   ISPExample PORT [FIRMWARE [KEY.pem]]
 * Connects a SerialConnector on PORT, prints every event and log line, handshakes and prints the
 * chip. Given a firmware file (.hex, .bin placed at the chip's flash load address, .sig or .usig)
 * it fetches the chip's storages, builds the header (signed when a PEM key is given) and sends
 * FWHeader, EraseFlash and the image as FWData packets; then it disconnects.
 */
using System;
using System.Linq;
using System.Threading;
using ISPCore.Chip;
using ISPCore.Connect;
using ISPCore.FileResolver;
using ISPCore.Packet;
using ISPCore.Util;
using net.talrotix.Util;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: ISPExample PORT [FIRMWARE [KEY.pem]]");
            // Exit codes: 2 for a usage error, 1 when no chip connects or any NACK event arrived,
            // 0 otherwise.
            return 2;
        }
        Logger.OnLog += unit => Console.WriteLine("log {0}: {1}", unit.Type, unit.Message);

        var connector = new SerialConnector();
        var handshakeEnded = new ManualResetEventSlim();
        bool failed = false;
        connector.Event = e =>
        {
            Console.WriteLine("event {0}{1}", e.Reason, Describe(e.State));
            // The |= keeps failed true once any header, erase or download NACK has been seen, so
            // later events cannot clear it before the exit code is chosen.
            failed |= e.Reason == EventReason.HeaderNack || e.Reason == EventReason.EraseNack || e.Reason == EventReason.DownloadNack;
            // Disconnected also ends the wait, so a link that drops during the handshake does not
            // hold Main for the full timeout.
            if (e.Reason == EventReason.ChipConnected || e.Reason == EventReason.Disconnected)
            {
                handshakeEnded.Set();
            }
        };

        connector.Connect(args[0]);
        // The order matters: the ChipStandIn answers the 0x7C burst only after it has answered
        // 0xF8, so sending SerialHandshake2 first would get no DeviceSN reply.
        connector.SendCommand(Header.SerialHandshake1, null);
        connector.SendCommand(Header.SerialHandshake2, null);
        connector.SendReady();
        // The result of Wait is ignored; whether the handshake succeeded is decided by the checks
        // below, whether the wait ended by event or after 30 s.
        handshakeEnded.Wait(30000);
        ChipProperty chip = connector.ConnectedChip;
        // A null DeviceSN means the second handshake reply was never read, even if a chip profile
        // exists.
        if (!connector.IsConnected || chip == null || chip.DeviceSN == null)
        {
            Console.WriteLine("no chip connected");
            connector.Disconnect("No chip");
            return 1;
        }
        Console.WriteLine("chip {0}, boot {1}, chip SN {2}, device SN {3}, stage {4}", chip.Name, chip.BootVersion, chip.ChipSN, chip.DeviceSN, chip.Stage);

        if (args.Length > 1)
        {
            var firmware = new FirmwareFile();
            firmware.Import(args[1]);
            firmware.Address = chip.Storages[0].LoadStart;
            firmware.HashOption = 2;
            firmware.FetchStorages(chip.Storages);
            firmware.UpdateHeader();
            byte[] header = firmware.Header ?? firmware.SignedHeader;
            if (args.Length > 2)
            {
                firmware.ImportKey(args[2]);
                // The chip's SM2ID must be set on the key before UpdateSignedHeader runs, because
                // signing reads it.
                firmware.Key.SM2ID = chip.SM2ID;
                firmware.UpdateSignedHeader();
                header = firmware.SignedHeader;
            }
            Storage storage = firmware.FetchedStorages[0];
            FirmwareSection section = storage.LoadSection;
            Console.WriteLine("firmware {0}: {1} bytes at 0x{2:X8}, header {3} bytes", firmware.OriginFileName, section.Size, section.Start, header.Length);

            connector.SendCommand(Header.FWHeader, header);
            // A sector size of 0 skips the erase, which also keeps the division below from
            // dividing by zero.
            if (storage.SectorSize > 0)
            {
                // Rounds up to whole sectors covering header plus image. Example: header 512,
                // image 10000, sector 4096 gives (512 + 10000 + 4095) / 4096 = 3 sectors.
                uint sectors = (storage.HeaderSize + (uint)section.Size + storage.SectorSize - 1) / storage.SectorSize;
                connector.SendCommand(Header.EraseFlash, new WPacketEraseFlash(storage.Start + storage.HeaderOffset, sectors, storage.SectorSize));
            }
            // Sends the image in chunks of MaxSerialTransferSize, and the last chunk may be
            // shorter. Example: 10000 bytes with a 4096 limit go at offsets 0, 4096 and 8192, the
            // last carrying 1808 bytes.
            for (int offset = 0; offset < section.Size; offset += (int)chip.MaxSerialTransferSize)
            {
                byte[] data = section.Binary.Skip(offset).Take((int)chip.MaxSerialTransferSize).ToArray();
                connector.SendCommand(Header.FWData, new WPacketDownload(section.Start + (uint)offset, data));
            }
            connector.SendReady();
            // Polls every 50 ms until the connector can take a command again, or until the link
            // has dropped.
            while (!connector.CanSendCommand && connector.IsConnected)
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(200);
        }

        connector.Disconnect("Done");
        Thread.Sleep(200);
        return failed ? 1 : 0;
    }

    /// <summary>
    /// Formats an event's State by its runtime type. null gives an empty suffix, and any other
    /// unlisted type falls to its ToString.
    /// </summary>
    private static string Describe(object state)
    {
        switch (state)
        {
            case null: return string.Empty;
            case byte[] bytes: return ": " + Hex.GetString(bytes, " ");
            // Download NACK details are appended only when NackInfo is set.
            case WPacketDownload download: return string.Format(": 0x{0:X8}, {1} bytes{2}", download.Address, download.Data.Length, download.NackInfo == null ? "" : ", " + download.NackInfo);
            case WPacketEraseFlash erase: return string.Format(": 0x{0:X8}, {1} sectors of {2}", erase.Address, erase.Sector, erase.SectorSize);
            case RPacketFlashID flash: return string.Format(": manufacturer 0x{0:X2}, ID 0x{1:X4}", flash.FlashManu, flash.FlashID);
            default: return ": " + state;
        }
    }
}
