/*
 * Keeps a table of every supported command with the reply Header it expects and its timeout, plus
 * a locked first-in-first-out queue of commands waiting to run. PackCommand clones the matching
 * template and turns its payload into bytes, either through PacketStruct.ToBytes or as a raw byte
 * array. It then frames the bytes with SCPUPacket.PacketEncode and appends the command to the
 * queue. A batch is built from several PackCommand calls and closed with AddTaskEnd, which clears
 * TaskReady so no further commands are accepted. The consumer reads CurrentTask and calls
 * CompleteTask, and TaskReady turns true again once the queue drains or ClearTask empties it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using ISPCore.Util;

namespace ISPCore.Packet
{
    public class Commands
    {
        /// <summary>
        /// Template commands keyed by the write Header; each entry holds the reply Header that
        /// answers it and its timeout value. Entries are only read after construction, and
        /// PackCommand always works on a clone.
        /// </summary>
        public Hashtable Cmds;
        /// <summary>
        /// Pending commands in send order, with index 0 the one in progress; every access goes
        /// through a lock on this list.
        /// </summary>
        public List<Command> CmdTaskList;
        /// <summary>
        /// False while a sealed batch is still queued; PackCommand refuses new work until this is
        /// true again.
        /// </summary>
        public bool TaskReady = true;

        public Commands()
        {
            Cmds = new Hashtable();
            // Hashtable.Add throws on a duplicate key, so each Header can have only one template
            // here.
            Cmds.Add(Header.SerialHandshake1, new Command(Header.SerialHandshake1, Header.ChipSN, 20000));
            Cmds.Add(Header.SerialHandshake2, new Command(Header.SerialHandshake2, Header.DeviceSN, 5000));
            Cmds.Add(Header.MSDHandshake1, new Command(Header.MSDHandshake1, Header.DiskSN, 2000));
            Cmds.Add(Header.MSDHandshake2, new Command(Header.MSDHandshake2, Header.Ack, 2000));
            Cmds.Add(Header.WaferComplete, new Command(Header.WaferComplete, Header.Ack, 2000));
            Cmds.Add(Header.ChipUpdate, new Command(Header.ChipUpdate, Header.Ack, 2000));
            Cmds.Add(Header.VCPCompleted, new Command(Header.VCPCompleted, Header.Ack, 250));
            Cmds.Add(Header.ChipUpdateNoSN, new Command(Header.ChipUpdateNoSN, Header.Ack, 2000));
            Cmds.Add(Header.WriteFlashOption, new Command(Header.WriteFlashOption, Header.Ack, 2000));
            Cmds.Add(Header.FlashID, new Command(Header.FlashID, Header.FlashIDResult, 2000));
            Cmds.Add(Header.FWHeader, new Command(Header.FWHeader, Header.Ack, 2000));
            Cmds.Add(Header.EraseFlash, new Command(Header.EraseFlash, Header.Ack, 2000));
            Cmds.Add(Header.FWData, new Command(Header.FWData, Header.Ack, 8000));
            Cmds.Add(Header.BootCheck, new Command(Header.BootCheck, Header.BootCheckResult, 2000));
            Cmds.Add(Header.ReadBootCheck, new Command(Header.ReadBootCheck, Header.ReadBootCheckResult, 2000));
            Cmds.Add(Header.CryptoCheck, new Command(Header.CryptoCheck, Header.CryptoCheckResult, 10000));
            Cmds.Add(Header.EnterSMBranch, new Command(Header.EnterSMBranch, Header.Ack, 250));
            Cmds.Add(Header.ImportSmKey, new Command(Header.ImportSmKey, Header.Ack, 20000));
            Cmds.Add(Header.RequestKey, new Command(Header.RequestKey, Header.ResponseKey, 20000));
            Cmds.Add(Header.SetReadProtection, new Command(Header.SetReadProtection, Header.Ack, 2000));
            Cmds.Add(Header.SetWriteProtection, new Command(Header.SetWriteProtection, Header.Ack, 2000));
            Cmds.Add(Header.ClearWriteProtection, new Command(Header.ClearWriteProtection, Header.Ack, 2000));
            Cmds.Add(Header.SetFlashKey, new Command(Header.SetFlashKey, Header.Ack, 2000));
            Cmds.Add(Header.SetSNRange, new Command(Header.SetSNRange, Header.Ack, 2000));
            Cmds.Add(Header.SetSeed, new Command(Header.SetSeed, Header.Ack, 2000));
            Cmds.Add(Header.EncryptFirmware, new Command(Header.EncryptFirmware, Header.EncryptedFirmware, 2000));


            CmdTaskList = new List<Command>();
        }

        /// <summary>
        /// Seals the current batch: with at least one command queued TaskReady drops to false,
        /// while an empty queue leaves it unchanged so a later PackCommand still succeeds.
        /// </summary>
        public void AddTaskEnd()
        {
            lock (CmdTaskList)
            {
                if (CmdTaskList.Count > 0)
                {
                    TaskReady = false;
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
        /// Peeks at the head of the queue without removing it; returns null when nothing is queued.
        /// </summary>
        public Command CurrentTask()
        {
            Command command = null;
            lock (CmdTaskList)
            {
                if (CmdTaskList.Count > 0)
                {
                    command = CmdTaskList[0];
                }
            }
            return command;
        }

        /// <summary>
        /// Drops the head command and reopens packing once the queue is empty; on an already empty
        /// queue it only sets TaskReady.
        /// </summary>
        public void CompleteTask()
        {
            lock (CmdTaskList)
            {
                if (CmdTaskList.Count > 0)
                {
                    CmdTaskList.RemoveAt(0);
                }
                if (CmdTaskList.Count == 0)
                {
                    TaskReady = true;
                }
            }
        }

        /// <summary>
        /// Discards every queued command and reopens packing at once, abandoning any sealed batch.
        /// </summary>
        public void ClearTask()
        {
            lock (CmdTaskList)
            {
                CmdTaskList.Clear();
            }
            TaskReady = true;
        }

        /// <summary>
        /// Returns the queued command, or null when a sealed batch is still pending or the header
        /// has no template. data may be null (empty payload), a PacketStruct, or a byte array; any
        /// other type fails the cast below.
        /// </summary>
        public Command PackCommand(Header header, object data)
        {
            if (!TaskReady)
            {
                return null;
            }
            // Clone is a member-wise copy, so the template itself is never changed: the fields set
            // below are given new values on the copy only.
            Command command = Cmds[header] == null ? null : ((Command)(Cmds[header])).Clone(); 
            if (command == null)
            {
                return null;
            }
            SCPUPacket.Packet packet = new SCPUPacket.Packet() { Header = (byte)command.WriteHeader };
            var packetStruct = data as PacketStruct;
            if (packetStruct != null)
            {
                // Keeps the structure so reply handling can see what was sent; a struct whose
                // ToBytes throws NotSupportedException cannot be packed this way.
                command.WritePacket = packetStruct;
                packet.Data = packetStruct.ToBytes();
            }
            else
            {
                packet.Data = (byte[])data;
            }
            // With null data the Data array stays null, so the length is forced to 0 instead of
            // being read from it.
            packet.Length = (UInt16)(data == null? 0 : packet.Data.Length);
            command.WriteData = SCPUPacket.PacketEncode(packet);
            command.SendObject = data;
            // The command is queued even before a batch is sealed; only AddTaskEnd blocks further
            // packing.
            AddTask(command);
            return command;
        }
    }

    /// <summary>
    /// Describes a command by its two header bytes and a timeout; newCommand builds a plain Command
    /// from these stored values.
    /// </summary>
    public class CommandInfo<WT,RT>
    {
        public byte WriteHeader;
        public byte ReadHeader;
        public Int32 TimeOut;
        public Action<object, object> CommandCallBack;
        public CommandInfo(byte writeHeader, byte readHeader, Int32 timeOut)
        {
            WriteHeader = writeHeader; ReadHeader = readHeader; TimeOut = timeOut;
        }

        public Command newCommand(WT writePacket, RT readPacket)
        {
            return new Command((Header)WriteHeader, (Header)ReadHeader, TimeOut);
        }

    }

    /// <summary>
    /// One queued exchange: the framed bytes to send, the Header its reply must carry, the reply
    /// bytes and outcome, and the timeout copied from the template.
    /// </summary>
    public class Command : ICloneable
    {
        public Header WriteHeader;
        public Byte[] WriteData;
        public Header ReadHeader;
        public Byte[] ReadData;
        public TaskState State;
        public bool Result;
        public int CommandTimeout;
        public byte[] NackCode;
        public PacketStruct WritePacket;
        public object SendObject;
        public Command(Header writeheader, Header readheader, int commandtimeout)
        {
            WriteHeader = writeheader;
            ReadHeader = readheader;
            CommandTimeout = commandtimeout;
            // Every new command starts in the Write state with no NACK code.
            State = TaskState.Write;
            NackCode = null;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so array and object fields are shared with the
        /// source until they are reassigned.
        /// </summary>
        public Command Clone()
        {
            return (Command)MemberwiseClone();
        }
    }
}
