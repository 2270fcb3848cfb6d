/*
 * Drives one chip connection as a polled command queue. On each tick of a timer, PacketTimerThread
 * lets the subclass's ReadThread fill the read buffer and decodes at most one reply frame. It then
 * moves the current Command from writing to waiting for its reply. A matching header completes the
 * command; a NACK or a timeout fails it. TaskEvent then turns each finished command into changes
 * to ConnectedChip and into ConnectorArgs events. Both timers are created stopped, so nothing is
 * polled until something calls Change on them.
 */
namespace ISPCore.Connect
{
    using ISPCore.Chip;
    using ISPCore.Packet;
    using ISPCore.Util;
    using net.talrotix.Util;
    using System;
    using System.Threading;

    public abstract class ConnectorBase : IConnector
    {
        /// <summary>
        /// ReadTimer runs PacketTimerThread and WriteTimer runs WriteThread; both are protected so
        /// derived connectors can start, stop and re-time them.
        /// </summary>
        protected Timer ReadTimer;
        protected Timer WriteTimer;
        /// <summary>
        /// Both locks are static and so shared by every connector instance; PacketTimerLock
        /// therefore serialises packet processing across all connections, not just this one.
        /// </summary>
        protected static object WriteTimerLock = new object();
        protected static object PacketTimerLock = new object();
        protected Packets PACK;
        protected Commands CMD;
        /// <summary>
        /// Time the current command's frame was queued for writing; the time elapsed since then
        /// drives both the timeout and the progress fraction.
        /// </summary>
        private DateTime PacketTimeStamp;
        private string bootversion = string.Empty;
        private string chipsn = string.Empty;
        private string devicesn = string.Empty;

        public ConnectorBase()
        {
            this.PACK = new Packets();
            this.CMD = new Commands();
            // A due time and period of Timeout.Infinite create both timers stopped.
            this.WriteTimer = new Timer(new TimerCallback(this.WriteThread), this, Timeout.Infinite, Timeout.Infinite);
            this.ReadTimer = new Timer(new TimerCallback(this.PacketTimerThread), this, Timeout.Infinite, Timeout.Infinite);
        }

        public abstract void Connect(object device);
        protected abstract void ReadThread(object state);
        protected abstract void WriteThread(object state);

        /// <summary>
        /// Buffered bytes and queued commands are dropped before Disconnected is raised, so none of
        /// them carry into the next connection.
        /// </summary>
        public virtual void Disconnect(string reason)
        {
            this.PACK.FlushReadBuffer();
            this.PACK.FlushWriteBuffer();
            this.CMD.ClearTask();
            this.CreateEvent(EventReason.Disconnected, reason);
        }

        public virtual void Disconnect()
        {
            this.Disconnect(null);
        }

        protected virtual void ReadEndCallback()
        {
        }

        public void SendReady()
        {
            this.CMD.AddTaskEnd();
        }

        public Command SendCommand(Header header, object cmdobj)
        {
            // Only a ChipUpdateNoSN sent to an S023-core chip is paced differently: the write
            // timer is stopped and restarted with a 2000 ms delay and a 25 ms period, and the
            // command's timeout becomes at least 4000 ms.
            if ((header == Header.ChipUpdateNoSN) && (this.ConnectedChip != null) && (this.ConnectedChip.Core == CoreEnum.S023))
            {
                this.WriteTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this.WriteTimer.Change(2000, 25);
                return this.SendCommand(header, cmdobj, 4000);
            }
            return this.SendCommand(header, cmdobj, 0);
        }

        /// <summary>
        /// The timeout argument can only lengthen the timeout PackCommand assigned; 0 or any
        /// smaller value keeps the packed default.
        /// </summary>
        public Command SendCommand(Header header, object cmdobj, int timeout)
        {
            Command command = this.CMD.PackCommand(header, cmdobj);
            if (command != null && timeout > command.CommandTimeout)
            {
                command.CommandTimeout = timeout;
            }
            return command;
        }

        public void ClearCommand()
        {
            this.CMD.ClearTask();
        }

