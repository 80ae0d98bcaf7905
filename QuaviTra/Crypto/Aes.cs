using System;
using System.Security.Cryptography;
using System.Text;

namespace QuaviTra.Crypto
{
    /// <summary>
    /// AES decryption with System.Security.Cryptography.Aes in its default mode (CBC, PKCS7
    /// padding).
    /// </summary>
    public static class Aes
    {
        /// <summary>
        /// Decrypts data with the AES key key (16, 24 or 32 bytes); the IV is the first 16 bytes
        /// of the SHA-256 of passphrase in UTF-8. The plain bytes are returned one character per
        /// byte (Latin-1, as StringHelper.StringToByteArray encodes). Throws CryptographicException
        /// when the key or the padding does not fit.
        /// </summary>
        public static string Decrypt(byte[] data, string passphrase, byte[] key)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (passphrase == null) throw new ArgumentNullException(nameof(passphrase));
            if (key == null) throw new ArgumentNullException(nameof(key));

            byte[] iv = new byte[16];
            Array.Copy(SHA256.HashData(Encoding.UTF8.GetBytes(passphrase)), iv, iv.Length);

            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = key;
                return Encoding.Latin1.GetString(aes.DecryptCbc(data, iv, PaddingMode.PKCS7));
            }
        }
    }
}
