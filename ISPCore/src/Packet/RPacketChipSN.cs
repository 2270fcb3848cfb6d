/*
 * Decodes the chip identification reply. The total reply length picks one of seven layouts, and
 * each layout fills Stage, the serial bytes, the boot version and the series code, plus, depending
 * on the layout, a timeout, key info, a ROM version or a chip ID. A model name is then chosen into
 * ChipIndexName from the series, serial or version. The string properties format the stored
 * numbers each time they are read. An unmatched length, or an unmatched series in the 13, 33, 36
 * and 37-byte layouts, reaches the closing warning with ChipIndexName left null.
 */
using System;
using System.Linq;
using System.Text;
using ISPCore.Util;
using ISPCore.Encryption;

namespace ISPCore.Packet
{
    public class RPacketChipSN : PacketStruct
    {

        /// <summary>
        /// First byte of the reply in every layout.
        /// </summary>
        public byte Stage { get; private set; }

        /// <summary>
        /// Serial bytes in wire order: 4 bytes in the 13 and 17-byte layouts, 16 in the others.
        /// </summary>
        private byte[] ChipSNByte;

        /// <summary>
        /// Uppercase hex with no separators, for example 12 AB 00 01 giving "12AB0001"; an empty
        /// string while no serial was parsed.
        /// </summary>
        public string ChipSN { get { return Util.Hex.GetString(ChipSNByte); } }

        private UInt32 BootVersionValue;
        
        /// <summary>
        /// Packs three fields into one number: value/1024, then (value%1024)/32, then value%32. For
        /// example, 1093 gives "V1.2.5".
        /// </summary>
        public string BootVersion { get { return String.Format("V{0}.{1}.{2}", BootVersionValue / 1024, (BootVersionValue % 1024) / 32, (BootVersionValue % 1024) % 32); } } 
        
        private UInt32 RomVersionValue;

        /// <summary>
        /// Reads bits 16 to 23, 8 to 15 and 0 to 7 as digit characters and subtracts 48 from each.
        /// For example, 0x00313930 gives "V1.9.0"; the top byte is ignored.
        /// </summary>
        public string RomVersion { get { return String.Format("V{0}.{1}.{2}", ((RomVersionValue & 0x00FF0000) >> 16) - 48, ((RomVersionValue & 0x0000FF00) >> 8) - 48, ((RomVersionValue & 0x000000FF) - 48).ToString()); } }

        /*
         * 芯片启动超时时间
         */
        public UInt16 ChipTimeout { get; private set; }

        /*
         * 芯片系列
         */
        private UInt32 ChipSeriesValue;

        /// <summary>
        /// Bytes come out in host order, little-endian on common hosts. When all four are at least
        /// 48 they are reversed and read as text, so wire bytes 'D','C','B','A' give "ABCD".
        /// Otherwise the four decimal byte values are joined from high to low, for example
        /// {1,0,0,0} giving "0001"; values above 9 make the string longer.
        /// </summary>
        public string ChipSeries
        {
            get
            {
                Byte[] tmp = BitConverter.GetBytes(ChipSeriesValue);
                if (!(tmp[0] < 48 || tmp[1] < 48 || tmp[2] < 48 || tmp[3] < 48))
                {
                    Array.Reverse(tmp);
                    return Encoding.UTF8.GetString(tmp);
                }
                else
                {
                    return tmp[3].ToString() + tmp[2].ToString() + tmp[1].ToString() + tmp[0].ToString();
                }
            }
        }

        /* 
         * 芯片ID，MH1706等新芯片才有这个ID
         */
        private UInt32 ChipIDValue;
        /// <summary>
        /// Always eight hex digits after "0x"; layouts without a chip ID show "0x00000000".
        /// </summary>
        public string ChipID { get { return "0x" + ChipIDValue.ToString("X08"); } }

        /// <summary>
        /// Null until a layout branch selects a name.
        /// </summary>
        public string ChipIndexName { get; private set; }
        
        public UInt32 ChipKeyInfo { get; private set; }

        /// <summary>
        /// 解析MH1902H的方式根据ChipSN进行
        /// </summary>
        /// <param name="commandbyte"></param>
        public RPacketChipSN(byte[] commandbyte)
        {
            this.ToStruct(commandbyte);
        }

