/*
 * Buffers traffic for one link in both directions. Outgoing frames are appended to a locked list
 * and handed out one at a time by ReadyToWrite, which also trims a backlog to the newest 15.
 * Incoming bytes are fed one at a time into DealReadByte, a state machine that waits for a 0x02
 * sync byte and then reads a header byte and a 16-bit length, low byte first. It then collects the
 * payload plus two trailing bytes into one array and queues that array for ReadyToRead. The parser
 * keeps its state in fields between calls, so bytes must be fed in arrival order from a single
 * caller.
 */
using ISPCore.Util;
using net.talrotix.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ISPCore.Packet
{
    public class Packets
    {
        public List<byte[]> WriteBufferList = new List<byte[]>();
        public List<byte[]> ReadBufferList = new List<byte[]>();

        /// <summary>
        /// Holds the sync byte, header byte and two length bytes until the length is complete; it
        /// is cleared once copied into ReadBuffer.
        /// </summary>
        public byte[] ReadHeader = new byte[4];
        public byte[] ReadBuffer;
        /// <summary>
        /// Bytes still to be stored into ReadBuffer for the packet being assembled.
        /// </summary>
        public int ReadRemain;
        private enum ReadStatus
        {
            Nop,
            Sync,
            Header,
            LengthL,
            LengthH,
            Data,
            CRC
        };
        private ReadStatus ReadOrder;

        public Packets()
        {
        }

        /// <summary>
        /// Returns the next frame to send, or an empty array when none is queued.
        /// </summary>
        public byte[] ReadyToWrite()
        {
            var bytes = new List<Byte>();
            lock (WriteBufferList)
            {
                if (WriteBufferList.Count > 0 && WriteBufferList.Count <= 15)
                {
                    if (WriteBufferList[0] != null)
                    {
                        bytes.AddRange(WriteBufferList[0]);
                        WriteBufferList.RemoveAt(0);

                    }

                }

                else if (WriteBufferList.Count > 15)
                {
                        bytes.AddRange(WriteBufferList[0]);

                        // With more than 15 frames queued, the head is returned and the oldest
                        // Count-15 entries are dropped, the head among them; for example, 20
                        // queued frames return frame 0 and leave frames 5 to 19.
                        WriteBufferList.RemoveRange(0, WriteBufferList.Count - 15);

                }
            }

            return bytes.ToArray();
        }

        public void FlushWriteBuffer()
        {
            lock (WriteBufferList)
            {
                WriteBufferList.Clear();
            }
        }

        public void AddWritebuffer(byte[] buffer)
        {
            lock (WriteBufferList)
            {
                WriteBufferList.Add(buffer);
            }
        }

        /// <summary>
        /// Pops the oldest complete packet, or returns an empty array when none has arrived.
        /// </summary>
        public byte[] ReadyToRead()
        {
            var bytes = new List<Byte>();
            lock (ReadBufferList)
            {
                if(ReadBufferList.Count > 0)
                {
                    bytes.AddRange(ReadBufferList[0]);
                    ReadBufferList.RemoveAt(0);
                }
            }
            return bytes.ToArray();
        }

        public void FlushReadBuffer()
        {
            lock (ReadBufferList)
            {
                ReadBufferList.Clear();
            }
        }

        /// <summary>
        /// Returns true only on the byte that completes a packet; every other byte returns false.
        /// </summary>
        public bool DealReadByte(byte ReadByte)
        {
            switch (ReadOrder)
            {
                case ReadStatus.Nop:
                    // While idle, every byte other than 0x02 is discarded.
                    if (ReadByte == 0x02)
                    {
                        ReadHeader[0] = 0x02;
                        ReadOrder = ReadStatus.Sync;
                    }
                    break;
                case ReadStatus.Sync:
                case ReadStatus.Header:
                case ReadStatus.LengthL:
                    // The state value doubles as the array index: the byte after sync goes to slot
                    // 1 (the header), then slots 2 and 3 take the length low and high bytes.
                    ReadHeader[(int)ReadOrder] = ReadByte;
                    ReadOrder++;
                    break;
                case ReadStatus.LengthH:
                    // The payload length plus two trailing bytes. For example, length bytes 03 00
                    // give ReadRemain 5 and a 9-byte buffer: 4 header bytes, 3 payload bytes and 2
                    // trailing bytes.
                    ReadRemain = (ReadHeader[3] << 8 | ReadHeader[2]) + 2;
                    ReadBuffer = new byte[ReadRemain + 4];
                    Array.Copy(ReadHeader, 0, ReadBuffer, 0, 4);
                    Array.Clear(ReadHeader, 0, 4);
                    ReadOrder = ReadRemain > 2 ? ReadStatus.Data : ReadStatus.CRC;
                    // The byte arriving in this state is already the first payload byte, or the
                    // first trailing byte when the length is zero, so it goes straight to offset
                    // 4.
                    ReadBuffer[4] = ReadByte;
                    ReadRemain--;
                    break;
                case ReadStatus.Data:
                    // Writing at Length - ReadRemain fills consecutive offsets; in the 3-byte
                    // example offsets 5, 6 and 7 are filled, and the state moves to CRC with one
                    // byte left.
                    ReadBuffer[ReadBuffer.Length - ReadRemain] = ReadByte;
                    ReadRemain--;
                    if (ReadRemain == 1)
                    {
                        ReadOrder = ReadStatus.CRC;
                    }
                    break;
                case ReadStatus.CRC:
                    // The last byte lands in the final slot, and the packet is queued before the
                    // parser resets to wait for the next 0x02.
                    ReadBuffer[ReadBuffer.Length - ReadRemain] = ReadByte;

                    lock (ReadBufferList)
                    {
                        ReadBufferList.Add(ReadBuffer);
                    }
                    ReadOrder = ReadStatus.Nop;
                    ReadRemain = 0;
                    if ((ReadBuffer.Length - 6) != (ReadBuffer[3] << 8 | ReadBuffer[2]))
                    {
                        return false;
                    }
                    Logger.Debug("recv: " + Hex.GetString(ReadBuffer, " "));

                    return true;
            }
            return false;
        }
    }
}
