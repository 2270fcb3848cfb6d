/*
 * Describes one memory region of a chip: its type, address window, sector and header sizes, and
 * the firmware section and download packets planned for it. The constructors chain, so
 * type-specific defaults are set first and a size or header offset then overrides them.
 */
namespace ISPCore.Chip
{
    using ISPCore.FileResolver;
    using ISPCore.Packet;
    using System;

    public class Storage
    {
        public StorageType Type;
        public uint Start;
        public uint SectorSize;
        public uint Size;
        public uint Range;
        public uint HeaderSize;
        public uint HeaderOffset;
        public bool IsInternal;
        public FirmwareSection LoadSection;
        public WPacketDownload[] LoadCommands;

        public Storage(StorageType type, bool isInternal)
            : this(type)
        {
            this.IsInternal = isInternal;
        }

        /// <summary>
        /// Generic defaults are set first and then replaced per type; SDRAM keeps them and leaves
        /// Start and Range at 0.
        /// </summary>
        public Storage(StorageType type)
        {
            this.SectorSize = 0x1000;
            this.Size = 0x1000000;
            this.HeaderSize = 0x1000;
            this.IsInternal = true;
            this.Type = type;
            switch (this.Type)
            {
                case StorageType.SRAM:
                    this.SectorSize = 0;
                    this.HeaderSize = 0x200;
                    this.Start = 0x20000000;
                    this.Range = 0x10000000;
                    break;

                case StorageType.Flash:
                    this.SectorSize = 0x1000;
                    this.HeaderSize = 0x1000;
                    this.Start = 0x1000000;
                    this.Range = 520093696;
                    break;

                case StorageType.EFlash:
                    this.SectorSize = 0x200;
                    this.HeaderSize = 0x200;
                    this.Start = 0x800000;
                    this.Range = 0x800000;
                    break;
            }
        }

        public Storage(StorageType type, uint size)
            : this(type)
        {
            this.Size = size;
        }

        public Storage(StorageType type, uint size, uint headerOffset)
            : this(type, size)
        {
            this.HeaderOffset = headerOffset;
        }

        /// <summary>
        /// Inclusive last address. SRAM at 0x20000000 with Size 0x128000 ends at 0x20127FFF.
        /// </summary>
        public uint End
        {
            get
            {
                return (this.Start + this.Size) - 1;
            }
        }

        /// <summary>
        /// First address after the header. SRAM gives 0x20000000 + offset 0x18000 + header 0x200 =
        /// 0x20018200.
        /// </summary>
        public uint LoadStart
        {
            get
            {
                return ((this.Start + this.HeaderOffset) + this.HeaderSize);
            }
        }
    }
}
