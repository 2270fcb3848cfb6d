/*
 * Holds the registry of known chip profiles, filled once by the static constructor, and hands out
 * copies by name. MH2457 is defined in full. MH1000 and MH2435 are derived from it and override
 * only the fields that differ; the models of the older table are built the same way.
 */
namespace ISPCore.Chip
{
    using net.talrotix.Util;
    using System.Collections.Generic;

    public static class Chips
    {
        private static readonly Dictionary<string, ChipProperty> ChipDictionary = new Dictionary<string, ChipProperty>();

        static Chips()
        {
            ChipProperty mh2457 = new ChipProperty("MH2457");
            mh2457.FlashOptionCount = 2;
            mh2457.IsFlashOptionIDNeeded = true;
            mh2457.IsSupportEraseBlock = true;
            mh2457.IsSupportVCP = true;
            // Flash is built as external (isInternal false) and its start moved to 0x8000000; SRAM
            // is 0x128000 bytes with its header at offset 0x18000.
            mh2457.Storages = new Storage[] { new Storage(StorageType.Flash, false) { Start = 0x8000000 }, new Storage(StorageType.SRAM, 0x128000, 0x18000) };
            mh2457.CheckBitMap = ChipProperty.CheckMapS023;
            mh2457.Core = CoreEnum.S034;
            mh2457.ChipSNSize = new int[] { 0x10 };
            mh2457.IsOTPKeyNeeded = false;
            mh2457.IsKeyEFirst = false;
            mh2457.IsFullPatchMode = false;
            mh2457.IsSupportProtection = true;
            mh2457.IsSupportFlashPartialEncryption = true;
            mh2457.IsProtectionAlignNeeded = true;
            ChipDictionary["MH2457"] = mh2457;
            // MH1000 shares MH2457's Storage objects through the inherited array copy, while
            // MH2435 gets its own array with internal flash.
            ChipDictionary["MH1000"] = new ChipProperty(ChipDictionary["MH2457"], "MH1000") { IsSupportSecurity = false };
            ChipDictionary["MH2435"] = new ChipProperty(ChipDictionary["MH2457"], "MH2435") { Storages = new Storage[] { new Storage(StorageType.Flash, true) { Start = 0x8000000 }, new Storage(StorageType.SRAM, 0x128000, 0x18000) }, IsSupportProtection = false, IsSupportFlashPartialEncryption = false };
            // The models of the older chip table. Their flash is external with the Storage
            // defaults (start 0x1000000, 4096-byte sectors) unless set; SRAM is sized so that
            // LoadStart is the lowest firmware address and End + 1 the highest.
            ChipDictionary["MH1902S"] = new ChipProperty("MH1902S")
            {
                IsSupportVCP = true,
                MaxMSDTransferSize = 32768,
                Storages = new Storage[] { new Storage(StorageType.Flash, false), new Storage(StorageType.SRAM, 0x10000, 0x8000) },
                CheckBitMap = ChipProperty.CheckMapS021,
                Core = CoreEnum.S021,
                ChipSNSize = new int[] { 4 },
                IsOTPKeyNeeded = true,
                IsKeyEFirst = false,
                IsFullPatchMode = false
            };
            ChipDictionary["MH1902S-BT"] = new ChipProperty(ChipDictionary["MH1902S"], "MH1902S-BT");
            ChipDictionary["MH1904"] = new ChipProperty(ChipDictionary["MH1902S"], "MH1904");
            ChipDictionary["MH1902S-SMV3"] = new ChipProperty(ChipDictionary["MH1902S"], "MH1902S-SM");
            ChipDictionary["MH1902H"] = new ChipProperty(ChipDictionary["MH1902S"], "MH1902H");
            ChipDictionary["MH1902S-SMV1"] = new ChipProperty(ChipDictionary["MH1902S"], "MH1902S-SM") { CheckBitMap = ChipProperty.CheckMapS022, Core = CoreEnum.S022, IsOTPKeyNeeded = false };
            ChipDictionary["MH1902S-SMV2"] = new ChipProperty(ChipDictionary["MH1902S-SMV1"]) { Storages = new Storage[] { new Storage(StorageType.Flash, false) { HeaderOffset = 0x20000 }, new Storage(StorageType.SRAM, 0x10000, 0x8000) } };
            ChipDictionary["MH1902T"] = new ChipProperty("MH1902T")
            {
                FlashOptionCount = 2,
                IsFlashOptionIDNeeded = true,
                IsSupportVCP = true,
                MaxMSDTransferSize = 32768,
                Storages = new Storage[] { new Storage(StorageType.Flash, false), new Storage(StorageType.SRAM, 0x20000, 0x10000) },
                CheckBitMap = ChipProperty.CheckMapS023,
                Core = CoreEnum.S023,
                ChipSNSize = new int[] { 16 },
                IsOTPKeyNeeded = false,
                IsKeyEFirst = false,
                IsFullPatchMode = false,
                IsSupportSMKey = true,
                SM2ID = new byte[] { 0x56, 0x45, 0x4E, 0x44, 0x4F, 0x52, 0x49, 0x44, 0x43, 0x30, 0x31, 0x31 }
            };
            ChipDictionary["MH2020C"] = new ChipProperty(ChipDictionary["MH1902T"], "MH2020C");
            ChipDictionary["MH1903"] = new ChipProperty("MH1903")
            {
                IsFlashOptionDataNeeded = true,
                MaxMSDTransferSize = 32768,
                Storages = new Storage[] { new Storage(StorageType.Flash, false), new Storage(StorageType.SRAM, 0x100000, 0x40000) },
                CheckBitMap = ChipProperty.CheckMapS031,
                Core = CoreEnum.S031,
                ChipSNSize = new int[] { 16 },
                DeviceSNSize = new int[] { 16 },
                IsWaferUpdateNeeded = true,
                IsChipKeyNeeded = true,
                IsOTPKeyNeeded = false,
                IsKeyEFirst = true,
                IsFullPatchMode = true
            };
            ChipDictionary["MH1903S"] = new ChipProperty(ChipDictionary["MH1903"], "MH1903S")
            {
                FlashOptionCount = 2,
                IsFlashOptionIDNeeded = true,
                Storages = new Storage[] { new Storage(StorageType.Flash, false), new Storage(StorageType.SRAM, 0xA0000, 0x20000) },
                CheckBitMap = ChipProperty.CheckMapS030,
                Core = CoreEnum.S030,
                IsSupportSMKey = true,
                SM2ID = new byte[] { 0x56, 0x45, 0x4E, 0x44, 0x4F, 0x52, 0x49, 0x44, 0x44, 0x30, 0x31, 0x30 }
            };
        }

        /// <summary>
        /// Returns a clone, so callers can change stage and serials freely. User-boot connections
        /// look up the name with "-UserBoot" appended and get null unless such an entry is
        /// registered; unknown and null names also return null.
        /// </summary>
        public static ChipProperty GetChip(string chipIndexName, bool isUserBootConnection)
        {
            Logger.Debug("Chip index name: {0}.", chipIndexName);
            if (isUserBootConnection)
            {
                chipIndexName = chipIndexName + "-UserBoot";
            }
            if ((chipIndexName != null) && ChipDictionary.ContainsKey(chipIndexName))
            {
                return ChipDictionary[chipIndexName].Clone();
            }
            return null;
        }
    }
}
