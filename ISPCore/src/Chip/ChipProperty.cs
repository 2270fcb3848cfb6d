/*
 * Describes one chip model: storage regions, transfer limits, feature flags, serial-number sizes
 * and self-check bit layout. It also holds the stage, boot version and serial numbers that a
 * connection fills in. Profiles are built by copying a parent and overriding fields, and they are
 * handed out as clones so that per-connection stage and serials stay off the registered profile.
 * Stage converts the raw stage byte into StageEnum, and chips without chip-stage support number it
 * differently.
 */
namespace ISPCore.Chip
{
    using ISPCore.FileResolver;
    using ISPCore.Util;
    using net.talrotix.Util;
    using System;
    using System.Collections.Generic;

    public class ChipProperty : ICloneable
    {
        /// <summary>
        /// Memory regions of the chip. The constructor and Clone both copy this array, but the copy
        /// shares the Storage objects inside it.
        /// </summary>
        public Storage[] Storages;
        /// <summary>
        /// These defaults apply to profiles built without a parent: IsDeviceCheckNeeded,
        /// IsOTPKeyNeeded and IsSupportSecurity start true, and both transfer sizes start at 0x1000
        /// bytes.
        /// </summary>
        public uint FlashOptionCount = 1;
        public bool IsSupportVCP;
        public bool IsFlashOptionIDNeeded;
        public bool IsFlashOptionDataNeeded;
        public bool IsSlowEraseFullChip;
        public bool IsSupportEraseBlock;
        public uint MaxSerialTransferSize = 0x1000;
        public uint MaxMSDTransferSize = 0x1000;
        public bool IsSupportSecureTransfer;
        public bool IsWaferUpdateNeeded;
        public bool IsChipKeyNeeded;
        public bool IsDeviceTimeoutNeeded;
        public bool IsDeviceCheckNeeded = true;
        public bool IsSupportSMKey;
        public bool IsKeyEFirst;
        public bool IsOTPKeyNeeded = true;
        public bool IsAuthKeyNeeded;
        public bool IsProtectionAlignNeeded;
        public bool IsFullPatchMode;
        public bool IsSupportAdditionalPatch;
        public bool IsSupportLockRegion;
        public bool IsSupportProtection;
        public bool IsSupportFirmwareEncryption;
        public bool IsSupportChipStage;
        public bool IsSupportFlashPartialEncryption;
        public bool IsSupportDataRegion;
        public bool IsSupportSecurity = true;
        /// <summary>
        /// An empty array means the chip has no serial of that kind; IsSupportDeviceSN tests
        /// DeviceSNSize this way.
        /// </summary>
        public int[] ChipSNSize = new int[0];
        public int[] DeviceSNSize = new int[0];
        public ISPCore.Chip.CoreEnum Core;
        /// <summary>
        /// Points at one of the static CheckMap tables below, and copies share that table by
        /// reference.
        /// </summary>
        public Dictionary<string, int> CheckBitMap;
        /// <summary>
        /// Each table maps a self-check item name, used as it stands, to its bit position.
        /// Positions differ per core, so BOOT is bit 7 here but bit 15 in CheckMapS031.
        /// </summary>
        public static Dictionary<string, int> CheckMapS021 = new Dictionary<string, int> { 
            { "SM2", 0 },
            { "SM3", 1 },
            { "SM4", 2 },
            { "RSA", 3 },
            { "SHA", 4 },
            { "DES", 5 },
            { "TRNG", 6 },
            { "BOOT", 7 }
        };
        public static Dictionary<string, int> CheckMapS022 = new Dictionary<string, int> { 
            { "SM2", 0 },
            { "SM2签名", 1 },
            { "SM3", 2 },
            { "SM4", 3 },
            { "PROG", 4 },
            { "SHA", 5 },
            { "TRNG", 6 },
            { "BOOT", 7 }
        };
        public static Dictionary<string, int> CheckMapS023 = new Dictionary<string, int> { 
            { "SM2", 0 },
            { "SM3", 1 },
            { "SM4", 2 },
            { "RSA", 3 },
            { "SHA", 4 },
            { "DES", 5 },
            { "TRNG", 6 },
            { "BOOT", 7 },
            { "SM1", 12 },
            { "SM2签名", 13 },
            { "SM7", 14 }
        };
        public static Dictionary<string, int> CheckMapS031 = new Dictionary<string, int> { 
            { "SM2加密", 0 },
            { "SM2签名", 1 },
            { "SM3", 2 },
            { "SM4", 3 },
            { "RSA", 4 },
            { "SHA", 5 },
            { "TRNG", 6 },
            { "BOOT", 15 }
        };
        public static Dictionary<string, int> CheckMapS030 = new Dictionary<string, int> { 
            { "SM2加密", 0 },
            { "SM2签名", 1 },
            { "SM3", 2 },
            { "SM4", 3 },
            { "RSA", 4 },
            { "SHA", 5 },
            { "TRNG", 6 },
            { "AES", 14 },
            { "BOOT", 15 }
        };
        public static Dictionary<string, int> CheckMapS032 = new Dictionary<string, int> { 
            { "SM2加密", 0 },
            { "SM2签名", 1 },
            { "SM3", 2 },
            { "SM4", 3 },
            { "RSA", 4 },
            { "SHA", 5 },
            { "TRNG", 6 },
            { "DES", 7 },
            { "SM1", 8 },
            { "AES", 14 },
            { "BOOT", 15 }
        };
        public static Dictionary<string, int> CheckMapS042 = new Dictionary<string, int> { 
            { "SM2加密", 0 },
            { "SM2签名", 1 },
            { "SM3", 2 },
            { "SM4", 3 },
            { "RSA", 4 },
            { "SHA", 5 },
            { "TRNG", 6 },
            { "DES", 7 },
            { "SM1", 8 },
            { "BOOT", 15 }
        };
        public static Dictionary<string, int> CheckMapMH1905 = new Dictionary<string, int> { 
            { "SM2加密", 0 },
            { "SM2签名", 1 },
            { "SM3", 2 },
            { "SM4", 3 },
            { "RSA", 4 },
            { "SHA", 5 },
            { "TRNG", 6 },
            { "SM1", 7 },
            { "BOOT", 15 }
        };
        public static Dictionary<string, int> CheckMapU060 = new Dictionary<string, int> { 
            { "SM1", 0 },
            { "SM2", 1 },
            { "SM2签名", 2 },
            { "SM3", 3 },
            { "SM4", 4 },
            { "SM7", 5 },
            { "RSA", 8 },
            { "SHA", 9 },
            { "TRNG", 11 },
            { "BOOT", 15 }
        };
        /// <summary>
        /// This table names items other than algorithms and leaves bit 14 unassigned.
        /// </summary>
        public static Dictionary<string, int> CheckMapU061 = new Dictionary<string, int> { 
            { "TRMCR", 0 },
            { "FDKey", 1 },
            { "FAKey", 2 },
            { "POLCR", 3 },
            { "ANA0", 4 },
            { "ANA1", 5 },
            { "ANAC", 6 },
            { "TDVD", 7 },
            { "PHOTO", 8 },
            { "STEN", 9 },
            { "SenR1", 10 },
            { "SenR2", 11 },
            { "SenR3", 12 },
            { "SMLock", 13 },
            { "ROM", 15 }
        };
        public byte[] SM2ID;

