/*
 * Builds the byte payload of a chip update command from a serial number, a public key, a timeout,
 * a check map and flash/OTP encryption settings, and reads the serial number back out of a reply.
 * The constructor stores the inputs and pads the key. ToBytes then picks one of two layouts by the
 * chip's core: one family starts with the serial number, the other starts with the key and ends
 * with its hash and the flash key. A stage update cuts both layouts down to the serial number,
 * except for first-family cores other than S032.
 */
using ISPCore.Chip;
using ISPCore.Util;
using System;
using System.Linq;

namespace ISPCore.Packet
{
    public class WPacketChipUpdate : PacketStruct
    {
        /// <summary>
        /// Taken from the constructor's serial number; ToStruct uses it as the number of reply
        /// bytes to keep.
        /// </summary>
        public byte[] SN = new byte[0];
        public int SNLength;

        public ushort KeyIndex { get; private set; }
        public ushort KeyTypeCode { get; private set; }
        public byte[] Key { get; private set; }

        public ushort Timeout;

        public bool IsFlashEncrypt = true;
        public bool IsFlashTrueRandom = true;
        public bool IsOtpTrueRandom = true;
        public ushort CheckMap;
        public bool IsFlashFixEnable;

        public bool IsChipStageUpdate = true;

        /// <summary>
        /// Its Core selects the layout in ToBytes, while HasFlash, IsAuthKeyNeeded and
        /// IsOTPKeyNeeded decide which optional blocks are appended.
        /// </summary>
        private readonly ChipProperty Chip;

        private byte[] OTPKeyByte;
        private byte[] FlashEncKeyByte;
        private byte[] FlashEncIV = new byte[16];
        public byte[] AuthKey = new byte[16];
        public byte[] AuthIV = new byte[16];

        public WPacketChipUpdate(ChipProperty chip, bool isChipStageUpdate, byte[] sn, ushort timeout, ushort checkMap, ushort keyIndex, ushort keyTypeCode, byte[] key,
            bool isFlashEncrypt, bool isFlashTrueRandom, bool isOtpTrueRandom, string flashKey, string otpKey, string authKey, string authIV)
        {
            IsChipStageUpdate = isChipStageUpdate;
            Chip = chip;
            SN = sn;
            SNLength = SN.Length;
            Timeout = timeout;
            CheckMap = checkMap;

            KeyIndex = keyIndex;
            KeyTypeCode = keyTypeCode;
            // Shorter keys get zero bytes on the right up to 264, e.g. a 65-byte key gets 199
            // zeros; a key of 264 bytes or more is kept as given and lengthens the payload.
            Key = key.Length < 264 ? key.Concat(new byte[264 - key.Length]).ToArray() : key;

            IsFlashEncrypt = isFlashEncrypt;
            IsFlashTrueRandom = isFlashTrueRandom;
            IsOtpTrueRandom = isOtpTrueRandom;

            FlashEncKeyByte = Hex.GetBytes(flashKey);
            OTPKeyByte = Hex.GetBytes(otpKey);

            AuthKey = Hex.GetBytes(authKey);
            AuthIV = Hex.GetBytes(authIV);
        }

        /// <summary>
        /// SHA-256 over the padded Key, so the zero padding is part of the hash; it is recomputed
        /// on every read and is always 32 bytes.
        /// </summary>
        private byte[] KeyHash
        {
            get
            {
                var sha = new Org.BouncyCastle.Crypto.Digests.Sha256Digest();
                sha.BlockUpdate(Key, 0, Key.Length);

                var dgst = new byte[sha.GetDigestSize()];
                sha.DoFinal(dgst, 0);
                return dgst;
            }
        }

        /// <summary>
        /// The high half is 0x5555 when flash encryption is off and the low half is 0xAAAA when the
        /// flash key is not true random: both flags true give 0, both false give 0x5555AAAA.
        /// </summary>
        private uint EncryptMapS03X => (uint)((IsFlashEncrypt ? 0 : 0x5555) << 16 | (IsFlashTrueRandom ? 0 : 0xAAAA));
        /// <summary>
        /// Bit 0 is flash encryption, bit 1 a fixed flash key, bit 2 a fixed OTP key and bit 3
        /// IsFlashFixEnable being false; the defaults give 0b1001 = 9.
        /// </summary>
        private byte EncryptMapS021 => (byte)((IsFlashEncrypt ? 0b0001 : 0)
            | (!IsFlashTrueRandom ? 0b0001 : 0) << 1
            | (!IsOtpTrueRandom ? 0b0001 : 0) << 2
            | (!IsFlashFixEnable ? 0b0001 : 0) << 3);
        /// <summary>
        /// The same flags in another order (bit 0 fix disabled, bit 1 encryption, bit 2 fixed flash
        /// key), so the defaults give 0b011 = 3.
        /// </summary>
        private byte EncryptMapS022 => (byte)((!IsFlashFixEnable ? 0b0001 : 0)
            | (IsFlashEncrypt ? 0b0001 : 0) << 1
            | (!IsFlashTrueRandom ? 0b0001 : 0) << 2);
        /// <summary>
        /// The S021 map without the fix-enable bit, so the defaults give 1.
        /// </summary>
        private byte EncryptMapS023 => (byte)((IsFlashEncrypt ? 0b0001 : 0)
            | (!IsFlashTrueRandom ? 0b0001 : 0) << 1
            | (!IsOtpTrueRandom ? 0b0001 : 0) << 2);

