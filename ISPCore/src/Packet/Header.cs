/*
 * Gives every packet header an explicit code below 0x100, so each one fits in a single byte and
 * its value does not depend on declaration order.
 */
namespace ISPCore.Packet
{
	public enum Header
	{
		MSDHandshake1 = 0x29,
		MSDHandshake2 = 0x30,
		SerialHandshake1 = 0xF8,
		SerialHandshake2 = 0x7C,
		Patch = 0x10,
		USBTimeOut = 0x11,
		ChipUpdate = 0x12,
		WaferComplete = 0x13,
		ChipUpdateNoSN = 0x14,
		ChipUpdateFix = 0x15,
		BackPatch = 0x17,
		WriteFlashOption = 0x18,
		LockRegion = 0x19,
		SetReadProtection = 0x1A,
		SetWriteProtection = 0x1B,
		ClearWriteProtection = 0x1C,
		LockDebugInterface = 0x1D,
		SetFlashKey = 0x1E,
		ChipReset = 0x1F,
		FWHeader = 0x20,
		FWData = 0x21,
		EraseFlash = 0x22,
		FlashID = 0x23,
		VCPCompleted = 0x24,
		RequestKey = 0x25,
		BootCheck = 0x40,
		ReadBootCheck = 0x41,
		CryptoCheck = 0x42,
		ReadCryptoCheck = 0x43,
		SetSNRange = 0x50,
		SetSeed = 0x51,
		EncryptFirmware = 0x52,
		ImportSmKey = 0x60,
		EnterSMBranch = 0x61,
		Ack = 0x80,
		ChipSN = 0x81,
		DeviceSN = 0x82,
		DiskSN = 0x83,
		ResponseKey = 0x84,
		/// <summary>
		/// Each result code here is its request code with the high bit set: BootCheck 0x40 plus
		/// 0x80 gives 0xC0, and FlashID 0x23 gives FlashIDResult 0xA3.
		/// </summary>
		BootCheckResult = 0xC0,
		ReadBootCheckResult = 0xC1,
		CryptoCheckResult = 0xC2,
		ReadCryptoCheckResult = 0xC3,
		EncryptedFirmware = 0xD2,
		FlashIDResult = 0xA3
	}
}
