/*
 * Encrypts a string with AES-256 in CBC mode and returns it as Base64 text. The key is derived
 * from a passphrase by PBKDF2 with SHA-512 over a salt. Encrypt turns the text, salt and IV into
 * UTF-8 bytes and passes them to EncryptWithAes, which derives the key and runs the stream
 * encryption.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace InstallerUtilities
{
    public static class Encryption
    {
        private const string INIT_VECTOR = "IV_PLACEHOLDER00";
        private const string DEFAULT_SALT = "SALT_PLACEHOLDER";

        public static string Encrypt(string plainText, string passPhrase, string saltValue = DEFAULT_SALT, string initVector = INIT_VECTOR)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // The IV must encode to exactly 16 bytes, the AES block size, or assigning it below
            // throws.
            byte[] initVectorBytes = Encoding.UTF8.GetBytes(initVector);
            byte[] saltValueBytes = Encoding.UTF8.GetBytes(saltValue);

            byte[] cipherBytes = EncryptWithAes(plainTextBytes, passPhrase, initVectorBytes, saltValueBytes);

            return Convert.ToBase64String(cipherBytes);
        }

        private static byte[] EncryptWithAes(byte[] plainTextBytes, string passPhrase, byte[] initVectorBytes, byte[] saltValueBytes)
        {
            // The key is derived again on each call with 1000 iterations; 256 / 8 requests 32 key
            // bytes.
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltValueBytes, 1000, HashAlgorithmName.SHA512))
            {
                var key = password.GetBytes(256 / 8);

                using (var symmetricKey = Aes.Create())
                {
                    symmetricKey.KeySize = 256;
                    symmetricKey.Key = key;
                    symmetricKey.IV = initVectorBytes;
                    symmetricKey.Mode = CipherMode.CBC;

                    using (var memoryStream = new MemoryStream())
                    using (var cryptoStream = new CryptoStream(memoryStream, symmetricKey.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                        // Writes the final padded block before the buffer is read. With the
                        // default PKCS7 padding, a 5-byte input gives 16 bytes (24 Base64
                        // characters) and a 16-byte input gives 32.
                        cryptoStream.FlushFinalBlock();

                        return memoryStream.ToArray();
                    }
                }
            }
        }
    }
}
