/*
 * Runs SerialConnector against ChipStandIn over a Link and checks the events it raises. Covered
 * are the serial and USB-disk handshakes and how they identify a chip, refusal of an unknown chip,
 * and timeouts when the chip stays silent. Also covered are firmware header, erase and download
 * acknowledgements, check and update commands that change the connected chip, settings commands,
 * and a manual disconnect. Each test queues commands with SendCommand, usually closes the batch
 * with SendReady, and then waits on Link for the expected EventReason. The chip's Silent set and
 * ChipReply override select which failure is exercised.
 */
using System;
using System.Linq;
using ISPCore.Chip;
using ISPCore.Connect;
using ISPCore.Packet;
using ISPCore.Util;
using net.talrotix.Util;
using Xunit;

public class LinkTests
{
    [Fact]
    public void SerialHandshakeIdentifiesTheChip()
    {
        using (var link = new Link())
        {
            link.Handshake();
            link.WaitFor(EventReason.ChipInfoChanged);
            // At least one Connecting progress event is raised during the handshake.
            Assert.NotEmpty(link.WaitAll(EventReason.Connecting, 1));

            ChipProperty chip = link.Connector.ConnectedChip;
            Assert.Equal("MH2457", chip.Name);
            Assert.Equal("V1.2.1", chip.BootVersion);
            Assert.Equal("32343537000102030405060708090A0B", chip.ChipSN);
            Assert.Equal("D0D1D2D3D4D5D6D7D8D9DADBDCDDDEDF", chip.DeviceSN);
            // These values come from the chip's default reply, which is read as an MH2457 at the
            // wafer stage.
            Assert.Equal(StageEnum.Wafer, chip.Stage);
            Assert.True(link.Connector.IsConnected);
        }
    }

    [Fact]
    public void AChipTheTableDoesNotKnowIsDisconnected()
    {
        // A reply in the same 29-byte form as the default one, but with a serial that matches no
        // chip in the table.
        string unknown = "01" + "39393939000102030405060708090A0B" + "41040000" + "34333053" + "00000000";
        using (var link = new Link(chip => chip.ChipReply = Hex.GetBytes(unknown)))
        {
            link.Connector.SendCommand(Header.SerialHandshake1, null);
            link.Connector.SendCommand(Header.SerialHandshake2, null);
            link.Connector.SendReady();

            Assert.Equal("Unsupported Chip!", link.WaitFor(EventReason.Disconnected).State);
            Assert.False(link.Connector.IsConnected);
            Assert.Null(link.Connector.ConnectedChip);
            // After the refusal, the queue is free again for new commands.
            Assert.True(link.Connector.CanSendCommand);
        }
    }

    [Fact]
    public void AHandshakeLeftUnansweredDisconnectsAndStopsReportingProgress()
    {
        using (var link = new Link())
        {
            // Without step 1 the chip stand-in leaves step 2 unanswered until its 5000 ms timeout.
            link.Connector.SendCommand(Header.SerialHandshake2, null);
            link.Connector.SendReady();

            Assert.Equal("Handshake check failed!", link.WaitFor(EventReason.Disconnected, 8000).State);
            // This pause gives any progress event still in flight time to arrive before the check
            // below.
            System.Threading.Thread.Sleep(300);
            // Every Connecting event reported a fraction below 1.0, so progress never reached
            // completion after the failure.
            Assert.All(link.WaitAll(EventReason.Connecting, 1), e => Assert.True((double)e.State < 1.0));
        }
    }

    [Fact]
    public void UsbDiskHandshakeIdentifiesTheChipFromOneReply()
    {
        using (var link = new Link())
        {
            link.Connector.SendCommand(Header.MSDHandshake1, null);
            // A single MSD command, with no second step and no SendReady, is enough to reach
            // ChipConnected.
            link.WaitFor(EventReason.ChipConnected);

            ChipProperty chip = link.Connector.ConnectedChip;
            Assert.Equal("MH1903", chip.Name);
            Assert.Equal("V1.1.1", chip.BootVersion);
            Assert.Equal("C0C1C2C3C4C5C6C7C8C9CACBCCCDCECF", chip.ChipSN);
            Assert.Equal("D0D1D2D3D4D5D6D7D8D9DADBDCDDDEDF", chip.DeviceSN);
            // The USB-disk path reports an MH1903 at stage value 1.
            Assert.Equal(1, chip.StageValue);
        }
    }

