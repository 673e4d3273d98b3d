using System;
using System.Xml.Serialization;

namespace VellevanX.Core.DataAccessServices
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
        AllowAltBackgrounds = 1,
        addlayout = 2,
        accessMetadataSite = 4,
        UploadTheme = 8,
        DownloadVersion = 16
    }
}