        /// <summary>
        /// With a true-random key, 16 zero bytes are sent in its place; only a fixed key carries
        /// the bytes parsed from the hex string.
        /// </summary>
        private byte[] OtpKey => !IsOtpTrueRandom ? OTPKeyByte : new byte[16];
        private byte[] FlashEncKey => !IsFlashTrueRandom ? FlashEncKeyByte : new byte[16];

        public byte[] ToBytes()
        {
            var buffer = new System.Collections.Generic.List<byte>();
            switch (Chip.Core)
            {
                case CoreEnum.U060:
                case CoreEnum.U061:
                case CoreEnum.U062:
                case CoreEnum.S030:
                case CoreEnum.S031:
                case CoreEnum.S032:
                case CoreEnum.S040:
                    buffer.AddRange(SN);
                    // For S032 a stage update sends only the serial number; every other core in
                    // this group, and any non-stage update, gets the full block.
                    if (!IsChipStageUpdate || !Chip.Core.Equals(CoreEnum.S032))
                    {
                        buffer.AddRange(BitConverter.GetBytes(Timeout));
                        buffer.AddRange(BitConverter.GetBytes(CheckMap));

                        buffer.AddRange(BitConverter.GetBytes(KeyTypeCode));
                        buffer.AddRange(BitConverter.GetBytes(KeyIndex));
                        buffer.AddRange(Key);

                        // The encryption map, flash key and IV are sent only for a full update of
                        // a chip that has flash.
                        if (!IsChipStageUpdate && Chip.HasFlash)
                        {
                            buffer.AddRange(BitConverter.GetBytes(EncryptMapS03X));
                            buffer.AddRange(FlashEncKey);
                            buffer.AddRange(FlashEncIV);
                        }

                        if (Chip.IsAuthKeyNeeded)
                        {
                            buffer.AddRange(AuthKey);
                            buffer.AddRange(AuthIV);
                        }
                    }
                    break;

                case CoreEnum.S021:
                case CoreEnum.S022:
                case CoreEnum.S023:
                case CoreEnum.S024:
                case CoreEnum.S034:
                case CoreEnum.S035:

                    if (IsChipStageUpdate)
                    {
                        return SN;
                    }
                    buffer.AddRange(Key);
                    // A zero fills the slot where the first layout puts the key index.
                    buffer.AddRange(BitConverter.GetBytes((ushort)0));
                    buffer.AddRange(BitConverter.GetBytes(KeyTypeCode));
                    // Only the low byte of CheckMap is kept, e.g. 0x0103 becomes 0x03.
                    buffer.Add((byte)CheckMap);
                    if (Chip.Core == CoreEnum.S021)
                    {
                        buffer.Add(EncryptMapS021);
                    }
                    // The maps are alternatives: S021 and S022 take their own, and every other
                    // core takes the S023 map and 16 zero bytes.
                    else if (Chip.Core == CoreEnum.S022)
                    {
                        buffer.Add(EncryptMapS022);
                    }else{
                        buffer.Add(EncryptMapS023);
                        buffer.AddRange(new byte[16]);
                    }

                    if(Chip.IsOTPKeyNeeded){
                        buffer.AddRange(OtpKey);
                    }

                    // Ends with the 32-byte hash of the padded key and then the flash key field.
                    buffer.AddRange(KeyHash);
                    buffer.AddRange(FlashEncKey);
                    break;

                default:
                    break;
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Keeps the first SNLength bytes of the reply as the serial number; a shorter reply yields
        /// a shorter SN.
        /// </summary>
        public void ToStruct(byte[] commandbyte)
        {
            SN = commandbyte.Take(SNLength).ToArray();
        }
    }
}
