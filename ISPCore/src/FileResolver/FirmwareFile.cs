/*
 * Loads firmware from hex, raw binary or package files into address-tagged sections and maps those
 * sections onto chip storage regions. It then derives a hashed header, signs it with an RSA, ECDSA
 * or SM2 private key, and writes a package file. The calls run in a fixed order: Import fills
 * SectionList, FetchStorages merges the sections per storage, UpdateHeader hashes the fetched
 * bytes into Header and sets Binary, UpdateSignedHeader signs from Header and Binary, and Package
 * writes one of the headers together with the firmware. Option setters only take effect in config
 * mode (no file path) or for .hex/.bin sources, so values read from a package stay fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using ISPCore.Util;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO.Pem;

using net.talrotix.Util;

namespace ISPCore.FileResolver
{
    public class FirmwareFile
    {
        private readonly byte[] FileTypeHeader = System.Text.Encoding.UTF8.GetBytes("Pelretix SCPU Firmware V1.1");

        public string FilePath { get; private set; }
        public StreamReader FileReader { get; set; }
        public string FileDirectory => string.IsNullOrEmpty(FilePath) ? string.Empty : Path.GetDirectoryName(FilePath);
        public string OriginFileName => string.IsNullOrEmpty(FilePath) ? string.Empty : Path.GetFileName(FilePath);
        public string OriginFileType => string.IsNullOrEmpty(FilePath) ? string.Empty : Path.GetExtension(FilePath).ToLower();
        public bool IsConfigMode => string.IsNullOrEmpty(OriginFileType);
        public bool IsBinary => OriginFileType?.Equals(".bin") ?? false;
        public bool IsPartial => (OriginFileType?.Equals(".bin") ?? false) || (OriginFileType?.Equals(".hex") ?? false);

        /// <summary>
        /// Length rounded up to a multiple of 32, e.g. 100 gives 131 &amp; ~31 = 128, and 128 stays
        /// 128.
        /// </summary>
        public uint EncryptLength => (uint)((Length + 31u) & 0xFFFFFFFFFFFFFFE0);

        private EraseModeEnum eraseMode;
        public EraseModeEnum EraseMode
        {
            get { return eraseMode; }
            set
            {
                // Ignored once a .sig or .usig package is loaded, so the erase mode read from the
                // package stays as it was.
                if (IsConfigMode || IsPartial)
                {
                    eraseMode = value;
                }
            }
        }

        private uint address = 0x00000000;
        public uint Address
        {
            get
            {
                // In config mode the first fetched storage's load start wins. Otherwise a
                // non-binary source with sections reports its first section's start, and the
                // stored field is used in every other case.
                return (IsConfigMode) && (FetchedStorages.Count > 0) ? FetchedStorages[0].LoadStart : (!IsBinary && (FirstSection != null) ? FirstSection.Start : address);
            }
            set
            {
                // Only config mode or a .bin source can move the image, and the first section is
                // shifted with it so that later fetching sees the new start.
                if (IsConfigMode || IsBinary)
                {
                    address = value;
                    if (FirstSection != null)
                    {
                        FirstSection.Start = address;
                    }
                }
            }
        }

        public uint Version { 
            get { 
                return version; 
            }
            set
            {
                if (IsConfigMode || IsPartial)
                {
                    version = value;
                }
            }
        }
        private uint version = 0x00000000;

        public uint HashOption { 
            get { 
                return hashOption; 
            }
            set
            {
                if (IsConfigMode || IsPartial)
                {
                    hashOption = value;
                }
            }
        }
        private uint hashOption;

        public bool IsProtected { 
            get { 
                return isProtected; 
            }
            set
            {
                if (IsConfigMode || IsPartial)
                {
                    isProtected = value;
                }
            }
        }
        private bool isProtected = false;

        public bool IsData { 
            get { 
                return isData; 
            }
            set
            {
                if (IsConfigMode || IsPartial)
                {
                    isData = value;
                }
            }
        }
        private bool isData = false;

        public FirmwareSection FirstSection => SectionList?.Count > 0 ? SectionList[0] : null;
        public List<FirmwareSection> SectionList { get; private set; }

        public uint Length {
            get {
                // Sum of all section sizes, ignoring any gaps between sections; 0 when there are
                // no sections.
                if (SectionList == null || SectionList.Count == 0) return 0;

                uint length = 0;
                foreach (FirmwareSection item in SectionList)
                {
                    length += (uint)(item.Size);
                }
                return length;
            }
        }

        /// <summary>
        /// Inclusive last address, e.g. a start of 0x08000000 with 0x400 bytes ends at 0x080003FF.
        /// </summary>
        public uint EndAddress => Address + Length - 1;

        public bool IsHeaderValid => Header != null;
        public byte[] Header { get; private set; }


        public bool IsSignedHeaderValid => SignedHeader != null;
        public byte[] SignedHeader { get; private set; }

        public List<Chip.Storage> FetchedStorages { get; private set; } = new List<Chip.Storage>();

        /// <summary>
        /// Rebuilds FetchedStorages from scratch. For each storage, every section lying wholly
        /// inside [LoadStart, End] is merged into one section stored on that storage, and storages
        /// with no such section are left out. Returns false only when sections or storages are
        /// missing; finding no match just logs a warning.
        /// </summary>
        public bool FetchStorages(Chip.Storage[] storages)
        {
            FetchedStorages = new List<Chip.Storage>();

            if (SectionList == null || storages == null) return false;

            foreach (Chip.Storage storage in storages)
            {
                FirmwareSection section = null;
                foreach (FirmwareSection fw_sec in SectionList)
                {
                    if (fw_sec.Start >= storage.LoadStart && fw_sec.End <= storage.End)
                    {
                        // The first match merges with itself and yields a copy of its bounds.
                        // Later matches are appended after a gap filled with PaddingByte, which
                        // needs SectionList in ascending address order because Merge does not join
                        // a section that starts before the current end.
                        section = (section ?? fw_sec).Merge(fw_sec, PaddingByte);
                    }
                }

                storage.LoadSection = section;

                if (section != null) FetchedStorages.Add(storage);
            }

            if (FetchedStorages.Count == 0)
            {
                Logger.Warn("Fetched storages not avaliable!");
                return true;
            }
            return true;
        }

        public bool UpdateHeader()
        {
            // FetchStorages must have found at least one storage first.
            if (FetchedStorages.Count == 0)
            {
                return false;
            }

            IDigest digest;

            // Hex and binary sources drop any old header, and packages cannot be rehashed. Config
            // mode keeps its old header until it is replaced below.
            switch (OriginFileType)
            {
                case ".hex":
                case ".bin": // Update a header with new firmware file for upstream.
                    Header = null;
                    break;

                case ".usig":
                case ".sig":
                    return false; // Cannot changed state for a signed header.
                default:
                    break;
            }

            // Option 2 selects SHA-256 and option 4 selects SHA-512; any other value aborts. The
            // digest buffer is always 64 bytes, so a SHA-256 digest is followed by 32 zero bytes
            // in the header.
            switch (HashOption)
            {
                case 2: digest = new Sha256Digest(); break;
                case 4: digest = new Sha512Digest(); break;
                default: digest = null; return false;
            }

            // The first fetched storage is the main image and a second one, if present, is the
            // backup.
            FirmwareSection main = FetchedStorages[0]?.LoadSection;
            FirmwareSection backup = FetchedStorages.Count > 1 ? FetchedStorages[1].LoadSection : null;

            byte[] digestBuffer = new byte[64];

            int length = main.Size;

            // Binary holds exactly the hashed bytes, main then backup. It is what EC signing
            // hashes and what Package writes when no encrypted image is set.
            digest.BlockUpdate(main.Binary, 0, main.Binary.Length);
            Binary = main.Binary;

            if (backup != null)
            {
                digest.BlockUpdate(backup.Binary, 0, backup.Binary.Length);
                Binary = main.Binary.Concat(backup.Binary).ToArray();
            }

            // An encrypted image replaces both the hash input and the length field, so the header
            // describes the bytes that are actually packaged.
            if (EncryptBinary != null)
            {
                Logger.Info("Using encrypt binary to update header.");

                length = EncryptBinary.Count;

                digest.Reset();
                digest.BlockUpdate(EncryptBinary.ToArray(), 0, length);
            }

            digest.DoFinal(digestBuffer, 0);

            var header = new List<byte>();

            // Layout: a 4-byte marker, 2 flag bytes (bit 0 protected, bit 1 data), 2 reserved
            // bytes, then start, length, version and hash option, which makes 24 bytes. After that
            // come the 64-byte digest, an optional 8-byte backup start and size, and a CRC32; one
            // storage gives 92 bytes and two give 100.
            header.AddRange(BitConverter.GetBytes(HeaderValid));
            header.AddRange(BitConverter.GetBytes((ushort)(
                (IsProtected ? 0b0001 : 0)
                | (IsData ? 0b0010 : 0)
                )));
            header.AddRange(BitConverter.GetBytes((ushort)0)); // Reserve Options

            header.AddRange(BitConverter.GetBytes(main.Start)); // File Start Address
            header.AddRange(BitConverter.GetBytes(length)); // File Length
            header.AddRange(BitConverter.GetBytes(Version)); // Version
            header.AddRange(BitConverter.GetBytes(HashOption)); // Hash Option
            header.AddRange(digestBuffer); // Hash Digest

            // Backup fields are written only when exactly two storages were fetched.
            if (FetchedStorages.Count == 2)
            {
                header.AddRange(BitConverter.GetBytes((uint)(backup != null ? backup.Start : 0)));
                header.AddRange(BitConverter.GetBytes(backup != null ? backup.Size : 0));
            }

            // The CRC32 covers everything after the 4-byte marker.
            header.AddRange(BitConverter.GetBytes(CRC.CalculateCRC32(header, 4, header.Count - 4)));

            Header = header.ToArray();

            return true;
        }

        /// <summary>
        /// Turns a DER SEQUENCE of two INTEGERs into fixed-width r followed by s, each left-padded
        /// to fieldByteSize, e.g. 32 + 32 = 64 bytes on a 256-bit curve. Re-encoding the values and
        /// comparing in constant time rejects non-canonical DER, and such input, or a sequence
        /// without exactly two elements, returns null.
        /// </summary>
        private static byte[] ECSignatureDecode(byte[] encoding, int fieldByteSize)
        {
            Asn1Sequence sequence = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(encoding));
            if (sequence.Count != 2)
            {
                return null;
            }

            BigInteger X = DerInteger.GetInstance(sequence[0]).Value;
            BigInteger Y = DerInteger.GetInstance(sequence[1]).Value;

            if (!Org.BouncyCastle.Utilities.Arrays.ConstantTimeAreEqual(new DerSequence(new Asn1Encodable[]
            {
                new DerInteger(X), new DerInteger(Y)
            }).GetEncoded("DER"), encoding))
            {
                return null;
            }

            byte[] a = BigIntegers.AsUnsignedByteArray(fieldByteSize, X);
            byte[] b = BigIntegers.AsUnsignedByteArray(fieldByteSize, Y);
            return a.Concat(b).ToArray();
        }

        public bool UpdateSignedHeader()
        {
            if (OriginFileType == ".usig" || OriginFileType == ".sig")
            {
                return false; // Cannot changed state for a signed header.
            }

            SignedHeader = null;

            // With no key loaded the method returns false. A public-only key or a missing Header
            // throws, so UpdateHeader has to succeed first.
            if (!Key.IsValid) return false;

            if (!Key.IsPrivateKey) throw new Exception("签名需要私钥，当前密钥中不包含私钥。");

            if (!IsHeaderValid) throw new Exception("调试固件头还未生成。");

            Logger.Debug("Raw Header: " + Hex.GetString(Header));

            if (Key.KeyTypeName.StartsWith("RSA"))
            {
                // The header after its 4-byte marker is zero-padded to the engine's input block
                // size and run through the raw RSA private-key operation, then the marker is put
                // back in front. A 2048-bit key gives 4 + 256 = 260 bytes, which fills Package's
                // header slot.
                byte[] message = Header.Skip(4).ToArray();
                RsaEngine rsa = new RsaEngine();
                rsa.Init(false, Key.AsymmetricKey);
                message = message.Concat(new byte[rsa.GetInputBlockSize() - message.Length]).ToArray();
                byte[] enc = rsa.ProcessBlock(message, 0, message.Length);
                // The engine drops leading zero bytes of the result; put them back.
                enc = new byte[message.Length - enc.Length].Concat(enc).ToArray();

                var msg = new List<byte>();
                msg.AddRange(Header.Take(4));
                msg.AddRange(enc);

                SignedHeader = msg.ToArray();
            }
            else
            {
                ISigner signer;
                ICipherParameters signerParameters;

                // Byte width of one coordinate, rounded up: a 256-bit field gives 32 and a 521-bit
                // field gives 66. The cast requires a non-RSA key to be an EC private key.
                int fieldByteSize = ((Key.AsymmetricKey as ECPrivateKeyParameters).Parameters.Curve.FieldSize + 7) / 8;

                if (Key.KeyTypeName.Equals("SM2"))
                {
                    signer = new Org.BouncyCastle.Crypto.Signers.SM2Signer();

                    // SM2 signs with a fresh random source, and the key's ID is bound into the
                    // signature when the key carries one.
                    ParametersWithRandom pWithRand = new ParametersWithRandom(Key.AsymmetricKey, new SecureRandom());

                    signerParameters = Key.SM2ID != null ? new ParametersWithID(pWithRand, Key.SM2ID) : pWithRand;
                }
                else
                {
                    // Key type code 0x4550 selects SHA-512 with ECDSA; any other EC key uses
                    // SHA-256.
                    signer = Key.KeyTypeCode == 0x4550 ? SignerUtilities.GetSigner("SHA512WITHECDSA") : SignerUtilities.GetSigner("SHA256WITHECDSA");
                    signerParameters = Key.AsymmetricKey;
                }

                signer.Init(true, signerParameters);
                // EC keys sign the firmware bytes in Binary rather than the header, so
                // UpdateHeader must have run on the same data.
                signer.BlockUpdate(Binary, 0, Binary.Length);
                byte[] sig = ECSignatureDecode(signer.GenerateSignature(), fieldByteSize);
                Logger.Debug("Signature: {0}", Hex.GetString(sig));

                // The first 24 header bytes (marker through hash option), then r||s, then a CRC32
                // over everything after the marker; a 64-byte signature gives 24 + 64 + 4 = 92
                // bytes.
                byte[] s = new byte[24 + sig.Length + 4];
                Array.Copy(Header, s, 24);
                Array.Copy(sig, 0, s, 24, sig.Length);
                Array.Copy(BitConverter.GetBytes(CRC.CalculateCRC32(s, 4, 20 + sig.Length)), 0, s, 24 + sig.Length, 4);
                SignedHeader = s;
            }

            Logger.Debug("Enc Header: " + Hex.GetString(SignedHeader));

            return true;
        }

        /// <summary>
        /// Signing key used by UpdateSignedHeader; ImportKey loads a file into this instance and
        /// ClearKey swaps in a fresh one.
        /// </summary>
        public KeyFile Key = new KeyFile();

        public string KeyPath => Key.FilePath;
        public string KeyFileName => Key.FileName;

        public void ImportKey(string keyPath)
        {
            Key.ImportKeyFile(keyPath);
        }

        public void ClearKey()
        {
            Key = new KeyFile();
        }

        public void Import(string path)
        {
            // All derived state is cleared, and FilePath stays empty until the import succeeds.
            // That keeps the object in config mode, so the guarded setters below accept the
            // package's values.
            FilePath = string.Empty;
            Binary = null;
            Header = null;
            SignedHeader = null;
            FetchedStorages = new List<Chip.Storage>();
            
            SectionList = null;

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("固件路径" + path + "不存在.");
            }

            var directory = Path.GetDirectoryName(path);
            string filename = Path.GetFileNameWithoutExtension(path);
            string filetype = Path.GetExtension(path).ToLower();

            if (filetype == ".hex")
            {
                // A preset FileReader takes precedence over reading from the path.
                HexFile hexfile = FileReader == null ? new HexFile(path) : new HexFile(FileReader);
                if (hexfile.ConvertHexFile())
                {
                    SectionList = hexfile.SectionList;
                }
                else
                {
                    throw new System.IO.FileFormatException("Hex文件解析错误!");
                }
            }
            else if (filetype == ".bin")
            {
                var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader binaryReader = new BinaryReader(fileStream);

                // A binary file becomes one section covering the whole file, placed at the stored
                // address field.
                SectionList = new List<FirmwareSection>
                {
                    new FirmwareSection(address, (int)fileStream.Length)
                        {
                            Binary = binaryReader.ReadBytes((int)fileStream.Length)
                        }
                };

                binaryReader.Close(); fileStream.Close();

            }
            else if (filetype == ".sig" || filetype == ".usig")
            {
                var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader binaryReader = new BinaryReader(fileStream);

                int length = (int)fileStream.Length;
                byte[] buffer = binaryReader.ReadBytes(length);

                binaryReader.Close(); fileStream.Close();

                //Check CRC32 Valid
                if ((length < 312) || (CRC.CalculateCRC32(buffer, 0, length - 4) != BitConverter.ToUInt32(buffer, length - 4)))
                {
                    throw new System.IO.FileFormatException("固件包CRC32校验失败!");
                }

                // Offsets match Package: a 32-byte type tag, address at 32, version at 36, hash
                // option at 40, erase mode at 44, signed flag at 45, protected flag at 46, a
                // 260-byte header slot from 48, and firmware from 308 up to the CRC.
                bool isSigned = buffer[45] == 0x01;

                // A signed package must be .sig and supplies the whole 260-byte slot. An unsigned
                // one must be .usig and supplies 92 bytes for one storage or 100 with the backup
                // fields, whichever ends in the header's CRC32. Any mismatch throws.
                if (isSigned && filetype.Equals(".sig"))
                {
                    SignedHeader = buffer.Skip(48).Take(260).ToArray();
                }
                else if (!isSigned && filetype.Equals(".usig"))
                {
                    Header = buffer.Skip(48).Take(CRC.CalculateCRC32(buffer, 52, 84) == BitConverter.ToUInt32(buffer, 136) ? 92 : 100).ToArray();
                }
                else
                {
                    throw new System.IO.FileFormatException("固件包类型不匹配!");
                }

                Address = BitConverter.ToUInt32(buffer, 32);
                Version = BitConverter.ToUInt32(buffer, 36);
                HashOption = BitConverter.ToUInt32(buffer, 40);//hash
                EraseMode = (EraseModeEnum)buffer[44];
                IsProtected = (buffer[46] & 1) == 1;

                // Firmware is everything between the header slot and the CRC, e.g. a 1336-byte
                // file holds 1024 bytes. The section keeps a reference to this array, so the copy
                // below still fills it.
                byte[] firmware = new byte[length - 312];
                SectionList = new List<FirmwareSection>()
                {
                    new FirmwareSection(Address, length - 312)
                    {
                        Binary = firmware,
                    }
                };

                Array.Copy(buffer, 308, firmware, 0, length - 312);
            }
            else
            {
                throw new System.IO.FileFormatException("导入的文件类型错误!");
            }

            // Set last, which ends config mode and locks the guarded options for package sources.
            FilePath = path;
        }

        /// <summary>
        /// Leading header marker, left out of the header CRC and out of the RSA input.
        /// </summary>
        private const uint HeaderValid = 0x5555AAAA;

        /// <summary>
        /// Set by UpdateHeader to the main image, or to main plus backup.
        /// </summary>
        private byte[] Binary;
        /// <summary>
        /// When set, this encrypted image replaces Binary both as the hash input in UpdateHeader
        /// and as the packaged payload.
        /// </summary>
        public List<byte> EncryptBinary;

        /// <summary>
        /// Fills the gaps when FetchStorages merges several sections into one storage.
        /// </summary>
        public byte PaddingByte;

        /// <summary>
        /// Writes the type tag zero-padded to 32 bytes, then address, version and hash option. Next
        /// come one byte each for erase mode, signed flag, protected flag and zero, then the header
        /// padded to 260 bytes, the firmware, and a CRC32 over all of it, so the fixed overhead is
        /// 312 bytes.
        /// </summary>
        public string Package(byte[] header)
        {
            var package = new List<byte>();
            var binarys = Binary;

            if (EncryptBinary != null)
            {
                Logger.Info("Encrypted firmware will be packaged!");
                binarys = EncryptBinary.ToArray();
            }

            // Only SignedHeader counts as signed, whatever its length, and the same test picks the
            // .sig or .usig extension.
            byte isSigned = (header == SignedHeader ? (byte)1 : (byte)0);
            byte isProtected = (byte)(IsProtected ? 1 : 0);

            package.AddRange(FileTypeHeader);
            package.AddRange(new byte[32 - FileTypeHeader.Length]);
            package.AddRange(BitConverter.GetBytes(Address));
            package.AddRange(BitConverter.GetBytes(Version));
            package.AddRange(BitConverter.GetBytes(HashOption));

            package.Add((byte)EraseMode);
            package.Add(isSigned);
            package.Add(isProtected);
            package.Add(0);
            package.AddRange(header);

            package.AddRange(new byte[260 - header.Length]);

            package.AddRange(binarys);

            package.AddRange(BitConverter.GetBytes(CRC.CalculateCRC32(package, 0, package.Count)));

            var extension = header == SignedHeader ? ".sig" : ".usig";

            // The package is written next to the source file under the same base name, and
            // FileMode.Create overwrites any existing package.
            string path = Path.Combine(FileDirectory, Path.GetFileNameWithoutExtension(OriginFileName) + extension);

            var fileStream = new FileStream(path, System.IO.FileMode.Create);
            fileStream.Write(package.ToArray(), 0, package.Count);
            fileStream.Close();

            return path;
        }
    }
}
