/*
 * Raw RSA on BigIntergerLite numbers with no padding: DecryptBytes raises the input to the public
 * Exponent and EncryptBytes to the private D, both modulo rsap.Modulus, returning the result as
 * bytes.
 */
using System.Security.Cryptography;


namespace ISPCore.Encryption
{
    public class RSAEnginLite
    {
        public static byte[] DecryptBytes(byte[] source, RSAParameters rsap)
        {   
            // Inputs over 256 bytes (2048 bits) return an empty array rather than being processed.
            if (source.Length > 256)
            {
                return new byte[0];
            }
            byte[] exp = rsap.Exponent;
            var Mod = new BigIntergerLite(rsap.Modulus);
            var Exp = new BigIntergerLite(exp);
            var DataSrc = new BigIntergerLite(source);
            var ret = DataSrc.modPow(Exp, Mod);
            return ret.ToBytes();            
        }

        public static byte[] EncryptBytes(byte[] source,RSAParameters rsap)
        {
            byte[] exp = rsap.D;
            var Mod = new BigIntergerLite(rsap.Modulus);
            var Exp = new BigIntergerLite(exp);
            var DataSrc = new BigIntergerLite(source);
            var ret = DataSrc.modPow(Exp, Mod);
            return ret.ToBytes();
        }
    }
}
