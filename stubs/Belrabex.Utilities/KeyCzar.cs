// Stand-in for the maker's utility library: signature check of signed data.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Belrabex.Utilities
{
    /// <summary>
    /// Checks the signature of signed data and returns the payload. Signed data is the Base64 text of
    /// the payload followed by its RSA-2048 PKCS#1 v1.5 signature over SHA-256 (the last 256 bytes).
    /// </summary>
    public class KeyCzarVerifier
    {
        private const int SignatureLength = 256;

        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>h6jbca0Irpf1r3ysfNYLCoyd5lb7ckY0n6GYbxOO7HiASlxkDP+JEJ5UWF85JEa6gy455StfE3TjS09omORbNe+mWhDkYdA8VNYVT7YHUokYHbpYcoRIBqqxpo2KIOylz6RE0gwRJ7iPXoG1dzl4cvnXJRisY24YyVeacAXr49FDeDsEBXISnbRVBg2DAL3B0pnC+VfYbkbU+4IHo56WB04JsPDrZKP8To0HtpUNPfjkPsLj93PEk3BPD8uaQOa0l3L1O6y2A5pjqwKnZXCx82bpTtYn783YFF2Pi4kN84/EU5c3se0X4/HQTbDu+HBYbTrfXGEphVtYV/cW5av9cQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static readonly Lazy<KeyCzarVerifier> _instance = new Lazy<KeyCzarVerifier>(() => new KeyCzarVerifier());

        private readonly RSACryptoServiceProvider _publicKey;

        private KeyCzarVerifier()
        {
            _publicKey = new RSACryptoServiceProvider();
            _publicKey.FromXmlString(PublicKeyXml);
        }

        public static KeyCzarVerifier Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// Returns the verified payload; a bad signature throws KeyCzarVerifyException.
        /// </summary>
        public byte[] Verify(byte[] signedData)
        {
            if (signedData == null)
            {
                throw new KeyCzarVerifyException("No signed data");
            }

            string text = Encoding.UTF8.GetString(signedData).Trim().Trim('\uFEFF').Trim();
            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(text);
            }
            catch (FormatException e)
            {
                throw new KeyCzarVerifyException("The signed data is not Base64 text: " + e.Message);
            }

            if (decoded.Length <= SignatureLength)
            {
                throw new KeyCzarVerifyException("The signed data is too short (" + decoded.Length + " bytes)");
            }

            var payload = new byte[decoded.Length - SignatureLength];
            var signature = new byte[SignatureLength];
            Buffer.BlockCopy(decoded, 0, payload, 0, payload.Length);
            Buffer.BlockCopy(decoded, payload.Length, signature, 0, SignatureLength);

            bool valid;
            lock (_publicKey)
            {
                valid = _publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            if (!valid)
            {
                throw new KeyCzarVerifyException("The signature does not match the data");
            }
            return payload;
        }
    }

    public class KeyCzarVerifyException : Exception
    {
        public KeyCzarVerifyException(string message)
            : base(message)
        {
        }
    }
}
