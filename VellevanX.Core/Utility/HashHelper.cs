/*
 * Computes MD5 of strings, byte arrays and files, and formats digests as upper-case hex so they
 * can be compared with client-sent values.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VellevanX.Core.Utility
{
    /// <summary>The MD5 hashes the clients send with their files, as upper-case hex.</summary>
    public class HashHelper
    {
        public string ComputeHashFromString(string text)
        {
            // Hashes the UTF-8 bytes with no byte-order mark. A null text throws.
            return ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        public string ComputeHash(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return ConvertMD5ToString(md5.ComputeHash(data));
            }
        }

        /// <summary>
        /// Returns raw bytes, not hex. Pass them to ConvertMD5ToString before comparing with a
        /// client's string.
        /// </summary>
        public byte[] GetMD5HashFromFile(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream file = File.OpenRead(path))
            {
                return md5.ComputeHash(file);
            }
        }

        public string ConvertMD5ToString(byte[] hash)
        {
            StringBuilder hex = new StringBuilder();
            foreach (byte b in hash)
            {
                // "X2" writes two upper-case digits per byte (0x0A gives "0A"), so a 16-byte
                // digest becomes 32 characters.
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }
    }
}
