/*
 * Builds and reads packet payloads. PacketBase keeps named PacketItems, each with an ordering
 * index, a fixed byte length and conversion delegates, and GetBytes joins the items' bytes in
 * Index order once every item can be serialized. PacketItem provides static converters for
 * single-byte and byte-array values. RPacketResponseKey takes a 256-byte key reply, runs it
 * through the RSA routine with caller-supplied parameters and checks a CRC32 before exposing Key
 * and IV. RPacketFlashID splits a 3-byte flash ID reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace ISPCore.Packet
{
    public abstract class PacketBase
    {
        /// <summary>
        /// Header byte for this packet, fixed at construction.
        /// </summary>
        public readonly byte PacketHeader;

        /// <summary>
        /// Header byte of the reply this packet expects, fixed at construction.
        /// </summary>
        public readonly byte ExpectHeader;
        
        /// <summary>
        /// Keyed by item name; registering a second item with the same name replaces the first.
        /// </summary>
        private Dictionary<string, PacketItem> PacketItems = new Dictionary<string,PacketItem>();

        public PacketBase(byte pHeader, byte eHeader)
        {
            this.PacketHeader = pHeader;
            this.ExpectHeader = eHeader;
        }

        public void RegisterItem(PacketItem item)
        {
            this.PacketItems[item.Name] = item;
        }

        /// <summary>
        /// Gives null for an unknown name instead of throwing KeyNotFoundException.
        /// </summary>
        public PacketItem GetItem(string name)
        {
            if (this.PacketItems.ContainsKey(name))
            {
                return this.PacketItems[name];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// True for an empty item set; false as soon as any item has no value or its converter
        /// returns null.
        /// </summary>
        public Boolean IsPacketItemsAvailable
        {
            get
            {
                foreach (PacketItem item in this.PacketItems.Values)
                {
                    if (item.IsValueAvailable == false)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Returns null instead of a partial buffer when any item is incomplete. OrderBy is a
        /// stable sort, so items sharing an Index keep their dictionary enumeration order. For
        /// example, a 1-byte item at Index 0 and a 16-byte item at Index 1 give 17 bytes, the
        /// single byte first.
        /// </summary>
        public byte[] GetBytes()
        {
            if (this.IsPacketItemsAvailable == false)
            {
                return null;
            }
            List<byte> buffer = new List<byte>();
            IEnumerable<PacketItem> dicts = this.PacketItems.Values.OrderBy(item => item.Index);
            foreach (PacketItem item in dicts)
            {
                buffer.AddRange(item.GetBytes());
            }

            return buffer.ToArray();
        }

                
    }

    public class PacketItem
    {
        public string Name;

        public Object Value;

        public int Index;
        
        public int Length;

        /// <summary>
        /// Called with the item's Value and Length to produce its bytes.
        /// </summary>
        private readonly Func<Object, int, byte[]> ToBytesFunc;
        private readonly Func<byte[], int, int, Object> ToValueFunc;

        /// <summary>
        /// Checks availability by running the full conversion, so PacketBase.GetBytes converts each
        /// item once here and once more when building the buffer.
        /// </summary>
        public Boolean IsValueAvailable
        {
            get { return Value == null ? false : GetBytes() == null ? false : true; }
        }

        public byte[] GetBytes()
        {
            return ToBytesFunc(this.Value, this.Length);
        }

        public Boolean TryParse(byte[] bytes, int offset, out Object value)
        {
            value = null;
            
            return true;
        }

        public Boolean TryParse(byte[] bytes, out Object value)
        {
            value = null;

            return false;
        }

        public Object GetValue()
        {
            return this.Value;
        }

        public PacketItem(string name, int index, int length, 
            Func<Object, int, byte[]> toBytes, Func<byte[], int, int, Object> toValue)
        {
            this.Name = name;
            this.Index = index;
            this.Length = length;
            this.Value = null;
            this.ToBytesFunc = toBytes;
            this.ToValueFunc = toValue;
        }

        /// <summary>
        /// Returns a zero-filled buffer of the given length with the value in byte 0, for example
        /// value 5 and length 3 giving 05 00 00. The value must be a boxed byte, or unboxing throws
        /// InvalidCastException; a null value gives null.
        /// </summary>
        public static byte[] VByteToBytes(Object o, int length)
        {
            if (o == null)
            {
                return null;
            }
            byte[] buffer = new byte[length];
            buffer[0] = (byte)o;
            return buffer;
        }

        /// <summary>
        /// Gives the single byte at offset, boxed, or null when fewer than length bytes remain from
        /// offset.
        /// </summary>
        public static Object VByteFromBytes(byte[] bytes, int offset, int length)
        {
            if (bytes.Length - offset < length)
            {
                return null;
            }

            return bytes[offset];
        }

        /// <summary>
        /// Copies exactly length bytes: a longer source is cut off, and a shorter one makes
        /// Array.Copy throw ArgumentException. A null value gives null.
        /// </summary>
        public static byte[] VBytesToBytes(Object o, int length)
        {
            if (o == null)
            {
                return null;
            }

            byte[] buffer = new byte[length];
            Array.Copy((byte[])o, buffer, length);
            return buffer;
        }

        /// <summary>
        /// Returns a new array of length bytes starting at offset, or null when the input is too
        /// short.
        /// </summary>
        public static Object VBytesFromBytes(byte[] bytes, int offset, int length)
        {
            if (bytes.Length - offset < length)
            {
                return null;
            }

            

            return bytes.Skip(offset).Take(length).ToArray();
        }

    }

    /// <summary>
    /// RPacketResponseKey
    /// </summary>
    public class RPacketResponseKey : PacketStruct
    {
        /// <summary>
        /// The 256-byte reply as received, or null when the reply had any other length.
        /// </summary>
        public byte[] RawKeyData;
        /// <summary>
        /// Set by GetKey only after the RSA step and CRC check succeed; null otherwise.
        /// </summary>
        public byte[] KeyData;

        /// <summary>
        /// Bytes 220 to 235 of KeyData, or null before a successful GetKey.
        /// </summary>
        public byte[] Key
        {
            get
            {
                byte[] source = KeyData;

                if (source == null)
                {
                    return null;
                }

                return source.Skip(220).Take(16).ToArray();
            }
        }

        /// <summary>
        /// The 16 bytes after Key, from 236 to 251. The CRC routine in GetKey is called with 220
        /// and 32, the same span that Key and IV cover.
        /// </summary>
        public byte[] IV
        {
            get
            {
                byte[] source = KeyData;
                if (source == null)
                {
                    return null;
                }

                return source.Skip(220).Skip(16).Take(16).ToArray();
            }
        }

        public RPacketResponseKey(byte[] resultBytes)
        {
            this.ToStruct(resultBytes);
        }
        
        /// <summary>
        /// Passes the raw block through RSAEnginLite.EncryptBytes with the given parameters. The
        /// result is right-aligned in a 256-byte buffer, so a 255-byte result lands at offsets 1 to
        /// 255 with byte 0 left zero.
        /// </summary>
        public Boolean GetKey(System.Security.Cryptography.RSAParameters rsaParams)
        {
            if (RawKeyData == null || RawKeyData.Length != 256)
            {
                return false;
            }

            byte[] key = Encryption.RSAEnginLite.EncryptBytes(RawKeyData, rsaParams);
            KeyData = new byte[256];
            Array.Copy(key, 0, KeyData, 256 - key.Length, key.Length);

            Util.Log.debug("RawKey:" + Util.Hex.GetString(RawKeyData));

            // The stored CRC is taken from bytes 252 to 255 in host byte order; BitConverter is
            // little-endian on common hosts.
            uint gotCRC32 = BitConverter.ToUInt32(KeyData, 252);
            uint calcCRC32 = Util.CRC.CalculateCRC32(KeyData, 220, 32);
            Util.Log.debug("CRC32Got: " + gotCRC32.ToString("X08")+ " CRCCalc: " + calcCRC32.ToString("X08"));

            // On a mismatch KeyData is cleared, so Key and IV go back to returning null.
            if (gotCRC32 != calcCRC32)
            {
                Util.Log.debug("Got Key CRC32 error!");
                KeyData = null;
                return false;
            }
            
            return true;
        }

        public byte[] ToBytes()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A reply of any other length leaves RawKeyData null, which makes GetKey return false.
        /// </summary>
        public void ToStruct(byte[] commandbyte)
        {
            if (commandbyte.Length == 256)
            {
                RawKeyData = commandbyte;
            }
            else
            {
                RawKeyData = null;
            }
        }
    }

    /// <summary>
    /// FlashID读取解析器。
    /// Flash ID
    ///     1byte  frmanufacturer
    ///     2byte  frmodule
    /// </summary>
    public class RPacketFlashID : PacketStruct
    {
        public byte FlashManu;
        public UInt16 FlashID;

        public RPacketFlashID(byte[] commandbyte)
        {
            this.ToStruct(commandbyte);
        }

        public byte[] ToBytes()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only 3-byte replies are parsed: FlashID comes from bytes 0 and 1 in host byte order and
        /// FlashManu from byte 2. Any other length leaves both at zero.
        /// </summary>
        public void ToStruct(byte[] commandbyte)
        {
            if (commandbyte.Length == 3)
            {
                this.FlashManu  = commandbyte[2];
                this.FlashID = BitConverter.ToUInt16(commandbyte, 0);
            }
        }
    }
}
