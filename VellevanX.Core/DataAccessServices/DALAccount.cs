/*
 * Logs an account in through the VellevanX.AccountLogin procedure, either by email and password or
 * by an encrypted token it already holds, and then issues a fresh token. The token is an
 * AccountToken serialized to XML and encrypted by GetEncryptedToken. The result XML embeds that
 * token with the account's id, names, email and specialOps. A failed lookup yields an ErrorLogin
 * result and a null account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Serialization;
using VellevanX.Core.Objects;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>Accounts: log in, tokens.</summary>
    public partial class DALAccount : DALBaseDataAccessService
    {
        /// <summary>
        /// Logs an account in with its email and password, or with a token it holds, for an installation. On success
        /// resultXML carries the new encrypted token (also in tokenXML) and the account's names; otherwise the
        /// login error.
        /// </summary>
        public bool AccountLogin(string email, string password, Guid installationID, string remoteHost, string token, string clientChallenge,
            int? brandID, out string resultXML, out Account account, out string tokenXML, bool persist)
        {
            account = null;
            tokenXML = null;
            // held is consulted only when email or password is missing.
            AccountToken held = Account.GetDecryptedToken(token);
            // Email and password win over a token. When neither is usable, login stays null and
            // the procedure is never called.
            object[] login = !string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(password) ? new object[] { "@email", email, "@password", password }
                : held != null ? new object[] { "@accountID", held.token.accountID } : null;
            // A brandID, when given, is appended as one more named parameter. For example, an
            // email login for brand 3 passes @email, @password and @brandID.
            Dictionary<string, object> row = login == null ? null
                : Sql.Row("VellevanX.AccountLogin", brandID.HasValue ? login.Concat(new object[] { "@brandID", brandID.Value }).ToArray() : login);
            if (row == null)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ErrorLogin);
                return false;
            }
            account = new Account
            {
                AccountID = row["accountID"].ToString(),
                EmailAddress = (string)row["email"],
                FirstName = (string)row["firstName"],
                LastName = (string)row["lastName"],
                SpecialOps = (int)row["specialOps"]
            };
            // The new token records the installation id in the N format (32 hex digits, no
            // hyphens), the client's remote host, and the current local time as its creation time.
            AccountToken accountToken = new AccountToken();
            accountToken.token.accountID = account.AccountID;
            accountToken.token.installationID = installationID.ToString("N");
            accountToken.token.email = account.EmailAddress;
            accountToken.token.specialOps = account.SpecialOps;
            accountToken.token.creationTimestamp = DateTime.Now;
            accountToken.token.ipAddress = remoteHost;
            tokenXML = GetEncryptedToken(accountToken);
            // Names and email pass through SecurityElement.Escape, so characters such as & or <
            // cannot break the result XML.
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OK,
                "<token>" + tokenXML + "</token><accountID>" + account.AccountID + "</accountID>" +
                "<firstName>" + SecurityElement.Escape(account.FirstName) + "</firstName><lastName>" + SecurityElement.Escape(account.LastName) + "</lastName>" +
                "<email>" + SecurityElement.Escape(account.EmailAddress) + "</email><specialOps>" + account.SpecialOps + "</specialOps>");
            return true;
        }

        /// <summary>The token, encrypted with the VellevanX.Account/Login key, as the clients hold it.</summary>
        public string GetEncryptedToken(AccountToken accountToken)
        {
            using (StringWriter writer = new StringWriter())
            {
                // The whole AccountToken is serialized, so the encrypted text carries every field
                // that AccountLogin set.
                new XmlSerializer(typeof(AccountToken)).Serialize(writer, accountToken);
                return VellevanEncryptionModule.processField("VellevanX.Account", "Login", writer.ToString(), VellevanEncryptionModule.Operations.ENCRYPT);
            }
        }
    }
}