        public byte[] ToBytes()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each row is an inclusive low-high pair tested against the masked serial value in the
        /// 13-byte layout.
        /// </summary>
        private readonly uint[,] MH1902HSNArray = new uint[,] {
                {  30683409,  30715631},
                {  30770020,  30791403},
                {  33921412,  34013490},
                {  34013590,  34079110},
                {  34079210,  34144730},
                {  34144830,  34238937},
                {  34239037,  34304557},
                {  34304657,  34370177},
                {  34371401,  34417811},
                {  34417911,  34510731},
                {  34510831,  34576351},
                {  34576451,  34641971},
                {  35606444,  35650124},
                {  35650224,  35715744},
                {  35715844,  35781364},
                {  36311945,  36312564},
                {  36312664,  36314567},
                {  38929385,  38929462},
                {  42304618,  42351367},
                {  42351467,  42406067},
                {  43315477,  43351466},
                {  43351566,  43384326},
                {  43384426,  43433566},
                {  43698554,  43764310},
                {  43764410,  43828408},
                {  43828508,  43877648},
                {  43877748,  43926888},
                {  43926988,  43988350},
                {  43988450,  44073658},
                {  44079418,  44146053},
                {  44146153,  44207526},
                {  44207626,  44260190},
                {  44260290,  44309430},
                {  44309530,  44363064},
                {  60000647,  60001193},
                {  60004322,  60021776},
                {  60950054,  60971894},
                {  60971994,  61037514},
                {  61037614,  61103134},
                {  61103234,  61168754},
                {  61168854,  61250754},
                {  61250854,  61327983},
                {  61328083,  61393603},
                {  61393703,  61432123},
                {  61432023,  61434561},
                {  63688913,  63691643},
                {  64700966,  64744784},
                {  64744884,  64799484},
                {  64799584,  64854184},
                {  64854284,  64887044},
                {  65114029,  65131699},
                {  65131799,  65164559},
                {  65164659,  65197419},
                {  65197519,  65230279},
                {  65230379,  65263139},
                {  65263239,  65295999},
                {  65296099,  65342611},
                {    820288,    880828},
                {    880928,    935528},
                {    935628,    990228},
                {    990328,   1044928},
        };

