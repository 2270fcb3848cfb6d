/*
 * Decodes handshake replies into fields; none of these types serialize, and their ToBytes throws,
 * so they cannot be passed to PackCommand as a payload. RPacketFlashID reads a 3-byte flash
 * identification reply. RPacketChipSN picks a layout by the reply's length (13, 17, 25, 29, 33, 36
 * or 37 bytes) and copies stage, serial, versions and series from fixed offsets. It then narrows
 * the exact chip model from the series code, serial bytes, flash-size word or chip ID, and leaves
 * the result in ChipIndexName for Chips.GetChip. RPacketDeviceSN reads a 24- or 28-byte device
 * reply.
 */
using ISPCore.Chip;
using ISPCore.Util;
using net.talrotix.Util;
using System;
using System.Linq;
using System.Text;

namespace ISPCore.Packet
{
    public class RPacketFlashID : PacketStruct
    {
        public byte FlashManu;
        public UInt16 FlashID;
        public RPacketFlashID(Byte[] commandbyte)
        {
            ToStruct(commandbyte);
        }
        public Byte[] ToBytes()
        {
            throw new NotSupportedException();
        }

        public void ToStruct(byte[] commandbyte)
        {
            // Only 3-byte replies are parsed; any other length leaves both fields at zero.
            if (commandbyte.Length == 3)
            {
                FlashManu = commandbyte[2];
                // The first two bytes form the ID through BitConverter in host byte order, and the
                // third byte is the manufacturer byte.
                FlashID = BitConverter.ToUInt16(commandbyte, 0);
            }
        }
    }
    public class RPacketChipSN : PacketStruct
    {
        public ChipProperty Chip
        {
            get;
            private set;
        }

        /// <summary>
        /// Stays null when no layout or series matches in ToStruct.
        /// </summary>
        public String ChipIndexName
        {
            get;
            private set;
        }

        private Byte[] ChipSNByte;
        /// <summary>
        /// Hex text of the serial bytes: 4 bytes in the 13- and 17-byte layouts, 16 bytes in the
        /// others.
        /// </summary>
        public string ChipSN { get { return Hex.GetString(ChipSNByte); } }

        private UInt32 BootVersionValue;
        public string BootVersion{
            get
            {
                // Splits the value into major (value / 1024), minor (bits 5 to 9) and patch (low 5
                // bits); for example, 1089 gives 1089 / 1024 = 1, 65 / 32 = 2 and 1089 % 32 = 1,
                // so "V1.2.1".
                return string.Format("V{0}.{1}.{2}", BootVersionValue / 1024, BootVersionValue % 1024 / 32, BootVersionValue % 32);
            }
        }

        private UInt32 RomVersionValue;
        public string RomVersion
        {
            get
            {
                // Each of the low three bytes holds an ASCII digit, so subtracting 48 ('0') yields
                // its number; bytes 0x31, 0x39, 0x30 from high to low give "V1.9.0".
                return string.Format("V{0}.{1}.{2}", ((RomVersionValue & 0xFF0000)>>16)-48, ((RomVersionValue&0xFF00)>>8)-48 , (RomVersionValue&0xFF)-48);
            }
        }

        public byte Stage
        {
            get;
            private set;
        }

        public UInt16 ChipTimeout
        {
            get;
            private set;
        }

        private UInt32 ChipSeriesValue;
        public string ChipSeries
        {
            get
            {
                // When all four bytes are at or above '0' they are read as text, last buffer byte
                // first, so buffer bytes '2','0','9','1' read as "1902". Otherwise the four byte
                // values are joined as decimal numbers in the same reversed order, so bytes 1, 2,
                // 3, 4 give "4321".
                var bytes = BitConverter.GetBytes(ChipSeriesValue);
                if (bytes[0] >= 48 && bytes[1] >= 48 && bytes[2] >= 48 && bytes[3] >= 48)
                {
                    Array.Reverse(bytes);
                    return Encoding.UTF8.GetString(bytes);
                }
                return bytes[3].ToString() + bytes[2].ToString() + bytes[1].ToString() + bytes[0].ToString();
            }
        }

