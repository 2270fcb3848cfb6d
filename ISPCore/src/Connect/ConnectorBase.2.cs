/*
 * Forms the base of a connection to a chip. Subclasses supply the transport through Connect,
 * Disconnect, WriteThread and ReadThread, while this class runs the command state machine. Both
 * timers are created disabled and run only after a subclass starts them. On each read tick,
 * PacketTimerThread holds a lock while it pulls received bytes and decodes them as an SCPU packet.
 * It then moves the current Command from Write, which queues its bytes, to Read, where it waits
 * for a matching reply, a NACK or a tick-count timeout. Each finished task goes to TaskEvent,
 * which updates the boot version, serial numbers and stage and raises events. The property setters
 * raise change events.
 */
using System;
using System.Text;
using System.Threading;
using ISPCore.Chip;
using ISPCore.Util;
using ISPCore.Chip.Script;
using ISPCore.Packet;

namespace ISPCore.Connect
{
    public abstract class ConnectorBase : IConnector
    {
        /// <summary>
        /// These back BootVersion, ChipSN and DeviceSN and start empty, so the getters return ""
        /// rather than null before any handshake.
        /// </summary>
        string bootversion = String.Empty;
        string chipsn = String.Empty;
        string devicesn = String.Empty;

        /// <summary>
        /// HANDSHAKE1 writes this field directly, so no StageChange event fires until HANDSHAKE2
        /// succeeds and reassigns ChipStage.
        /// </summary>
        byte ChipStageValue;

        protected System.Threading.Timer ReadTimer;
        protected System.Threading.Timer WriteTimer;
        protected Packets PACK;
        protected Commands CMD;

        #region 监控状态
        /// <summary>
        /// Counts read ticks spent in Read state with no accepted reply. It is reset when a task is
        /// written and compared with task.CommandTimeOut, so a timeout is measured in ReadTimer
        /// ticks, not milliseconds.
        /// </summary>
        int PacketTimeOut = 0;

        #endregion

        public ConnectorBase(ConnectorType contype)
        {
            PACK = new Packets();
            CMD = new Commands(contype);
            // A due time and period of -1 equal Timeout.Infinite, so neither callback runs until
            // Change is called. The state passed to each callback is this connector.
            WriteTimer = new System.Threading.Timer(WriteThread, this, -1, -1);
            ReadTimer = new System.Threading.Timer(PacketTimerThread, this, -1, -1);
        }

        public abstract void Connect(object device);
        public abstract void Disconnect();
        public abstract void AutoConnectChip(string devicename);
        protected abstract void WriteThread(object state);
        protected abstract void ReadThread(object state);
        protected virtual void ReadEndCallback() { }

        /// <summary>
        /// These locks are static, so read ticks of every ConnectorBase instance in the process are
        /// serialized against each other.
        /// </summary>
        protected static object WriteTimerLock = new object();
        protected static object PacketTimerLock = new object();


        #region 属性


        /// <summary>
        /// The setter raises StageChange even when the value is unchanged. ChipStage += 1 goes
        /// through it, and in an unchecked context a byte at 255 wraps to 0.
        /// </summary>
        public byte ChipStage
        {
            get
            {
                return ChipStageValue;
            }
            set
            {
                ChipStageValue = value;
                CreateEvent(EventReason.StageChange, ChipStageValue);
            }
        }

        public string BootVersion
        {
            get { return bootversion; }
            set { bootversion = value; CreateEvent(EventReason.BootVersionChange, bootversion); }
        }

        /// <summary>
        /// Set only from handshake replies in TaskEvent.
        /// </summary>
        public string ChipIndexName
        { get; private set; }


        public string ChipSN
        {
            get { return chipsn; }
            set { chipsn = value; CreateEvent(EventReason.ChipSNChange, chipsn); }
        }

        public string DeviceSN
        {
            get { return devicesn; }
            set { devicesn = value; CreateEvent(EventReason.DeviceSNChange, devicesn); }
        }

        public bool IsChipConnected
        { get; set; }

        public bool IsConnected
        { get; set; }

        public bool IsSelected
        { get; set; }

        public bool CanSendCommand
        {
            // Reflects CMD.TaskReady, so it depends on the command queue's state, not on the
            // connection flags.
            get { return CMD.TaskReady; }
        }
        #endregion


        #region 命令和数据发送接口

        /// <summary>
        /// 发送封装好的指令
        /// </summary>
        public void SendReady()
        {
            // Packed commands are only queued until this marks the batch as ready for the read
            // tick to pick up.
            CMD.AddTaskEnd();
        }

