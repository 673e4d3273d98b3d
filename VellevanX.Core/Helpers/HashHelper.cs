using System.Security.Cryptography;
using System.Text;

namespace Core.Helpers
{
    /// <summary>The MD5 hashes the clients send with their files, as upper-case hex.</summary>
    public class HashHelper
    {
        public string ComputeHashFromString(string text)
        {
            return ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        public string ComputeHash(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(data))
                {
                    hex.Append(b.ToString("X2"));
                }
                return hex.ToString();
            }
        }
    }
}
