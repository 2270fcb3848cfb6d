/*
 * Holds the registry of known chip profiles, filled once by the static constructor, and hands out
 * copies by name. MH2457 is defined in full. MH1000 and MH2435 are derived from it and override
 * only the fields that differ.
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
            Dictionary<string, ChipProperty> chipDictionary = ChipDictionary;
            string key = "MH2457";
            ChipProperty nullInstance = new ChipProperty("MH2457");
            nullInstance.FlashOptionCount = 2;
            nullInstance.IsFlashOptionIDNeeded = true;
            nullInstance.IsSupportEraseBlock = true;
            nullInstance.IsSupportVCP = true;
            // Flash is built as external (isInternal false) and its start moved to 0x8000000; SRAM
            // is 0x128000 bytes with its header at offset 0x18000.
            nullInstance.Storages = new Storage[] { new Storage(StorageType.Flash, false) { Start = 0x8000000 }, new Storage(StorageType.SRAM, 0x128000, 0x18000) };
            nullInstance.CheckBitMap = ChipProperty.CheckMapS023;
            nullInstance.Core = CoreEnum.S034;
            nullInstance.ChipSNSize = new int[] { 0x10 };
            nullInstance.IsOTPKeyNeeded = false;
            nullInstance.IsKeyEFirst = false;
            nullInstance.IsFullPatchMode = false;
            nullInstance.IsSupportProtection = true;
            nullInstance.IsSupportFlashPartialEncryption = true;
            nullInstance.IsProtectionAlignNeeded = true;
            chipDictionary[key] = nullInstance;
            // MH1000 shares MH2457's Storage objects through the inherited array copy, while
            // MH2435 gets its own array with internal flash.
            ChipDictionary["MH1000"] = new ChipProperty(ChipDictionary["MH2457"], "MH1000") { IsSupportSecurity = false };
            ChipDictionary["MH2435"] = new ChipProperty(ChipDictionary["MH2457"], "MH2435") { Storages = new Storage[] { new Storage(StorageType.Flash, true) { Start = 0x8000000 }, new Storage(StorageType.SRAM, 0x128000, 0x18000) }, IsSupportProtection = false, IsSupportFlashPartialEncryption = false };
        }

        /// <summary>
        /// Returns a clone, so callers can change stage and serials freely. User-boot connections
        /// look up the name with "-UserBoot" appended and get null unless such an entry is
        /// registered; unknown and null names also return null.
        /// </summary>
        public static ChipProperty GetChip(string chipIndexName, bool isUserBootConnection)
        {
            Logger.Debug("Chip index name: {0}.", new object[] { chipIndexName });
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
