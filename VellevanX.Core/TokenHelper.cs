using System;
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core
{
    public static class TokenHelper
    {
        /// <summary>
        /// Checks a client's encrypted token: it must decrypt, name an account and belong to the installation
        /// (an empty installation id accepts any). resultXML holds the error result when the check fails, else nothing.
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
            resultXML = string.Empty;
            return ReturnCodes.OK;
        }
    }
}
