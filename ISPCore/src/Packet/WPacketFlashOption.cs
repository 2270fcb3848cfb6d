/*
 * Holds one SPI flash description (name, manufacturer, ID and size, plus eight entries of command
 * byte, option byte and 16-bit data) and turns it into XML or a command payload. Each entry lives
 * in two places: the flashcmd fields, and three OptionRow rows (commands, options, data) in
 * FlashCollection for grid editing. Assigning an entry through its property rebuilds the rows with
 * UpdateRows. Text edited in the rows reaches the fields only when WriteValue runs, which the
 * XmlRecord getter does first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace ISPCore.Packet
{
    public class WPacketFlashOption : PacketStruct
    {
        /// <summary>
        /// Flash名称
        /// </summary>
        public string FlashName;

        /// <summary>
        /// Flash的ID
        /// </summary>
        public ushort FlashIDValue;

        /// <summary>
        /// 厂商号
        /// </summary>
        public byte FlashManuValue;

        /// <summary>
        /// Flash大小
        /// </summary>
        public int FlashSizeValue;

        /// <summary>
        /// Flash的ID
        /// </summary>
        public string FlashID
        {
            get
            {
                // Four uppercase hex digits, zero padded, so 0x4017 gives "4017".
                return FlashIDValue.ToString("X04");
            }
            set
            {
                // Parses plain hex without a 0x prefix. Non-hex text or a value above FFFF throws,
                // and the old ID is then kept.
                FlashIDValue = ushort.Parse(value, NumberStyles.HexNumber);
            }
        }

        /// <summary>
        /// 厂商号
        /// </summary>
        public string FlashManu
        {
            get
            {
                return FlashManuValue.ToString("X02");
            }
            set
            {
                // Uses the same hex parse as FlashID but into one byte, so "1FF" throws an
                // overflow.
                FlashManuValue = byte.Parse(value, NumberStyles.HexNumber);
            }
        }

        /// <summary>
        /// Flash大小
        /// </summary>
        public string FlashSize
        {
            get
            {
                return FlashSizeValue.ToString();
            }
            set
            {
                // Unlike the ID and the manufacturer, the size is decimal text.
                FlashSizeValue = int.Parse(value, NumberStyles.Integer);
            }
        }

        public uint PageSize;
        /// <summary>
        /// Written as the first four bytes of ToBytes.
        /// </summary>
        public uint Mask;

        /// <summary>
        /// One flash command entry. CMD, OPT and DATA are hex-text views of its three fields for
        /// editing and XML, and a null string leaves its field unchanged.
        /// </summary>
        public struct flashcmd
        {
            public byte Cmd;
            public byte Option;
            public ushort Data;

            public string CMD
            {
                get { return Cmd.ToString("X02"); }
                set
                {
                    if (value != null)
                    {
                        Cmd = byte.Parse(value, NumberStyles.HexNumber);
                    }
                }
            }
            public string OPT
            {
                get { return Option.ToString("X02"); }
                set
                {
                    if (value != null)
                    {
                        Option = byte.Parse(value, NumberStyles.HexNumber);
                    }
                }
            }
            public string DATA
            {
                get { return Data.ToString("X04"); }
                set
                {
                    if (value != null)
                    {
                        Data = ushort.Parse(value, NumberStyles.HexNumber);
                    }
                }
            }

            public flashcmd(byte cmd, byte option, ushort data)
            {
                Cmd = cmd;
                Option = option;
                Data = data;
            }

            public flashcmd(string cmd, string option, string data)
            {
                // All fields are zeroed first because a struct constructor must assign every field
                // before it may call property setters. A null argument then leaves that field
                // zero.
                Cmd = 0;
                Option = 0;
                Data = 0;
                CMD = cmd;
                OPT = option;
                DATA = data;
            }

            /// <summary>
            /// Emits Cmd and Option, then Data in host order if asked. For example, Cmd 0x06,
            /// Option 0x01 and Data 0x0200 give 06 01, or 06 01 00 02 on a little-endian host.
            /// </summary>
            public byte[] ToByte(bool IsDataUsed)
            {
                List<byte> TD = new List<byte> { Cmd, Option };
                if (IsDataUsed)
                {
                    TD.AddRange(BitConverter.GetBytes(Data));
                }
                return TD.ToArray();
            }
        }

        /// <summary>
        /// These backing fields are public, but writing them directly skips UpdateRows. The grid
        /// rows then show stale text until the next property assignment or UpdateRows call.
        /// </summary>
        public flashcmd IdValue;
        public flashcmd QEValue;
        public flashcmd burstValue;
        public flashcmd prgValue;
        public flashcmd seValue;
        public flashcmd ceValue;
        public flashcmd WakeupValue;
        public flashcmd CachereadValue;

        /// <summary>
        /// flashcmd is a struct, so the getter returns a copy and setting a field through Id does
        /// not compile. An entry must be replaced as a whole here, which also rebuilds the rows.
        /// </summary>
        public flashcmd Id
        {
            get { return IdValue; }
            set
            {
                IdValue = value;
                UpdateRows();
            }
        }
        public flashcmd QE
        {
            get { return QEValue; }
            set
            {
                QEValue = value;
                UpdateRows();
            }
        }
        public flashcmd burst
        {
            get { return burstValue; }
            set
            {
                burstValue = value;
                UpdateRows();
            }
        }
        public flashcmd prg
        {
            get { return prgValue; }
            set
            {
                prgValue = value;
                UpdateRows();
            }
        }
        public flashcmd se
        {
            get { return seValue; }
            set
            {
                seValue = value;
                UpdateRows();
            }
        }
        public flashcmd ce
        {
            get { return ceValue; }
            set
            {
                ceValue = value;
                UpdateRows();
            }
        }
        public flashcmd Wakeup
        {
            get { return WakeupValue; }
            set
            {
                WakeupValue = value;
                UpdateRows();
            }
        }
        public flashcmd Cacheread
        {
            get { return CachereadValue; }
            set
            {
                CachereadValue = value;
                UpdateRows();
            }
        }

        /// <summary>
        /// One grid row: each property holds the hex text of one part (command, option or data) of
        /// the entry with the same name.
        /// </summary>
        public class OptionRow
        {
            public string Id { get; set; }
            public string QE { get; set; }
            public string burst { get; set; }
            public string prg { get; set; }
            public string se { get; set; }
            public string ce { get; set; }
            public string Wakeup { get; set; }
            public string Cacheread { get; set; }
        }

        /// <summary>
        /// UpdateRows clears and refills this same collection rather than replacing it, so bindings
        /// to it keep working. After each call it holds CmdOptions, OptOptions and DataOptions in
        /// that order.
        /// </summary>
        public ObservableCollection<OptionRow> FlashCollection = new ObservableCollection<OptionRow>();
        public OptionRow CmdOptions;
        public OptionRow OptOptions;
        public OptionRow DataOptions;

        /// <summary>
        /// 构造函数
        /// </summary>
        public WPacketFlashOption()
        {
            // Builds the three rows from the zeroed entries so the grid has content from the
            // start.
            UpdateRows();
        }

        /// <summary>
        /// 是否需要ID识别帧
        /// </summary>
        public bool IsFlashOptionIDNeeded { get; set; }

        /// <summary>
        /// 是否需要传输Data
        /// </summary>
        public bool IsFlashOptionDataNeeded { get; set; }

        /// <summary>
        /// 更新试图
        /// </summary>
        public void UpdateRows()
        {
            // The rows are created anew on each call, so earlier CmdOptions, OptOptions or
            // DataOptions objects are no longer in FlashCollection. Text edited in them is lost
            // unless WriteValue ran first.
            FlashCollection.Clear();
            CmdOptions = new OptionRow
            {
                Id = Id.CMD,
                QE = QE.CMD,
                burst = burst.CMD,
                prg = prg.CMD,
                se = se.CMD,
                ce = ce.CMD,
                Wakeup = Wakeup.CMD,
                Cacheread = Cacheread.CMD,
            };
            OptOptions = new OptionRow
            {
                Id = Id.OPT,
                QE = QE.OPT,
                burst = burst.OPT,
                prg = prg.OPT,
                se = se.OPT,
                ce = ce.OPT,
                Wakeup = Wakeup.OPT,
                Cacheread = Cacheread.OPT,
            };
            DataOptions = new OptionRow
            {
                Id = Id.DATA,
                QE = QE.DATA,
                burst = burst.DATA,
                prg = prg.DATA,
                se = se.DATA,
                ce = ce.DATA,
                Wakeup = Wakeup.DATA,
                Cacheread = Cacheread.DATA,
            };
            FlashCollection.Add(CmdOptions);
            FlashCollection.Add(OptOptions);
            FlashCollection.Add(DataOptions);
        }

        /// <summary>
        /// 将信息录入值当中
        /// </summary>
        public void WriteValue()
        {
            // Writes to the backing fields rather than the properties, so the rows are not rebuilt
            // while they are being read. Each cell is parsed as hex, and a null cell leaves that
            // part unchanged. Non-hex text throws part way through, leaving the earlier entries
            // already updated.
            IdValue.CMD = CmdOptions.Id;
            IdValue.OPT = OptOptions.Id;
            IdValue.DATA = DataOptions.Id;

            QEValue.CMD = CmdOptions.QE;
            QEValue.OPT = OptOptions.QE;
            QEValue.DATA = DataOptions.QE;

            burstValue.CMD = CmdOptions.burst;
            burstValue.OPT = OptOptions.burst;
            burstValue.DATA = DataOptions.burst;

            prgValue.CMD = CmdOptions.prg;
            prgValue.OPT = OptOptions.prg;
            prgValue.DATA = DataOptions.prg;

            seValue.CMD = CmdOptions.se;
            seValue.OPT = OptOptions.se;
            seValue.DATA = DataOptions.se;

            ceValue.CMD = CmdOptions.ce;
            ceValue.OPT = OptOptions.ce;
            ceValue.DATA = DataOptions.ce;

            WakeupValue.CMD = CmdOptions.Wakeup;
            WakeupValue.OPT = OptOptions.Wakeup;
            WakeupValue.DATA = DataOptions.Wakeup;

            CachereadValue.CMD = CmdOptions.Cacheread;
            CachereadValue.OPT = OptOptions.Cacheread;
            CachereadValue.DATA = DataOptions.Cacheread;

        }

        /// <summary>
        /// SPI Flash属性项目
        /// </summary>
        public XElement XmlRecord
        {
            get
            {
                // WriteValue runs first so that grid edits reach the XML. Hex text comes out
                // reformatted, so a cell "6" is written as "06".
                WriteValue();
                return new XElement("Flash",
                new XAttribute("Name", FlashName),
                new XAttribute("Manu", FlashManu),
                new XAttribute("FlashID", FlashID),
                new XAttribute("FlashSize", FlashSize),
                new XElement("Id",
                    new XAttribute("Cmd", Id.CMD),
                    new XAttribute("Option", Id.OPT),
                    new XAttribute("Data", Id.DATA)),
                new XElement("QE",
                    new XAttribute("Cmd", QE.CMD),
                    new XAttribute("Option", QE.OPT),
                    new XAttribute("Data", QE.DATA)),
                new XElement("burst",
                    new XAttribute("Cmd", burst.CMD),
                    new XAttribute("Option", burst.OPT),
                    new XAttribute("Data", burst.DATA)),
                new XElement("prg",
                    new XAttribute("Cmd", prg.CMD),
                    new XAttribute("Option", prg.OPT),
                    new XAttribute("Data", prg.DATA)),
                new XElement("se",
                    new XAttribute("Cmd", se.CMD),
                    new XAttribute("Option", se.OPT),
                    new XAttribute("Data", se.DATA)),
                new XElement("ce",
                    new XAttribute("Cmd", ce.CMD),
                    new XAttribute("Option", ce.OPT),
                    new XAttribute("Data", ce.DATA)),
                new XElement("Wakeup",
                    new XAttribute("Cmd", Wakeup.CMD),
                    new XAttribute("Option", Wakeup.OPT),
                    new XAttribute("Data", Wakeup.DATA)),
                new XElement("Cacheread",
                    new XAttribute("Cmd", Cacheread.CMD),
                    new XAttribute("Option", Cacheread.OPT),
                    new XAttribute("Data", Cacheread.DATA)));
            }
            set
            {
                // Every attribute and element must exist, since a missing one makes .Value throw a
                // NullReferenceException. PageSize, Mask and the two need flags are not part of
                // the record and keep their prior values.
                FlashName = value.Attribute("Name").Value;
                FlashID = value.Attribute("FlashID").Value;
                FlashManu = value.Attribute("Manu").Value;
                FlashSize = value.Attribute("FlashSize").Value;
                // Id goes through the string constructor and the others through byte.Parse and
                // ushort.Parse; both read hex and give the same values. Each assignment reruns
                // UpdateRows, so after the last one the rows match the loaded entries.
                Id = new flashcmd(value.Element("Id").Attribute("Cmd").Value,
                    value.Element("Id").Attribute("Option").Value,
                    value.Element("Id").Attribute("Data").Value);
                QE = new flashcmd(byte.Parse(value.Element("QE").Attribute("Cmd").Value, NumberStyles.HexNumber),
                    byte.Parse(value.Element("QE").Attribute("Option").Value, NumberStyles.HexNumber),
                    ushort.Parse(value.Element("QE").Attribute("Data").Value, NumberStyles.HexNumber));
                burst = new flashcmd(byte.Parse(value.Element("burst").Attribute("Cmd").Value, NumberStyles.HexNumber),
                    byte.Parse(value.Element("burst").Attribute("Option").Value, NumberStyles.HexNumber),
                    ushort.Parse(value.Element("burst").Attribute("Data").Value, NumberStyles.HexNumber));
                prg = new flashcmd(byte.Parse(value.Element("prg").Attribute("Cmd").Value, NumberStyles.HexNumber),
                    byte.Parse(value.Element("prg").Attribute("Option").Value, NumberStyles.HexNumber),
                    ushort.Parse(value.Element("prg").Attribute("Data").Value, NumberStyles.HexNumber));
                se = new flashcmd(byte.Parse(value.Element("se").Attribute("Cmd").Value, NumberStyles.HexNumber),
                    byte.Parse(value.Element("se").Attribute("Option").Value, NumberStyles.HexNumber),
                    ushort.Parse(value.Element("se").Attribute("Data").Value, NumberStyles.HexNumber));
                ce = new flashcmd(byte.Parse(value.Element("ce").Attribute("Cmd").Value, NumberStyles.HexNumber),
                    byte.Parse(value.Element("ce").Attribute("Option").Value, NumberStyles.HexNumber),
                    ushort.Parse(value.Element("ce").Attribute("Data").Value, NumberStyles.HexNumber));
                Wakeup = new flashcmd(byte.Parse(value.Element("Wakeup").Attribute("Cmd").Value, NumberStyles.HexNumber),
                    byte.Parse(value.Element("Wakeup").Attribute("Option").Value, NumberStyles.HexNumber),
                    ushort.Parse(value.Element("Wakeup").Attribute("Data").Value, NumberStyles.HexNumber));
                Cacheread = new flashcmd(byte.Parse(value.Element("Cacheread").Attribute("Cmd").Value, NumberStyles.HexNumber),
                    byte.Parse(value.Element("Cacheread").Attribute("Option").Value, NumberStyles.HexNumber),
                    ushort.Parse(value.Element("Cacheread").Attribute("Data").Value, NumberStyles.HexNumber));
            }
        }

        public byte[] ToBytes()
        {
            // Uses the entry fields as they stand, so grid edits not yet copied by WriteValue are
            // left out. QE and burst always carry their data word, and the other entries only when
            // IsFlashOptionDataNeeded is set. The size is therefore 24 bytes with both flags false
            // and 40 with both true (4 + 4 + 8 × 4).
            List<byte> TD = new List<byte>();
            TD.AddRange(BitConverter.GetBytes(Mask));
            if (IsFlashOptionIDNeeded)
            {
                // The manufacturer goes in bits 16 to 23, above the 16-bit ID. For example, 0xEF
                // with ID 0x4017 gives 0x00EF4017, written in host order.
                TD.AddRange(BitConverter.GetBytes((uint)(FlashManuValue << 16 | FlashIDValue)));
            }
            TD.AddRange(Id.ToByte(IsFlashOptionDataNeeded));
            TD.AddRange(QE.ToByte(true));
            TD.AddRange(burst.ToByte(true));
            TD.AddRange(prg.ToByte(IsFlashOptionDataNeeded));
            TD.AddRange(se.ToByte(IsFlashOptionDataNeeded));
            TD.AddRange(ce.ToByte(IsFlashOptionDataNeeded));
            TD.AddRange(Wakeup.ToByte(IsFlashOptionDataNeeded));
            TD.AddRange(Cacheread.ToByte(IsFlashOptionDataNeeded));

            return TD.ToArray();
        }

        public void ToStruct(byte[] commandbyte)
        {
        }

    }
}
