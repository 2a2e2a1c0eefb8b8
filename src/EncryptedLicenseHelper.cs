/*
 * Encrypts and decrypts the stored licence string with AES under a caller-supplied key. Aes.Create
 * gives a fresh random IV for each encryption, and the IV is packed with the ciphertext, so
 * DecryptString needs only the key. The two methods reverse each other when given the same key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Bratetec.Web.Maps.VE.Licensing {
    // Stores the licence text as Base64 of the AES initialisation vector followed by the
    // AES ciphertext of its UTF-8 bytes; the key is the one DeveloperLicenseProvider builds.
    internal static class EncryptedLicenseHelper {
        public static string EncryptString(string text, byte[] key) {
            using (Aes aes = Aes.Create()) {
                aes.Key = key;
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    // Uses the default AES mode and padding, and DecryptString relies on the same
                    // defaults; a 5-byte text pads to one 16-byte block, so the stored buffer is
                    // 32 bytes and the Base64 text 44 characters.
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    byte[] stored = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, stored, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, stored, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(stored);
                }
            }
        }

        public static string DecryptString(string text, byte[] key) {
            byte[] stored = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create()) {
                aes.Key = key;
                // The IV length comes from the block size (128 bits gives 16 bytes), matching the
                // prefix EncryptString wrote; the remaining bytes are ciphertext.
                byte[] iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(stored, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor()) {
                    byte[] plain = decryptor.TransformFinalBlock(stored, iv.Length, stored.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
