/*
 * Stores an uploaded settings document for the account named by a token, and answers with an XML
 * result code. The token comes from the tokenData cookie when present, otherwise from the token
 * parameter. The first posted file is decoded and, if the client sent a hash, checked against it.
 * It is then handed to the XmlSettings subclass chosen by settingsName, whose SaveXML writes it.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;


using System.Text;

using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Objects;

using VellevanX.Core;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;

using Core.Helpers;

public partial class SaveSettingsXML : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;
    protected void Page_Load(object sender, System.EventArgs e)
    {
        Response.ContentType = "text/xml";

        // Starts as UnknownError, so every early return without its own code sends that value: an
        // unknown settingsName, a failed save or any exception.
        String resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UnknownError);

        try
        {
            string token = "";
            if (Request.Cookies["tokenData"] != null)
                token = Request.Cookies["tokenData"].Value;
            else
                token = Request["token"];

            string settingsName = Request["settingsName"];
            // A missing fileHash becomes empty, which skips the hash check; the value is
            // upper-cased for comparison with the computed hash.
            string fileHash = (Request["fileHash"] ?? "").ToUpper();

            // A request with no file, no settings name or no token gets ErrorWhileUploadingXml
            // before any decoding.
            if (Request.Files.Count < 1 || String.IsNullOrEmpty(settingsName) || String.IsNullOrEmpty(token))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ErrorWhileUploadingXml);
                return;
            }

            var accountToken = Account.GetDecryptedToken(token);
            if (accountToken == null)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
                return;
            }

            HttpPostedFile fileData = Request.Files[0];
            byte[] bytes = new byte[fileData.ContentLength];
            fileData.InputStream.Read(bytes, 0, bytes.Length);

            var encoder = new System.Text.UTF8Encoding();

            // A gzip Content-Encoding header means the body is decompressed as Unicode text;
            // otherwise the bytes are decoded as UTF-8.
            var settingsData = (Request.Headers["Content-Encoding"] == "gzip" ? CompressHelper.GZipDecompressToString(bytes, CompressHelper.TextEncoding.Unicode) : encoder.GetString(bytes));

            if (!String.IsNullOrEmpty(fileHash))
            {
                HashHelper hashHelper = new HashHelper();
                hashHelper.ComputeHashFromString(settingsData);
                // The hash is computed over the decoded text, not the uploaded bytes, so the
                // client must hash the same text it compressed.
                if (fileHash != hashHelper.ComputeHashFromString(settingsData))
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FileHashMatchError);
                    return;
                }
            }

            XmlSettings settingsObject;
            // Only the two names below are accepted; any other name returns with UnknownError.
            switch (settingsName)
            {
                case "CalendarDays":
                    settingsObject = new CalendarDays(accountToken.token.accountID, settingsData);
                    break;
                case "VellevanPreferences":
                    settingsObject = new VellevanPreferences(accountToken.token.accountID, settingsData);
                    break;
                default:
                    return;
            }

            if (!(settingsObject.SaveXML()))
                return;

            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OK); 
        }
        catch
        {
            return;
        }
        finally
        {
            // Runs on every path, so one result document is written before the response ends.
            Response.Write(resultXML);
            Response.End();
        }
    }

}
