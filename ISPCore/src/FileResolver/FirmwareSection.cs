/*
 * Holds one contiguous block of firmware bytes with its start address and size, and joins a later
 * block onto it with padding bytes in between.
 */
using System;
using System.Linq;

using net.talrotix.Util;

namespace ISPCore.FileResolver
{
    public class FirmwareSection
    {
        public uint Start = 0;
        public int Size = 0;
        public byte[] Binary;

        /// <summary>
        /// Inclusive last address, e.g. start 0x1000 with size 0x100 ends at 0x10FF.
        /// </summary>
        public uint End => Start + (uint)Size - 1;

        public FirmwareSection(uint start, int length)
        {
            Start = start;
            Size = length;
        }

        public FirmwareSection() : this(0, 0) { }

        public FirmwareSection Merge(FirmwareSection mergeSection, byte paddingByte)
        {
            var merged = new FirmwareSection()
            {
                Start = Start,
                Size = Size,
                Binary = Binary
            };

            if (this.Equals(mergeSection)) return merged;

            // Gap from this section's end to the other's start: this at 0x1000 with size 0x100 and
            // the other at 0x1200 with size 0x80 give delta 0x100, a merged size of 0x280, and the
            // other's bytes at offset 0x200.
            int delta = (int)(mergeSection.Start - this.Start - Size);

            // A section that starts before this one ends gives a negative gap and is not joined.
            if (delta < 0) return merged;

            merged.Size = Size + delta + mergeSection.Size;
            byte[] padding;

            if (paddingByte != 0x00)
            {
                padding = Enumerable.Repeat(paddingByte, merged.Size).ToArray();
            }
            else
            {
                padding = new byte[merged.Size];
            }

            Array.Copy(Binary, padding, Size);
            Array.Copy(mergeSection.Binary, 0, padding, Size + delta, mergeSection.Size);

            merged.Binary = padding;

            return merged;
        }
    }
}
