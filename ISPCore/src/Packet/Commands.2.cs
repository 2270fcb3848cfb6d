/*
 * Keeps a table of command templates keyed by header, each holding the reply header to expect and
 * a timeout, and a locked FIFO list of commands waiting to be sent. The connector type chooses
 * which handshake templates exist. PackCommand copies a template, turns the payload into an
 * encoded frame with SCPUPacket.PacketEncode and appends the copy to the list. The sending side
 * reads the head with CurrentTask and removes it with CompleteTask. TaskReady gates packing:
 * AddTaskEnd closes the batch while tasks remain, and CompleteTask reopens it once the list
 * drains, as ClearTask does at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Threading;

namespace ISPCore.Packet
{
    public class Commands
    {
        /// <summary>
        /// Header-to-Command templates; PackCommand never hands these out, only shallow copies of
        /// them.
        /// </summary>
        public Hashtable Cmds;

        /// <summary>
        /// Pending commands in send order; every method here locks on the list itself before
        /// touching it.
        /// </summary>
        public List<Command> CmdTaskList;
        /// <summary>
        /// While false, PackCommand refuses new commands and returns null.
        /// </summary>
        public bool TaskReady = true;  //允许写入命令

        /// <summary>
        /// Closes the current batch, but only when something is queued; on an empty list the flag
        /// is left as it is, so packing can go on.
        /// </summary>
        public void AddTaskEnd()
        {
            lock (CmdTaskList)
            {
                if (CmdTaskList.Count > 0)
                {
                    TaskReady = false;//设置为结束状态
                }
            }
        }

        public void AddTask(Command command)
        {
            lock (CmdTaskList)
            {
                CmdTaskList.Add(command);
            }
        }

        /// <summary>
        /// Returns the head without removing it, so repeated calls give the same command until
        /// CompleteTask runs; null when nothing is queued.
        /// </summary>
        public Command CurrentTask()
        {
            Command tmp = null;
            lock (CmdTaskList)
            {
                if (this.CmdTaskList.Count > 0)
                {
                    tmp = this.CmdTaskList[0];
                }
            }
            return tmp;
        }

        /// <summary>
        /// Drops the head and reopens packing once the list is empty; for example, after AddTaskEnd
        /// with three queued commands, the third call sets TaskReady back to true. A call on an
        /// already empty list also reopens it.
        /// </summary>
        public void CompleteTask()
        {
            lock (CmdTaskList)
            {

                if (this.CmdTaskList.Count > 0)
                {
                    this.CmdTaskList.RemoveAt(0);
                }
                if (this.CmdTaskList.Count == 0)
                {
                    TaskReady = true;//允许发起命令后重新初始化状态
                }
            }
        }

        /// <summary>
        /// Discards every pending command and reopens packing whether or not a batch was closed.
        /// </summary>
        public void ClearTask()
        {
            lock (CmdTaskList)
            {
                this.CmdTaskList.Clear();
            }
            TaskReady = true;
        }

        /// <summary>
        /// A serial connector gets the Ack and two handshake templates, a USB connector gets its
        /// two handshake templates, and any other type gets only the shared entries below.
        /// Hashtable.Add throws on a repeated key, so each header can be registered once. The third
        /// Command argument is the timeout value later read as CommandTimeOut.
        /// </summary>
        public Commands(ConnectorType type)
        {
            Cmds = new Hashtable();
            if (type == ConnectorType.SerialPortConnector)
            {
                Cmds.Add(Header.Ack, new Command(Header.Ack, Header.Ack, 800));
                Cmds.Add(Header.HANDSHAKE1, new Command(Header.HANDSHAKE1, Header.ChipSN, 800));
                Cmds.Add(Header.HANDSHAKE2, new Command(Header.HANDSHAKE2, Header.DeviceSN, 200));
            }
            else if(type == ConnectorType.USBConnector)
            {
                Cmds.Add(Header.MSDHandshake1, new Command(Header.MSDHandshake1, Header.DiskSN, 80));
                Cmds.Add(Header.MSDHandshake2, new Command(Header.MSDHandshake2, Header.Ack, 80));
            }
            Cmds.Add(Header.WaferComplete, new Command(Header.WaferComplete, Header.Ack, 80));
            Cmds.Add(Header.ChipUpdate, new Command(Header.ChipUpdate, Header.Ack, 80));
            Cmds.Add(Header.VCPCompleted, new Command(Header.VCPCompleted, Header.Ack, 10));
            Cmds.Add(Header.ChipUpdateNoSN, new Command(Header.ChipUpdateNoSN, Header.Ack, 80));

            Cmds.Add(Header.WriteFlashOption, new Command(Header.WriteFlashOption, Header.Ack, 80));
            Cmds.Add(Header.FlashID, new Command(Header.FlashID, Header.FlashIDResult, 80));
            Cmds.Add(Header.FWHeader, new Command(Header.FWHeader, Header.Ack, 80));
            /*
             * 擦除操作和数据下载命令设置较大的超时时间
             */
            Cmds.Add(Header.EraserFlash, new Command(Header.EraserFlash, Header.Ack, 4800));
            // Firmware data blocks get a longer timeout than most other commands (200 against 80).
            Cmds.Add(Header.FWData, new Command(Header.FWData, Header.Ack, 200));

            Cmds.Add(Header.BootCheck, new Command(Header.BootCheck, Header.BootCheckResult, 80));

            Cmds.Add(Header.ReadBootCheck, new Command(Header.ReadBootCheck, Header.ReadBootCheckResult, 80));

            Cmds.Add(Header.CryptoCheck, new Command(Header.CryptoCheck, Header.CryptoCheckResult, 400));

            Cmds.Add(Header.EnterSMBranch, new Command(Header.EnterSMBranch, Header.Ack, 80));
            Cmds.Add(Header.ImportSmKey, new Command(Header.ImportSmKey, Header.Ack, 800));
            Cmds.Add(Header.RequestKey, new Command(Header.RequestKey, Header.ResponseKey, 800));

            CmdTaskList = new List<Command>();
        }
        
        /// <summary>
        /// 命令行扩展方法，用类似重载的方式,对应每一个命令
        /// </summary>
        /// <param name="header"></param>
        /// <param name="data"></param>
        public Command PackCommand(Header header, object data)
        {
            // A closed batch rejects the call before anything is built or queued.
            if (TaskReady == false)
            {
                return null;
            }
            
            // Clone is a MemberwiseClone, so the copy starts with the template's headers and
            // timeout. WriteData and SendObject are then replaced on the copy only, leaving the
            // template unchanged. A header with no template yields null.
            Command cmd = Cmds[header] != null ? ((Command)Cmds[header]).Clone() : null;
            if (cmd == null)
            {
                return null;
            }

            // A PacketStruct payload is serialized through its ToBytes; any other payload is cast
            // to byte[], so null is passed through and any other type throws InvalidCastException.
            SCPUPacket.Packet pkg = new SCPUPacket.Packet
            {
                Header = (byte)cmd.WriteHeader,
                
                Data = (data is PacketStruct) ? ((PacketStruct)data).ToBytes() : (byte[])data
            };

            // Length is the payload byte count, for example 4 for a 4-byte array, and 0 when no
            // payload was given.
            pkg.Length = (ushort)(data != null ? pkg.Data.Length: 0);
            
            // The encoded frame is what gets transmitted; SendObject keeps the caller's original
            // payload on the same command.
            cmd.WriteData = SCPUPacket.PacketEncode(pkg);
            cmd.SendObject = data;
            
            // The returned instance is the same object that sits in the task list, so later
            // changes to State or ReadData are visible through both.
            AddTask(cmd);

            return cmd;
        }
    }

    /// <summary>
    /// Holds a header pair and timeout as raw bytes; newCommand casts them back to Header and
    /// builds a fresh Command from them.
    /// </summary>
    public class CommandInfo<WT, RT>
    {
        public byte WriteHeader;
        public byte ReadHeader;
        public int TimeOut;
        public Action<Object, Object> CommandCallBack;

        public CommandInfo(byte writeHeader, byte readHeader, int timeOut)
        {
            this.WriteHeader = writeHeader;
            this.ReadHeader = readHeader;
            this.TimeOut = timeOut;
        }

        public Command newCommand(WT writePacket,RT readPacket)
        {
            Command cmd = new Command((Header)this.WriteHeader, (Header)this.ReadHeader, this.TimeOut);

            return cmd;
        }
        
    }

    /// <summary>
    /// ICloneable接口实现推荐
    /// </summary>
	public class Command: System.ICloneable
	{
		/// <summary>
		/// Per-send record: write/read headers, the encoded frame, the received reply, progress
		/// state, result and timeout. State starts at TaskState.Write and NackCode starts at null.
		/// </summary>
		public Header  WriteHeader;         // Series Protocol Write Header
        public byte[]  WriteData;           //要写入的数据
		public Header  ReadHeader;          // Series Protocol Read  Header
		public byte[]  ReadData;            //读入的数据
		public TaskState State;
        public bool     Result;
		public int    CommandTimeOut; //命令行超时
        public byte[]  NackCode;
        public object SendObject;

		public Command(Header writeheader, Header readheader, int commandtimeout)
		{
			WriteHeader   			   = writeheader;
			ReadHeader    			   = readheader;
			CommandTimeOut			   = commandtimeout;
			State = TaskState.Write;
            NackCode = null;
		}

        /// <summary>
        /// The explicit interface member forwards to the typed Clone, so both give the same shallow
        /// copy.
        /// </summary>
        object ICloneable.Clone()
        {
            return this.Clone();
        }

        /// <summary>
        /// Shallow copy: array and object fields are shared with the source until they are
        /// reassigned on the copy.
        /// </summary>
        public Command Clone()
        {
            return (Command)MemberwiseClone();
        }
	}//end Command
}//end Protocol