        /// <summary>
        /// Builds a profile and can copy every capability field from a parent. A null name falls
        /// back to the parent's name; when both are null, ArgumentNullException is thrown before
        /// anything is copied.
        /// </summary>
        public ChipProperty(ChipProperty inherit, string name)
        {
            string key = name;
            if (name == null)
            {
                key = (inherit == null) ? null : inherit.Name;
            }
            this.Name = key;
            if (this.Name == null)
            {
                throw new ArgumentNullException("Name");
            }
            // Runtime state (StageValue, BootVersion, ChipSN, DeviceSN) is not copied, so a
            // derived profile starts empty there.
            if (inherit != null)
            {
                // The parent's Storages must be non-null. The copy is a new array holding the same
                // Storage instances: editing a Storage through either profile affects both, but
                // replacing the array does not.
                this.Storages = (Storage[])inherit.Storages.Clone();
                this.IsSupportVCP = inherit.IsSupportVCP;
                this.FlashOptionCount = inherit.FlashOptionCount;
                this.IsFlashOptionIDNeeded = inherit.IsFlashOptionIDNeeded;
                this.IsFlashOptionDataNeeded = inherit.IsFlashOptionDataNeeded;
                this.IsSlowEraseFullChip = inherit.IsSlowEraseFullChip;
                this.IsSupportEraseBlock = inherit.IsSupportEraseBlock;
                this.MaxSerialTransferSize = inherit.MaxSerialTransferSize;
                this.MaxMSDTransferSize = inherit.MaxMSDTransferSize;
                this.IsSupportSecureTransfer = inherit.IsSupportSecureTransfer;
                this.IsWaferUpdateNeeded = inherit.IsWaferUpdateNeeded;
                this.IsChipKeyNeeded = inherit.IsChipKeyNeeded;
                this.IsDeviceTimeoutNeeded = inherit.IsDeviceTimeoutNeeded;
                this.IsDeviceCheckNeeded = inherit.IsDeviceCheckNeeded;
                this.IsSupportSMKey = inherit.IsSupportSMKey;
                this.IsKeyEFirst = inherit.IsKeyEFirst;
                this.IsOTPKeyNeeded = inherit.IsOTPKeyNeeded;
                this.IsAuthKeyNeeded = inherit.IsAuthKeyNeeded;
                this.IsProtectionAlignNeeded = inherit.IsProtectionAlignNeeded;
                this.IsFullPatchMode = inherit.IsFullPatchMode;
                this.IsSupportAdditionalPatch = inherit.IsSupportAdditionalPatch;
                this.IsSupportLockRegion = inherit.IsSupportLockRegion;
                this.IsSupportProtection = inherit.IsSupportProtection;
                this.IsSupportFirmwareEncryption = inherit.IsSupportFirmwareEncryption;
                this.IsSupportChipStage = inherit.IsSupportChipStage;
                this.IsSupportFlashPartialEncryption = inherit.IsSupportFlashPartialEncryption;
                this.IsSupportDataRegion = inherit.IsSupportDataRegion;
                this.IsSupportSecurity = inherit.IsSupportSecurity;
                this.Core = inherit.Core;
                // The table and the arrays below are shared by reference with the parent.
                this.CheckBitMap = inherit.CheckBitMap;
                this.ChipSNSize = inherit.ChipSNSize;
                this.DeviceSNSize = inherit.DeviceSNSize;
                this.SM2ID = inherit.SM2ID;
            }
        }