        /// <summary>
        /// Multi-byte fields are read with BitConverter, in host byte order. A null buffer throws
        /// when its Length is read.
        /// </summary>
        public void ToStruct(byte[] buffer)
        {
            // 13 bytes: Stage at 0, a 4-byte serial at 1, the boot version at 5 and the series at
            // 9.
            if (buffer.Length == 13)
            {
                this.Stage = buffer[0];
                this.ChipSNByte = buffer.Skip(1).Take(4).ToArray();
                this.BootVersionValue = BitConverter.ToUInt32(buffer, 5);
                this.ChipSeriesValue = BitConverter.ToUInt32(buffer, 9);
                // In this series an all-zero serial selects one name and any other serial selects
                // another.
                if (this.ChipSeries == "D009")
                {
                    if (this.ChipSN == "00000000")
                    {
                        this.ChipIndexName = "MH1902S-D900";
                        return;
                    }
                    this.ChipIndexName = "MH1902S-D904";
                    return;
                }
                else if (this.ChipSeries == "1902")
                {
                    if (this.ChipSN == "00000000")
                    {
                        this.ChipIndexName = "MH1902S";
                        return;
                    }
                    // The serial is reversed on a copy so ChipSNByte keeps wire order. On a
                    // little-endian host this reads the four bytes big-endian, and the mask drops
                    // the top four bits: 10 00 00 05 becomes 0x10000005 and then 5.
                    byte[] snBytes = (byte[])this.ChipSNByte.Clone();
                    Array.Reverse(snBytes);
                    uint snValue = BitConverter.ToUInt32(snBytes, 0) & 0x0FFFFFFF;

                    // Length on a two-dimensional array counts every element, so halving it gives
                    // the row count; the first matching row ends the search.
                    for (int i = 0; i < MH1902HSNArray.Length / 2; i++)
                    {
                        if (snValue >= MH1902HSNArray[i,0] &&
                            snValue <= MH1902HSNArray[i,1])
                        {
                            this.ChipIndexName = "MH1902H";
                            return;
                        }
                    }

                    // The top two bits of the first serial byte choose the name when no range
                    // matched. For example, 0x85 shifted right by 6 gives 2, and a value of 3
                    // falls to the default.
                    byte chipTypeBits = (byte)(this.ChipSNByte[0]>>6);
                    switch (chipTypeBits)
                    {
                        case 0:
                            this.ChipIndexName = "MH1902S-BT";
                            break;
                        case 1:
                            this.ChipIndexName = "MH1902S-SMV3";
                            break;
                        case 2:
                            this.ChipIndexName = "MH1904";
                            break;
                        default:
                            this.ChipIndexName = "MH1902S";
                            break;
                    }
                    return;
                }
            }
            else if (buffer.Length == 17)
            {
                // 17 bytes: the 13-byte fields plus a ROM version at 13. The name depends only on
                // whether RomVersion equals one fixed string, and this branch always returns.
                this.Stage = buffer[0];
                this.ChipSNByte = buffer.Skip(1).Take(4).ToArray();
                this.BootVersionValue = BitConverter.ToUInt32(buffer, 5);
                this.ChipSeriesValue = BitConverter.ToUInt32(buffer, 9);

                this.RomVersionValue = BitConverter.ToUInt32(buffer, 13);
                Log.info("ROM Version: " + RomVersion);


                if(RomVersion == "V1.9.0")
                {
                    this.ChipIndexName = "MH1902S-SMV1";
                }
                else
                {
                    this.ChipIndexName = "MH1902S-SMV2";
                }

                return;
            }
            else if (buffer.Length == 25)
            {
                // 25 bytes: a 16-byte serial at 1 and the series at 21; what bytes 17 to 20 mean
                // depends on the series.
                this.Stage = buffer[0];
                this.ChipSNByte = buffer.Skip(1).Take(16).ToArray();
                this.ChipSeriesValue = BitConverter.ToUInt32(buffer, 21);
                if (this.ChipSeries == "D009")
                {
                    this.BootVersionValue = BitConverter.ToUInt32(buffer, 17);
                    this.ChipIndexName = "MH1902S-D916";
                    return;
                }
                else
                {
                    // For any other series, the series value is rebuilt from the reversed ASCII
                    // bytes shown, so ChipSeries reads them back in written order on a
                    // little-endian host. The timeout and a 16-bit boot version are taken from 17
                    // and 19.
                    this.ChipSeriesValue = BitConverter.ToUInt32(Encoding.ASCII.GetBytes("S031").Reverse().ToArray(), 0);
                    this.ChipTimeout = BitConverter.ToUInt16(buffer, 17);
                    this.BootVersionValue = BitConverter.ToUInt16(buffer, 19);
                    this.ChipIndexName = "MH1903";
                    return;
                }
            }
            else if (buffer.Length == 29)
            {
                // 29 bytes: a 16-byte serial, the boot version at 17 and the series at 21. The
                // name depends on whether the first five serial bytes, read as UTF-8, equal a
                // fixed string.
                this.Stage = buffer[0];
                this.ChipSNByte = buffer.Skip(1).Take(16).ToArray();
                this.BootVersionValue = BitConverter.ToUInt32(buffer, 17);
                this.ChipSeriesValue = BitConverter.ToUInt32(buffer, 21);
                
                if (Encoding.UTF8.GetString(this.ChipSNByte.Take(5).ToArray()).Equals("2020C"))
                {
                    this.ChipIndexName = "MH2020C";
                }
                else
                {
                    this.ChipIndexName = "MH1902T";
                }
                return;
            }
            else if (buffer.Length == 33)
            {
                // 33 bytes: the timeout at 17 (bytes 19 and 20 are not read), key info at 21, the
                // boot version at 25 and the series at 29. Only two series codes select a name.
                this.Stage = buffer[0];
                this.ChipSNByte = buffer.Skip(1).Take(16).ToArray();
                this.ChipTimeout = BitConverter.ToUInt16(buffer, 17);
                this.ChipKeyInfo = BitConverter.ToUInt32(buffer, 21);
                this.BootVersionValue = BitConverter.ToUInt32(buffer, 25);
                this.ChipSeriesValue = BitConverter.ToUInt32(buffer, 29);

                switch (this.ChipSeries)
                {
                    case ("1908"):
                        this.ChipIndexName = "MH1908";
                        return;
                    case ("A019"):
                        this.ChipIndexName = "MH1706-V1";
                        return;
                        
                }
               
            }
            else if (buffer.Length == 36)
            {
                //根据系列确定芯片型号
                this.Stage = buffer[0];

                // 36 bytes: the serial starts at 4, so every later field sits 3 bytes after its
                // place in the 33-byte layout, and bytes 1 to 3 are not read.
                this.ChipSNByte = buffer.Skip(4).Take(16).ToArray();
                this.ChipTimeout = BitConverter.ToUInt16(buffer, 20);
                this.ChipKeyInfo = BitConverter.ToUInt32(buffer, 24);
                this.BootVersionValue = BitConverter.ToUInt32(buffer, 28);
                this.ChipSeriesValue = BitConverter.ToUInt32(buffer, 32);

                if (ChipSeries == "U060")
                {
                    ChipIndexName = "MH1706-V2";
                    return;
                }
            }
            else if (buffer.Length == 37)
            {
                //根据系列确定芯片型号
                this.Stage = buffer[0];

                // 37 bytes: the 33-byte layout plus a chip ID at 33.
                this.ChipSNByte = buffer.Skip(1).Take(16).ToArray();
                this.ChipTimeout = BitConverter.ToUInt16(buffer, 17);
                this.ChipKeyInfo = BitConverter.ToUInt32(buffer, 21);
                this.BootVersionValue = BitConverter.ToUInt32(buffer, 25);
                this.ChipSeriesValue = BitConverter.ToUInt32(buffer, 29);
                this.ChipIDValue = BitConverter.ToUInt32(buffer, 33);

                switch (this.ChipSeries)
                {
                    case "S030":
                        ChipIndexName = "MH1903S";
                        return;
                    case "U060":
                        ChipIndexName = "MH1706-V2";
                        return;
                }
            }
            // Reached for unknown lengths and unmatched series; whatever fields the chosen layout
            // already filled stay set.
            Log.warn("解析错误!可能芯片不被支持!");
        }//end

    }
}
