using System;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;

namespace VellevanX.Core.DataAccessServices
{
    public partial class DALAccount : DALBaseDataAccessService
    {
        /// <summary>A new token of an account (as LoginAccount makes them) for the server's own installation; null for no account.</summary>
        public string GetEncryptedToken(Account account)
        {
            if (string.IsNullOrEmpty(account.AccountID))
            {
                return null;
            }
            AccountToken accountToken = new AccountToken();
            accountToken.token.accountID = account.AccountID;
            accountToken.token.installationID = Guid.Parse(Pilot.Access["vellevanInstallationID"]).ToString("N");
            accountToken.token.email = account.EmailAddress;
            accountToken.token.specialOps = account.SpecialOps;
            accountToken.token.creationTimestamp = DateTime.Now;
            return GetEncryptedToken(accountToken);
        }
    }
}
