/*
 * Converts between hex text and byte arrays. GetBytes strips separators and parses two characters
 * per byte, returning an empty array on any bad input. Every GetString overload ends in the
 * four-argument form, which writes two uppercase hex digits per byte with optional separators.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
namespace ISPCore.Util
{
    public static class Hex
    {
        /// <summary>
        /// 获取一个byte数组，该方法不能正确处理hexstring中的奇数长度数据
        /// </summary>
        /// <param name="hexString">16进制字符串</param>
        /// <returns>错误返回空数组</returns>
        public static byte[] GetBytes(string hexString)
        {
            // Removing spaces, hyphens and colons lets "0A-1B:2C" parse as 0A1B2C, giving {0x0A,
            // 0x1B, 0x2C}.
            hexString = hexString.Replace(" ", "").Replace("-", "").Replace(":", "");
            if (hexString.Length % 2 != 0)   //判断字节累计是否为偶数位
            {
                // Odd-length input gives an empty array rather than a partial result.
                return new byte[0];
            }
            List<byte> tmpByte = new List<byte>();
            for (int i = 0; i < hexString.Length; i = i + 2)
            {
                byte tmp;
                // HexNumber accepts upper and lower case; one bad pair discards everything parsed
                // so far.
                bool isbyte = byte.TryParse(hexString.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, null, out tmp); //按指定数值，解析字符串，并输出结果byte（重载2）
                if (isbyte == false)            //判断解析是否失败
                {
                    return new byte[] { };      //退出该方法，并返回空数组
                }
                tmpByte.Add(tmp);              //增加byte 字节位
            }
            return tmpByte.ToArray();           //返回一个字节位
        }

        /// <summary>
        /// Skip and Take do not throw past the end, so an oversized range just formats fewer bytes.
        /// </summary>
        public static string GetString(byte[] bytes,int offset, int length)
        {
            return GetString(bytes.Skip(offset).Take(length).ToArray());
        }

        public static string GetString(byte[] bytes)
        {
            return GetString(bytes, String.Empty);
        }

        public static string GetString(byte[] bytes, string split)
        {
            return GetString(bytes, split, null);    
        }

        /// <summary>
        /// Null input gives an empty string. Without stamps, the separator follows every byte,
        /// including the last: {1,2} with " " gives "01 02 ". Stamps must be ascending byte
        /// indexes, and the separator goes before each stamped byte: {1,2,3} with "-" and stamp {2}
        /// gives "0102-03".
        /// </summary>
        public static string GetString(byte[] bytes, string split, int[] stamp)
        {
            int iIndex = 0;
            int iSumIndex = 0;
            if (bytes == null)
                return String.Empty;

            StringBuilder builder = new StringBuilder();
            foreach (byte b in bytes)
            {
                if (stamp != null && iSumIndex < stamp.Length)
                {
                    if (iIndex == stamp[iSumIndex])
                    {
                        builder.Append(split);
                        builder.Append(b.ToString("X2"));
                        
                        iSumIndex += 1;
                    }
                    else
                    {
                        builder.Append(b.ToString("X2"));
                    }
                    
                    iIndex += 1;
                    
                }
                else
                {
                    builder.Append(b.ToString("X2"));
                    builder.Append(split);
                }
            }
            return builder.ToString();
        }
    }
}
