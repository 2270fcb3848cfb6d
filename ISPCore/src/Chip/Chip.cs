/*
 * Defines chip-description types and a static table of per-model chip settings. Storage describes
 * one memory region by sector size, header offset and address bounds, with a nested Type to tell
 * RAM from flash and internal from external, and IChip ties a chip name to an array of such
 * regions. Chips builds, once, a dictionary from model string to a ChipProperty holding flash and
 * RAM address limits, core variant, serial-number sizes and feature flags. Callers read a model's
 * settings by key instead of building them.
 */
using ISPCore.Connect;
using System;
using System.Collections.Generic;

namespace ISPCore.Chip {
    /// <summary>
    /// Unknown is declared first, so it has the underlying value 0 and is what an uninitialized
    /// StageEnum holds.
    /// </summary>
    public enum StageEnum {
        Unknown,
        Wafer,
        Chip,
        Device,
        Secure,
    }

    /// <summary>
    /// Plain data holder; every property except EndAddresss has a private setter, so those values
    /// can only be assigned from inside Storage.
    /// </summary>
    public class Storage {
        /// <summary>
        /// Nested, so callers name it Storage.Type; InternalRam comes first and is therefore the
        /// default value 0.
        /// </summary>
        public enum Type {
            InternalRam,
            ExternalRam,
            InternalFlash,
            ExternalFlash,
        }

        public uint SectorSize { get; private set; }
        public uint FwHeaderOffset { get; private set; }
        public uint StartAddress { get; private set; }
        /// <summary>
        /// The only property with a public setter, so it is the one value code outside Storage can
        /// change after creation.
        /// </summary>
        public uint EndAddresss { get; set; }
        public uint FwMinAddress { get; private set; }
        public uint FwMaxAddress { get; private set; }
    }
    /// <summary>
    /// A chip as a name plus the memory regions it exposes, each region described by a Storage.
    /// </summary>
    public interface IChip {
        string ChipName { get; }

        /// <summary>
        /// One Storage per region; the array type allows any number of regions, including none.
        /// </summary>
        Storage[] Storages { get; }
    }


    /// <summary>
    /// The static constructor fills the table before any member of Chips is first used, and the
    /// runtime runs that constructor at most once.
    /// </summary>
    public static class Chips {
        /// <summary>
        /// Keys are model strings, compared case-sensitively by the default comparer; reading a
        /// missing key through the indexer throws KeyNotFoundException, so code facing unknown
        /// models should use TryGetValue or ContainsKey.
        /// </summary>
        public static Dictionary<string, ChipProperty> ChipDictionary;