    [Fact]
    public void FirmwareDownloadIsAcknowledgedStepByStep()
    {
        using (var link = new Link())
        {
            link.Handshake();
            ChipProperty chip = link.Connector.ConnectedChip;
            byte[] image = Enumerable.Range(0, 6000).Select(i => (byte)i).ToArray();

            link.Connector.SendCommand(Header.FWHeader, new byte[] { 0xAA, 0xAA, 0x55, 0x55, 1, 2 });
            link.Connector.SendCommand(Header.EraseFlash, new WPacketEraseFlash(0x8000000, 3, 0x1000));
            // The 6000 bytes are split by the chip's transfer size into the 4096 and 1904 bytes
            // asserted below, sent to 0x8001000 and 0x8002000.
            for (int offset = 0; offset < image.Length; offset += (int)chip.MaxSerialTransferSize)
            {
                byte[] data = image.Skip(offset).Take((int)chip.MaxSerialTransferSize).ToArray();
                link.Connector.SendCommand(Header.FWData, new WPacketDownload(0x8001000 + (uint)offset, data));
            }
            link.Connector.SendReady();

            link.WaitFor(EventReason.HeaderAck);
            var erase = (WPacketEraseFlash)link.WaitFor(EventReason.EraseAck).State;
            Assert.Equal(0x8000000u, erase.Address);
            Assert.Equal(3u, erase.Sector);
            Assert.NotEmpty(link.WaitAll(EventReason.Erasing, 1));
            // Acks are sorted by address, so the check does not depend on the order in which they
            // arrive.
            var acks = link.WaitAll(EventReason.DownloadAck, 2).Select(e => (WPacketDownload)e.State).OrderBy(p => p.Address).ToList();
            Assert.Equal(new uint[] { 0x8001000, 0x8002000 }, acks.Select(p => p.Address));
            Assert.Equal(new[] { 4096, 1904 }, acks.Select(p => p.Data.Length));
            // A null NackInfo marks each chunk as accepted.
            Assert.All(acks, p => Assert.Null(p.NackInfo));
        }
    }

    [Fact]
    public void ABadHeaderIsRefusedWithTheChipsErrorCode()
    {
        using (var link = new Link())
        {
            link.Handshake();
            link.Connector.SendCommand(Header.FWHeader, new byte[] { 1, 2, 3, 4 });

            // The chip's error code becomes the nack state, and the queue is freed afterwards.
            Assert.Equal("Error Code: 0001", link.WaitFor(EventReason.HeaderNack).State);
            Assert.True(link.Connector.CanSendCommand);
        }
    }

    [Fact]
    public void ACommandLeftUnansweredFailsAfterItsTimeout()
    {
        // The chip drops FWHeader, so only the connector's own timeout can end the command.
        using (var link = new Link(chip => chip.Silent.Add((byte)Header.FWHeader)))
        {
            link.Handshake();
            DateTime sent = DateTime.Now;
            link.Connector.SendCommand(Header.FWHeader, new byte[] { 0xAA, 0xAA, 0x55, 0x55 });

            Assert.Equal("Timeout", link.WaitFor(EventReason.HeaderNack).State);
            // With no reply, the nack arrives no sooner than 2000 ms after sending.
            Assert.True(DateTime.Now - sent >= TimeSpan.FromMilliseconds(2000));
            Assert.True(link.Connector.CanSendCommand);
        }
    }

