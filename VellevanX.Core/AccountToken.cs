using System;
using System.Xml.Serialization;

namespace VellevanX.Core
{
    /// <summary>What an account's token says; the token the clients hold is this, encrypted (DALAccount.GetEncryptedToken).</summary>
    [XmlRoot("AccountToken")]
    public class AccountToken
    {
        public AccountTokenToken token = new AccountTokenToken();
    }

    public class AccountTokenToken
    {
        public string accountID;
        public string installationID;
        public string email;
        public int specialOps;
        public DateTime creationTimestamp;
        public string ipAddress;
        public string password;
    }

    /// <summary>What an account may do besides editing its own projects.</summary>
    [Flags]
    public enum SpecialOpsFlags
    {
        None = 0,
        AllowAltBackgrounds = 1,
        addlayout = 2,
        accessMetadataSite = 4,
        UploadTheme = 8,
        DownloadVersion = 16
    }

    public static class TokenHelper
    {
        /// <summary>
        /// Checks a client's encrypted token: it must decrypt, name an account and belong to the installation
        /// (an empty installation id accepts any). resultXML holds the error result when the check fails.
        /// </summary>
        public static ReturnCodes CheckToken(string token, Guid installationID, out AccountToken accountToken, out string resultXML, bool useTestToken = false)
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
            accountToken = VellevanX.Core.Objects.Account.GetDecryptedToken(token);
            if (accountToken == null || string.IsNullOrEmpty(accountToken.token.accountID))
            {
                return ReturnCodes.InvalidToken;
            }
            Guid tokenInstallation;
            if (installationID != Guid.Empty && (!Guid.TryParse(accountToken.token.installationID, out tokenInstallation) || tokenInstallation != installationID))
            {
                return ReturnCodes.InvalidToken;
            }
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OK);
            return ReturnCodes.OK;
        }
    }
}
