/*
 * One named field of a request packet: it holds a value, its position, its fixed byte length and a
 * pair of converters between value and bytes. The static converters handle a single byte and a
 * fixed-length byte array. GetBytes runs the to-bytes converter on the current Value, and
 * IsValueAvailable uses that same call to tell whether the field can be serialized.
 */
using System;
using System.Linq;
using ISPCore.Util;
using ISPCore.Chip;
using net.talrotix.Util;

namespace ISPCore.Packet
{
    public class PacketItem
    {
        //data
        public string Name;
        public object Value;

        //length
        public int Index;
        public int Length;

        readonly Func<object, int, byte[]> ToBytesFunc;
        readonly Func<byte[], int, int, object> ToValueFunc;
        /// <summary>
        /// False until Value is set and the converter returns bytes for it.
        /// </summary>
        public bool IsValueAvailable {
            get {
                return Value != null && GetBytes() != null;
            }
        }

        public byte[] GetBytes()
        {

            return ToBytesFunc(Value,Length);
        }

        public bool TryParse(byte[] bytes, int offset, out object value) {
            value = ToValueFunc(bytes, offset, Length);
            return value != null;
        }

        public bool TryParse(byte[] bytes, out object value) {
            return TryParse(bytes, 0, out value);
        }

        public object GetValue() {
            return (Value);
        }

        public PacketItem(string name, int index, int length, 
            Func<object, int, byte[]> toBytes, Func<byte[], int, int, object> toValue) {
            Name = name;
            Index = index;
            Length = length;
            Value = null;
            ToBytesFunc = toBytes;
            ToValueFunc = toValue;
        }

        /// <summary>
        /// Accepts only a boxed byte, since any other type makes the unbox throw. Returns a
        /// zero-filled array of the given length with the value in its first byte, so length must
        /// be at least 1.
        /// </summary>
        public static byte[] VByteToBytes(object o, int length) {
            if(o == null) {
                return null;
            }
            var bytes = new byte[length];
            bytes[0] = (byte)o;
            return bytes;
        }

        /// <summary>
        /// Returns null when fewer than length bytes remain after offset; otherwise the byte at
        /// offset.
        /// </summary>
        public static object VByteFromBytes(byte[] bytes, int offset, int length) {
            if(bytes.Length - offset < length) {
                return null;
            }
            return bytes[offset];
        }
        /// <summary>
        /// Copies exactly length bytes: a longer source is truncated, and a shorter one makes
        /// Array.Copy throw.
        /// </summary>
        public static byte[] VBytesToBytes(object o, int length) {
            if(o == null) {
                return null;
            }
            var os = (byte[])o;
            var bytes = new byte[length];
            Array.Copy(os, bytes, length);
            return bytes; 

        }

        /// <summary>
        /// Returns null when fewer than length bytes remain after offset; otherwise a new array
        /// holding that slice.
        /// </summary>
        public static object VBytesFromBytes(byte[] bytes, int offset, int length) {
            if(bytes.Length - offset < length) {
                return null;
            }
            return bytes.Skip(offset).Take(length).ToArray();
        }
    }
}
