/*
 * Applies raw RSA with BigIntergerLite: the input is raised by modPow to the key's public Exponent
 * (DecryptBytes) or private exponent D (EncryptBytes), modulo Modulus. No padding is added or
 * removed.
 */
namespace ISPCore.Encryption
{
    using System.Security.Cryptography;

    public class RSAEnginLite
    {
        public static byte[] DecryptBytes(byte[] source, RSAParameters rsap)
        {
            // Inputs longer than 256 bytes return an empty array instead of a result.
            if (source.Length > 0x100)
            {
                return new byte[0];
            }
            byte[] exponent = rsap.Exponent;
            BigIntergerLite left = new BigIntergerLite(rsap.Modulus);
            BigIntergerLite exp = new BigIntergerLite(exponent);
            BigIntergerLite source2 = new BigIntergerLite(source);
            return source2.modPow(exp, left).ToBytes();
        }

        public static byte[] EncryptBytes(byte[] source, RSAParameters rsap)
        {
            byte[] d = rsap.D;
            BigIntergerLite left = new BigIntergerLite(rsap.Modulus);
            BigIntergerLite exp = new BigIntergerLite(d);
            BigIntergerLite source2 = new BigIntergerLite(source);
            return source2.modPow(exp, left).ToBytes();
        }
    }
}
