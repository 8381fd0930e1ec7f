// Stand-in for the product's servers: packs a plain catalog, policy or bloom filter the way the agent unpacks it.
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Belrabex.Utilities;
using Belrabex.Utilities.Licensing;

namespace Backend
{
    /// <summary>
    /// A packed file is ASCII text: Base64 of the payload followed by its signature (RSA PKCS#1
    /// v1.5 over SHA-256, with the key in signing-key.xml beside the program). For a catalog or
    /// the policy the payload is the GZip of the plain bytes encrypted with the free licence's
    /// XmlKey; for the bloom filter it is the plain bytes.
    /// </summary>
    public static class Packer
    {
        private const string KeyFileName = "signing-key.xml";

        public static byte[] Pack(string kind, byte[] plain)
        {
            if (plain == null)
            {
                throw new ArgumentNullException("plain");
            }

            byte[] payload;
            switch (kind)
            {
                case "catalog":
                case "policy":
                    payload = SecurityUtility.CreateSecurityUtilityObject(License.AlvelioFree.XmlKey).EncryptByteArray(GZip(plain));
                    break;
                case "bloomfilter":
                    payload = plain;
                    break;
                default:
                    throw new ArgumentException("unknown kind \"" + kind + "\" (catalog, policy or bloomfilter)", "kind");
            }

            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, KeyFileName)));
                signature = rsa.SignData(payload, "SHA256");
            }

            var signed = new byte[payload.Length + signature.Length];
            Buffer.BlockCopy(payload, 0, signed, 0, payload.Length);
            Buffer.BlockCopy(signature, 0, signed, payload.Length, signature.Length);
            return Encoding.ASCII.GetBytes(Convert.ToBase64String(signed));
        }

        private static byte[] GZip(byte[] plain)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(plain, 0, plain.Length);
                }
                return output.ToArray();
            }
        }
    }
}
