/*
 * Unsigned big integer for raw RSA, read from and written to big-endian bytes as RSAParameters
 * holds them. The arithmetic is System.Numerics.BigInteger's.
 */
namespace ISPCore.Encryption
{
    using System.Numerics;

    public class BigIntergerLite
    {
        private readonly BigInteger Value;

        private BigIntergerLite(BigInteger value)
        {
            Value = value;
        }

        /// <summary>
        /// The bytes are a big-endian unsigned magnitude.
        /// </summary>
        public BigIntergerLite(byte[] bytes)
            : this(new BigInteger(bytes, true, true))
        {
        }

        public BigIntergerLite modPow(BigIntergerLite exponent, BigIntergerLite modulus)
        {
            return new BigIntergerLite(BigInteger.ModPow(Value, exponent.Value, modulus.Value));
        }

        /// <summary>
        /// Big-endian, with no sign byte and no leading zero bytes.
        /// </summary>
        public byte[] ToBytes()
        {
            return Value.ToByteArray(true, true);
        }
    }
}
