/*
 * Turns a client's encrypted login token back into an AccountToken by decrypting it and reading
 * the resulting XML.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.Objects
{
    public partial class Account
    {
        public string AccountID { get; set; }
        public string EmailAddress { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int SpecialOps { get; set; }

        /// <summary>The token inside a client's encrypted token; null when it is not one.</summary>
        public static AccountToken GetDecryptedToken(string encryptedToken)
        {
            // Null or empty input returns null at once, without calling the decryptor.
            if (string.IsNullOrEmpty(encryptedToken))
            {
                return null;
            }
            try
            {
                string xml = VellevanEncryptionModule.processField("VellevanX.Account", "Login", encryptedToken, VellevanEncryptionModule.Operations.DECRYPT);
                using (StringReader reader = new StringReader(xml))
                {
                    return (AccountToken)new XmlSerializer(typeof(AccountToken)).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                // Any failure, whether in decrypting or in XML that does not deserialize as
                // AccountToken, is reported the same way as no token at all.
                return null;
            }
        }
    }
}
