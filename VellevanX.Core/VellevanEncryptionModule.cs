/*
 * Encrypts and decrypts text fields with AES keys kept in the Pilot settings, and makes new keys
 * to store there. The encrypted output carries its own IV, so decrypting needs only the same
 * module and set names.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using VellevanX.Core.Utility;

namespace VellevanX.Core
{
    /// <summary>
    /// Symmetric encryption of fields (tokens, card numbers) with the key that the Pilot file holds under
    /// "{module}_{set}": AES-256-CBC, a random IV before the cipher text, base64.
    /// </summary>
    public class VellevanEncryptionModule
    {
        /// <summary>
        /// The lower-case names share values with the upper-case ones, so either spelling selects
        /// the same operation.
        /// </summary>
        public enum Operations
        {
            ENCRYPT,
            DECRYPT,
            encrypt = ENCRYPT,
            decrypt = DECRYPT
        }

        /// <summary>Makes a new key for a module and set; it is to be added to the Pilot file.</summary>
        public static bool keyInitialization(string moduleName, string moduleSet, out string symmKey)
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.GenerateKey();
                // 32 key bytes, which is 44 base64 characters.
                symmKey = Convert.ToBase64String(aes.Key);
            }
            return true;
        }

        public static string processField(string moduleName, string moduleSet, string text, Operations operation)
        {
            string key = Pilot.Access[moduleName + "_" + moduleSet];
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("No key in the Pilot file for " + moduleName + "_" + moduleSet);
            }
            using (Aes aes = Aes.Create())
            {
                // The key must decode to 16, 24 or 32 bytes, or setting it throws.
                aes.Key = Convert.FromBase64String(key);
                // Any value other than ENCRYPT decrypts.
                if (operation == Operations.ENCRYPT)
                {
                    // A fresh IV for each call makes the same text encrypt differently every time.
                    aes.GenerateIV();
                    using (MemoryStream result = new MemoryStream())
                    {
                        result.Write(aes.IV, 0, aes.IV.Length);
                        // Disposing the CryptoStream writes the last padded block. ToArray is
                        // called only after that, and it still works on the closed MemoryStream.
                        using (CryptoStream crypto = new CryptoStream(result, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            byte[] clear = Encoding.UTF8.GetBytes(text);
                            crypto.Write(clear, 0, clear.Length);
                        }
                        // A 5-byte text gives 16 IV bytes plus one 16-byte padded block: 32 bytes,
                        // or 44 base64 characters.
                        return Convert.ToBase64String(result.ToArray());
                    }
                }
                byte[] data = Convert.FromBase64String(text);
                byte[] iv = new byte[aes.BlockSize / 8];
                // Input shorter than 16 bytes throws here. A wrong key usually fails at the
                // padding check during decryption.
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] clear = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(clear);
                }
            }
        }
    }
}
