/*
 * Packet header codes in which every value fits in a single byte, with related codes sharing
 * ranges such as 0x40 to 0x43.
 */
namespace ISPCore.Packet
{
    public enum Header
    {
        Patch            = 0x10,
        USBTimeOut       = 0x11,
        ChipUpdate       = 0x12,
        WaferComplete    = 0x13,
        ChipUpdateNoSN   = 0x14,
        ChipUpdateFix    = 0x15,
        BackPatch        = 0x17,
        WriteFlashOption = 0x18,

        FWHeader     = 0x20,
        FWData       = 0x21,
        EraserFlash  = 0x22,
        FlashID      = 0x23,
        VCPCompleted = 0x24,
        RequestKey   = 0x25,

        MSDHandshake1 = 0x29, // 方案2：发送读取CHIP SN  方案3：发送File Header
        MSDHandshake2 = 0x30, // 方案2：发送读取DEVICE SN  方案3：发送File Data

        BootCheck       = 0x40,
        ReadBootCheck   = 0x41,
        CryptoCheck     = 0x42,
        ReadCryptoCheck = 0x43,

        ImportSmKey     = 0x60,
        EnterSMBranch       = 0x61,

        Ack        = 0x80,
        ChipSN     = 0x81,
        DeviceSN   = 0x82,
        DiskSN     = 0x83,
        ResponseKey = 0x84,

        /// <summary>
        /// Each result code is its request code with bit 0x80 set, so BootCheck 0x40 becomes 0xC0
        /// and FlashID 0x23 becomes 0xA3.
        /// </summary>
        BootCheckResult       = 0xC0,
        ReadBootCheckResult   = 0xC1,
        CryptoCheckResult     = 0xC2,
        ReadCryptoCheckResult = 0xC3,
        FlashIDResult         = 0xA3,

        HANDSHAKE1     = 0xF8,      // 方案1： 握手第一阶段
        HANDSHAKE2     = 0x7C,      // 方案1： 握手第二阶段
        /// <summary>
        /// CBootHANDSHAKE has the same value as Ack, so the two compare equal and cannot be told
        /// apart once cast from a byte.
        /// </summary>
        CBootHANDSHAKE = 0x80       // 方案2：  握手第一阶段
    }
}