    [Fact]
    public void ChecksQueriesAndChipUpdatesChangeTheChip()
    {
        using (var link = new Link())
        {
            link.Handshake();
            ChipProperty chip = link.Connector.ConnectedChip;
            byte[] sn = Enumerable.Range(0x10, 16).Select(i => (byte)i).ToArray();

            link.Connector.SendCommand(Header.CryptoCheck, new WPacketCryptoCheck(0x10FF));
            link.Connector.SendCommand(Header.FlashID, null);
            link.Connector.SendCommand(Header.WaferComplete, null);
            // A non-stage update carrying the 16-byte serial sn, after which the stage and
            // DeviceSN below are expected to change.
            link.Connector.SendCommand(Header.ChipUpdate, new WPacketChipUpdate(chip, false, sn, 1000, 0xFF, 0, 0, new byte[65],
                true, true, true, "", "", "", ""));
            link.Connector.SendReady();

            Assert.Equal((ushort)0x10FF, link.WaitFor(EventReason.CryptoChecked).State);
            var flash = (RPacketFlashID)link.WaitFor(EventReason.GotFlashID).State;
            Assert.Equal(0xEF, flash.FlashManu);
            Assert.Equal(0x4017, flash.FlashID);
            Assert.Equal(false, link.WaitFor(EventReason.ChipUpdated).State);
            // By now three ChipInfoChanged events have arrived, including the one raised during
            // the handshake.
            link.WaitAll(EventReason.ChipInfoChanged, 3);
            Assert.Equal(3, chip.StageValue);
            Assert.Equal(StageEnum.Secure, chip.Stage);
            Assert.Equal(Hex.GetString(sn), chip.DeviceSN);
        }
    }

    [Fact]
    public void AFailedChipUpdateIsReportedAndLeavesTheStage()
    {
        // ChipUpdateNoSN is never answered, so the update can only time out.
        using (var link = new Link(chip => chip.Silent.Add((byte)Header.ChipUpdateNoSN)))
        {
            link.Handshake();
            ChipProperty chip = link.Connector.ConnectedChip;
            link.Connector.SendCommand(Header.ChipUpdateNoSN, new WPacketChipUpdate(chip, true, new byte[16], 0, 0, 0, 0, new byte[0],
                true, true, true, "", "", "", ""));

            Assert.Equal("ChipTimeout", link.WaitFor(EventReason.ChipUpdateFailed).State);
            // StageValue is still 1 after the failed update.
            Assert.Equal(1, chip.StageValue);
        }
    }

    [Fact]
    public void SettingsCommandsReportTheirResults()
    {
        var logged = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Logger.OnLog is static, so the listener is removed in finally even when an assertion
        // fails, which keeps it out of other tests.
        LogEvent listener = unit => logged.Enqueue(unit.Message);
        Logger.OnLog += listener;
        try
        {
            using (var link = new Link())
            {
                link.Handshake();
                link.Connector.SendCommand(Header.WriteFlashOption, new WPacketFlashOption { IsFlashOptionIDNeeded = true });
                link.Connector.SendCommand(Header.SetSNRange, new byte[8]);
                link.Connector.SendCommand(Header.EncryptFirmware, new byte[] { 0x00, 0x5A, 0xFF });
                link.Connector.SendCommand(Header.VCPCompleted, null);
                link.Connector.SendReady();

                // The chip's reply bytes to EncryptFirmware are reported as the Encrypted event's
                // state.
                Assert.Equal(new byte[] { 0x5A, 0x00, 0xA5 }, link.WaitFor(EventReason.Encrypted).State);
                Assert.Null(link.WaitFor(EventReason.SetSNRange).State);
                link.WaitFor(EventReason.VCPCompleted);
                // The flash-option write reports its success only through the log, not through an
                // event.
                Assert.Contains("The parameters of Flash write succeeded!", logged);
            }
        }
        finally
        {
            Logger.OnLog -= listener;
        }
    }

    [Fact]
    public void DisconnectDropsTheQueueAndClosesTheLink()
    {
        // FlashID is silenced, so the batch stays in flight while Disconnect is called.
        using (var link = new Link(chip => chip.Silent.Add((byte)Header.FlashID)))
        {
            link.Handshake();
            link.Connector.SendCommand(Header.FlashID, null);
            link.Connector.SendReady();
            // While a batch is in flight, the connector refuses new commands and SendCommand
            // returns null.
            Assert.False(link.Connector.CanSendCommand);
            Assert.Null(link.Connector.SendCommand(Header.BootCheck, null));

            link.Connector.Disconnect("bye");

            // The reason passed to Disconnect becomes the Disconnected state, and dropping the
            // queue makes sending possible again.
            Assert.Equal("bye", link.WaitFor(EventReason.Disconnected).State);
            Assert.False(link.Connector.IsConnected);
            Assert.True(link.Connector.CanSendCommand);
        }
    }
}