        public Command SendCommand(Header header, object cmdobj)
        {
            // Returns the packed Command without sending it; its bytes go out when the read tick
            // finds it in Write state.
            return CMD.PackCommand(header, cmdobj);
        }

        /// <summary>
        /// Clear暂存的指令
        /// </summary>
        public void ClearCommand()
        {
            CMD.ClearTask();
        }

        #endregion

        #region 事件处理

        /// <summary>
        /// The setter replaces the whole delegate rather than adding a handler, so assigning it
        /// drops earlier subscribers.
        /// </summary>
        public ConnectorHandler Event
        {
            get { return Connectorevent; }
            set { Connectorevent = value; }
        }
        event ConnectorHandler Connectorevent;
        protected void CreateEvent(EventReason reason, object state)
        {
            // The constructed ConnectorArgs is not kept, so any handler call must happen inside
            // that constructor.
            new ConnectorArgs(Event, this, reason, state);
        }
        #endregion

        #region MONITOR
        /// <summary>
        /// 进度回复报文输出事件
        /// usb通讯，如果多次函数调用读取未完成相应数据直接退出
        /// </summary>
        /// <param name="state"></param>
        void PacketTimerThread(object state)
        {
            // Holding the static lock keeps a slow tick from overlapping the next timer callback,
            // and the same lock serves all instances.
            lock (PacketTimerLock)
            {
                // ReadThread runs first so that bytes the subclass just received are in PACK
                // before ReadyToRead takes them.
                ReadThread(state);

                byte[] buff = PACK.ReadyToRead();

                // This default has header 0 and null data. When no valid reply arrived, a task in
                // Read state therefore sees a header below 0x80 and takes the waiting branch.
                SCPUPacket.Packet packet = new SCPUPacket.Packet(0, 0, null);


                // Buffers of 5 bytes or fewer, or ones failing PacketCheck, are treated as no
                // reply.
                if (buff.Length > 5 && SCPUPacket.PacketCheck(buff))
                {
                    packet = SCPUPacket.PacketDecode(buff);
                }

                Command task = CMD.CurrentTask();
                // With no current task, any bytes read on this tick are discarded.
                if (task == null) return;

                switch (task.State)
                {
                    case TaskState.Write:
                        // The bytes are queued once, the task moves to Read, and the counter
                        // resets, so each command gets its own timeout budget.
                        PACK.AddWritebuffer(task.WriteData);
                        task.State = TaskState.Read;
                        PacketTimeOut = 0;
                        break;

                    case TaskState.Read:
                        //任务阶段发送的B芯片的返回码
                        if (packet.Header >= 0x80)
                        {
                            // A 0x80 header whose first data byte is 0x29 fails the task. The next
                            // two data bytes are copied into NackCode, and CMD.ClearTask is called
                            // instead of CompleteTask.
                            if ((packet.Header == 0x80) && packet.Data[0] == 0x29)
                            {
                                task.Result = false;
                                task.NackCode = new byte[2];
                                task.NackCode[0] = packet.Data[1];
                                task.NackCode[1] = packet.Data[2];
                                CMD.ClearTask();
                            }
                            else if (packet.Header == (byte)task.ReadHeader)
                            {
                                task.Result = true;
                                // ReadData keeps the whole raw buffer, not just the payload, and
                                // TaskEvent decodes it again.
                                task.ReadData = buff;
                                CMD.CompleteTask();
                            }
                            else return;

                            ReadEndCallback();
                            TaskEvent(task);
                        }
                        else
                        {
                            // A CommandTimeOut of 0 waits forever. For example, with 50 the task
                            // fails on the 50th tick without an accepted reply, and ReadData stays
                            // null.
                            if (task.CommandTimeOut != 0)
                            {
                                PacketTimeOut++;
                                if (PacketTimeOut >= task.CommandTimeOut)
                                {
                                    task.Result = false;
                                    CMD.ClearTask();
                                    TaskEvent(task);
                                    break;
                                }
                            }


                            //B芯片的下载等待阶段：加入监控
                            if (task.WriteHeader == Header.HANDSHAKE1 || task.WriteHeader == Header.HANDSHAKE2 || task.WriteHeader == Header.Ack)
                            {
                                CreateEvent(EventReason.Connecting,
                                    task.WriteHeader == Header.HANDSHAKE2 ? PacketTimeOut + 800 : PacketTimeOut);
                                PACK.AddWritebuffer(task.WriteData);
                            }
                            else if (task.WriteHeader == Header.EraserFlash)
                            {
                                CreateEvent(EventReason.Erasering, PacketTimeOut);
                            }
                        }
                        break;
                }
            }
        }