        private UInt32 ChipIDValue;
        public string ChipID
        {
            get
            {
                // Eight upper-case, zero-padded hex digits after "0x"; only the 37-byte layout
                // sets the value.
                return "0x" + ChipIDValue.ToString("X08");
            }
        }

        /// <summary>
        /// Set only by the 33-, 36- and 37-byte layouts.
        /// </summary>
        public UInt32 ChipKeyInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// Inclusive ranges of 28-bit serial numbers, one pair per row; a 1902-series serial inside
        /// any range is classed as MH1902H.
        /// </summary>
        readonly uint[,] MH1902HSNArray = new uint[,] 
        { 
            {30683409, 30715631}, {30770020, 30791403}, {33921412, 34013490}, {34013590, 34079110}, 
            {34079210, 34144730}, {34144830, 34238937}, {34239037, 34304557}, {34304657, 34370177}, 
            {34371401, 34417811}, {34417911, 34510731}, {34510831, 34576351}, {34576451, 34641971}, 
            {35606444, 35650124}, {35650224, 35715744}, {35715844, 35781364}, {36311945, 36312564}, 
            {36312664, 36314567}, {38929385, 38929462}, {42304618, 42351367}, {42351467, 42406067}, 
            {43315477, 43351466}, {43351566, 43384326}, {43384426, 43433566}, {43698554, 43764310}, 
            {43764410, 43828408}, {43828508, 43877648}, {43877748, 43926888}, {43926988, 43988350}, 
            {43988450, 44073658}, {44079418, 44146053}, {44146153, 44207526}, {44207626, 44260190}, 
            {44260290, 44309430}, {44309530, 44363064}, {60000647, 60001193}, {60004322, 60021776}, 
            {60950054, 60971894}, {60971994, 61037514}, {61037614, 61103134}, {61103234, 61168754}, 
            {61168854, 61250754}, {61250854, 61327983}, {61328083, 61393603}, {61393703, 61432123}, 
            {61432023, 61434561}, {63688913, 63691643}, {64700966, 64744784}, {64744884, 64799484}, 
            {64799584, 64854184}, {64854284, 64887044}, {65114029, 65131699}, {65131799, 65164559}, 
            {65164659, 65197419}, {65197519, 65230279}, {65230379, 65263139}, {65263239, 65295999}, 
            {65296099, 65342611}, {820288, 880828}, {880928, 935528}, {935628, 990228}, 
            {990328, 1044928}
        };

        public RPacketChipSN(Byte[] commandbyte, bool isUserBoot)
        {
            // Parses first, then resolves the chip from the derived name and the isUserBoot flag.
            ToStruct(commandbyte);
            Chip = Chips.GetChip(ChipIndexName, isUserBoot);

        }

        public Byte[] ToBytes()
        {
            throw new NotSupportedException();
        }

