/*
 * Random helpers: GetBytes fills a new array from a shared cryptographic generator, and GetInt
 * draws from a shared System.Random with an exclusive upper bound.
 */
using System;
namespace ISPCore.Util
{
    public static class RandHelper
    {
        public static System.Random Rand = new System.Random();

        private static readonly System.Security.Cryptography.RandomNumberGenerator SecureRand = System.Security.Cryptography.RandomNumberGenerator.Create();

        public static byte[] GetBytes(int Length)
        {
            byte[] tmp = new byte[Length];
            SecureRand.GetBytes(tmp);
            return tmp;
        }

        public static int GetInt(int minValue, int maxValue)
        {
            return Rand.Next(minValue, maxValue);
        }
    }
}
