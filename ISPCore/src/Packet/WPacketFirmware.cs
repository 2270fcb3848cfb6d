/*
 * Prepares a firmware image for transfer. It reads a .bin or .hex file into a byte body and builds
 * a 92-byte unsigned header holding the start address, length, version, hash option, a SHA-256 or
 * SHA-512 hash and a CRC. It can also build a signed header from an RSA or SM2 key file. Changing
 * FirmwarePath, FirmwareKeyPath, Address, Version, HashOption or NeedSigned runs
 * UpdateFirmwareHeader: it clears the key and header state, rebuilds both headers, checks the
 * address window and may write .usig/.sig package files through GenPackage. Those packages load
 * back through GotPackage, and BinFile and ToBytes hand out the body and header, encrypted with
 * AES or SM4 when a 16-byte LineKey and LineIV are set. WPacketRequestKey is a payload-free packet
 * beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using ISPCore.Util;
using ISPCore.FileResolver;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Globalization;
using Cryptography.Encryption;
using ISPCore.Encryption;

namespace ISPCore.Packet
{
    /// <summary>
    /// Holds one firmware image and its headers. The Sg_ fields are the words serialised into the
    /// header, and IsUpdating keeps header rebuilds from re-entering while one is running.
    /// </summary>
    public class WPacketFirmware : PacketStruct, INotifyPropertyChanged
    {
        /// <summary>
        /// Marker written as the first four bytes of every header. It lies outside the CRC range of
        /// Sg_Crc32 and outside the block the RSA branch encrypts, so these four bytes always stay
        /// in the clear.
        /// </summary>
        private const uint HeaderValid = 0x5555AAAA;

        #region 公有属性
        /// <summary>
        /// No constructor shown assigns it, so the reserved header word is written as zero.
        /// </summary>
        private readonly uint Sg_Res;
        /// <summary>
        /// The default start lies inside the default flash window from 0 to 0x01FFFFFF, because
        /// FlashBase stays zero unless the four-argument constructor sets it.
        /// </summary>
        private UInt32 Sg_Start = 0x01001000;
        private UInt32 Sg_Len;
        /// <summary>
        /// 0xFFFF is 65535, the top of the range the Version setter accepts.
        /// </summary>
        private UInt32 Sg_Ver = 0xFFFF;
        /// <summary>
        /// Hash option word: 0x02 selects SHA-256 and 0x04 selects SHA-512, as HashOption maps
        /// them.
        /// </summary>
        private UInt32 Sg_Opt = 0x02;
        /// <summary>
        /// 64-byte hash field. A SHA-256 digest fills only the first 32 bytes and the rest stay
        /// zero.
        /// </summary>
        private byte[] Sg_Hash = new byte[64];

        /// <summary>
        /// The default RAM window runs from 0x20000000 up to, but not including, 0x30000000.
        /// </summary>
        private readonly uint RAMBase = 0x20000000;
        private readonly uint RAMSpace = 0x10000000;

        /// <summary>
        /// Left at zero unless the four-argument constructor replaces it, so the default flash
        /// window starts at address 0.
        /// </summary>
        private readonly uint FlashBase;
        private readonly uint FlashSpace = 0x02000000;

        #endregion

        /// <summary>
        /// CRC-32 over 84 bytes starting at offset 4, that is bytes 4 to 87. This covers everything
        /// after the marker up to the end of the hash or signature. Both callers pass a list of
        /// exactly 88 bytes and append the result, giving 92.
        /// </summary>
        private UInt32 Sg_Crc32(List<byte> PreHeader)
        {
            return CRC.CalculateCRC32(PreHeader, 4, 84);
        }

        /// <summary>
        /// When false, UpdateFirmwareHeader skips the address-window check and accepts an image
        /// that lies outside both RAM and flash.
        /// </summary>
        public bool IsCheckSection = true;
        public enum SectionType
        {
            None,
            RAM,
            Flash
        }

        /// <summary>
        /// Tests the flash window first, then RAM. Start must be at or above the window base, and
        /// start plus length must be strictly below the window top, in unsigned 32-bit arithmetic.
        /// Example with defaults: start 0x01001000 and length 0x1000 give 0x01002000, which is
        /// below 0x02000000, so the result is Flash.
        /// </summary>
        public SectionType FWSection
        {
            get
            {
                if (Sg_Start >= FlashBase && Sg_Start + Sg_Len < FlashBase + FlashSpace)
                    return SectionType.Flash;
                else if (Sg_Start >= RAMBase && Sg_Start + Sg_Len < RAMBase + RAMSpace)
                    return SectionType.RAM;
                else
                    return SectionType.None;
            }
        }

        #region 公有接口
        /// <summary>
        /// Raises PropertyChanged for the named property only when a handler is attached. Setters
        /// call it once for each display property that may have changed.
        /// </summary>
        public void Update(string PropertyName)
        {
            if (PropertyChanged != null)
            {//更新界面上的显示
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        /// <summary>
        /// Readiness follows NeedSigned: only the header ToBytes would send counts. So a signing
        /// failure with NeedSigned true reads as not ready even though the unsigned header exists.
        /// Setting true stores nothing and only notifies; setting false discards both headers.
        /// </summary>
        public bool FirmwareReady
        {
            get
            {
                if (NeedSigned)
                {
                    return SignedHeader != null;
                }
                else
                {
                    return NormalHeader != null;
                }
            }
            set
            {
                if (!value)
                {
                    SignedHeader = null;
                    NormalHeader = null;
                }
                Update("FirmwareReady");
            }
        }

        private string firmwareKeyPath = string.Empty;
        /// <summary>
        /// Changing the key file reruns the whole header build, and that is where the key is read.
        /// Nothing is loaded in this setter itself.
        /// </summary>
        public string FirmwareKeyPath
        {
            get
            {
                return firmwareKeyPath;
            }
            set
            {
                firmwareKeyPath = value;
                UpdateFirmwareHeader();
                Update("FirmwareKeyPath");
                Update("FirmwareKeyFileName");
            }
        }

        public string FirmwareKeyFileName
        {
            get
            {
                if (string.IsNullOrEmpty(FirmwareKeyPath))
                    return string.Empty;
                else
                    return Path.GetFileName(FirmwareKeyPath);
            }
        }

        private string FirmwareNameValue = string.Empty;
        /// <summary>
        /// Every assignment, even of the same path, runs UpdateFirmwareHeader. It then notifies
        /// each property the parse may have changed.
        /// </summary>
        public string FirmwarePath
        {
            get
            {
                return FirmwareNameValue;
            }
            set
            {
                FirmwareNameValue = value;
                UpdateFirmwareHeader();
                Update("FirmwarePath");
                Update("FirmwareFileName");
                Update("Address");
                Update("Version");
                Update("HashOption");
                Update("IsEraserFullChip");
            }
        }

        public string FirmwareFileName
        {
            get
            {
                if (string.IsNullOrEmpty(FirmwarePath))
                    return string.Empty;
                else
                    return Path.GetFileName(FirmwarePath);
            }
        }

        /// <summary>
        /// Hex text with an optional lowercase 0x prefix. If TryParse fails, tempAddress is 0, and
        /// it is stored like any other value when it differs from the current start. A rebuild runs
        /// only on a real change.
        /// </summary>
        public string Address
        {
            get
            {

                return "0x" + Sg_Start.ToString("X08");
            }
            set
            {
                uint tempAddress;
                uint.TryParse(value.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tempAddress);
                if (Sg_Start != tempAddress)
                {
                    Sg_Start = tempAddress;
                    UpdateFirmwareHeader();
                    Update("Address");
                }
            }
        }

        /// <summary>
        /// Numeric form of Address. GenNormalHeader sets it from a hex file while IsUpdating is
        /// true. The nested UpdateFirmwareHeader call then only logs and returns, so the net effect
        /// is the Address notification.
        /// </summary>
        public UInt32 AddressUint
        {
            get
            {

                return Sg_Start;
            }
            set
            {
                UInt32 tempAddress = value;
                if (Sg_Start != tempAddress)
                {
                    Sg_Start = tempAddress;
                    UpdateFirmwareHeader();
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Address"));
                    }
                }
            }
        }

        /// <summary>
        /// Plain store with no notification and no rebuild. GenNormalHeader and GotPackage set it
        /// from the loaded data, and GenNormalHeader may round it up to a multiple of 16.
        /// </summary>
        public UInt32 Length
        {
            get
            {
                return Sg_Len;
            }
            set
            {
                Sg_Len = value;
            }
        }

        /// <summary>
        /// Address of the last byte: start 0x01001000 with length 0x100 gives 0x010010FF.
        /// </summary>
        public UInt32 EndAddress
        {
            get
            {
                return AddressUint + Length - 1;
            }
        }

        /// <summary>
        /// Decimal text in the range 0 to 65535. Invalid text logs a warning and returns without
        /// storing or notifying. Valid text notifies even when the value is unchanged, but only a
        /// changed value rebuilds the headers.
        /// </summary>
        public string Version
        {
            get
            {
                return Sg_Ver.ToString();
            }
            set
            {
                UInt32 tempver;
                if (!UInt32.TryParse(value, NumberStyles.Integer, null, out tempver) || tempver < 0 || tempver > 65535)
                {
                    Log.warn("格式不正确，应为0~65535的数字！");
                    return;
                }
                if (tempver != Sg_Ver)
                {
                    Sg_Ver = tempver;
                    UpdateFirmwareHeader();
                }
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Version"));
                }
            }
        }

        /// <summary>
        /// 0-SHA256
        /// 1-SHA512
        /// </summary>
        public int HashOption
        {
            get
            {
                // Any option word other than 0x02 reads back as 1.
                return Sg_Opt == 0x02 ? 0 : 1;
            }
            set
            {
                var tempOpt = this.Sg_Opt;
                // Zero maps to 0x02 and any other number maps to 0x04. A change rebuilds the
                // headers because the header hash depends on the option.
                this.Sg_Opt = value == 0 ? (uint)0x02 : (uint)0x04;
                if (tempOpt != this.Sg_Opt)
                {
                    UpdateFirmwareHeader();
                }
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("HashOption"));
                }
            }
        }

        private bool NeedSignedValue = false;
        /// <summary>
        /// Chooses which header FirmwareReady checks and ToBytes returns. A change rebuilds the
        /// headers but raises no PropertyChanged.
        /// </summary>
        public bool NeedSigned
        {
            get
            {
                return NeedSignedValue;
            }
            set
            {
                var tempIsChecked = NeedSignedValue;
                NeedSignedValue = value;
                if (NeedSignedValue != tempIsChecked)
                {
                    UpdateFirmwareHeader();
                }
            }
        }

        private bool IsEraserFullChipValue = false;
        /// <summary>
        /// The erase flag lives only in the package files, so a change rewrites packages through
        /// GenPackage instead of rebuilding headers. Assigning null throws, because value.Value is
        /// read.
        /// </summary>
        public bool? IsEraserFullChip
        {
            get
            {
                return IsEraserFullChipValue;
            }
            set
            {
                var tempIsEraser = IsEraserFullChipValue;
                IsEraserFullChipValue = value.Value;
                if (tempIsEraser != IsEraserFullChipValue)
                {
                    GenPackage();
                }
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsEraserFullChip"));
                }
            }
        }

        private bool IsGenPackageValue = false;
        /// <summary>
        /// Turning this on writes packages for the current headers at once. Turning it off makes
        /// GenPackage return without writing.
        /// </summary>
        public bool? IsGenPackage
        {
            get
            {
                return IsGenPackageValue;
            }
            set
            {
                var temp = IsGenPackageValue;
                IsGenPackageValue = value.Value;
                if (temp != IsGenPackageValue)
                {
                    GenPackage();
                }
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsGenPackage"));
                }
            }
        }
        #endregion

        #region 构造函数
        public WPacketFirmware()
        {

        }

        /// <summary>
        /// Accepts custom RAM and flash windows only when they do not overlap. The three tests
        /// catch the flash start inside RAM, the flash end inside RAM, and flash enclosing RAM. On
        /// overlap every default stays in place, including FlashBase at zero.
        /// </summary>
        public WPacketFirmware(uint ramBase, uint ramSpace, uint flashBase, uint flashSpace)
        {
            if ((flashBase >= ramBase && flashBase < ramBase + ramSpace)
                || (flashBase + flashSpace >= ramBase && flashBase + flashSpace < ramBase + ramSpace)
                || (flashBase < ramBase && flashBase + flashSpace >= ramBase + ramSpace)
                )
            {
                Log.warn("Flash和RAM区间设置有重叠，设置不生效，以默认设置配置固件。");
            }
            else
            {
                this.RAMBase = ramBase;
                this.RAMSpace = ramSpace;
                this.FlashBase = flashBase;
                this.FlashSpace = flashSpace;
            }
        }
        #endregion

        #region 固件头解析

        /// <summary>
        /// When set, GenNormalHeader parses .hex data from this reader instead of opening
        /// FirmwarePath. The file-existence check then passes even if the path is missing.
        /// </summary>
        public StreamReader FirmwareStreamReader = null;

        /// <summary>
        /// Fixed label bytes placed at the start of every package; GenPackage zero-pads them to 32
        /// bytes.
        /// </summary>
        private readonly byte[] FileTypeHeader = Encoding.UTF8.GetBytes("Pelretix SCPU Firmware V1.1");
        /// <summary>
        /// Firmware body as loaded. GenNormalHeader may zero-extend it to a multiple of 16, and it
        /// is hashed, signed and packaged in this unencrypted form.
        /// </summary>
        private byte[] BinFileByte = null;

        /// <summary>
        /// Setters called during a header build or package load would call UpdateFirmwareHeader
        /// again. While this is true, that call returns at once.
        /// </summary>
        private bool IsUpdating = false;
        private byte[] NormalHeader = null;
        private byte[] SignedHeader = null;

        /// <summary>
        /// Only when key and IV are both exactly 16 bytes does the code align the body and encrypt
        /// the output of BinFile and ToBytes.
        /// </summary>
        public byte[] LineKey = null;
        public byte[] LineIV = null;
        /// <summary>
        /// Identity passed to SM2 signing. When it is null, an SM2 key file is rejected.
        /// </summary>
        public byte[] SM2ID = null;

        /// <summary>
        /// Encrypts on every read, so each call returns a new array. With no SM2 key loaded it uses
        /// AES-CBC with zero padding, otherwise SM4-CBC via hex strings. If LineKey and LineIV were
        /// set before GenNormalHeader ran, the body is already a multiple of 16 and zero padding
        /// adds no bytes. Without a valid key and IV, the stored array itself is returned.
        /// </summary>
        public byte[] BinFile
        {
            get
            {
                if (LineKey != null && LineIV != null && LineKey.Length == 16 && LineIV.Length == 16)
                {
                    byte[] enc;
                    if (SignSM2Key == null)
                    {//AES加密
                        var Drijndael = new RijndaelManaged
                        { Key = LineKey, IV = LineIV, Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
                        var cryptor = Drijndael.CreateEncryptor();
                        enc = cryptor.TransformFinalBlock(BinFileByte, 0, BinFileByte.Length);
                    }
                    else
                    {//SM4加密
                        SM4Utils sm4u = new SM4Utils
                        { hexString = true, secretKey = Hex.GetString(LineKey), iv = Hex.GetString(LineIV) };
                        enc = Hex.GetBytes(sm4u.Encrypt_CBC(BinFileByte));
                    }
                    return enc;
                }
                else
                    return BinFileByte;
            }
        }

        //生成无签名固件头信息
        //重新生成前清理环境
        //生成失败提示错误，不提示警告
        public void UpdateFirmwareHeader()
        {
            // A nested call during a build or package load is ignored with a warning, so the outer
            // run finishes with its own state.
            if (IsUpdating)
            {
                Log.warn("固件解析: 固件正在解析中，请稍后！");
                return;
            }

            if (string.IsNullOrEmpty(FirmwarePath))
            {
                Log.warn("固件解析: 固件名称不存在，请选择固件！");
                return;
            }

            // Every return path below resets this flag. If it stayed true, every later rebuild
            // would be ignored.
            IsUpdating = true;

            //清理签名数据
            KeyValid = false;
            // Key state is cleared before any rebuild, so a key survives only if GenSignedHeader
            // loads it again from FirmwareKeyPath.
            SignSM2Key = null;
            NormalHeader = null;
            SignedHeader = null;

            if (FirmwareType == ".bin" || FirmwareType == ".hex")
            {
                if (GenNormalHeader())
                {
                    //启动区间检查
                    // Runs on the address and length that GenNormalHeader has just read.
                    if (IsCheckSection && FWSection == SectionType.None)
                    {
                        // Clears the header just built, so a failed window check leaves the
                        // firmware not ready.
                        FirmwareReady = false;
                        Log.warn("固件解析: 固件地址和长度不在RAM/Flash区间内！");
                        IsUpdating = false;
                        return;
                    }

                    bool isSigned;
                    try
                    {
                        // Signing is attempted whatever NeedSigned says. Without an existing key
                        // file it simply returns false.
                        isSigned = GenSignedHeader();
                    }
                    catch (Exception e1)
                    {
                        // A key that cannot be built or used leaves only the unsigned header.
                        Log.error("固件解析: " + e1.GetType().ToString() + "->" + e1.Message);
                        isSigned = false;
                    }
                    if (isSigned)
                        Log.info("固件解析: 生成签名固件信息。");
                    else
                        Log.info("固件解析: 生成未签名固件信息。");

                    // Package files are written only after both headers are settled. This does
                    // nothing unless IsGenPackage is on.
                    GenPackage();
                    // Stores nothing; readiness still depends on the header NeedSigned selects.
                    FirmwareReady = true;

                }
                else
                {
                    IsUpdating = false;
                    return;
                }
            }
            else if (FirmwareType == ".sig" || FirmwareType == ".usig")
            {
                // Package files already carry their headers, so they are loaded as they are, with
                // no hashing or signing.
                if (GotPackage())
                {
                    FirmwareReady = true;
                }
                else
                {
                    IsUpdating = false;
                    return;
                }
            }
            else
            {
                Log.warn("固件解析: 未知固件类型 [" + FirmwareType + "] ！");
                IsUpdating = false;
                return;
            }
            IsUpdating = false;
            // Logs the header ToBytes would send, encrypted if a transfer key is set.
            Log.debug("固件解析: 固件信息生成" + Hex.GetString(ToBytes()));
        }


        private string FirmwareDirectory
        {
            get
            {
                if (!string.IsNullOrEmpty(FirmwarePath))
                    return Path.GetDirectoryName(FirmwarePath);
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Lower-cased extension of FirmwarePath, so app.HEX gives .hex. Empty when no path is set.
        /// </summary>
        private string FirmwareType
        {
            get
            {
                if (!string.IsNullOrEmpty(FirmwarePath))
                    return Path.GetExtension(FirmwarePath).ToLower();
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Loads the body from the .bin or .hex source, pads it when a transfer key is set, hashes
        /// it and assembles the 92-byte unsigned header. Any exception is logged and returns false.
        /// </summary>
        private bool GenNormalHeader()
        {
            try
            {
                if (!File.Exists(FirmwarePath) && FirmwareStreamReader == null)
                {
                    Log.warn("固件解析: 固件文件不存在！");
                    return false;
                }
                if (FirmwareType.Equals(".bin"))
                {
                    // A .bin file carries no address, so Sg_Start keeps the value entered through
                    // Address.
                    FileStream fs = new FileStream(FirmwarePath, FileMode.Open);
                    BinaryReader br = new BinaryReader(fs);
                    //读取固件
                    BinFileByte = br.ReadBytes((int)fs.Length);
                    Length = (uint)fs.Length;
                    br.Close();
                    Log.info("固件解析: 选择了Bin文件，请手动输入基址。");
                }
                else
                {
                    HexFile hex;
                    if (FirmwareStreamReader != null)
                        hex = new HexFile(FirmwareStreamReader);
                    else
                        hex = new HexFile(FirmwarePath);
                    if (hex.ConvertHexFile())
                    {
                        BinFileByte = hex.BinByte;
                        Length = (UInt32)hex.Length;
                        // A .hex file fixes the start address itself, replacing any value entered
                        // earlier.
                        AddressUint = hex.BaseAddress;
                        Log.info("固件解析: 选择了Hex文件，基址 " + Address + " 不可修改。");
                    }
                    else
                    {
                        Log.error("固件解析: 固件解析失败！");
                        return false;
                    }
                }

                if (LineKey != null && LineIV != null && LineKey.Length == 16 && LineIV.Length == 16)
                {//加密了的，强制16字节对齐
                    // Rounds up to a multiple of 16: 0x1234 becomes 0x1240, while 0x1240 stays as
                    // it is. The body is zero-extended to match, and the header records the padded
                    // length.
                    this.Length = (this.Length + 0xF) & 0xFFFFFFF0;
                    byte[] temp = new byte[this.Length];
                    Array.Copy(BinFileByte, 0, temp, 0, BinFileByte.Length);
                    BinFileByte = temp;
                }

                byte[] hash;
                // The hash covers the plain, possibly padded body, not the encrypted form BinFile
                // returns.
                if (Sg_Opt == 0x02)
                {//SHA256
                    try
                    {
                        // If the provider-based engine cannot be created or run, the managed
                        // implementation computes the same digest.
                        var engine = new SHA256CryptoServiceProvider();
                        hash = engine.ComputeHash(BinFileByte);
                    }
                    catch (Exception e)
                    {
                        Log.debug(e.Message);//Community Edition算法配置错误
                        var engine = new SHA256Managed();
                        hash = engine.ComputeHash(BinFileByte);
                    }
                }
                else
                {//SHA512
                    try
                    {
                        var engine = new SHA512CryptoServiceProvider();
                        hash = engine.ComputeHash(BinFileByte);
                    }
                    catch (Exception e)
                    {
                        Log.debug(e.Message);//Community Edition算法配置错误
                        var engine = new SHA512Managed();
                        hash = engine.ComputeHash(BinFileByte);
                    }
                }

                // A fresh zeroed buffer, so a SHA-256 digest leaves bytes 32 to 63 zero rather
                // than holding an earlier SHA-512 value.
                this.Sg_Hash = new byte[64];
                Array.Copy(hash, 0, this.Sg_Hash, 0, hash.Length);
                // Header layout, each word in BitConverter's host byte order: marker 0-3, reserved
                // 4-7, start 8-11, length 12-15, version 16-19, option 20-23, hash 24-87, and the
                // CRC of bytes 4-87 at 88-91.
                var sendheader = new List<byte>();
                sendheader.AddRange(BitConverter.GetBytes(HeaderValid));
                sendheader.AddRange(BitConverter.GetBytes(Sg_Res));
                sendheader.AddRange(BitConverter.GetBytes(Sg_Start));
                sendheader.AddRange(BitConverter.GetBytes(Sg_Len));
                sendheader.AddRange(BitConverter.GetBytes(Sg_Ver));
                sendheader.AddRange(BitConverter.GetBytes(Sg_Opt));
                sendheader.AddRange(this.Sg_Hash);
                sendheader.AddRange(BitConverter.GetBytes(Sg_Crc32(sendheader)));
                NormalHeader = sendheader.ToArray();
                return true;
            }
            catch (Exception e1)
            {
                Log.error("固件解析: " + e1.GetType().ToString() + "->" + e1.Message);
            }
            return false;
        }

        /// <summary>
        /// Set once an RSA key file has parsed completely.
        /// </summary>
        public RSAParameters SignRSAKey { get; private set; }

        /// <summary>
        /// When non-null, BinFile and ToBytes use SM4 instead of AES.
        /// </summary>
        public SM2KeyPair SignSM2Key { get; private set; }

        /// <summary>
        /// True once a key file has been read into SignRSAKey or SignSM2Key. UpdateFirmwareHeader
        /// resets it before each build.
        /// </summary>
        public bool KeyValid { get; private set; } = false;

        /// <summary>
        /// Needs the NormalHeader that GenNormalHeader built. The key file suffix picks the scheme:
        /// .rsa encrypts the header block, .sm2 signs the body. Any other suffix builds nothing,
        /// and because SignedHeader was cleared the result is false.
        /// </summary>
        private bool GenSignedHeader()
        {//根据签名模式选择RSA或SM2
            if (!File.Exists(FirmwareKeyPath))
            {
                return false;
            }

            if (FirmwareKeyPath.EndsWith(".rsa"))
            {//RSA模式
                StreamReader sr = new StreamReader(FirmwareKeyPath);
                byte[] modulus = null;
                byte[] exp = null;
                byte[] d = null;
                byte[] p = null;
                byte[] q = null;
                byte[] dp = null;
                byte[] dq = null;
                byte[] qInv = null;
                try
                {
                    string text;
                    // Each recognised line holds a hex value after its prefix. Spaces are removed
                    // and each pair of characters becomes one byte, and a later line with the same
                    // prefix replaces the earlier value. An odd digit count or non-hex text
                    // throws, and the catch reports the file as malformed.
                    while ((text = sr.ReadLine()) != null)
                    {
                        if (text.StartsWith("pub_key n:"))
                        {
                            string temp1 = text.Replace("pub_key n:", "").Replace(" ", "");
                            modulus = new byte[temp1.Length / 2];
                            for (int i = 0; i < temp1.Length; i += 2)
                                modulus[i / 2] = byte.Parse(temp1.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                        }
                        else if (text.StartsWith("pub_key e:"))
                        {
                            string tmepe = text.Replace("pub_key e:", "").Replace(" ", "");
                            exp = new byte[tmepe.Length / 2];
                            for (int i = 0; i < tmepe.Length; i += 2)
                                exp[i / 2] = byte.Parse(tmepe.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                        }
                        else if (text.StartsWith("pri_key d:"))
                        {
                            string tempd = text.Replace("pri_key d:", "").Replace(" ", "");
                            d = new byte[tempd.Length / 2];
                            for (int i = 0; i < tempd.Length; i += 2)
                                d[i / 2] = byte.Parse(tempd.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                        }
                        else if (text.StartsWith("pri_key p:"))
                        {
                            string tempp1 = text.Replace("pri_key p:", "").Replace(" ", "");
                            p = new byte[tempp1.Length / 2];
                            for (int i = 0; i < tempp1.Length; i += 2)
                                p[i / 2] = byte.Parse(tempp1.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                        }
                        else if (text.StartsWith("pri_key q:"))
                        {
                            string tempq = text.Replace("pri_key q:", "").Replace(" ", "");
                            q = new byte[tempq.Length / 2];
                            for (int i = 0; i < tempq.Length; i += 2)
                                q[i / 2] = byte.Parse(tempq.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                        }
                        else if (text.StartsWith("pri_key dp:"))
                        {
                            string tempdp = text.Replace("pri_key dp:", "").Replace(" ", "");
                            dp = new byte[tempdp.Length / 2];
                            for (int i = 0; i < tempdp.Length; i += 2)
                                dp[i / 2] = byte.Parse(tempdp.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                        }
                        else if (text.StartsWith("pri_key dq:"))
                        {
                            string tempdq = text.Replace("pri_key dq:", "").Replace(" ", "");
                            dq = new byte[tempdq.Length / 2];
                            for (int i = 0; i < tempdq.Length; i += 2)
                                dq[i / 2] = byte.Parse(tempdq.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                        }
                        else if (text.StartsWith("pri_key pq:"))
                        {
                            // The pq line supplies the InverseQ value.
                            string tempqinv = text.Replace("pri_key pq:", "").Replace(" ", "");
                            qInv = new byte[tempqinv.Length / 2];
                            for (int i = 0; i < tempqinv.Length; i += 2)
                                qInv[i / 2] = byte.Parse(tempqinv.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                        }
                    }
                }
                catch (Exception e1)
                {
                    Log.error("固件解析: 密钥文件格式错误！" + e1.Message);
                    return false;
                }
                finally
                {
                    sr.Close();
                }

                // Any missing part stops signing and returns false.
                if (modulus == null || exp == null || d == null || p == null || q == null
                    || dp == null || dq == null || qInv == null)
                {
                    Log.error("固件解析: RSA私钥文件不完整！");
                    return false;
                }// 生成私钥参数
                RSAParameters vKey = new RSAParameters
                {
                    Modulus = modulus,
                    Exponent = exp,
                    D = d,
                    P = p,
                    Q = q,
                    DP = dp,
                    DQ = dq,
                    InverseQ = qInv
                };

                // The key is stored and marked valid before encryption. If the encryption throws,
                // UpdateFirmwareHeader's catch treats the image as unsigned.
                SignRSAKey = vKey;
                KeyValid = true;

                // Takes header bytes 4 to 91, 88 bytes from the reserved word through the CRC. It
                // then appends 168 zeros to reach the 256 bytes this branch works with.
                var rawdata = NormalHeader.Skip(4);
                rawdata = rawdata.Concat(new byte[256 - rawdata.Count()]);

                var encdata = RSAEnginLite.EncryptBytes(rawdata.ToArray(), vKey);
                // The result drops its leading zero bytes; put them back to keep 256 bytes.
                encdata = new byte[256 - encdata.Length].Concat(encdata).ToArray();

                // The signed header is the clear 4-byte marker followed by the 256-byte block, 260
                // bytes in all, which is why packages reserve 260 bytes for a header.
                this.SignedHeader = NormalHeader.Take(4).Concat(encdata).ToArray();
            }
            else if (FirmwareKeyPath.EndsWith(".sm2"))
            {
                StreamReader sr = new StreamReader(FirmwareKeyPath);
                string keyX = null;
                string keyY = null;
                string keyD = null;
                //PC 端提供的私钥格式如下
                //x:  xxx（64 HEX）
                //y:  yyy（64 HEX）
                //z:  1
                //d:  ddd（64 HEX）

                while (true)
                {
                    // Reads to the end of the file. Spaces are stripped first, so a prefix
                    // followed by spaces still matches, while the z line and any other lines are
                    // ignored.
                    string text = sr.ReadLine();
                    if (text == null)
                    {
                        sr.Close();
                        break;
                    }
                    text = text.Replace(" ", "");
                    if (text.StartsWith("x:"))
                    {
                        // The look-behind captures exactly the first 64 hex digits after the
                        // prefix. Fewer digits leave the value unset, and extra digits are cut
                        // off.
                        var ma = new System.Text.RegularExpressions.Regex(@"(?<=x:)([0-9a-fA-F]{64})").Match(text);
                        if (ma.Success)
                            keyX = ma.Value;
                    }
                    else if (text.StartsWith("y:"))
                    {
                        var ma = new System.Text.RegularExpressions.Regex(@"(?<=y:)([0-9a-fA-F]{64})").Match(text);
                        if (ma.Success)
                            keyY = ma.Value;
                    }
                    else if (text.StartsWith("d:"))
                    {
                        var ma = new System.Text.RegularExpressions.Regex(@"(?<=d:)([0-9a-fA-F]{64})").Match(text);
                        if (ma.Success)
                            keyD = ma.Value;
                    }
                }

                if (keyX == null || keyY == null || keyD == null)
                {
                    Log.error("固件解析: SM2私钥文件不完整！");
                    return false;
                }

                // The public part is X followed by Y as one 128-digit hex string.
                var key = new SM2KeyPair(keyX + keyY, keyD);

                // Stored before the pair and ID checks, so a failed check still leaves SignSM2Key
                // set and KeyValid true. A set SignSM2Key makes BinFile and ToBytes use SM4.
                this.SignSM2Key = key;
                this.KeyValid = true;

                if (!key.IsKeyPairavailable)
                {
                    Log.error("固件解析: SM2密钥不成对！");
                    return false;
                }

                if (this.SM2ID == null)
                {
                    Log.error("固件解析: 当前芯片不支持国密签名!");
                    return false;
                }

                // Signs the firmware body, not the header, under the configured ID.
                SM2Signature ms = SM2Utils.Sign(key.PrivateKey, SM2ID, BinFileByte);

                var sendheader = new List<byte>();
                //明文部分
                sendheader.AddRange(NormalHeader.Take(24));
                //明文部分签名
                sendheader.AddRange(ms.RSArray);
                // The 24 clear header bytes plus a 64-byte signature make 88. Any other signature
                // length is rejected before the CRC is appended, so an accepted header is 92
                // bytes.
                if (sendheader.Count != 88)
                {
                    Log.error("固件解析: 国密签名信息生成错误!");
                    return false;
                }
                sendheader.AddRange(BitConverter.GetBytes(Sg_Crc32(sendheader)));

                this.SignedHeader = sendheader.ToArray();

                return true;
            }
            // Reached by the RSA branch and by key files with any other suffix; only the RSA
            // branch has set SignedHeader by now.
            Log.debug("固件解析: 签名固件信息->" + Hex.GetString(SignedHeader));
            return SignedHeader != null;
        }

        /// <summary>
        /// Writes .usig from the unsigned header and, when one exists, .sig from the signed header.
        /// It does nothing unless packages are enabled, the source is .bin or .hex, and an unsigned
        /// header exists. So package files loaded through GotPackage are never rewritten.
        /// </summary>
        private void GenPackage()
        {
            if (!IsGenPackageValue) return;
            if (!FirmwareType.Equals(".bin") && !FirmwareType.Equals(".hex"))
                return;
            if (NormalHeader != null)
            {
                GenPackage(NormalHeader);
                if (SignedHeader != null)
                {
                    GenPackage(SignedHeader);
                }
            }
        }

        /// <summary>
        /// Package layout: label 0-31, start 32-35, version 36-39, option 40-43, erase flag 44,
        /// signed flag 45, zero bytes 46-47, header 48-307 zero-padded to 260, body from 308, then
        /// a CRC of everything before it. Total size is 312 plus the body: a 0x1000-byte body gives
        /// 4408 bytes.
        /// </summary>
        private void GenPackage(byte[] header)
        {
            byte eraser = IsEraserFullChipValue ? (byte)0x01 : (byte)0x00;
            // Only SignedHeader, RSA (260 bytes) or SM2 (92 bytes), is flagged signed and saved as
            // .sig.
            byte signed = header == SignedHeader ? (byte)0x01 : (byte)0x00;

            var packageData = new List<byte>();
            packageData.AddRange(FileTypeHeader);
            packageData.AddRange(new byte[32 - FileTypeHeader.Length]);
            packageData.AddRange(BitConverter.GetBytes(Sg_Start));
            packageData.AddRange(BitConverter.GetBytes(Sg_Ver));
            packageData.AddRange(BitConverter.GetBytes(Sg_Opt));
            packageData.Add(eraser);
            packageData.Add(signed);
            packageData.Add(0x00);
            packageData.Add(0x00);
            packageData.AddRange(header);
            packageData.AddRange(new byte[260 - header.Length]);
            // The body goes in unencrypted and possibly padded, exactly as it was hashed.
            packageData.AddRange(BinFileByte);
            packageData.AddRange(BitConverter.GetBytes(CRC.CalculateCRC32(packageData, 0, packageData.Count)));

            // A source at C:\fw\app.hex yields C:\fw\app.usig and C:\fw\app.sig. FileMode.Create
            // replaces existing files, and write errors are only logged.
            string suffix = (header == SignedHeader ? ".sig" : ".usig");
            string filepath = FirmwareDirectory + @"\" + Path.GetFileNameWithoutExtension(FirmwareFileName) + suffix;

            try
            {
                FileStream fw = new FileStream(filepath, FileMode.Create);
                fw.Write(packageData.ToArray(), 0, packageData.Count);
                fw.Close();
                Log.info("固件解析: 已在固件所在目录生成整合当前配置及固件的" + suffix + "固件包文件！");
            }
            catch (Exception e)
            {
                Log.error(e.Message);
            }
        }

        /// <summary>
        /// Loads a package written by GenPackage and restores start, version, option, erase flag,
        /// header and body from it. The extension must agree with the signed flag at byte 45.
        /// </summary>
        private bool GotPackage()
        {
            if (!File.Exists(FirmwarePath))
            {
                Log.warn("固件解析: 固件包文件不存在！");
                return false;
            }

            int len;
            byte[] data;
            bool signed;

            try
            {
                FileStream fs = new FileStream(FirmwarePath, FileMode.Open);
                BinaryReader br = new BinaryReader(fs);
                len = (int)fs.Length;
                data = br.ReadBytes(len);
                br.Close();
            }
            catch (Exception e)
            {
                Log.error("固件解析: 固件包解包过程中出现问题：" + e.Message);
                return false;
            }

            // A package shorter than the fixed 312 bytes, or whose CRC fails, is refused.
            if (len < 312 || CRC.CalculateCRC32(data, 0, len - 4) != BitConverter.ToUInt32(data, len - 4))
            {
                Log.warn("固件解析: 固件包校验失败！停止解包！");
                return false;
            }

            signed = data[45] == 0x01;
            if (signed && FirmwareType.Equals(".sig"))
            {
                // A signed package always yields a 260-byte header, including any zero padding
                // GenPackage stored after a shorter header.
                this.SignedHeader = data.Skip(48).Take(260).ToArray();
            }
            else if (!signed && FirmwareType.Equals(".usig"))
            {
                // Unsigned headers are 92 bytes, so the padding after them is skipped.
                this.NormalHeader = data.Skip(48).Take(92).ToArray();
            }
            else
            {
                Log.warn("固件解析: 固件包类型不匹配！停止解包");
                return false;
            }

            Sg_Start = BitConverter.ToUInt32(data, 32);
            Sg_Ver = BitConverter.ToUInt32(data, 36);
            Sg_Opt = BitConverter.ToUInt32(data, 40);
            // The fields are already set, so these setters find no change and run no rebuild; they
            // serve to raise PropertyChanged. The erase setter may call GenPackage, which returns
            // at once for a .sig or .usig source.
            Address = Sg_Start.ToString("X08");
            Version = Sg_Ver.ToString();
            HashOption = (Sg_Opt == 0x02) ? 0 : 1;
            IsEraserFullChip = (data[44] == 0x01) ? true : false;

            // Body length comes from the file size, not from the stored header: a 4408-byte
            // package gives 4096 bytes taken from offset 308.
            this.Length = (uint)(len - 312);
            this.BinFileByte = data.Skip(308).Take((int)this.Length).ToArray();
            Log.info("固件解析: 固件包解析成功！");
            return true;
        }


        #endregion


        #region 数据序列化

        /// <summary>
        /// 返回固件头2进制数据.
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            // Returns the header NeedSigned selects, or null when that header was not built.
            byte[] data;
            if (NeedSigned) //数据取固件头
                data = SignedHeader;
            else
                data = NormalHeader;

            // For AES, zero padding rounds up to a multiple of 16, so a 92-byte header becomes 96
            // bytes and a 260-byte one becomes 272. As in BinFile, the choice of cipher follows
            // SignSM2Key.
            if (data != null && LineKey != null && LineIV != null && LineKey.Length == 16 && LineIV.Length == 16)
            {
                if (SignSM2Key == null)
                {//AES
                    var Drijndael = new RijndaelManaged
                    { Key = LineKey, IV = LineIV, Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
                    var cryptor = Drijndael.CreateEncryptor();
                    data = cryptor.TransformFinalBlock(data, 0, data.Length);
                }
                else
                {//SM4
                    SM4Utils sm4u = new SM4Utils
                    { hexString = true, secretKey = Hex.GetString(LineKey), iv = Hex.GetString(LineIV) };
                    data = Hex.GetBytes(sm4u.Encrypt_CBC(data));
                }
                Log.debug("Transfer enc header:" + Hex.GetString(data));
            }
            return data;
        }

        public void ToStruct(byte[] commandbyte)
        {
        }

        #endregion

        /// <summary>
        /// Raised synchronously on the thread that sets the property. Several setters raise it
        /// directly rather than through Update.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Packet with no payload: ToBytes yields an empty array and ToStruct ignores its input.
    /// </summary>
    public class WPacketRequestKey : PacketStruct
    {
        #region PacketStruct 成员

        public byte[] ToBytes()
        {
            return new byte[0];
        }

        public void ToStruct(byte[] commandbyte)
        {
        }
        #endregion
    }
}
