/*
 * Checks an Accept-Encoding value for gzip and unpacks gzip data into bytes or text. Text is
 * decoded as UTF-16 for Unicode and as UTF-8 otherwise.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Core.Helpers
{
    public static class CompressHelper
    {
        public enum TextEncoding
        {
            UTF8,
            /// <summary>
            /// Utf8 has the same value as UTF8, so both spellings select UTF-8.
            /// </summary>
            Utf8 = UTF8,
            Unicode
        }

        public static bool IsGZipSupported(string acceptEncoding)
        {
            // This is a case-insensitive substring test: "gzip, deflate" and "GZIP" both pass,
            // while null or empty fails.
            return !string.IsNullOrEmpty(acceptEncoding) && acceptEncoding.ToLowerInvariant().Contains("gzip");
        }

        public static byte[] GZipDecompress(this byte[] data)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream result = new MemoryStream())
            {
                gzip.CopyTo(result);
                return result.ToArray();
            }
        }

        public static string GZipDecompressToString(byte[] data, TextEncoding encoding)
        {
            return (encoding == TextEncoding.Unicode ? Encoding.Unicode : Encoding.UTF8).GetString(GZipDecompress(data));
        }
    }
}
