using System.Security;
using System.Text;

namespace VellevanX.Core.Helpers
{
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
