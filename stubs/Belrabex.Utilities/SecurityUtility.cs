// Stand-in for the maker's utility library: symmetric encryption and file checksums.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Belrabex.Utilities
{
    /// <summary>
    /// AES-256-CBC with PKCS7 padding; the key is the SHA-256 of the UTF-8 key string. Cipher data
    /// is a random 16-byte IV followed by the cipher bytes; strings are UTF-8 and the cipher text
    /// is Base64.
    /// </summary>
    public class SecurityUtility
    {
        private const string AgentKey = "agent-local-settings-key-4c81e0b5";
        private const int IvLength = 16;

        private readonly byte[] _key;

        private SecurityUtility(string key)
        {
            using (SHA256 sha = SHA256.Create())
            {
                _key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
        }

        /// <summary>
        /// Uses the agent's own built-in key.
        /// </summary>
        public static SecurityUtility CreateSecurityUtilityObject()
        {
            return new SecurityUtility(AgentKey);
        }

        public static SecurityUtility CreateSecurityUtilityObject(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            return new SecurityUtility(key);
        }

        /// <summary>
        /// Lower-case hex MD5 of the file, or an empty string when the file does not exist.
        /// </summary>
        public static string CalculateChecksum(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return string.Empty;
            }

            using (MD5 md5 = MD5.Create())
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] hash = md5.ComputeHash(stream);
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// A null text is encrypted as the empty string.
        /// </summary>
        public string EncryptString(string plain)
        {
            return Convert.ToBase64String(EncryptByteArray(Encoding.UTF8.GetBytes(plain ?? string.Empty)));
        }

        /// <summary>
        /// Throws <see cref="FormatException"/> or <see cref="CryptographicException"/> for text
        /// that is not cipher text of this key.
        /// </summary>
        public string DecryptString(string cipher)
        {
            if (cipher == null)
            {
                throw new ArgumentNullException("cipher");
            }
            return Encoding.UTF8.GetString(DecryptByteArray(Convert.FromBase64String(cipher)));
        }

        public byte[] EncryptByteArray(byte[] plain)
        {
            if (plain == null)
            {
                throw new ArgumentNullException("plain");
            }

            using (Aes aes = CreateAes())
            {
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] body = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    var result = new byte[IvLength + body.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, IvLength);
                    Buffer.BlockCopy(body, 0, result, IvLength, body.Length);
                    return result;
                }
            }
        }

        public byte[] DecryptByteArray(byte[] cipher)
        {
            if (cipher == null)
            {
                throw new ArgumentNullException("cipher");
            }
            if (cipher.Length < 2 * IvLength || cipher.Length % IvLength != 0)
            {
                throw new CryptographicException("The data is not cipher text");
            }

            using (Aes aes = CreateAes())
            {
                var iv = new byte[IvLength];
                Buffer.BlockCopy(cipher, 0, iv, 0, IvLength);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(cipher, IvLength, cipher.Length - IvLength);
                }
            }
        }

        private Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = _key;
            return aes;
        }
    }
}
