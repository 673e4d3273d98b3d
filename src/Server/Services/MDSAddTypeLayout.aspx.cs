/*
 * Accepts a new type layout as an uploaded file, checks the caller's token and special-ops rights,
 * and stores the layout through DALLayout.InsertMDSTypeLayout. Only GET and POST requests are
 * handled, and other methods get no body from this code. Results go back as ServiceResult XML: 0
 * with the insert's message, a specific return code for a bad token or a missing access right, or
 * -1 for anything else.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;

using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;
using VellevanX.Core.Helpers;
using VellevanX.Core.DataAccessServices;

namespace Server.Services
{
    public partial class MDSAddTypeLayout : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            String[] Methods = { "GET", "POST" };
            if (Methods.Contains(Request.HttpMethod))
            {
                XElement response = new XElement("ServiceResult");
                AccountToken account = null;
                string token = Request["token"];
                string type = Request["type"];
                string clientTypeId = Request["clientTypeId"];
                string authorId = Request["authorId"];
                string layout = "";
                // Optional numbers default to -1 for category and subcategory and to 0 for
                // makecategorydefault. A non-numeric value throws FormatException here, before the
                // try, so it is not turned into ServiceResult XML.
                int category = String.IsNullOrEmpty(Request["category"]) ? -1 : Convert.ToInt32(Request["category"]);
                int subcategory = String.IsNullOrEmpty(Request["subcategory"]) ? -1 : Convert.ToInt32(Request["subcategory"]);
                string newSubcategory = String.IsNullOrEmpty(Request["newSubcategory"]) ? null : Request["newSubcategory"];
                string name = Request["name"];
                int makecategorydefault = String.IsNullOrEmpty(Request["makecategorydefault"]) ? 0 : Convert.ToInt32(Request["makecategorydefault"]);

                HttpPostedFile uploadFile = Request.Files["layout"];

                if (uploadFile != null)
                {
                    // The buffer is sized to ContentLength. The bytes are gunzipped only when the
                    // request's Content-Encoding header is exactly gzip, and in both cases they
                    // are decoded as UTF-8.
                    byte[] layoutData = new byte[uploadFile.ContentLength];
                    uploadFile.InputStream.Read(layoutData, 0, layoutData.Length);
                    UTF8Encoding encoding = new UTF8Encoding();
                    layout = Request.Headers["Content-Encoding"] == "gzip" ? encoding.GetString(Core.Helpers.CompressHelper.GZipDecompress(layoutData)) : encoding.GetString(layoutData);
                    // Strips surrounding double quotes, so "<Layout/>" becomes <Layout/>.
                    layout = layout.TrimStart('\"').TrimEnd('\"');
                }
                try
                {
                    if (String.IsNullOrEmpty(token)) throw new ArgumentException("A required argument is missing.", "token");
                    if (String.IsNullOrEmpty(type)) throw new ArgumentException("A required argument is missing.", "type");
                    if (String.IsNullOrEmpty(clientTypeId)) throw new ArgumentException("A required argument is missing.", "clientTypeId");
                    // A request without a layout file leaves layout empty, so it fails here along
                    // with the other required arguments.
                    if (String.IsNullOrEmpty(layout)) throw new ArgumentException("A required argument is missing.", "layout");

                    // A token that decrypts to null or has no account ID counts as invalid and is
                    // mapped to INVALID_SECURITY_TOKEN below.
                    account = VellevanX.Core.Objects.Account.GetDecryptedToken(token);
                    if (account == null || account.token.accountID == null)
                    {
                        throw new InvalidDataException("The submitted account token is invalid.");
                    }
                    // specialOps is a bit set. Only the accessMetadataSite bit is required, and
                    // any other bits are ignored.
                    var stOps = (SpecialOpsFlags)account.token.specialOps;
                    if (!stOps.HasFlag(SpecialOpsFlags.accessMetadataSite))
                    {
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");
                    }
                    // type and clientTypeId are parsed only here, so non-numeric values throw
                    // FormatException and are reported as -1.
                    String msg = new DALLayout().InsertMDSTypeLayout(Int32.Parse(type), Int32.Parse(clientTypeId), layout, authorId, category, subcategory, newSubcategory, name,makecategorydefault);
                    response.Add(new XElement("Result", "0"));
                    response.Add(new XElement("Message", msg));
                }
                catch (Exception ex)
                {
                    // The exact type is compared, so subclasses of these exceptions fall through
                    // to -1.
                    if (ex.GetType() == typeof(InvalidDataException))
                    {
                        response.Add(new XElement("Result", (int)ReturnCodes.INVALID_SECURITY_TOKEN));
                    }
                    else if (ex.GetType() == typeof(UnauthorizedAccessException))
                    {
                        response.Add(new XElement("Result", (int)ReturnCodes.INVALID_SPECIALOPS));
                    }
                    else
                    {
                        response.Add(new XElement("Result", -1));
                    }
                    response.Add(new XElement("Message", ex.Message));
                }
                
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(response.ToString());
                Response.End();
            }
        }
    }
}
