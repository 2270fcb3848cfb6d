/*
 * Buffers serial traffic in two queues, each locked on itself. Outgoing frames queued by
 * AddWritebuffer are taken one per call from ReadyToWrite. Incoming bytes go to DealReadByte one
 * at a time, where a state machine rebuilds a frame (0x02, header, 16-bit little-endian length,
 * data, two check bytes) and appends it to ReadBufferList. ReadyToRead then pops the frames in
 * arrival order. Both ReadyTo methods return an empty array when nothing is available.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using ISPCore.Util;
namespace ISPCore.Packet
{
	public class Packets
	{
        public List<byte[]> WriteBufferList = new List<byte[]>();//写入数据的List
        public List<byte[]> ReadBufferList = new List<byte[]>();//读取数据的List
        /// <summary>
        /// Values run from 0 to 6, and Sync, Header and LengthL (1, 2, 3) double as indexes into
        /// ReadHeader.
        /// </summary>
        enum ReadStatus {Nop,Sync,Header,LengthL,LengthH,Data,CRC};
        ReadStatus ReadOrder;
        public byte[] ReadHeader = new byte[4];//包头4字节
        public byte[] ReadBuffer;//读取的完整数据
        public int ReadRemain; //当前读入的还剩下没有读的数据的字节数

        /// <summary>
        /// With at most 15 frames queued, the head is returned and removed. With more than 15, the
        /// head is returned and the oldest entries are dropped until 15 remain; for example, 18
        /// queued frames lose their first three.
        /// </summary>
        public byte[] ReadyToWrite()
        {
            List<byte> buffer = new List<byte>();
            lock (WriteBufferList)
            {                
                if (WriteBufferList.Count > 0 && WriteBufferList.Count <= 15 && WriteBufferList[0] != null)
                {
                    buffer.AddRange(WriteBufferList[0]);
                    string strTemp = System.DateTime.Now.ToLongTimeString() + " >> " + Hex.GetString(WriteBufferList[0]) + "\r\n";
                    byte[] by = System.Text.Encoding.UTF8.GetBytes(strTemp);
                    WriteBufferList.RemoveAt(0);
                }
                else if (WriteBufferList.Count > 15) //清除前面的数据
                {
                    buffer.AddRange(WriteBufferList[0]);
                    string strTemp = System.DateTime.Now.ToLongTimeString() + " >> " + Hex.GetString(WriteBufferList[0]) + "\r\n";
                    byte[] by = System.Text.Encoding.UTF8.GetBytes(strTemp);
                    WriteBufferList.RemoveRange(0, WriteBufferList.Count - 15);
                }
            }
            return buffer.ToArray();
        }

        /*
         * 清空写入缓冲区
         */
        public void FlushWriteBuffer()
        {
            lock (WriteBufferList)
            {
                WriteBufferList.Clear();
            }
        }

        //将要写入的命令增加到缓冲区
        public void AddWritebuffer(byte[] buffer)
        {
            lock (WriteBufferList)
            {
                WriteBufferList.Add(buffer);
            }
        }

        //获取读入的数据命令
        public byte[] ReadyToRead()
        {
            List<byte> buffer = new List<byte>();
            lock (ReadBufferList)
            {
                if (ReadBufferList.Count > 0)
                {
                    buffer.AddRange(ReadBufferList[0]);

                    string strTemp = System.DateTime.Now.ToLongTimeString() + " << " + Hex.GetString(ReadBufferList[0]) + "\r\n";
                    byte[] by = System.Text.Encoding.UTF8.GetBytes(strTemp);

                    ReadBufferList.RemoveAt(0);
                }
            }
            return buffer.ToArray();
        }

        /*
         * 清空读取缓冲区
         */
        public void FlushReadBuffer()
        {
            lock (ReadBufferList)
            {
                ReadBufferList.Clear();
            }
        }

        /// <summary>
        /// Returns true only on the byte that finishes a frame whose declared length matches its
        /// buffer; every other byte returns false.
        /// </summary>
        public bool DealReadByte(byte ReadByte)
        {
            switch (ReadOrder)
            {
                // Bytes before a 0x02 are discarded, which resynchronizes the stream after a
                // partial frame.
                case ReadStatus.Nop:  //Uart unpacked status, waiting for recv Sync
                    if (ReadByte == 0x02)
                    {
                        ReadHeader[0] = 0x02;
                        ReadOrder = ReadStatus.Sync;
                    }
                    break;

                case ReadStatus.Sync:
                case ReadStatus.Header:
                case ReadStatus.LengthL: //Receive length l
                    // Each state stores its byte at its own number and moves one state on. So the
                    // byte received in Sync is the header (index 1), the one in Header is the
                    // length low byte (index 2), and the one in LengthL is the length high byte
                    // (index 3).
                    ReadHeader[(int)ReadOrder] = ReadByte;
                    ReadOrder ++;
                    break;

                case ReadStatus.LengthH: //Receive length h
                    // The byte arriving in this state is already the first data byte, or the first
                    // check byte when the length is zero. ReadRemain counts data plus two check
                    // bytes: a length of 3 gives 5.
                    ReadRemain = (ReadHeader[3] << 8 | ReadHeader[2]) + 2; //including length(2byte) and data crc (2byte)
                    // Declared lengths above 510 are treated as zero data bytes, so only the two
                    // check bytes are read.
                    if (ReadRemain > 512) {
                        ReadRemain = 2;
                    }

                    // The buffer holds the 4 header bytes plus ReadRemain; for a length of 3 it is
                    // 9 bytes, with data at 4 to 6 and check bytes at 7 and 8.
                    ReadBuffer = new Byte[ReadRemain + 4];            //Our final will read data total(sync, header, len(2), data, crc);
                    Array.Copy(ReadHeader, 0, ReadBuffer, 0, 4);
                    Array.Clear(ReadHeader, 0, 4);

                    // A zero length goes straight to CRC, with this byte at index 4 and the last
                    // one at index 5.
                    ReadOrder = (ReadRemain > 2) ? (ReadStatus.Data) : (ReadStatus.CRC);
                    ReadBuffer[4] = ReadByte;
                    ReadRemain --;
                    break;

                case ReadStatus.Data:
                    // Writes each byte at Length - ReadRemain, which walks forward one index per
                    // byte.
                    ReadBuffer[ReadBuffer.Length - ReadRemain] = ReadByte;
                    ReadRemain -- ;
                    // The last check byte is left for the CRC state.
                    if (ReadRemain == 1) //Final data
                    {
                        ReadOrder = ReadStatus.CRC;
                    }
                    break;

                case ReadStatus.CRC:
                    ReadBuffer[ReadBuffer.Length - ReadRemain] = ReadByte;
                    // The finished frame is queued before the length check below.
                    lock (ReadBufferList)
                    {
                        ReadBufferList.Add(ReadBuffer);
                    }

                    ReadOrder = ReadStatus.Nop;
                    ReadRemain = 0;
                    // The two sides differ only when the declared length was capped above, since
                    // the buffer size was otherwise built from it.
                    if (ReadBuffer.Length - 6 != (ReadBuffer[3] << 8 | ReadBuffer[2]))
                        return false;
                    Log.debug("recv: " + Util.Hex.GetString(ReadBuffer, " "));

                    return true;
            }
            return false;
        }
	}//end Packets
}//end Protocol
