/*
 * Builds the theme navigation XML by requesting GetThemeNav with the same query string, gzips it,
 * and publishes it to S3 under a path keyed by product type and version. The account token must
 * carry UploadTheme. The upload is staged in steps: the new file goes to a Temp key, the current
 * file is copied to an Old key, and then Temp is copied over the live key. If that last copy
 * fails, Old is copied back. The Temp key is deleted in every case, and the response is a
 * ServiceResult whose Result is 0 or -1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;

using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Helpers;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using System.Web;
using System.Collections.Specialized;


namespace Server.Services.Themes
{
    public partial class PublishThemes : System.Web.UI.Page
    {
        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                XElement rootElement = new XElement("ServiceResult");
                string productTypeId = Request["id"];
                string version = Request["version"];
                string lang = Request["lang"];
          
                try
                {
                    // The value is read from "id", although the error message names "typeId".
                    if (string.IsNullOrEmpty(productTypeId))
                        throw new ArgumentException("A required argument is missing.", "typeId");
                    if (string.IsNullOrEmpty(version))
                        throw new ArgumentException("A required argument is missing.", "version");
                    // lang defaults to "en" here. It is not forwarded on its own; GetThemeNav
                    // applies the same default.
                    if (string.IsNullOrEmpty(lang))
                        lang = "en";

                    AccountToken token = Account.GetDecryptedToken(Request["token"]);
                    if (token == null || token.token.accountID == null)
                        throw new InvalidDataException("The submitted account token is invalid.");

                    // Verify if the client has the rights to do this.
                    SpecialOpsFlags flags = (SpecialOpsFlags)token.token.specialOps;
                    if (!flags.HasFlag(SpecialOpsFlags.UploadTheme))
                        throw new UnauthorizedAccessException("The client account does not have access to this service.");

                    string bucket = Pilot.Access["MDSBucket"];

                    // Only the page name in the URL is replaced, so the query string passes
                    // through unchanged. For example,
                    // ...PublishThemes.aspx?id=5&version=2&token=... is requested as
                    // ...GetThemeNav.aspx?id=5&version=2&token=....
                    StreamReader streamReader = new StreamReader(WebRequest.Create(Request.Url.OriginalString.Replace("PublishThemes", "GetThemeNav")).GetResponse().GetResponseStream());
                    string result = streamReader.ReadToEnd();
                    streamReader.Close();

                    S3Helper s3 = new S3Helper(bucket,false, null, Pilot.Access["awsMDSAccessKeyId"], Pilot.Access["awsMDSSecretAccessKey"]);

                    MemoryStream msdata = new MemoryStream();
                    // leaveOpen is true so msdata stays usable after the GZipStream is disposed.
                    // Disposing writes the gzip trailer, which is why the stream is read only
                    // after this block.
                    using (GZipStream memstream = new GZipStream(msdata, CompressionMode.Compress, true))
                    {
                        byte[] themesNavXML = Encoding.UTF8.GetBytes(result);
                        memstream.Write(themesNavXML, 0, themesNavXML.Length);
                        memstream.Flush();
                    }
                    // Rewinds the stream so the upload starts from the first compressed byte.
                    msdata.Position = 0;

                    // With id 5 and version 2, the keys are metadata/ThemeNav5V2.xml,
                    // metadata/ThemeNav5V2-Old.xml and metadata/ThemeNav5V2-Temp.xml.
                    string path = String.Format("metadata/ThemeNav{0}V{1}.xml", productTypeId, version);
                    string pathOld = String.Format("metadata/ThemeNav{0}V{1}-Old.xml", productTypeId, version);
                    string pathTemp = String.Format("metadata/ThemeNav{0}V{1}-Temp.xml", productTypeId, version);

                    NameValueCollection additionalHeaders = new NameValueCollection();
                    // These headers are stored with the object, so clients that fetch it
                    // decompress it and may cache it for 600 seconds.
                    additionalHeaders.Add("content-encoding", "gzip");
                    additionalHeaders.Add("content-type", "application/xml");
                    additionalHeaders.Add("Cache-Control", "public,max-age=600,s-maxage=600");

                    s3.CopyStreamToS3(msdata, pathTemp, 3, 30.0, true, additionalHeaders);
                    // Copies the live file to Old before it is overwritten, so a failed swap can
                    // restore it.
                    s3.CopyObject(bucket, path, bucket, pathOld, 3, 30.0, false);

                    try
                    {
                        try {
                            s3.CopyObject(bucket, pathTemp, bucket, path, 3, 30.0, true);
                        }
                        catch (Exception exception) {
                            //if the copy fails, rollback the current version back to the old one
                            s3.CopyObject(bucket, pathOld, bucket, path, 3, 30.0, true);
                            // After a rollback the Old copy is removed; after a successful swap it
                            // stays in the bucket.
                            s3.DeleteObject(bucket, pathOld, 3, 30.0);
                            throw new ApplicationException("Failed to replace the old theme navigation file.", exception);
                        }
                    }
                    finally {
                        // Runs on both success and failure, so the Temp object is always removed.
                        s3.DeleteObject(bucket, pathTemp, 3, 30.0);
                    }

                    rootElement.Add(new XElement("Result", 0));
                }
                catch (Exception ex)
                {
                    // Every failure shares the code -1; this page has no per-cause codes.
                    rootElement.Add(new XElement("Result", -1));
                    rootElement.Add(new XElement("Message", ex.Message));
                }
                Response.Clear();
                Response.ContentType = "text/xml";
                // Writes the element's string form.
                Response.Write(rootElement);
                Response.End();

            }
        }

        #endregion
    }
}
