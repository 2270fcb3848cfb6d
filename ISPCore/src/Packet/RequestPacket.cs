/*
 * Builds the request payloads sent to the target: a two-byte crypto check map, address-plus-data
 * download blocks, a three-word erase request and a flash option table. Each type packs its
 * multi-byte fields with BitConverter in host byte order, and most of them can also be rebuilt
 * from bytes through ToStruct. The flash option type keeps eight command entries in three forms at
 * once: typed fields, a three-row string grid in FlashCollection for editing, and an XML record.
 * UpdateRows pushes the fields into the grid, WriteValue pulls the grid text back into the fields,
 * and ToBytes serialises the fields.
 */
using ISPCore.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ISPCore.Packet
{
    /// <summary>
    /// Carries one 16-bit check map, serialised as exactly two bytes.
    /// </summary>
    public class WPacketCryptoCheck : PacketStruct
    {
        private UInt16 CheckMap;

        public WPacketCryptoCheck(UInt16 checkMap)
        {
            CheckMap = checkMap;
        }

        public byte[] ToBytes()
        {
            return BitConverter.GetBytes(CheckMap);
        }

        public void ToStruct(byte[] commandbyte)
        {
            // Only the first two bytes are read, and an input shorter than two bytes makes the
            // conversion throw.
            CheckMap = BitConverter.ToUInt16(commandbyte, 0);
        }
    }

    /// <summary>
    /// Download block made of a 4-byte target address followed by the raw data bytes.
    /// </summary>
    public class WPacketDownload : PacketStruct
    {
        public UInt32 Address;

        public byte[] Data;

        /// <summary>
        /// Set only by the three-argument constructor, and ToBytes does not include it.
        /// </summary>
        public byte[] NackCode;

        public WPacketDownload(UInt32 address, byte[] data)
        {
            Address = address;
            Data = data;
        }

        public WPacketDownload(byte[] commandbyte)
        {
            ToStruct(commandbyte);
        }

        public WPacketDownload(byte[] commandbyte, byte[] nackCode)
        {
            ToStruct(commandbyte);
            NackCode = nackCode;
        }

        /// <summary>
        /// The output length is 4 + Data.Length, so 256 data bytes give a 260-byte block.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> Value = new List<byte>();
            Value.AddRange(BitConverter.GetBytes(Address));
            Value.AddRange(Data);

            return Value.ToArray();
        }

        public void ToStruct(byte[] commandbyte)
        {
            // The first four bytes become the address, and an input shorter than four bytes makes
            // the conversion throw.
            Address = BitConverter.ToUInt32(commandbyte.Take(4).ToArray().ToArray(), 0);

            // Everything after the address is data: a 10-byte input yields 6 data bytes, and a
            // 4-byte input yields an empty array.
            Data = commandbyte.Skip(4).Take(commandbyte.Length - 4).ToArray();
        }
    }

    /// <summary>
    /// Erase request made of three 32-bit words (address, sector and sector size), 12 bytes in
    /// total.
    /// </summary>
    public class WPacketEraserFlash : PacketStruct
    {
        private UInt32 Address;

        private UInt32 Sector;

        private UInt32 SectorSize;

        public WPacketEraserFlash(UInt32 address, UInt32 sector, UInt32 sectorSize)
        {
            Address = address;
            Sector = sector;
            SectorSize = sectorSize;
        }

        public WPacketEraserFlash(byte[] commandbyte)
        {
            ToStruct(commandbyte);
        }

        public byte[] ToBytes()
        {
            List<byte> Value = new List<byte>();
            Value.AddRange(BitConverter.GetBytes(Address));
            Value.AddRange(BitConverter.GetBytes(Sector));
            Value.AddRange(BitConverter.GetBytes(SectorSize));
            return Value.ToArray();
        }

        /// <summary>
        /// Reads the words back from offsets 0, 4 and 8; each needs four bytes available or the
        /// conversion throws.
        /// </summary>
        public void ToStruct(byte[] commandbyte)
        {
            Address = BitConverter.ToUInt32(commandbyte.Take(4).ToArray().ToArray(), 0);

            Sector = BitConverter.ToUInt32(commandbyte.Skip(4).Take(4).ToArray(), 0);

            SectorSize = BitConverter.ToUInt32(commandbyte.Skip(8).Take(4).ToArray(), 0);
        }
    }

    /// <summary>
    /// Describes one flash part: identity fields, a mask, and eight command entries (Id, QE, burst,
    /// prg, se, ce, Wakeup, Cacheread) that are edited as text and sent as bytes.
    /// </summary>
    public class WPacketFlashOption : PacketStruct
    {
        public string FlashName;

        public UInt16 FlashIDValue;
        public byte FlashManuValue;
        public int FlashSizeValue;
        public UInt32 PageSize;
        public UInt32 Mask;

        /// <summary>
        /// One command entry holds a command byte, an option byte and a 16-bit data word; CMD, OPT
        /// and DATA expose them as fixed-width uppercase hex strings.
        /// </summary>
        public struct flashcmd
        {
            public byte Cmd;
            public byte Option;
            public UInt16 Data;

            public string CMD
            {
                get
                {
                    return Cmd.ToString("X02");
                }
                set
                {
                    // A null string leaves the byte unchanged, while non-hex text or a value out
                    // of range throws.
                    if (value != null)
                        Cmd = byte.Parse(value, System.Globalization.NumberStyles.HexNumber);
                }
            }

            public string OPT
            {
                get
                {
                    return Option.ToString("X02");
                }
                set
                {
                    if (value != null)
                        Option = byte.Parse(value, System.Globalization.NumberStyles.HexNumber);
                }
            }

            public string DATA
            {
                get
                {
                    return Data.ToString("X04");
                }
                set
                {
                    if (value != null)
                        Data = ushort.Parse(value, System.Globalization.NumberStyles.HexNumber);
                }
            }

            public flashcmd(byte cmd, byte option, UInt16 data)
            {
                Cmd = cmd;
                Option = option;
                Data = data;
            }

            /// <summary>
            /// The fields are zeroed first because a struct constructor must assign every field
            /// before it may call its own property setters; null arguments then leave those zeros
            /// in place.
            /// </summary>
            public flashcmd(string cmd, string option, string data)
            {
                Cmd = 0x00;
                Option = 0x00;
                Data = 0x00;

                this.CMD = cmd;
                this.OPT = option;
                this.DATA = data;
            }

            /// <summary>
            /// Returns two bytes (command, option), or four when IsDataUsed appends the data word
            /// in host byte order.
            /// </summary>
            public byte[] ToByte(bool IsDataUsed)
            {
                List<byte> Value = new List<byte>() { Cmd, Option };

                if (IsDataUsed )
                {
                    Value.AddRange(BitConverter.GetBytes(Data));
                }

                return Value.ToArray();
            }
        }
        /// <summary>
        /// WriteValue writes these backing fields directly because the properties return copies of
        /// the struct, so setting CMD through a property would not change the stored entry.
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
        /// FlashID is four hex digits, FlashManu two hex digits and FlashSize a decimal integer;
        /// their setters parse the text and throw on null or bad input.
        /// </summary>
        public string FlashID
        {
            get
            {
                return FlashIDValue.ToString("X04");
            }
            set
            {
                FlashIDValue = UInt16.Parse(value, System.Globalization.NumberStyles.HexNumber);
            }
        }

        public string FlashManu
        {
            get
            {
                return FlashManuValue.ToString("X02");
            }
            set
            {
                FlashManuValue = byte.Parse(value, System.Globalization.NumberStyles.HexNumber);
            }
        }

        public string FlashSize
        {
            get
            {
                return FlashSizeValue.ToString();
            }
            set
            {
                FlashSizeValue = int.Parse(value, System.Globalization.NumberStyles.Integer);
            }
        }

        /// <summary>
        /// Each command setter replaces the whole entry and then calls UpdateRows, so after any set
        /// the grid matches the fields.
        /// </summary>
        public flashcmd Id
        {
            get
            {
                return IdValue;
            }
            set
            {
                IdValue = value;
                UpdateRows();
            }
        }

        public flashcmd QE
        {
            get
            {
                return QEValue;
            }
            set
            {
                QEValue = value;
                UpdateRows();
            }
        }

        public flashcmd burst
        {
            get
            {
                return burstValue;
            }
            set
            {
                burstValue = value;
                UpdateRows();
            }
        }

        public flashcmd prg
        {
            get
            {
                return prgValue;
            }
            set
            {
                prgValue = value;
                UpdateRows();
            }
        }

        public flashcmd se
        {
            get
            {
                return seValue;
            }
            set
            {
                seValue = value;
                UpdateRows();
            }
        }

        public flashcmd ce
        {
            get
            {
                return ceValue;
            }
            set
            {
                ceValue = value;
                UpdateRows();
            }
        }

        public flashcmd Wakeup
        {
            get
            {
                return WakeupValue;
            }
            set
            {
                WakeupValue = value;
                UpdateRows();
            }
        }

        public flashcmd Cacheread
        {
            get
            {
                return CachereadValue;
            }
            set
            {
                CachereadValue = value;
                UpdateRows();
            }
        }

        /// <summary>
        /// One grid row holding one string per command entry; it is used for the command row, the
        /// option row and the data row.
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

        public OptionRow CmdOptions;

        public OptionRow OptOptions;

        public OptionRow DataOptions;

        /// <summary>
        /// After UpdateRows this holds exactly three rows in this order: command bytes, option
        /// bytes, data words.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<OptionRow> FlashCollection = new System.Collections.ObjectModel.ObservableCollection<OptionRow>();

        /// <summary>
        /// The rows are built here so that CmdOptions, OptOptions and DataOptions exist before
        /// WriteValue or XmlRecord read them.
        /// </summary>
        public WPacketFlashOption()
        {
            UpdateRows();
        }

        public bool IsFlashOptionIDNeeded { get; set; }

        public bool IsFlashOptionDataNeeded { get; set; }

        /// <summary>
        /// Rebuilds the three rows from the current fields and replaces the row objects, so edits
        /// made to the old rows are lost unless WriteValue ran first.
        /// </summary>
        public void UpdateRows()
        {
            FlashCollection.Clear();

            CmdOptions = new OptionRow()
            {
                Id = this.Id.CMD,
                QE = this.QE.CMD,
                burst = this.burst.CMD,
                prg = this.prg.CMD,
                se = this.se.CMD,
                ce = this.ce.CMD,
                Wakeup = this.Wakeup.CMD,
                Cacheread = this.Cacheread.CMD
            };

            OptOptions = new OptionRow()
            {
                Id = this.Id.OPT,
                QE = this.QE.OPT,
                burst = this.burst.OPT,
                prg = this.prg.OPT,
                se = this.se.OPT,
                ce = this.ce.OPT,
                Wakeup = this.Wakeup.OPT,
                Cacheread = this.Cacheread.OPT
            };

            DataOptions = new OptionRow()
            {
                Id = this.Id.DATA,
                QE = this.QE.DATA,
                burst = this.burst.DATA,
                prg = this.prg.DATA,
                se = this.se.DATA,
                ce = this.ce.DATA,
                Wakeup = this.Wakeup.DATA,
                Cacheread = this.Cacheread.DATA
            };

            FlashCollection.Add(CmdOptions);
            FlashCollection.Add(OptOptions);
            FlashCollection.Add(DataOptions);
        }

        /// <summary>
        /// Parses the grid text back into the backing fields without calling UpdateRows; null cells
        /// keep the old value, and non-hex text throws before the later entries are written.
        /// </summary>
        public void WriteValue()
        {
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
        /// Reading calls WriteValue first so pending grid edits are included; FlashName must be
        /// set, since an XAttribute cannot take a null value.
        /// </summary>
        public XElement XmlRecord
        {
            get
            {
                WriteValue();
                return new XElement("Flash",
                                     new XAttribute("Name", FlashName),
                                     new XAttribute("Manu", FlashManu),
                                     new XAttribute("FlashID", FlashID),
                                     new XAttribute("FlashSize", FlashSize),
                                     new XElement("Id", new XAttribute("Cmd", Id.CMD), new XAttribute("Option", Id.OPT), new XAttribute("Data", Id.DATA)),
                                     new XElement("QE", new XAttribute("Cmd", QE.CMD), new XAttribute("Option", QE.OPT), new XAttribute("Data", QE.DATA)),
                                     new XElement("burst", new XAttribute("Cmd", burst.CMD), new XAttribute("Option", burst.OPT), new XAttribute("Data", burst.DATA)),
                                     new XElement("prg", new XAttribute("Cmd", prg.CMD), new XAttribute("Option", prg.OPT), new XAttribute("Data", prg.DATA)),
                                     new XElement("se", new XAttribute("Cmd", se.CMD), new XAttribute("Option", se.OPT), new XAttribute("Data", se.DATA)),
                                     new XElement("ce", new XAttribute("Cmd", ce.CMD), new XAttribute("Option", ce.OPT), new XAttribute("Data", ce.DATA)),
                                     new XElement("Wakeup", new XAttribute("Cmd", Wakeup.CMD), new XAttribute("Option", Wakeup.OPT), new XAttribute("Data", Wakeup.DATA)),
                                     new XElement("Cacheread", new XAttribute("Cmd", Cacheread.CMD), new XAttribute("Option", Cacheread.OPT), new XAttribute("Data", Cacheread.DATA))
                                      );
            }
            set
            {
                // Every attribute and child element must be present, otherwise the lookup yields
                // null and the read throws; each command assignment also rebuilds the grid through
                // its setter.
                FlashName = value.Attribute("Name").Value;
                FlashID = value.Attribute("FlashID").Value;
                FlashManu = value.Attribute("Manu").Value;
                FlashSize = value.Attribute("FlashSize").Value;
                Id = new flashcmd(value.Element("Id").Attribute("Cmd").Value, value.Element("Id").Attribute("Option").Value, value.Element("Id").Attribute("Data").Value);
                QE = new flashcmd(byte.Parse(value.Element("QE").Attribute("Cmd").Value, System.Globalization.NumberStyles.HexNumber), byte.Parse(value.Element("QE").Attribute("Option").Value, System.Globalization.NumberStyles.HexNumber), ushort.Parse(value.Element("QE").Attribute("Data").Value, System.Globalization.NumberStyles.HexNumber));
                burst = new flashcmd(byte.Parse(value.Element("burst").Attribute("Cmd").Value, System.Globalization.NumberStyles.HexNumber), byte.Parse(value.Element("burst").Attribute("Option").Value, System.Globalization.NumberStyles.HexNumber), ushort.Parse(value.Element("burst").Attribute("Data").Value, System.Globalization.NumberStyles.HexNumber));
                prg = new flashcmd(byte.Parse(value.Element("prg").Attribute("Cmd").Value, System.Globalization.NumberStyles.HexNumber), byte.Parse(value.Element("prg").Attribute("Option").Value, System.Globalization.NumberStyles.HexNumber), ushort.Parse(value.Element("prg").Attribute("Data").Value, System.Globalization.NumberStyles.HexNumber));
                se = new flashcmd(byte.Parse(value.Element("se").Attribute("Cmd").Value, System.Globalization.NumberStyles.HexNumber), byte.Parse(value.Element("se").Attribute("Option").Value, System.Globalization.NumberStyles.HexNumber), ushort.Parse(value.Element("se").Attribute("Data").Value, System.Globalization.NumberStyles.HexNumber));
                ce = new flashcmd(byte.Parse(value.Element("ce").Attribute("Cmd").Value, System.Globalization.NumberStyles.HexNumber), byte.Parse(value.Element("ce").Attribute("Option").Value, System.Globalization.NumberStyles.HexNumber), ushort.Parse(value.Element("ce").Attribute("Data").Value, System.Globalization.NumberStyles.HexNumber));
                Wakeup = new flashcmd(byte.Parse(value.Element("Wakeup").Attribute("Cmd").Value, System.Globalization.NumberStyles.HexNumber), byte.Parse(value.Element("Wakeup").Attribute("Option").Value, System.Globalization.NumberStyles.HexNumber), ushort.Parse(value.Element("Wakeup").Attribute("Data").Value, System.Globalization.NumberStyles.HexNumber));
                Cacheread = new flashcmd(byte.Parse(value.Element("Cacheread").Attribute("Cmd").Value, System.Globalization.NumberStyles.HexNumber), byte.Parse(value.Element("Cacheread").Attribute("Option").Value, System.Globalization.NumberStyles.HexNumber), ushort.Parse(value.Element("Cacheread").Attribute("Data").Value, System.Globalization.NumberStyles.HexNumber));
            }
        }

        /// <summary>
        /// Layout: Mask (4 bytes), then the optional manufacturer/ID word (4 bytes), then the eight
        /// entries; QE and burst always carry their data word, and the others carry it only when
        /// IsFlashOptionDataNeeded is set.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> value = new List<byte>();

            value.AddRange(BitConverter.GetBytes(Mask));

            if (IsFlashOptionIDNeeded)
            {
                // The manufacturer goes in bits 16–23 and the ID in bits 0–15, so 0x12 and 0x3456
                // give 0x00123456.
                value.AddRange(BitConverter.GetBytes(((uint)FlashManuValue << 16) | FlashIDValue));
            }

            value.AddRange(Id.ToByte(IsFlashOptionDataNeeded));
            value.AddRange(QE.ToByte(true));
            value.AddRange(burst.ToByte(true));
            value.AddRange(prg.ToByte(IsFlashOptionDataNeeded));
            value.AddRange(se.ToByte(IsFlashOptionDataNeeded));
            value.AddRange(ce.ToByte(IsFlashOptionDataNeeded));
            value.AddRange(Wakeup.ToByte(IsFlashOptionDataNeeded));
            value.AddRange(Cacheread.ToByte(IsFlashOptionDataNeeded));

            // With both flags false the total is 4 + 2×4 + 6×2 = 24 bytes; with both flags true it
            // is 4 + 4 + 8×4 = 40.
            return value.ToArray();
        }

        public void ToStruct(byte[] commandbyte)
        {
            throw new NotSupportedException();
        }
    }
}