        public ChipProperty(ChipProperty inherit)
            : this(inherit, null)
        {
        }

        public ChipProperty(string name)
            : this(null, name)
        {
        }

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        /// <summary>
        /// MemberwiseClone copies every field and property value, including the runtime stage and
        /// serials. Only the Storages array is recreated, and it still shares its Storage elements;
        /// Storages must not be null here.
        /// </summary>
        public ChipProperty Clone()
        {
            ChipProperty clone = (ChipProperty)this.MemberwiseClone();
            clone.Storages = (Storage[])clone.Storages.Clone();
            return clone;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Each of these Has properties returns false when Storages is null and returns true at the
        /// first matching region.
        /// </summary>
        public bool HasEFlash
        {
            get
            {
                if (this.Storages == null)
                {
                    return false;
                }
                foreach (Storage storage in this.Storages)
                {
                    if (storage.Type == StorageType.EFlash)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool HasFlash
        {
            get
            {
                if (this.Storages == null)
                {
                    return false;
                }
                foreach (Storage storage in this.Storages)
                {
                    if (storage.Type == StorageType.Flash)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Only Flash regions built with isInternal false count; EFlash regions never do.
        /// </summary>
        public bool HasExternalFlash
        {
            get
            {
                if (this.Storages == null)
                {
                    return false;
                }
                foreach (Storage storage in this.Storages)
                {
                    if (!storage.IsInternal && (storage.Type == StorageType.Flash))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool IsSupportDeviceSN
        {
            get
            {
                return ((this.DeviceSNSize != null) && (this.DeviceSNSize.Length > 0));
            }
        }

        /// <summary>
        /// With chip-stage support, the raw value maps straight onto StageEnum. Without it, Chip is
        /// skipped: 0 and 1 map as they are and higher values move up one. StageValue 2 reads as
        /// Device and 3 as Secure, while 4 becomes 5, which has no name.
        /// </summary>
        public StageEnum Stage
        {
            get
            {
                if (this.IsSupportChipStage)
                {
                    return (StageEnum)this.StageValue;
                }
                if (this.StageValue <= 1)
                {
                    return (StageEnum)this.StageValue;
                }
                return (StageEnum)(this.StageValue + 1);
            }
        }

        /// <summary>
        /// The connector sets this raw stage byte from handshake replies and increments it after
        /// wafer and chip updates.
        /// </summary>
        public byte StageValue { get; set; }

        public string BootVersion { get; set; }

        /// <summary>
        /// The connector fills these from handshake replies, or after a chip update from the sent
        /// SN in hex.
        /// </summary>
        public string ChipSN { get; set; }

        public string DeviceSN { get; set; }
    }
}