        public void ToStruct(byte[] buffer)
        {
            // 13-byte layout: stage, 4 serial bytes, boot version at 5 and series at 9. Any series
            // other than 1902 falls through to the warning, since no later branch takes 13 bytes.
            // Every branch below either returns with a name or falls through to that warning.
            if (buffer.Length == 13)
            {
                Stage = buffer[0];
                ChipSNByte = buffer.Skip(1).Take(4).ToArray();
                BootVersionValue = BitConverter.ToUInt32(buffer, 5);
                ChipSeriesValue = BitConverter.ToUInt32(buffer, 9);
                if (ChipSeries == "1902")
                {
                    if (ChipSN == "00000000")
                    {
                        ChipIndexName = "MH1902S";
                        return;

                    }

                    // On a little-endian host, reversing makes the first serial byte the most
                    // significant, and the mask drops the top four bits. For example, serial 12 34
                    // 56 78 gives 0x2345678 = 36984440, which lies in no range.
                    var hsn = (byte[])ChipSNByte.Clone();
                    Array.Reverse(hsn);
                    var ihsn = BitConverter.ToUInt32(hsn, 0) & 0xFFFFFFF;


                    // Length / 2 is the row count, because Length of a 2-D array counts every
                    // element.
                    for (var i = 0; i < (MH1902HSNArray.Length / 2); i++)
                    {
                        if ((ihsn >= MH1902HSNArray[i, 0]) && (ihsn <= MH1902HSNArray[i, 1]))
                        {
                            ChipIndexName = "MH1902H";
                            return;
                        }
                    }
                    // The top two bits of the first serial byte choose the variant; in the example
                    // above 0x12 >> 6 = 0 gives MH1902S-BT, and the value 3 falls to plain
                    // MH1902S.
                    var ftype = (byte)(ChipSNByte[0] >> 6);

                    switch (ftype)
                    {
                        case 0:
                            ChipIndexName = "MH1902S-BT";
                            break;
                        case 1:
                            ChipIndexName = "MH1902S-SMV3";
                            break;
                        case 2:
                            ChipIndexName = "MH1904";
                            break;
                        default:
                            ChipIndexName = "MH1902S";
                            break;

                    }
                    return;


                }

            }

            #region 1000S
            // 17-byte layout: the same first 13 bytes plus a ROM version word at 13. The model is
            // decided by the ROM version alone, whatever the series.
            if (buffer.Length == 17)
            {
                Stage = buffer[0];
                ChipSNByte = buffer.Skip(1).Take(4).ToArray();
                BootVersionValue = BitConverter.ToUInt32(buffer, 5);
                ChipSeriesValue = BitConverter.ToUInt32(buffer, 9);
                RomVersionValue = BitConverter.ToUInt32(buffer, 13);

                Logger.Info("ROM Version: " + RomVersion);
                if (RomVersion == "V1.9.0")
                {
                    ChipIndexName = "MH1902S-SMV1";
                }
                else
                {
                    ChipIndexName = "MH1902S-SMV2";
                }
                return;

            }
            #endregion

            // 25-byte layout: 16 serial bytes, a timeout at 17, a 16-bit boot version at 19 and
            // the series at 21.
            if (buffer.Length == 25)
            {
                Stage = buffer[0];
                ChipSNByte = buffer.Skip(1).Take(16).ToArray();
                ChipSeriesValue = BitConverter.ToUInt32(buffer, 21);
                if (ChipSeries == "S031")
                {
                    ChipIndexName = "MH1903-V2";
                }
                else
                {
                    ChipIndexName = "MH1903";
                    // For any other series the model is MH1903, and the series word is replaced by
                    // the one that ChipSeries reads as "S031" (its bytes in reverse).
                    ChipSeriesValue = BitConverter.ToUInt32(Encoding.ASCII.GetBytes("S031").Reverse().ToArray(), 0);
                }
                ChipTimeout = BitConverter.ToUInt16(buffer, 17);
                BootVersionValue = BitConverter.ToUInt16(buffer, 19);
                return;
            }

            // 29-byte layout: boot version at 17, series at 21 and a flash-size word at 25 that
            // separates the S023 variants.
            if (buffer.Length == 29)
            {
                Stage = buffer[0];
                ChipSNByte = buffer.Skip(1).Take(16).ToArray();
                BootVersionValue = BitConverter.ToUInt32(buffer, 17);
                ChipSeriesValue = BitConverter.ToUInt32(buffer, 21);
                var chipFlashSize = BitConverter.ToUInt32(buffer, 25);
                switch (ChipSeries)
                {
                    case "S023":
                        // if chip serial == 2020C
                        if (Encoding.UTF8.GetString(ChipSNByte.Take(5).ToArray()).Equals("2020C"))
                        {
                            ChipIndexName = "MH2020C";
                            return;
                        }
                        // The flash-size word is compared against exact values; a value matching
                        // none of them returns with ChipIndexName null and no warning.
                        if (chipFlashSize == 0x33060000)
                        {
                            ChipIndexName = "MH1902T";
                            // The EF variant applies only from stage 2 onward and when serial byte
                            // 8 is zero.
                            if (Stage >= 2 && ChipSNByte[8] == 0x00)
                            {
                                ChipIndexName = "MH1902T-EF";
                            }
                        }
                        else if (chipFlashSize == 0x33060001)
                        {
                            ChipIndexName = "MH1902T-V4";
                        }
                        else if (chipFlashSize == 0x44070000)
                        {
                            ChipIndexName = "MH1902T-V2";
                        }
                        else if (chipFlashSize == 0x00000001)
                        {
                            ChipIndexName = "MH1902T-V3";
                        }
                        else if (chipFlashSize == 0x03060000)
                        {
                            // The same flash value covers two models, told apart by the first four
                            // serial bytes as text; any other text leaves the name null.
                            if (Encoding.UTF8.GetString(ChipSNByte.Take(4).ToArray()).Equals("1912"))
                            {
                                ChipIndexName = "MH1912";
                            }
                            else if (Encoding.UTF8.GetString(ChipSNByte.Take(4).ToArray()).Equals("915Q"))
                            {
                                ChipIndexName = "MH915";
                            }
                        }
                        else if (chipFlashSize == 0x03060001)
                        {
                            ChipIndexName = "MH1912-V2";
                        }
                        return;

                    case "S034":
                        string buffer_SN = null;
                        // The serial prefix is decoded only when all four bytes are at or above
                        // '0'; otherwise buffer_SN stays null and the default case sets the name
                        // to null.
                        if (ChipSNByte[0] >= 48 && ChipSNByte[1] >= 48 && ChipSNByte[2] >= 48 && ChipSNByte[3] >= 48)
                        {
                            buffer_SN = Encoding.UTF8.GetString(ChipSNByte, 0, 4);
                        }
                        switch (buffer_SN)
                        {
                            case "2435":
                                ChipIndexName = "MH2435";
                                break;
                            case "2457":
                                ChipIndexName = "MH2457";
                                break;
                            case "1000":
                                ChipIndexName = "MH1000";
                                break;
                            default:
                                ChipIndexName = null;
                                break;
                        }
                        return;
                }
            }

            // 33-byte layout: timeout at 17, key info at 21, boot version at 25 and series at 29;
            // bytes 19 and 20 are not read.
            if (buffer.Length == 33)
            {
                Stage = buffer[0];
                ChipSNByte = buffer.Skip(1).Take(16).ToArray();
                ChipTimeout = BitConverter.ToUInt16(buffer, 17);
                ChipKeyInfo = BitConverter.ToUInt32(buffer, 21);
                BootVersionValue = BitConverter.ToUInt32(buffer, 25);
                ChipSeriesValue = BitConverter.ToUInt32(buffer, 29);

                switch (ChipSeries)
                {
                    case "A019":
                        ChipIndexName = "MH1706-V1";
                        return;
                    case "U061":
                        ChipIndexName = "MH1721";
                        return;
                    case "U062":
                        ChipIndexName = "MH1722";
                        return;
                    case "1905":
                        ChipIndexName = "MH1905";
                        return;
                }
            }

            // 36-byte layout: bytes 1 to 3 are skipped, so every field sits three bytes later than
            // in the 33-byte layout.
            if (buffer.Length == 36)
            {
                Stage = buffer[0];
                ChipSNByte = buffer.Skip(4).Take(16).ToArray();
                ChipTimeout = BitConverter.ToUInt16(buffer, 20);
                ChipKeyInfo = BitConverter.ToUInt32(buffer, 24);
                BootVersionValue = BitConverter.ToUInt32(buffer, 28);
                ChipSeriesValue = BitConverter.ToUInt32(buffer, 32);

                if (ChipSeries == "U060")
                {
                    ChipIndexName = "MH1706-V2";
                    return;
                }
            }

            // 37-byte layout: the 33-byte fields plus a chip ID at 33 that separates MH2101
            // revisions.
            if (buffer.Length == 37)
            {
                Stage = buffer[0];
                ChipSNByte = buffer.Skip(1).Take(16).ToArray();
                ChipTimeout = BitConverter.ToUInt16(buffer, 17);
                ChipKeyInfo = BitConverter.ToUInt32(buffer, 21);
                BootVersionValue = BitConverter.ToUInt32(buffer, 25);
                ChipSeriesValue = BitConverter.ToUInt32(buffer, 29);
                ChipIDValue = BitConverter.ToUInt32(buffer, 33);

                switch (ChipSeries)
                {
                    case "T030":
                    case "S030":
                        // if chip serial == 2023
                        if (Encoding.UTF8.GetString(ChipSNByte.Take(4).ToArray()).Equals("2023"))
                        {
                            ChipIndexName = "MH2023";
                            return;
                        }
                        ChipIndexName = "MH1903S";
                        return;
                    case "S032":
                    case "S033":
                        ChipIndexName = "MH2101";
                        // S033 always gives -V2; the chip ID is checked only for S032, and an S032
                        // ID matching neither value keeps the bare name.
                        if (ChipSeries.Equals("S033"))
                        {
                            ChipIndexName += "-V2";
                        }
                        else if (ChipIDValue == 0x440B0000)
                        {
                            ChipIndexName += "-V3";
                        }
                        else if (ChipIDValue == 0x330A0001)
                        {
                            ChipIndexName += "-V4";
                        }

                        // Bits 3 to 5 of serial byte 8; values 1 to 6 add -BF, so byte 0x18 gives
                        // (0x18 >> 3) & 7 = 3, and S033 becomes MH2101-V2-BF.
                        byte flashType = (byte)((ChipSNByte[8] >> 3) & 7);
                        if (flashType > 0 && flashType < 7)
                        {
                            ChipIndexName += "-BF";
                        }
                        Logger.Debug("Flash Type: {0}, ChipID: {1}", flashType, ChipIDValue);
                        return;

                    case "S040":
                        ChipIndexName = "MH1914";
                        return;
                    case "S041":
                        ChipIndexName = "MH1914-V2";
                        return;
                    case "S042":
                        ChipIndexName = "MH3050";
                        return;
                }
            }
            Logger.Warn("Parsing error! Chip may not be supported!");
        }
    }

