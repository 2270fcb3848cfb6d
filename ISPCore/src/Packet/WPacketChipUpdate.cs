/*
 * Serializes the body of a chip-update command as a byte array whose layout depends on the chip's
 * core type. The first constructor sets up a stage update carrying only an RSA exponent and
 * modulus. The second sets up a full update with either SM2 coordinates or the RSA pair, plus
 * flash and OTP key settings. ToBytes reads the private properties to join the serial number,
 * timeout, check map, key field, public key, flag maps, key hash and keys in the chosen core's
 * order. ToStruct reads a serial number of the stored length back out of a reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using ISPCore.Util;
using ISPCore.Chip;
using static ISPCore.Chip.ChipProperty;
using Cryptography.Encryption;

namespace ISPCore.Packet
{
    public class WPacketChipUpdate : PacketStruct
    {
        ChipProperty Chip;
        /// <summary>
        /// Starts empty; each constructor replaces it and records its length in SNLength, which
        /// ToStruct uses.
        /// </summary>
        public byte[] SN = new byte[0];
        public int SNLength;
        public ushort Timeout;
        public ushort CheckMap;
        public uint KeyIdx;
        public bool IsFlashEncrypt = true;
        public bool IsFlashTrueRandom = true;
        public bool IsOtpTrueRandom = true;
        public bool IsChipStageUpdate = true;
        public bool IsFlashFixEnable = false;
        public byte[] E;
        public byte[] N;
        public byte[] X;
        public byte[] Y;
        public bool IsSm2Key = false;

        private byte[] OTPKeyByte = null;
        /// <summary>
        /// Never assigned, so it stays 0 and serializes as four zero bytes in the S021/S022 and
        /// non-SM2 S023 layouts.
        /// </summary>
        private readonly uint Res;
        /// <summary>
        /// Stays all zero here; it is appended as 16 bytes only in the S031/U060/S030
        /// external-flash layout.
        /// </summary>
        private byte[] FlashEncIV = new byte[16];
        private byte[] FlashEncKeyByte = null;

        public WPacketChipUpdate(ChipProperty chip, byte[] sn, ushort timeout, ushort checkMap, uint keyidx, byte[] e, byte[] n)
        {
            IsChipStageUpdate = true;
            Chip = chip;
            SN = sn;
            SNLength = SN.Length;
            Timeout = timeout;
            CheckMap = checkMap;
            KeyIdx = keyidx;

            if (e != null)
            {
                // Right-aligns the exponent in 8 bytes with leading zeros. For example, a 3-byte e
                // lands at indices 5 to 7. An e longer than 8 bytes gives a negative offset and
                // makes Array.Copy throw.
                E = new byte[8];
                Array.Copy(e, 0, E, 8 - e.Length, e.Length);
            }
            if (n != null)
            {
                // Exactly 256 bytes are copied, so n must hold at least 256 bytes, and any extra
                // bytes are ignored.
                N = new byte[256];
                Array.Copy(n, N, 256);
            }
        }

        public WPacketChipUpdate(ChipProperty chip, byte[] sn, ushort timeout, ushort checkMap,
            uint keyidx, byte[] k1, byte[] k2,
            bool isFlashEncrypt, bool isFlashTrueRandom, bool isOtpTrueRandom, string flashKey, string otpKey, bool isSm2Key)
        {
            // Here k1 and k2 mean X and Y for SM2 keys, or E and N otherwise, padded the same way
            // as in the first constructor.
            IsChipStageUpdate = false;
            IsSm2Key = isSm2Key;
            Chip = chip;
            SN = sn;
            SNLength = SN.Length;
            Timeout = timeout;
            CheckMap = checkMap;
            KeyIdx = keyidx;

            if (k1 != null)
            {
                if (IsSm2Key)
                {
                    X = new byte[32];
                    Array.Copy(k1, X, 32);
                }
                else
                {
                    E = new byte[8];
                    Array.Copy(k1, 0, E, 8 - k1.Length, k1.Length);
                }
            }
            if (k2 != null)
            {
                if (IsSm2Key)
                {
                    Y = new byte[32];
                    Array.Copy(k2, Y, 32);
                }
                else
                {
                    N = new byte[256];
                    Array.Copy(k2, N, 256);
                }
            }
            IsFlashTrueRandom = isFlashTrueRandom;
            IsFlashEncrypt = isFlashEncrypt;
            IsOtpTrueRandom = isOtpTrueRandom;
            // The converted hex strings are used only when the matching true-random flag is false;
            // otherwise FlashEncKey and OtpKey send zeros instead.
            FlashEncKeyByte = ISPCore.Util.Hex.GetBytes(flashKey);
            OTPKeyByte = ISPCore.Util.Hex.GetBytes(otpKey);
        }
        bool IsKeyEFirst
        {
            get
            {
                return Chip.IsKeyEFirst;
            }
        }
        bool IsDeviceUpdateEncryptInfo
        {
            get
            {
                return Chip.IsDeviceUpdateEncryptInfo;
            }
        }
        /// <summary>
        /// SM2 keys are hashed with SM3 over X then Y only, excluding PubKey's 200 zero bytes.
        /// Other keys take SHA-256 of PubKey in the chip's E/N order. If the CryptoServiceProvider
        /// cannot be used, the managed SHA-256 is tried instead.
        /// </summary>
        byte[] PubKeyHash
        {
            get
            {

                if (IsSm2Key)
                {
                    byte[] hashInput = new byte[32];
                    SM3Digest digest = new SM3Digest();
                    digest.BlockUpdate(X, 0, X.Length);
                    digest.BlockUpdate(Y, 0, Y.Length);
                    digest.DoFinal(hashInput, 0);
                    return hashInput;
                }

                try
                {
                    SHA256CryptoServiceProvider SHA256 = new SHA256CryptoServiceProvider();
                    return SHA256.ComputeHash(PubKey);
                }
                catch (Exception err)
                {
                    Log.debug(err.Message);
                    SHA256Managed SHA256 = new SHA256Managed();
                    return SHA256.ComputeHash(PubKey);
                }
            }
        }
        /// <summary>
        /// The upper half becomes 0x5555 when flash encryption is off, and the lower half becomes
        /// 0xAAAA when the flash key is fixed. For example, encryption on with a fixed key gives
        /// 0x0000AAAA.
        /// </summary>
        uint EncryptMapS03X
        {
            get
            {
                UInt32 info1 = (UInt32)((IsFlashEncrypt ? 0 : 0x5555) << 16);
                UInt32 info2 = (UInt32)((IsFlashTrueRandom ? 0 : 0xAAAA) << 0);
                return info1 | info2;
            }
        }
        /// <summary>
        /// Bit order depends on whether the chip needs an OTP key. For example, with an OTP key
        /// needed, encryption on, a random flash key, a fixed OTP key and fix disabled, the result
        /// is 0x01|0x04|0x08 = 0x0D.
        /// </summary>
        byte EncryptMapS021
        {
            get
            {
                if (Chip.IsOTPKeyNeeded)
                {
                    byte info1 = (byte)((IsFlashEncrypt ? 0x01 : 0x00) << 0);
                    byte info2 = (byte)((IsFlashTrueRandom ? 0x00 : 0x01) << 1);
                    byte info3 = (byte)((IsOtpTrueRandom ? 0x00 : 0x01) << 2);
                    byte info4 = (byte)((IsFlashFixEnable ? 0x00 : 0x01) << 3);
                    return (byte)(info1 | info2 | info3 | info4);
                }
                else
                {
                    byte info1 = (byte)((IsFlashFixEnable ? 0x00 : 0x01) << 0);
                    byte info2 = (byte)((IsFlashEncrypt ? 0x01 : 0x00) << 1);
                    byte info3 = (byte)((IsFlashTrueRandom ? 0x00 : 0x01) << 2);
                    return (byte)(info1 | info2 | info3);
                }
            }
        }

        /// <summary>
        /// Same first three bits as the OTP branch of EncryptMapS021; ToBytes places this byte in
        /// the high byte of a ushort.
        /// </summary>
        byte EncryptMapS023
        {
            get
            {
                byte info1 = (byte)((IsFlashEncrypt ? 0x01 : 0x00) << 0);
                byte info2 = (byte)((IsFlashTrueRandom ? 0x00 : 0x01) << 1);
                byte info3 = (byte)((IsOtpTrueRandom ? 0x00 : 0x01) << 2);
                return (byte)(info1 | info2 | info3);
            }
        }
        /// <summary>
        /// Both forms come to 264 bytes: 32+32+200 for SM2, or 8+256 for RSA, ordered per the
        /// chip's IsKeyEFirst.
        /// </summary>
        byte[] PubKey
        {
            get
            {
                List<byte> pubKey = new List<byte>();

                if (IsSm2Key)
                {
                    pubKey.AddRange(X);
                    pubKey.AddRange(Y);
                    pubKey.AddRange(new byte[200]);
                }
                else if (IsKeyEFirst)
                {
                    pubKey.AddRange(E);
                    pubKey.AddRange(N);
                }
                else
                {
                    pubKey.AddRange(N);
                    pubKey.AddRange(E);
                }
                return pubKey.ToArray();
            }
        }
        /// <summary>
        /// Sixteen zero bytes stand in when the OTP key is true-random; otherwise the converted
        /// otpKey is returned at whatever length it has.
        /// </summary>
        byte[] OtpKey
        {
            get
            {
                if (!IsOtpTrueRandom)
                    return OTPKeyByte;
                else
                    return new byte[16];
            }
        }
        byte[] FlashEncKey
        {
            get
            {
                if (!IsFlashTrueRandom)
                {
                    return FlashEncKeyByte;
                }
                else
                {
                    return new byte[16];
                }
            }
        }
        public byte[] ToBytes()
        {
            List<byte> commandbytes = new List<byte>();

            // The field sequence is SN, a 2-byte timeout, a 2-byte check map, a 4-byte key field,
            // then the 264-byte key. BitConverter writes in host byte order.
            if ((Chip.Core == CoreEnum.S031) || (Chip.Core == CoreEnum.U060) || (Chip.Core == CoreEnum.S030))
            {
                if (IsChipStageUpdate)
                {
                    commandbytes.AddRange(SN);
                    commandbytes.AddRange(BitConverter.GetBytes(Timeout));
                    commandbytes.AddRange(BitConverter.GetBytes(CheckMap));
                    commandbytes.AddRange(BitConverter.GetBytes(KeyIdx));
                    commandbytes.AddRange(PubKey);
                }
                else
                {
                    commandbytes.AddRange(SN);
                    commandbytes.AddRange(BitConverter.GetBytes(Timeout));
                    commandbytes.AddRange(BitConverter.GetBytes(CheckMap));

                    if(Chip.IsSupportSMKey)
                    {
                        // The low 16 bits hold 0xA501 for SM2, and the high 16 bits hold KeyIdx
                        // truncated to a ushort. For example, SM2 with index 3 gives 0x0003A501.
                        UInt32 keyInfo = (UInt32)((IsSm2Key ? 0xA501 : 0x0000) << 0);
                        UInt32 keyInfo2 = (UInt32)(((ushort)KeyIdx) << 16);
                        commandbytes.AddRange(BitConverter.GetBytes(keyInfo | keyInfo2));
                    }
                    else
                        commandbytes.AddRange(BitConverter.GetBytes(KeyIdx));
                    commandbytes.AddRange(PubKey);

                    // Chips without internal flash also get the 4-byte encrypt map, the flash key
                    // and the 16-byte IV.
                    if (!Chip.IsInternalFlash)
                    {
                        commandbytes.AddRange(BitConverter.GetBytes(EncryptMapS03X));
                        commandbytes.AddRange(FlashEncKey);
                        commandbytes.AddRange(FlashEncIV);
                    }
                }
            }
            else if ((Chip.Core == CoreEnum.S021) || (Chip.Core == CoreEnum.S022))
            {
                    // Stage updates on these cores send only the serial number.
                    if (IsChipStageUpdate)
                    {
                        commandbytes.AddRange(SN);
                    }
                    else
                    {
                        commandbytes.AddRange(PubKey);   
                        commandbytes.AddRange(BitConverter.GetBytes(Res));
                        // Only the low byte of CheckMap is kept here.
                        commandbytes.Add((byte)CheckMap);
                        commandbytes.Add(EncryptMapS021);
                        // The OTP key goes in only when the chip needs one, so the hash that
                        // follows shifts position accordingly.
                        if (Chip.IsOTPKeyNeeded)
                            commandbytes.AddRange(OtpKey);
                        commandbytes.AddRange(PubKeyHash);
                        commandbytes.AddRange(FlashEncKey);
                    }
                }
                else if (Chip.Core == CoreEnum.S023)
                {
                    if (IsChipStageUpdate)
                    {
                        commandbytes.AddRange(SN);
                    }
                    else
                    {
                        commandbytes.AddRange(PubKey);
                        if (IsSm2Key)
                            commandbytes.AddRange(BitConverter.GetBytes((UInt32)0xA501 << 16));
                        else
                            commandbytes.AddRange(BitConverter.GetBytes(Res));
                        // The shift binds tighter than |, so the map lands in the high byte. For
                        // example, CheckMap 0x03 with map 0x05 gives 0x0503.
                        commandbytes.AddRange(BitConverter.GetBytes((ushort)(CheckMap | EncryptMapS023 << 8)));
                        // Sixteen zero bytes fill the slot where S021 places the OTP key.
                        commandbytes.AddRange(new byte[16]);
                        commandbytes.AddRange(PubKeyHash);
                        commandbytes.AddRange(FlashEncKey);
                    }
                }
            // Cores not matched above yield an empty array.
            return commandbytes.ToArray();
        }
        public void ToStruct(byte[] commandbyte)
        {
            // Takes the first SNLength bytes; a shorter reply gives a shorter SN without throwing.
            SN = commandbyte.Take(SNLength).ToArray();
        }
        /// <summary>
        /// Fills a new array of the requested length from the system cryptographic random
        /// generator, disposing the generator afterwards.
        /// </summary>
        byte[] RandomBytes(int Length)
        {
            byte[] barray = new byte[Length];
            using (RNGCryptoServiceProvider interStruct = new RNGCryptoServiceProvider())
            {
                interStruct.GetBytes(barray);
            }
            return barray;
        }
    }
}