        private void TaskEvent(Command task)
        {
            // Both the sent request and the reply are decoded. If WriteData or ReadData is null,
            // as ReadData is after a timeout, that packet stays default-constructed, so failure
            // branches must not read its Data.
            SCPUPacket.Packet earse = new SCPUPacket.Packet();
            SCPUPacket.Packet download = new SCPUPacket.Packet();
            if (task.WriteData != null)
                earse = SCPUPacket.PacketDecode(task.WriteData);
            if (task.ReadData != null)
                download = SCPUPacket.PacketDecode(task.ReadData);

            switch (task.WriteHeader)
            {

                case Header.MSDHandshake1:
                    #region UMSD获得要跳转0x47的版本
                    if (!task.Result)
                    {
                        Disconnect();
                        CreateEvent(EventReason.ConnectFailed, "握手失败，请重新连接USB端口！");
                    }
                    else
                    {
                        // ChipConnected is raised before BootVersion, DeviceSN, ChipSN and
                        // ChipStage are assigned, so handlers of that event still see the previous
                        // values.
                        RPacketDiskSN rp = new RPacketDiskSN(download.Data);

                        ChipIndexName = rp.ChipIndexName;
                        CreateEvent(EventReason.ChipConnected, null);

                        BootVersion = rp.BootVersion;
                        DeviceSN = rp.DeviceSN;
                        ChipSN = rp.ChipSN;
                        ChipStage = rp.Stage;
                    }
                    #endregion
                    break;

                case Header.MSDHandshake2:
                    #region UMSD握手第二步
                    if (!task.Result)
                    {
                        CreateEvent(EventReason.ConnectFailed, "返回数据失败！");
                        Disconnect();
                    }
                    #endregion
                    break;

                case Header.Ack:
                    #region B芯片握手消息的回复
                    Log.info("CBoot握手成功!");
                    break;
                #endregion

                case Header.HANDSHAKE1:
                    #region B芯片的前169字节的芯片信息返回
                    if (!task.Result)
                    {
                        Disconnect();
                        CreateEvent(EventReason.ConnectFailed, "因连接超时或通讯错误导致握手失败！");
                    }
                    else
                    {
                        RPacketChipSN rp = new RPacketChipSN(download.Data);
                        BootVersion = rp.BootVersion;
                        ChipIndexName = rp.ChipIndexName;
                        ChipSN = rp.ChipSN;
                        // The stage is stored without an event here; it is announced after
                        // HANDSHAKE2.
                        ChipStageValue = rp.Stage;
                    }
                    #endregion
                    break;

                case Header.HANDSHAKE2:
                    #region B芯片的消息握手，芯片完成下载前处理
                    if (!task.Result)
                    {
                        Disconnect();
                        CreateEvent(EventReason.ConnectFailed, "握手校验失败！");
                        return;
                    }

                    // IsChipConnected is set only on this path, after the second handshake
                    // succeeds.
                    CreateEvent(EventReason.ChipConnected, null);
                    IsChipConnected = true;

                    RPacketDeviceSN rpsn = new RPacketDeviceSN(download.Data);
                    DeviceSN = rpsn.DeviceSN;
                    // Reassigning the same value through the property raises StageChange with the
                    // stage received in HANDSHAKE1.
                    ChipStage = ChipStageValue;

                    break;
                #endregion

                case Header.EnterSMBranch:
                    #region 进入国密模式
                    if (!task.Result)
                    {
                        Log.debug("进入国密分支失败！");
                    }
                    else
                    {
                        Log.info("进入国密分支成功！");
                    }

                    break;
                #endregion

                case Header.FWHeader:
                    #region 代码头下载
                    if (task.Result)
                    {
                        CreateEvent(EventReason.HeaderAck, null);
                    }
                    else
                    {
                        // A null NackCode means the task failed by timeout rather than by a NACK
                        // reply.
                        CreateEvent(EventReason.HeaderNack, task.NackCode != null ? ("错误代码: " + Hex.GetString(task.NackCode)) : "超时");
                    }

                    break;
                #endregion

                case Header.EraserFlash:
                    #region 擦除完成
                    if (task.Result)
                    {
                        // The event carries the decoded request data, not the reply, so handlers
                        // learn which erase was acknowledged.
                        CreateEvent(EventReason.EraserAck, new WPacketEraserFlash(earse.Data));
                    }
                    else
                    {
                        CreateEvent(EventReason.EraserNack, task.NackCode != null ? ("错误代码: " + Hex.GetString(task.NackCode)) : "超时");
                    }

                    break;
                #endregion

                case Header.FWData:
                    #region 固件传输

                    if (task.Result)
                    {
                        CreateEvent(EventReason.DownloadAck, new WPacketDownload(earse.Data));
                    }
                    else
                    {
                        // On timeout NackCode is null, so WPacketDownload receives null as its
                        // second argument.
                        CreateEvent(EventReason.DownloadNack, new WPacketDownload(earse.Data, task.NackCode));
                    }
                    #endregion

                    break;

                case Header.WaferComplete:
                    #region B芯片升级阶段
                    if (task.Result)
                    {
                        ChipStage += 1;
                    }
                    else
                    {
                        Log.info("升级到芯片调试阶段失败！");
                    }
                    break;
                #endregion

                case Header.ChipUpdate:
                    #region 有加密芯片升级
                    if (!task.Result)
                    {
                        Log.info("芯片升级失败！");
                    }
                    else
                    {
                        Log.info("芯片升级成功！");
                        // The cast throws InvalidCastException if SendObject holds any other type.
                        WPacketChipUpdate wpcu = (WPacketChipUpdate)task.SendObject;
                        CreateEvent(EventReason.SNUpdated, wpcu);
                        ChipStage += 1;
                    }
                    break;
                #endregion

                case Header.CryptoCheck:
                    #region 加密自检

                    if (!task.Result)
                    {
                        Log.error("加密自检失败！");
                    }
                    else
                    {
                        // The first two reply bytes are read as a UInt16 in the machine's byte
                        // order.
                        CreateEvent(EventReason.CryptoChecked, BitConverter.ToUInt16(download.Data, 0));
                    }
                    break;
                #endregion

                case Header.ReadBootCheck:
                    #region 读取Boot自检
                    if (!task.Result)
                    {
                        Log.info("BOOT读取自检命令发送失败！");
                    }
                    else if (download.Data[0] == 0 && download.Data[1] == 0)
                    {
                        Log.info("读取成功 自检成功");
                    }
                    else
                    {
                        Log.info("读取成功 自检失败");
                    }
                    break;
                #endregion

                case Header.BootCheck:
                    #region Boot自检

                    if (!task.Result)
                    {
                        Log.info("BOOT自检命令发送失败！");
                    }
                    else if (download.Data[0] == 0 && download.Data[1] == 0)
                    {
                        Log.info("Boot自检成功！");
                    }
                    else
                    {
                        Log.error("Boot自检失败！");
                    }
                    break;
                #endregion

                case Header.FlashID:
                    #region Flash ID

                    if (!task.Result)
                    {
                        Log.info("Flash ID读取失败！");
                    }
                    else
                    {
                        CreateEvent(EventReason.GotFlashID, new RPacketFlashID(download.Data));
                    }
                    break;
                #endregion

                case Header.WriteFlashOption:
                    #region 写入Flash参数
                    if (!task.Result)
                    {
                        Log.info("Flash参数写入失败！");
                    }
                    else
                    {
                        Log.info("Flash参数写入成功！");
                    }
                    break;
                #endregion

                case Header.RequestKey:
                    #region request key
                    // Handlers receive null on failure and must check for it.
                    CreateEvent(EventReason.GotKey, (task.Result) ? new RPacketResponseKey(download.Data) : null);
                    break;
                #endregion

                case Header.ChipUpdateNoSN:
                    #region Device升级
                    if (!task.Result)
                    {
                        Log.info("设备升级失败！");
                    }
                    else
                    {
                        Log.info("设备升级成功！");
                        WPacketChipUpdate wpcu = (WPacketChipUpdate)task.SendObject;
                        CreateEvent(EventReason.SNUpdated, wpcu);
                        ChipStage += 1;
                    }
                    break;
                #endregion

                case Header.VCPCompleted:
                    // This event is raised regardless of task.Result.
                    CreateEvent(EventReason.VCPCompleted, null);
                    break;

                case Header.ImportSmKey:
                    #region 国密模式 key导入
                    if (!task.Result)
                    {
                        Log.info("密钥导入失败！");
                    }
                    else
                    {
                        Log.info("密钥导入成功！");
                    }
                    break;
                    #endregion
            }
        }

        #endregion
    }
}
