/*
 * Handles a GET or POST that stores an uploaded layout XML for an MDS type through
 * DALLayout.UpdateMDSTypeLayout, and answers with a ServiceResult XML document. The page first
 * reads the query or form values and an optional gzip-compressed upload. It then checks the
 * required values, decrypts the account token and checks its special-ops flags for
 * DownloadVersion, and only after that calls the data layer. Every failure ends in the same
 * response shape, a Result code plus a Message, so callers receive XML rather than an error page.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Core.Helpers;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;

namespace Server.Services.Layouts
{
    public partial class MDSUpdateTypeLayout : System.Web.UI.Page
    {
        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            // Any other HTTP method gets no body: the page writes nothing and finishes normally.
            if (new[] { "GET", "POST" }.Contains(Request.HttpMethod))
            {
                // The only response element; both the success path and the failure path add to it
                // before it is written at the end.
                XElement rootElement = new XElement("ServiceResult");
                try
                {
                AccountToken token = null;
                string tokenString = Request["token"];
                string id = Request["id"];
                string type = Request["type"];
                string clientTypeId = Request["clientTypeId"];
                string authorId = Request["authorId"];
                string layoutXml = "";
                // A missing category or subcategory becomes -1. A non-numeric value makes
                // Convert.ToInt32 throw FormatException, which the catch below reports as
                // OtherError.
                int categoryPk = string.IsNullOrEmpty(Request["category"]) ? -1 : Convert.ToInt32(Request["category"]);
                int subCategoryPk = string.IsNullOrEmpty(Request["subcategory"]) ? -1 : Convert.ToInt32(Request["subcategory"]);
                string newSubcategory = string.IsNullOrEmpty(Request["newSubcategory"]) ? null : Request["newSubcategory"];
                string layoutName = Request["name"];
                // Defaults to 0 when absent and is passed to the data layer as an int.
                int makecategorydefault = string.IsNullOrEmpty(Request["makecategorydefault"]) ? 0 : Convert.ToInt32(Request["makecategorydefault"]);

                // The layout arrives as a posted file named "layout". Without it layoutXml stays
                // empty, and the later check rejects the request naming "layout".
                if (Request.Files["layout"] != null)
                {
                    var f = Request.Files["layout"];
                    byte[] fileData = new byte[f.ContentLength];
                    f.InputStream.Read(fileData, 0, fileData.Length);

                    UTF8Encoding enc = new UTF8Encoding();
                    // The request's own Content-Encoding header decides whether the bytes are
                    // gunzipped before they are decoded as UTF-8.
                    layoutXml = layoutXml + ((Request.Headers["Content-Encoding"] == "gzip") ?
                        enc.GetString(fileData.GZipDecompress())
                        : enc.GetString(fileData));
                }

                    // Each missing value throws ArgumentException, which the catch maps to
                    // OtherError with a message naming the parameter.
                    if (string.IsNullOrEmpty(tokenString))
                        throw new ArgumentException("A required argument is missing.", "token");
                    if (string.IsNullOrEmpty(id))
                        throw new ArgumentException("A required argument is missing.", "id");
                    if (string.IsNullOrEmpty(type))
                        throw new ArgumentException("A required argument is missing.", "type");
                    if (string.IsNullOrEmpty(clientTypeId))
                        throw new ArgumentException("A required argument is missing.", "clientTypeId");
                    if (string.IsNullOrEmpty(layoutXml))
                        throw new ArgumentException("A required argument is missing.", "layout");
                    if (string.IsNullOrEmpty(authorId))
                        throw new ArgumentException("A required argument is missing.", "authorId");

                    token = Account.GetDecryptedToken(tokenString);

                    // A token that does not decrypt, or that carries no accountID, is reported
                    // with the InvalidAccountToken code.
                    if (token == null || token.token.accountID == null)
                        throw new InvalidDataException("The submitted account token is invalid.");

                    // Verify if the client has the rights to do this.
                    SpecialOpsFlags flags = (SpecialOpsFlags)token.token.specialOps;
                    // Although this page stores a layout, access depends on the DownloadVersion
                    // flag.
                    if (!flags.HasFlag(SpecialOpsFlags.DownloadVersion))
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");

                    DALLayout dalLayout = new DALLayout();

                    dalLayout.UpdateMDSTypeLayout(id,type, clientTypeId, layoutXml, authorId, categoryPk, subCategoryPk, newSubcategory, layoutName, makecategorydefault);

                    // "0" is the success code; nothing returned by the data layer is echoed back.
                    rootElement.Add(new XElement("Result", "0"));
                }
                catch (Exception ex)
                {
                    // The comparison is on the exact type, so subclasses of these exceptions, and
                    // the ArgumentException from the checks above, all fall through to OtherError.
                    if (ex.GetType() == typeof(InvalidDataException))
                        rootElement.Add(new XElement("Result", (int)ErrorCodes.InvalidAccountToken));
                    else if (ex.GetType() == typeof(UnauthorizedAccessException))
                        rootElement.Add(new XElement("Result", (int)ErrorCodes.UnauthorizedAccess));
                    else
                        rootElement.Add(new XElement("Result", (int)ErrorCodes.OtherError));
                    rootElement.Add(new XElement("Message", ex.Message));
                }
                // Clearing drops any markup the page has buffered, so the body holds only the XML.
                // Response.End stops page processing after the write.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(rootElement.ToString());
                Response.End();
            }
        }

        #endregion
    }
}
