/*
 * A signing key read from a PEM file with BouncyCastle's PEM reader: PKCS#1 RSA, SEC1 EC and PKCS#8
 * private keys, and public keys. AsymmetricKey is the private key when the file holds one, else the
 * public key. KeyTypeName tells FirmwareFile how to sign: "RSA" with the modulus bits, "SM2" for a
 * key on the sm2p256v1 curve, otherwise "ECDSA" with the field bits.
 */
using System.IO;

using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;

namespace ISPCore.FileResolver
{
    public class KeyFile
    {
        public string FilePath { get; private set; }
        public string FileName => string.IsNullOrEmpty(FilePath) ? string.Empty : Path.GetFileName(FilePath);

        public AsymmetricKeyParameter AsymmetricKey { get; private set; }
        public bool IsValid => AsymmetricKey != null;
        public bool IsPrivateKey => IsValid && AsymmetricKey.IsPrivate;

        /// <summary>
        /// Bound into SM2 signatures when set.
        /// </summary>
        public byte[] SM2ID { get; set; }

        public string KeyTypeName
        {
            get
            {
                if (AsymmetricKey is RsaKeyParameters rsa)
                {
                    return "RSA" + rsa.Modulus.BitLength;
                }
                if (AsymmetricKey is ECKeyParameters ec)
                {
                    return GMNamedCurves.GetByName("sm2p256v1").Curve.Equals(ec.Parameters.Curve) ? "SM2" : "ECDSA" + ec.Parameters.Curve.FieldSize;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// 0x4550 marks an ECDSA key wider than 256 bits, which is signed with SHA-512; any other
        /// key gives 0.
        /// </summary>
        public ushort KeyTypeCode => (KeyTypeName.StartsWith("ECDSA") && ((ECKeyParameters)AsymmetricKey).Parameters.Curve.FieldSize > 256) ? (ushort)0x4550 : (ushort)0;

        /// <summary>
        /// Takes the first key in the file; a file that holds none throws FileFormatException and
        /// leaves no key loaded.
        /// </summary>
        public void ImportKeyFile(string path)
        {
            AsymmetricKey = null;
            FilePath = null;
            using (var reader = new StreamReader(path))
            {
                var pem = new PemReader(reader);
                for (object item = pem.ReadObject(); item != null && AsymmetricKey == null; item = pem.ReadObject())
                {
                    AsymmetricKey = item is AsymmetricCipherKeyPair pair ? pair.Private : item as AsymmetricKeyParameter;
                }
            }
            if (AsymmetricKey == null)
            {
                throw new FileFormatException("No key in " + path);
            }
            FilePath = path;
        }
    }
}
