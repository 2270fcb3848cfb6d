/*
 * Reads an Intel HEX file into firmware sections. Data records (00) are placed by the extended
 * segment (02) or extended linear (04) address in force; the end record (01) stops reading; start
 * records (03, 05) carry nothing the sections need. Every line's checksum is checked. Data at
 * consecutive addresses forms one section, a gap starts another, and SectionList comes in
 * ascending address order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ISPCore.Util;

namespace ISPCore.FileResolver
{
    public class HexFile
    {
        private readonly string FilePath;
        private readonly StreamReader Reader;

        public List<FirmwareSection> SectionList { get; private set; } = new List<FirmwareSection>();

        public HexFile(string path)
        {
            FilePath = path;
        }

        public HexFile(StreamReader reader)
        {
            Reader = reader;
        }

        /// <summary>
        /// Returns false on a malformed line or a bad checksum, leaving SectionList empty.
        /// </summary>
        public bool ConvertHexFile()
        {
            SectionList = new List<FirmwareSection>();
            string text = Reader != null ? Reader.ReadToEnd() : File.ReadAllText(FilePath);

            var records = new List<KeyValuePair<uint, byte[]>>();
            uint baseAddress = 0;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                // Byte count, two address bytes, record type, data, checksum.
                byte[] record = line[0] == ':' ? Hex.GetBytes(line.Substring(1)) : new byte[0];
                if (record.Length < 5 || record.Length != record[0] + 5 || record.Sum(b => b) % 256 != 0)
                {
                    return false;
                }
                byte[] data = record.Skip(4).Take(record[0]).ToArray();
                uint offset = (uint)(record[1] << 8 | record[2]);
                switch (record[3])
                {
                    case 0x00:
                        records.Add(new KeyValuePair<uint, byte[]>(baseAddress + offset, data));
                        break;
                    case 0x01:
                        return BuildSections(records);
                    case 0x02:
                    case 0x04:
                        if (data.Length != 2)
                        {
                            return false;
                        }
                        uint value = (uint)(data[0] << 8 | data[1]);
                        baseAddress = record[3] == 0x02 ? value << 4 : value << 16;
                        break;
                    case 0x03:
                    case 0x05:
                        break;
                    default:
                        return false;
                }
            }
            return BuildSections(records);
        }

        private bool BuildSections(List<KeyValuePair<uint, byte[]>> records)
        {
            var sections = new List<KeyValuePair<uint, List<byte>>>();
            foreach (var record in records.OrderBy(r => r.Key))
            {
                if (sections.Count == 0 || record.Key != sections[sections.Count - 1].Key + sections[sections.Count - 1].Value.Count)
                {
                    sections.Add(new KeyValuePair<uint, List<byte>>(record.Key, new List<byte>()));
                }
                sections[sections.Count - 1].Value.AddRange(record.Value);
            }
            SectionList = sections.Select(s => new FirmwareSection(s.Key, s.Value.Count) { Binary = s.Value.ToArray() }).ToList();
            return true;
        }
    }
}
