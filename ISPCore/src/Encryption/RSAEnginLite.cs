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
            BigIntergerLite modulus = new BigIntergerLite(rsap.Modulus);
            BigIntergerLite exp = new BigIntergerLite(rsap.Exponent);
            BigIntergerLite value = new BigIntergerLite(source);
            return value.modPow(exp, modulus).ToBytes();
        }

        public static byte[] EncryptBytes(byte[] source, RSAParameters rsap)
        {
            BigIntergerLite modulus = new BigIntergerLite(rsap.Modulus);
            BigIntergerLite exp = new BigIntergerLite(rsap.D);
            BigIntergerLite value = new BigIntergerLite(source);
            return value.modPow(exp, modulus).ToBytes();
        }
    }
}
