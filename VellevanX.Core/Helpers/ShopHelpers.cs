using System;
using System.IO;
using System.Security;
using System.Text;
using System.Web.Hosting;

namespace VellevanX.Core.Helpers
{
    public static class StringHelper
    {
        /// <summary>A file's text; a relative path is taken from the application's folder.</summary>
        public static string ReadAllText(string path)
        {
            return File.ReadAllText(Path.IsPathRooted(path) ? path
                : Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, path));
        }
    }

    public static class SKUUtil
    {
        /// <summary>Yearbook SKUs begin with "YB".</summary>
        public static bool IsYearbook(string sku)
        {
            return sku != null && sku.StartsWith("YB", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class XMLEncode
    {
        /// <summary>The text escaped for XML, without the characters XML 1.0 does not allow.</summary>
        public static string EncodeNonAllowedXMLChars(string text)
        {
            if (text == null)
            {
                return null;
            }
            StringBuilder allowed = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xFFFD))
                {
                    allowed.Append(c);
                }
            }
            return SecurityElement.Escape(allowed.ToString());
        }
    }
}
