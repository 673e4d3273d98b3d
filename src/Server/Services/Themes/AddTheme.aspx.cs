/*
 * Accepts an uploaded theme XML with product and metadata values, inserts it through
 * DALThemes.InsertTheme, then links the new theme to categories. The page reads the theme file,
 * gunzipping it when the request says gzip, then checks the required values and the token and
 * requires the UploadTheme flag. The key returned by InsertTheme is used to link the theme to each
 * listed category, or to the first top-level category when none are listed. The response carries
 * the new id and the path returned by InsertTheme; failures are logged to the system event log and
 * mapped to a Result code.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Web;
using Core.Helpers;
using VellevanX.Core.Objects;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;
using VellevanX.Core.Helpers;
using System.Xml.Serialization;

using VellevanX.Core.DBContext;
using VellevanX.Core.DataAccessServices;
using Amazon;

namespace Server.Services.Themes
{
    public partial class AddTheme : System.Web.UI.Page
    {
        
        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            if (new[] { "GET", "POST" }.Contains(Request.HttpMethod))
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

                try
                {
                    string themeXml = "";
                    // The theme arrives as a posted file named "xml". If it is missing, themeXml
                    // stays empty and the check below raises the "xml" error.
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

                    if (string.IsNullOrEmpty(tokenString))
                        throw new ArgumentException("A required argument is missing.", "token");
                    if (string.IsNullOrEmpty(themeXml))
                        throw new ArgumentException("A required argument is missing.", "xml");
                    if (string.IsNullOrEmpty(productTypeId))
                        throw new ArgumentException("A required argument is missing.", "productTypeId");
                    // A missing subtype is not an error; "-1" is passed on instead.
                    if (string.IsNullOrEmpty(productSubTypeId))
                        productSubTypeId = "-1";

                    token = Account.GetDecryptedToken(tokenString);

                    if (token == null || token.token.accountID == null)
                        throw new InvalidDataException("The submitted account token is invalid.");

                    // Verify if the client has the rights to do this.
                    SpecialOpsFlags flags = (SpecialOpsFlags)token.token.specialOps;
                    if (!flags.HasFlag(SpecialOpsFlags.UploadTheme))
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");

                    // A non-numeric entry in categories makes int.Parse throw FormatException
                    // here, before InsertTheme runs.
                    DALThemes dalThemes = new DALThemes();
                    // categories are read before the theme is stored, so a bad list stores nothing
                    int[] categoryPKs = string.IsNullOrEmpty(categories) ? null : Array.ConvertAll(categories.Split(','), int.Parse);

                    // int.Parse on either id throws FormatException before anything is stored.
                    // kvp.Key is the new theme's key, and kvp.Value is the path sent back to the
                    // client.
                    var kvp = dalThemes.InsertTheme(themeXml, int.Parse(productTypeId), int.Parse(productSubTypeId), designerName,
                        editorName,
                        tags,
                        lowresThumbnail,
                        highresThumbnail
                        );

                    // categoriesArray has the same length as categoryPKs because both come from
                    // splitting the same string, so index i lines up. For "4,9" the theme is
                    // linked to category 4, then to category 9.
                    if (!string.IsNullOrEmpty(categories))
                    {
                        string[] categoriesArray = categories.Split(',');
                        for (int i = 0; i < categoriesArray.Length; i++)
                        {
                            dalThemes.InsertThemeThemeCategory(kvp.Key, categoryPKs[i]);
                        }
                    }
                    else
                    {
                        // -1 means no category without a parent was found.
                        long blankCategoryPk = -1;
                        using (var dc = VellevanXDataContext.GetInstance())
                        {
                            // When the caller lists no categories, the theme is linked to the
                            // first category whose parentCategory is null.
                            MDSThemeCategory themeCategory = dc.MDSThemeCategories.FirstOrDefault(c => c.parentCategory == null);
                            if (themeCategory != null)
                            {
                                blankCategoryPk = themeCategory.pk;
                            }
                        }

                        // If no such category exists, the theme is stored with no category link.
                        if (blankCategoryPk > 0)
                        {
                            dalThemes.InsertThemeThemeCategory(kvp.Key, blankCategoryPk);
                        }

                    }
                    rootElement.Add(new XElement("Result", "0"));

                    // On success the Message element holds nested id and path elements; on failure
                    // it holds plain text.
                    rootElement.Add(new XElement("Message", new XElement("id", kvp.Key), new XElement("path", kvp.Value)));
                }
                catch (Exception ex)
                {
                    // Logging happens before the error is mapped, so every failure, missing
                    // arguments included, writes a warning event. The inner exception's message is
                    // appended directly after the outer one.
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", ex.Message + "Inner exception: " + (ex.InnerException != null ? ex.InnerException.Message : string.Empty),
                       System.Diagnostics.EventLogEntryType.Warning, (int)LoggingErrorCodes.WebServiceMessage, 0);

                    // XmlException maps to XMLSyntaxError. Because the type match is exact,
                    // subclasses fall through to OtherError.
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