    /// <summary>
    /// Device serial reply: 16 serial bytes, a timeout, a check map and key info, with
    /// DeviceAuthCount present only in the 28-byte form.
    /// </summary>
    public class RPacketDeviceSN : PacketStruct
    {
        private Byte[] DeviceSNValue;
        public string DeviceSN { get { return Hex.GetString(DeviceSNValue); } }
        public UInt16 DeviceTimeout { get; private set; }
        public UInt16 DeviceCheckMap { get; private set; }
        public UInt32 DeviceKeyInfo { get; private set; }
        public UInt32 DeviceAuthCount { get; private set; }

        public RPacketDeviceSN(byte[] commandbyte)
        {
            ToStruct(commandbyte);
        }

        public byte[] ToBytes()
        {
            throw new NotSupportedException();
        }

        public void ToStruct(byte[] buffer)
        {
            // Any length other than 24 or 28 leaves every field at its default, with DeviceSNValue
            // null.
            if (buffer.Length == 24)
            {
                DeviceSNValue = buffer.Take(16).ToArray();
                DeviceTimeout = BitConverter.ToUInt16(buffer, 16);
                DeviceCheckMap = BitConverter.ToUInt16(buffer, 18);
                DeviceKeyInfo = BitConverter.ToUInt32(buffer, 20);
                return;
            }

            if (buffer.Length == 28)
            {
                DeviceSNValue = buffer.Take(16).ToArray();
                DeviceTimeout = BitConverter.ToUInt16(buffer, 16);
                DeviceCheckMap = BitConverter.ToUInt16(buffer, 18);
                DeviceKeyInfo = BitConverter.ToUInt32(buffer, 20);
                DeviceAuthCount = BitConverter.ToUInt32(buffer, 24);
                return;
            }
        }


    }
}
