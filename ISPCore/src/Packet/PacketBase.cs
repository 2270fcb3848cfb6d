/*
 * Base for request packets built from named fields. Subclasses register PacketItem entries, and
 * GetBytes joins their serialized bytes in ascending Index order. Serialization is all or nothing:
 * if any registered item has no value, or its converter yields null, GetBytes returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ISPCore.Packet
{
    public abstract class PacketBase
    {
        public readonly byte PacketHeader;
        public readonly byte ExpectHeader;
        Dictionary<string, PacketItem> PacketItems = new Dictionary<string, PacketItem>();

        public PacketBase(byte pHeader, byte eHeader) {
            PacketHeader = pHeader;
            ExpectHeader = eHeader;
        }
        public void RegisterItem(PacketItem item) {
            // Registering a name again replaces the earlier item instead of adding a second one.
            PacketItems[item.Name] = item;
        }
        public PacketItem GetItem(string name) {
            if(PacketItems.ContainsKey(name)) {
                return PacketItems[name];
            }
            return null;
        }
        public bool IsPacketItemsAvailable {
            get {
                foreach(PacketItem item in PacketItems.Values) {
                    if(!item.IsValueAvailable) {
                        return false;
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// With no items registered, every item counts as available and this returns an empty
        /// array.
        /// </summary>
        public byte[] GetBytes() {
            if(!IsPacketItemsAvailable) {
                return null;
            }
            var o_PacketItems = PacketItems.OrderBy(item => item.Value.Index);
            var bytes = new List<byte>();
            foreach(PacketItem packetItem in o_PacketItems.Select(item => item.Value)) {
                bytes.AddRange(packetItem.GetBytes());
            }
            return bytes.ToArray();
        }
    }
}
