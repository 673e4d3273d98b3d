/*
 * Changes the status of an MDS type layout and, when the new status is "P", publishes it through
 * LayoutHelper.Publish. The page reads the parameters, checks the required values, decrypts the
 * token and requires the DownloadVersion flag before the data layer updates the status. Publishing
 * runs only after the status update returns true. Any exception becomes a ServiceResult with a
 * Result code and a Message.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;

namespace Server.Services.Layouts
{
    public partial class UpdateTypeLayoutStatus : System.Web.UI.Page
    {
        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            if (new[] { "GET", "POST" }.Contains(Request.HttpMethod))
            {

                XElement rootElement = new XElement("ServiceResult");
                AccountToken token = null;
                string tokenString = Request["token"];
                string id = Request["id"];
                string type = Request["type"];
                string clientTypeId = Request["clientTypeId"];
                string status = Request["status"];
                string version = Request["version"];

                try
                {
                    if (string.IsNullOrEmpty(tokenString))
                        throw new ArgumentException("A required argument is missing.", "token");
                    if (string.IsNullOrEmpty(id))
                        throw new ArgumentException("A required argument is missing.", "id");
                    if (string.IsNullOrEmpty(type))
                        throw new ArgumentException("A required argument is missing.", "type");
                    if (string.IsNullOrEmpty(clientTypeId))
                        throw new ArgumentException("A required argument is missing.", "clientTypeId");
                    if (string.IsNullOrEmpty(status))
                        throw new ArgumentException("A required argument is missing.", "status");
                    // A version is required only for status "P", because it is passed to Publish;
                    // other statuses may omit it.
                    if (status == "P" && string.IsNullOrEmpty(version))
                        throw new ArgumentException("A required argument is missing.", "version");

                    token = Account.GetDecryptedToken(tokenString);

                    if (token == null || token.token.accountID == null)
                        throw new InvalidDataException("The submitted account token is invalid.");

                    // Verify if the client has the rights to do this.
                    SpecialOpsFlags flags = (SpecialOpsFlags)token.token.specialOps;
                    if (!flags.HasFlag(SpecialOpsFlags.DownloadVersion))
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");

                    DALLayout dalLayout = new DALLayout();
                    // Hyphens are stripped before the update, so an id such as "ab-12-cd" is sent
                    // as "ab12cd".
                    id = id.Replace("-", "");
                    // The order of the && matters: the status is always written first, and Publish
                    // runs only when that call returns true and the status is exactly "P" (the
                    // comparison is case-sensitive).
                    if (dalLayout.UpdateMDSTypeLayoutStatus(id, type, clientTypeId, status) && status == "P")
                    {
                        LayoutHelper.Publish(Request, "UpdateMDSLayoutStatus", type, version);
                    }

                    // Success is reported whenever no exception was thrown, including when the
                    // update returned false.
                    rootElement.Add(new XElement("Result", "0"));
                }
                catch (Exception ex)
                {
                    // Exact type comparison: ArgumentException from the checks above, and any
                    // subclass of these two exceptions, are reported as OtherError.
                    if (ex.GetType() == typeof(InvalidDataException))
                        rootElement.Add(new XElement("Result", (int)ErrorCodes.InvalidAccountToken));
                    else if (ex.GetType() == typeof(UnauthorizedAccessException))
                        rootElement.Add(new XElement("Result", (int)ErrorCodes.UnauthorizedAccess));
                    else
                        rootElement.Add(new XElement("Result", (int)ErrorCodes.OtherError));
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