        /// <summary>
        /// Every entry uses 4096-byte flash sectors starting at 0x1000000, and in each
        /// FlashFwMinAddress equals FlashStartAddresss plus one sector (0x1000) plus
        /// FlashFwHeaderOffset: 0x1000000 + 0x1000 + 0 = 0x1001000 for most, and 0x1000000 + 0x1000
        /// + 0x20000 = 0x1021000 for the V2 entry, the only one with a nonzero header offset. RAM
        /// windows follow the core: S021 and S022 entries use 0x20008200 to 0x20010000, S023
        /// entries 0x20010200 to 0x20020000, the S030 entry 0x20020200 to 0x200A0000 and the S031
        /// entry 0x20040200 to 0x20100000.
        /// </summary>
        static Chips() {
            // Eleven entries, each pairing a Core value with the CheckBitMap of the same suffix.
            // S021 and S022 entries use a 4-byte chip serial and no device serial, and only S021
            // entries set IsOTPKeyNeeded true. Only the S030 and S031 entries leave IsSupportVCP
            // unset, set IsBondingFlash false, use 16-byte device serials, need flash option data
            // and set IsWaferUpdateNeeded, IsChipKeyNeeded, IsKeyEFirst, IsDeviceUpdateEncryptInfo
            // and IsFullPatchMode true. S023 entries and the S030 entry use two flash options with
            // IDs and SM keys with a 12-byte SM2ID. The V1, V2 and V3 keys share one ChipProperty
            // name.
            ChipDictionary = new Dictionary<string, ChipProperty>() {
                 
                {"MH1902S",new ChipProperty("MH1902S"){
                    IsSupportVCP = true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1001000,
                    RamFwMinAddress = 0x20008200,
                    RamFwMaxAddress = 0x20010000,
                    IsBondingFlash = true,
                    CheckBitMap = ChipProperty.CheckMapS021,
                    Core = ChipProperty.CoreEnum.S021,
                    ChipSNSize=new int[]{4},
                    DeviceSNSize=new int[0],
                    IsOTPKeyNeeded=true,
                    IsKeyEFirst=false,
                    IsDeviceUpdateEncryptInfo = false,
                    IsFullPatchMode=false,
                }},                
                {"MH1902S-BT",new ChipProperty("MH1902S-BT"){
                    IsSupportVCP = true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1001000,
                    RamFwMinAddress = 0x20008200,
                    RamFwMaxAddress = 0x20010000,
                    IsBondingFlash = true,
                    CheckBitMap = ChipProperty.CheckMapS021,
                    Core = ChipProperty.CoreEnum.S021,
                    ChipSNSize=new int[]{4},
                    DeviceSNSize=new int[0],
                    IsOTPKeyNeeded=true,
                    IsKeyEFirst=false,
                    IsDeviceUpdateEncryptInfo = false,
                    IsFullPatchMode=false,
                }},
                {"MH1904",new ChipProperty("MH1904"){
                    IsSupportVCP = true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1001000,
                    RamFwMinAddress = 0x20008200,
                    RamFwMaxAddress = 0x20010000,
                    IsBondingFlash = true,
                    CheckBitMap = ChipProperty.CheckMapS021,
                    Core = ChipProperty.CoreEnum.S021,
                    ChipSNSize=new int[]{4},
                    DeviceSNSize=new int[0],
                    IsOTPKeyNeeded=true,
                    IsKeyEFirst=false,
                    IsDeviceUpdateEncryptInfo = false,
                    IsFullPatchMode=false,
                
                }},
                {"MH1902S-SMV3",new ChipProperty("MH1902S-SM"){
                    IsSupportVCP = true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1001000,
                    RamFwMinAddress = 0x20008200,
                    RamFwMaxAddress = 0x20010000,
                    IsBondingFlash = true,
                    CheckBitMap = ChipProperty.CheckMapS021,
                    Core = ChipProperty.CoreEnum.S021,
                    ChipSNSize=new int[]{4},
                    DeviceSNSize=new int[0],
                    IsOTPKeyNeeded=true,
                    IsKeyEFirst=false,
                    IsDeviceUpdateEncryptInfo = false,
                    IsFullPatchMode=false,
                }},
                {"MH1902H",new ChipProperty("MH1902H"){
                    IsSupportVCP = true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1001000,
                    RamFwMinAddress = 0x20008200,
                    RamFwMaxAddress = 0x20010000,
                    IsBondingFlash = true,
                    CheckBitMap = ChipProperty.CheckMapS021,
                    Core = ChipProperty.CoreEnum.S021,
                    ChipSNSize=new int[]{4},
                    DeviceSNSize=new int[0],
                    IsOTPKeyNeeded=true,
                    IsKeyEFirst=false,
                    IsDeviceUpdateEncryptInfo = false,
                    IsFullPatchMode=false,
                }},
                {"MH1902S-SMV1",new ChipProperty("MH1902S-SM"){
                    IsSupportVCP = true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1001000,
                    RamFwMinAddress = 0x20008200,
                    RamFwMaxAddress = 0x20010000,
                    IsBondingFlash = true,
                    CheckBitMap = ChipProperty.CheckMapS022,
                    Core = ChipProperty.CoreEnum.S022,
                    ChipSNSize=new int[]{4},
                    DeviceSNSize=new int[0],
                    IsOTPKeyNeeded=false,
                    IsKeyEFirst=false,
                    IsDeviceUpdateEncryptInfo = false,
                    IsFullPatchMode=false,
                }},
                {"MH1902S-SMV2",new ChipProperty("MH1902S-SM"){
                    IsSupportVCP = true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0x20000,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1021000,
                    RamFwMinAddress = 0x20008200,
                    RamFwMaxAddress = 0x20010000,
                    IsBondingFlash = true,
                    CheckBitMap = ChipProperty.CheckMapS022,
                    Core = ChipProperty.CoreEnum.S022,
                    ChipSNSize=new int[]{4},
                    DeviceSNSize=new int[0],
                    IsOTPKeyNeeded=false,
                    IsKeyEFirst=false,
                    IsDeviceUpdateEncryptInfo = false,
                    IsFullPatchMode=false,
                }},
                {"MH1902T",new ChipProperty("MH1902T"){
                    FlashOptionCount = 2,
                    IsFlashOptionIDNeeded=true,
                    IsSupportVCP = true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1001000,
                    RamFwMinAddress = 0x20010200,
                    RamFwMaxAddress = 0x20020000,
                    IsBondingFlash = true,
                    CheckBitMap = ChipProperty.CheckMapS023,
                    Core = ChipProperty.CoreEnum.S023,
                    ChipSNSize=new int[]{16},
                    DeviceSNSize=new int[0],
                    IsOTPKeyNeeded=false,
                    IsKeyEFirst=false,
                    IsDeviceUpdateEncryptInfo = false,
                    IsFullPatchMode=false,
                    IsSupportSMKey=true,
                    SM2ID= new byte[]{0x56,0x45,0x4E,0x44,0x4F,0x52,0x49,0x44,0x43,0x30,0x31,0x31}
                }},
                {"MH2020C",new ChipProperty("MH2020C"){
                    FlashOptionCount = 2,
                    IsFlashOptionIDNeeded=true,
                    IsSupportVCP = true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1001000,
                    RamFwMinAddress = 0x20010200,
                    RamFwMaxAddress = 0x20020000,
                    IsBondingFlash = true,
                    CheckBitMap = ChipProperty.CheckMapS023,
                    Core = ChipProperty.CoreEnum.S023,
                    ChipSNSize=new int[]{16},
                    DeviceSNSize=new int[0],
                    IsOTPKeyNeeded=false,
                    IsKeyEFirst=false,
                    IsDeviceUpdateEncryptInfo = false,
                    IsFullPatchMode=false,
                    IsSupportSMKey=true,
                    SM2ID= new byte[]{0x56,0x45,0x4E,0x44,0x4F,0x52,0x49,0x44,0x43,0x30,0x31,0x31}

                }},
                {"MH1903",new ChipProperty("MH1903"){
                    IsFlashOptionDataNeeded=true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1001000,
                    RamFwMinAddress = 0x20040200,
                    RamFwMaxAddress = 0x20100000,
                    IsBondingFlash = false,
                    CheckBitMap = ChipProperty.CheckMapS031,
                    Core = ChipProperty.CoreEnum.S031,
                    ChipSNSize=new int[]{16},
                    DeviceSNSize=new int[]{16},
                    IsWaferUpdateNeeded=true,
                    IsChipKeyNeeded=true,
                    IsOTPKeyNeeded=false,
                    IsKeyEFirst=true,
                    IsDeviceUpdateEncryptInfo = true,
                    IsFullPatchMode=true,
                }},
                {"MH1903S",new ChipProperty("MH1903S"){
                    FlashOptionCount = 2,
                    IsFlashOptionIDNeeded=true,
                    IsFlashOptionDataNeeded=true,
                    FlashSectorSize = 4096,
                    FlashFwHeaderOffset = 0,
                    FlashStartAddresss = 0x1000000,
                    FlashFwMinAddress = 0x1001000,
                    RamFwMinAddress = 0x20020200,
                    RamFwMaxAddress = 0x200A0000,
                    IsBondingFlash = false,
                    CheckBitMap = ChipProperty.CheckMapS030,
                    Core = ChipProperty.CoreEnum.S030,
                    ChipSNSize=new int[]{16},
                    DeviceSNSize=new int[]{16},
                    IsWaferUpdateNeeded=true,
                    IsChipKeyNeeded=true,
                    IsOTPKeyNeeded=false,
                    IsKeyEFirst=true,
                    IsDeviceUpdateEncryptInfo = true,
                    IsSupportSMKey =true,
                    SM2ID= new byte[]{0x56,0x45,0x4E,0x44,0x4F,0x52,0x49,0x44,0x44,0x30,0x31,0x30},
                    IsFullPatchMode=true,
                }},


            };
        }
    }

}