        /// <summary>
        /// The ConnectorArgs constructor starts Event with Task.Run, so handlers run on a
        /// thread-pool thread after this returns and may see later state changes. Event must be
        /// assigned before any event is raised.
        /// </summary>
        protected void CreateEvent(EventReason reason, object state)
        {
            new ConnectorArgs(this.Event, this, reason, state);
        }

        protected void CreateEvent(EventReason reason)
        {
            this.CreateEvent(reason, null);
        }

        /// <summary>
        /// Each tick pulls bytes from the transport, tries to decode one reply and then advances
        /// the current command; the static lock keeps overlapping ticks from interleaving this
        /// state machine.
        /// </summary>
        public void PacketTimerThread(object state)
        {
            lock (PacketTimerLock)
            {
                this.ReadThread(state);
                byte[] src = this.PACK.ReadyToRead();
                // Header 0 stands for no reply: it fails the 0x80 test below, so the timeout and
                // progress path runs instead.
                SCPUPacket.Packet packet = new SCPUPacket.Packet(0, 0, null);
                // The body runs at most once because it always breaks; it decodes only when more
                // than 5 bytes are buffered and PacketCheck accepts them, otherwise the empty
                // packet stays.
                while (src.Length > 5)
                {
                    if (SCPUPacket.PacketCheck(src))
                    {
                        packet = SCPUPacket.PacketDecode(src);
                    }
                    break;
                }
                Command command = this.CMD.CurrentTask();
                if (command != null)
                {
                    switch (command.State)
                    {
                        // First tick for a command: queue its frame for WriteThread, switch to
                        // waiting for the reply and stamp the send time.
                        case TaskState.Write:
                            this.PACK.AddWritebuffer(command.WriteData);
                            command.State = TaskState.Read;
                            this.PacketTimeStamp = DateTime.Now;
                            break;

                        case TaskState.Read:
                            // Any header of 0x80 or above counts as a reply frame.
                            if (packet.Header >= (byte) Header.Ack)
                            {
                                // Header 0x80 with first data byte 0x29 is a NACK. The next two
                                // data bytes are kept as the error code and the command fails.
                                if ((packet.Header == (byte) Header.Ack) && (packet.Data[0] == 0x29))
                                {
                                    command.Result = false;
                                    command.NackCode = new byte[2];
                                    command.NackCode[0] = packet.Data[1];
                                    command.NackCode[1] = packet.Data[2];
                                    this.CMD.ClearTask();
                                }
                                else if (packet.Header == ((byte) command.ReadHeader))
                                {
                                    // A reply whose header matches the command's ReadHeader
                                    // succeeds; ReadData keeps the whole raw frame (src), which
                                    // TaskEvent decodes again.
                                    command.Result = true;
                                    command.ReadData = src;
                                    this.CMD.CompleteTask();
                                }
                                else
                                {
                                    // Any other reply header is ignored: the command keeps waiting
                                    // and the callbacks below do not run.
                                    break;
                                }
                                // The NACK and success paths both end here, calling the subclass
                                // hook first and then TaskEvent.
                                this.ReadEndCallback();
                                this.TaskEvent(command);
                            }
                            else
                            {
                                // No usable reply yet, so measure how long the command has been
                                // waiting.
                                double totalMilliseconds = (DateTime.Now - this.PacketTimeStamp).TotalMilliseconds;
                                double progress = 0.0;
                                // A CommandTimeout of 0 means wait without limit; the progress
                                // then stays 0.
                                if (command.CommandTimeout != 0)
                                {
                                    if (totalMilliseconds >= command.CommandTimeout)
                                    {
                                        command.Result = false;
                                        this.CMD.ClearTask();
                                        this.TaskEvent(command);
                                        // The command has ended, so no progress event and no resend.
                                        break;
                                    }
                                    // Progress is the fraction of the timeout used so far; for
                                    // example, 1500 ms of a 3000 ms timeout gives 0.5.
                                    progress = totalMilliseconds / command.CommandTimeout;
                                }
                                // Both handshake steps map their own progress onto one overall
                                // connecting bar and resend their frame on every tick until the
                                // chip answers.
                                if ((command.WriteHeader == Header.SerialHandshake1) || (command.WriteHeader == Header.SerialHandshake2))
                                {
                                    double[] progressSpan;
                                    switch (command.WriteHeader)
                                    {
                                        case Header.SerialHandshake1:
                                            // Handshake1 covers 0 to 0.8 of the bar and Handshake2
                                            // covers 0.8 to 1.0.
                                            progressSpan = new double[] { 0.0, 0.8 };
                                            break;

                                        case Header.SerialHandshake2:
                                            progressSpan = new double[] { 0.8, 0.2 };
                                            break;

                                        default:
                                            progressSpan = new double[2];
                                            break;
                                    }
                                    // The fraction is scaled, then offset. At 0.5, Handshake2
                                    // gives 0.5 × 0.2 + 0.8 = 0.9 and Handshake1 gives 0.5 × 0.8 +
                                    // 0 = 0.4.
                                    progress = (progress * progressSpan[1]) + progressSpan[0];
                                    this.CreateEvent(EventReason.Connecting, progress);
                                    this.PACK.AddWritebuffer(command.WriteData);
                                }
                                else if (command.WriteHeader == Header.EraseFlash)
                                {
                                    // Erasing reports the raw fraction, so handlers get 0 when the
                                    // erase command has no timeout.
                                    this.CreateEvent(EventReason.Erasing, progress);
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs once for each finished command and dispatches on the header that was sent. The sent
        /// frame and the reply are both decoded again here; when there was no reply (timeout or
        /// NACK), replyPacket keeps its default value.
        /// </summary>
        private void TaskEvent(Command task)
        {
            SCPUPacket.Packet sentPacket = new SCPUPacket.Packet();
            SCPUPacket.Packet replyPacket = new SCPUPacket.Packet();
            if (task.WriteData != null)
            {
                sentPacket = SCPUPacket.PacketDecode(task.WriteData);
            }
            if (task.ReadData != null)
            {
                replyPacket = SCPUPacket.PacketDecode(task.ReadData);
            }
            // info is null on success; on failure it holds the NACK code in hex or a Timeout
            // message. Several events pass it as their state.
            string info = !task.Result ? ((task.NackCode != null) ? string.Format(Logger.T("Error Code: {0}"), Hex.GetString(task.NackCode)) : Logger.T("Timeout")) : null;
            switch (task.WriteHeader)
            {
                // The USB-disk handshake gets everything from one reply: chip profile, boot
                // version, both serial numbers and stage. It then raises ChipConnected and
                // ChipInfoChanged.
                case Header.MSDHandshake1:
                {
                    RPacketDiskSN rpacketdisksn;
                    if (!task.Result)
                    {
                        this.Disconnect("Handshake failed, please reconnect the USB port!");
                    }
                    else
                    {
                        // A null Chip from the parsed reply drops the connection as unsupported.
                        rpacketdisksn = new RPacketDiskSN(replyPacket.Data, this.IsUserBootConnection);
                        this.ConnectedChip = rpacketdisksn.Chip;
                        if (this.ConnectedChip == null)
                        {
                            this.Disconnect("Unsupported Chip!");
                            break;
                        }
                        this.ConnectedChip.BootVersion = rpacketdisksn.BootVersion;
                        this.ConnectedChip.ChipSN = rpacketdisksn.ChipSN;
                        this.ConnectedChip.DeviceSN = rpacketdisksn.DeviceSN;
                        this.ConnectedChip.StageValue = rpacketdisksn.Stage;
                        this.CreateEvent(EventReason.ChipConnected);
                        this.CreateEvent(EventReason.ChipInfoChanged);
                    }
                    break;
                }
                case Header.MSDHandshake2:
                    if (!task.Result)
                    {
                        this.Disconnect("Handshake failed, please reconnect the USB port!");
                    }
                    break;

                // The serial handshake is split in two. Step 1 sets the chip profile, boot
                // version, chip SN and stage, but it raises no event.
                case Header.SerialHandshake1:
                {
                    RPacketChipSN rpacketchipsn;
                    if (!task.Result)
                    {
                        this.Disconnect("Handshake failed due to connection timeout or communication error!");
                    }
                    else
                    {
                        rpacketchipsn = new RPacketChipSN(replyPacket.Data, this.IsUserBootConnection);
                        this.ConnectedChip = rpacketchipsn.Chip;
                        if (this.ConnectedChip == null)
                        {
                            this.Disconnect("Unsupported Chip!");
                        }
                        else
                        {
                            this.ConnectedChip.BootVersion = rpacketchipsn.BootVersion;
                            this.ConnectedChip.ChipSN = rpacketchipsn.ChipSN;
                            this.ConnectedChip.StageValue = (byte) rpacketchipsn.Stage;
                        }
                    }
                    break;
                }
                // Step 2 only adds the device SN and announces the connection. It relies on the
                // ConnectedChip set by step 1, so the two steps must run in this order.
                case Header.SerialHandshake2:
                {
                    RPacketDeviceSN rpacketdevicesn;
                    if (!task.Result)
                    {
                        this.Disconnect("Handshake check failed!");
                    }
                    else
                    {
                        rpacketdevicesn = new RPacketDeviceSN(replyPacket.Data);
                        this.ConnectedChip.DeviceSN = rpacketdevicesn.DeviceSN;
                        this.CreateEvent(EventReason.ChipConnected);
                        this.CreateEvent(EventReason.ChipInfoChanged);
                    }
                    break;
                }
                case Header.ChipReset:
                    break;

                case Header.FWHeader:
                    if (!task.Result)
                    {
                        this.CreateEvent(EventReason.HeaderNack, info);
                        break;
                    }
                    this.CreateEvent(EventReason.HeaderAck);
                    break;

                case Header.EraseFlash:
                    if (!task.Result)
                    {
                        this.CreateEvent(EventReason.EraseNack, info);
                        break;
                    }
                    this.CreateEvent(EventReason.EraseAck, new WPacketEraseFlash(sentPacket.Data));
                    break;

                case Header.FWData:
                {
                    WPacketDownload writePacket = (WPacketDownload) task.WritePacket;
                    writePacket.NackInfo = info;
                    this.CreateEvent(task.Result ? EventReason.DownloadAck : EventReason.DownloadNack, writePacket);
                    break;
                }
                // A successful wafer update advances the stored stage by one, so StageValue 1
                // becomes 2; the byte cast wraps 255 to 0.
                case Header.WaferComplete:
                    if (!task.Result)
                    {
                        Logger.Info("Wafer update failed!");
                    }
                    else
                    {
                        this.ConnectedChip.StageValue = (byte) (this.ConnectedChip.StageValue + 1);
                        this.CreateEvent(EventReason.ChipInfoChanged);
                    }
                    break;

                // A chip-stage update stores the sent SN in hex as the chip SN, any other update
                // stores it as the device SN, and either way the stage then advances by one.
                // ChipUpdated is raised before the increment and ChipInfoChanged after it.
                case Header.ChipUpdate:
                {
                    WPacketChipUpdate sendObject = (WPacketChipUpdate) task.SendObject;
                    if (!task.Result)
                    {
                        // For chip-stage updates the failure text gets "Chip" in front, for
                        // example "Chip" followed by the timeout message.
                        this.CreateEvent(EventReason.ChipUpdateFailed, (sendObject.IsChipStageUpdate ? "Chip" : "") + info);
                    }
                    else
                    {
                        if (sendObject.IsChipStageUpdate)
                        {
                            this.ConnectedChip.ChipSN = Util.Hex.GetString(sendObject.SN);
                        }
                        else
                        {
                            this.ConnectedChip.DeviceSN = Util.Hex.GetString(sendObject.SN);
                        }
                        this.CreateEvent(EventReason.ChipUpdated, sendObject.IsChipStageUpdate);
                        this.ConnectedChip.StageValue = (byte) (this.ConnectedChip.StageValue + 1);
                        this.CreateEvent(EventReason.ChipInfoChanged);
                    }
                    break;
                }
                // Same as ChipUpdate but with no SN to store, so only the stage advances.
                case Header.ChipUpdateNoSN:
                {
                    WPacketChipUpdate update = (WPacketChipUpdate)task.SendObject;
                    if (!task.Result)
                    {
                        this.CreateEvent(EventReason.ChipUpdateFailed, (update.IsChipStageUpdate ? "Chip" : "") + info);
                    }
                    else
                    {
                        this.CreateEvent(EventReason.ChipUpdated, update.IsChipStageUpdate);
                        this.ConnectedChip.StageValue = (byte) (this.ConnectedChip.StageValue + 1);
                        this.CreateEvent(EventReason.ChipInfoChanged);
                    }
                    break;
                }
                case Header.CryptoCheck:
                    if (!task.Result)
                    {
                        Logger.Error("Crypto check failed!");
                    }
                    else
                    {
                        // The result is the first two reply data bytes read by BitConverter as a
                        // UInt16 in the machine's byte order, which is little-endian on x86.
                        this.CreateEvent(EventReason.CryptoChecked, BitConverter.ToUInt16(replyPacket.Data, 0));
                    }
                    break;

                case Header.ReadBootCheck:
                    if (!task.Result)
                    {
                        Logger.Info("Read boot check result failed!");
                        break;
                    }
                    // Two zero bytes in the reply data mean the self check passed; any other value
                    // means it failed.
                    if ((replyPacket.Data[0] == 0) && (replyPacket.Data[1] == 0))
                    {
                        Logger.Info("Read success. Self check succeeded.");
                        break;
                    }
                    Logger.Info("Read success. Self check failed.");
                    break;

                case Header.BootCheck:
                    // A NACK or timeout also counts as failure. The short-circuit keeps
                    // replyPacket.Data from being read when there was no reply.
                    if (!task.Result || ((replyPacket.Data[0] != 0) || (replyPacket.Data[1] != 0)))
                    {
                        Logger.Error("Boot check {0}!", Logger.T("failed"));
                    }
                    else
                    {
                        Logger.Info("Boot check {0}!", Logger.T("succeeded"));
                    }
                    break;

                case Header.FlashID:
                    if (!task.Result)
                    {
                        Logger.Info("Flash ID read failed!");
                    }
                    else
                    {
                        this.CreateEvent(EventReason.GotFlashID, new RPacketFlashID(replyPacket.Data));
                    }
                    break;

                case Header.WriteFlashOption:
                    Logger.Info("The parameters of Flash write {0}!", task.Result ? Logger.T("succeeded") : Logger.T("failed"));
                    break;

                case Header.LockRegion:
                    break;

                case Header.EncryptFirmware:
                    // The event state is either the encrypted bytes (byte[]) or the error string,
                    // so handlers must check its type.
                    this.CreateEvent(EventReason.Encrypted, (info == null) ? (object) replyPacket.Data : info);
                    break;

                case Header.VCPCompleted:
                    this.CreateEvent(EventReason.VCPCompleted);
                    break;

                case Header.SetSNRange:
                    // As with SetSeed below, the event carries info, so a null state means
                    // success.
                    this.CreateEvent(EventReason.SetSNRange, info);
                    break;

                case Header.SetReadProtection:
                case Header.SetWriteProtection:
                case Header.ClearWriteProtection:
                case Header.LockDebugInterface:
                    break;

                case Header.SetFlashKey:
                    Logger.Info("Set flash key {0}!", task.Result ? Logger.T("succeeded") : Logger.T("failed"));
                    break;

                case Header.SetSeed:
                    this.CreateEvent(EventReason.SetSeed, info);
                    break;

                case Header.ImportSmKey:
                    Logger.Info(task.Result ? "Key imported succeeded!" : "Key imported failed!");
                    break;
            }
        }

        /// <summary>
        /// Set only by handshake replies and null until one succeeds; the later cases dereference
        /// it and assume a handshake already ran.
        /// </summary>
        public ISPCore.Chip.ChipProperty ConnectedChip { get; private set; }

        public bool IsUserBootConnection { get; set; }

        public bool IsConnected { get; set; }

        public bool IsSelected { get; set; }

        public bool CanSendCommand
        {
            get
            {
                return this.CMD.TaskReady;
            }
        }

        /// <summary>
        /// Exposes the private event as a delegate that can be read and replaced; assigning it
        /// replaces every existing subscriber.
        /// </summary>
        public ConnectorHandler Event
        {
            get
            {
                return this.Connectorevent;
            }
            set
            {
                this.Connectorevent = value;
            }
        }

        private event ConnectorHandler Connectorevent;
    }
}
