/*
 * Sets a theme's status through DALThemes.UpdateThemeStatus after checking the id, the status and
 * an account token that carries the UploadTheme flag. The id and status are passed on as received.
 * The reply is a ServiceResult with Result 0 or -1 and, on failure, the exception message.
 */
using System;
using System.IO;
using System.Linq;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using System.Xml.Linq;

namespace Server.Services.Themes
{

    public partial class UpdateThemeStatus : System.Web.UI.Page
    {
        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            if (new[] { "GET", "POST" }.Contains(Request.HttpMethod))
            {

                XElement rootElement = new XElement("ServiceResult");
                string id = Request["id"];
                string status = Request["status"];

                try
                {
                    if (string.IsNullOrEmpty(id))
                        throw new ArgumentException("A required argument is missing.", "id");
                    if (string.IsNullOrEmpty(status))
                        throw new ArgumentException("A required argument is missing.", "status");

                    // The token is checked after id and status, so a request missing either of
                    // them reports the argument error even when its token is also bad.
                    AccountToken token = Account.GetDecryptedToken(Request["token"]);
                    if (token == null || token.token.accountID == null)
                        throw new InvalidDataException("The submitted account token is invalid.");

                    // Verify if the client has the rights to do this.
                    SpecialOpsFlags flags = (SpecialOpsFlags)token.token.specialOps;
                    if (!flags.HasFlag(SpecialOpsFlags.UploadTheme))
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");

                    DALThemes dalThemes = new DALThemes();
                    // The return value is not inspected; success is reported whenever no exception
                    // is thrown.
                    dalThemes.UpdateThemeStatus(id, status);

                    rootElement.Add(new XElement("Result", "0"));
                }
                catch (Exception ex)
                {
                    // Every failure, including an invalid token or missing rights, shares -1, so
                    // callers can tell causes apart only by the Message.
                    rootElement.Add(new XElement("Result", "-1"));
                    rootElement.Add(new XElement("Message", ex.Message));
                }
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(rootElement.ToString());
                Response.End();
            }
        }

        #endregion
    }
}
