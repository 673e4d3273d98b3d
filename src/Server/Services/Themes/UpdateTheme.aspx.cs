/*
 * Updates an existing theme from an uploaded XML file and adds any listed categories to it. Only
 * POST is handled. The file is read and decoded before the try block; then the required values and
 * the token are checked, and UploadTheme is required before DALThemes.UpdateTheme runs. Categories
 * are added one at a time, with ConstraintException ignored. The response returns the id and path
 * from UpdateTheme, or a Result code on failure.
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

namespace Server.Services.Themes
{
    public partial class UpdateTheme : System.Web.UI.Page
    {
        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            // Unlike AddTheme, this page does not accept GET; other methods get an empty response.
            if (new[] { "POST" }.Contains(Request.HttpMethod))
            {
                XElement rootElement = new XElement("ServiceResult");
                AccountToken token = null;
                string tokenString = Request["token"];
                string productTypeId = Request["productTypeId"];
                string productSubTypeId = Request["productSubTypeId"];
                string categories = Request["categories"];
                string designerName = Request["designerName"];
                string editorName = Request["editorName"];
                string tags = Request["tags"];
                string lowresThumbnail = Request["lowresThumbnail"];
                string highresThumbnail = Request["highresThumbnail"];
                string themeXml = "";

                // This read sits outside the try block, so an exception while reading or
                // decompressing is not turned into a ServiceResult.
                if (Request.Files["xml"] != null)
                {
                    var f = Request.Files["xml"];
                    byte[] fileData = new byte[f.ContentLength];
                    f.InputStream.Read(fileData, 0, fileData.Length);

                    UTF8Encoding enc = new UTF8Encoding();
                    themeXml = themeXml + ((Request.Headers["Content-Encoding"] == "gzip") ?
                        enc.GetString(fileData.GZipDecompress())
                        : enc.GetString(fileData));
                }

                try
                {
                    if (string.IsNullOrEmpty(tokenString))
                        throw new ArgumentException("A required argument is missing.", "token");
                    if (string.IsNullOrEmpty(themeXml))
                        throw new ArgumentException("A required argument is missing.", "xml");
                    if (string.IsNullOrEmpty(productTypeId))
                        throw new ArgumentException("A required argument is missing.", "productTypeId");
                    // A missing subtype passes "-1" instead of raising an error.
                    if (string.IsNullOrEmpty(productSubTypeId))
                        productSubTypeId = "-1";

                    token = Account.GetDecryptedToken(tokenString);

                    if (token == null || token.token.accountID == null)
                        throw new InvalidDataException("The submitted account token is invalid.");

                    // Verify if the client has the rights to do this.
                    SpecialOpsFlags flags = (SpecialOpsFlags)token.token.specialOps;
                    if (!flags.HasFlag(SpecialOpsFlags.UploadTheme))
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");

                    DALThemes dalThemes = new DALThemes();

                    // kvp.Key identifies the updated theme for the category inserts below;
                    // kvp.Value is returned as the path.
                    var kvp = dalThemes.UpdateTheme(themeXml, int.Parse(productTypeId), int.Parse(productSubTypeId), designerName,
                        editorName,
                        tags,
                        lowresThumbnail,
                        highresThumbnail
                        );

                    // The shown code only inserts links; when the list is empty, no category
                    // change is made.
                    if (!string.IsNullOrEmpty(categories))
                    {
                        //NEW CATEGORIES
                        string[] categoriesArray = categories.Split(',');
                        for (int i = 0; i < categoriesArray.Length; i++)
                        {
                            // A ConstraintException is swallowed so the rest of the list
                            // continues. Any other exception, including FormatException from a
                            // non-numeric entry, goes to the outer catch after the theme has
                            // already been updated.
                            try { dalThemes.InsertThemeThemeCategory(kvp.Key, int.Parse(categoriesArray[i])); }
                            catch (Exception ex) { if (ex.GetType() != typeof(System.Data.ConstraintException)) { throw ex; } }

                        }
                    }
                    rootElement.Add(new XElement("Result", "0"));

                    rootElement.Add(new XElement("Message", new XElement("id", kvp.Key), new XElement("path", kvp.Value)));
                }
                catch (Exception ex)
                {
                    // Maps errors with the same codes as AddTheme, but nothing is written to the
                    // event log here.
                    if (ex.GetType() == typeof(InvalidDataException))
                        rootElement.Add(new XElement("Result", (int)ErrorCodes.InvalidAccountToken));
                    else if (ex.GetType() == typeof(UnauthorizedAccessException))
                        rootElement.Add(new XElement("Result", (int)ErrorCodes.UnauthorizedAccess));
                    else if (ex.GetType() == typeof(System.Xml.XmlException))
                        rootElement.Add(new XElement("Result", (int)ErrorCodes.XMLSyntaxError));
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
