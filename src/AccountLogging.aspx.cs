/*
 * Receives a log file uploaded by an authenticated installation and stores it either in an S3
 * bucket or in a local cache directory, then answers with an XML result code. Page_Load first
 * calls IsValidPostFormat, which parses the installation ID and checks the token. That call fills
 * accountTokenUnEncrypted and, when the token is rejected, resultXML. The file bytes are then
 * decoded, and gunzipped when the request says so. UpdateDatabase passes them to SaveUserLogfile,
 * which picks the storage target from the useS3 setting. On every path the finally block clears
 * the response and writes whatever resultXML holds, so each branch must set it before returning.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Diagnostics;

using System.Text;
using System.IO;
using System.Drawing.Imaging;

using VellevanX.Core;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;

using Affirma.ThreeSharp.Wrapper;

using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Objects;

using VellevanX.Core.DBContext;
using Image = VellevanX.Core.DBContext.Image;
using Core.Helpers;

public partial class AccountLogging : System.Web.UI.Page
{
    /// <summary>
    /// Parsed from the installationID parameter and passed to the token check, which must match it.
    /// </summary>
    private Guid _installationID = Guid.Empty;
    private String _emailAddress = String.Empty;
    /// <summary>
    /// Response body written by Page_Load's finally block; IsValidPostFormat may fill it through
    /// CheckToken when the token is rejected.
    /// </summary>
    private String resultXML = String.Empty;
    /// <summary>
    /// Set by TokenHelper.CheckToken; its accountID and installationID decide where the log file is
    /// stored.
    /// </summary>
    private AccountToken accountTokenUnEncrypted;

    protected void Page_Load(object sender, System.EventArgs e)
    {
        Response.ContentType = "text/xml";

        String logfile = String.Empty;
        try
        {
            // On rejection the finally block still runs after this return, so the client receives
            // whatever XML the token check produced.
            if (!IsValidPostFormat())
            {
                return;
            }

            // A request without a logfile part gives null here, which surfaces as an exception in
            // the next line and an UnknownError result.
            HttpPostedFile fileData = Request.Files["logfile"];
            // The buffer is sized from the posted file's ContentLength and filled by one Read call
            // on the upload stream.
            byte[] bytes = new byte[fileData.ContentLength];
            fileData.InputStream.Read(bytes, 0, bytes.Length);
            
            var encoder = new System.Text.UTF8Encoding();

            // A gzip Content-Encoding header means the body is compressed, and it is decompressed
            // as Unicode text; otherwise the raw bytes are decoded as UTF-8.
            logfile = (Request.Headers["Content-Encoding"] == "gzip" ? CompressHelper.GZipDecompressToString(bytes, CompressHelper.TextEncoding.Unicode) : encoder.GetString(bytes));

            ReturnCodes returnCode = ReturnCodes.UnknownError;
            // UpdateDatabase always overwrites returnCode; the UnknownError default matters only
            // if the call throws, and then the catch block builds its own result.
            UpdateDatabase(logfile, out returnCode);

            resultXML = ReturnCodesHelper.BuildResultXML(returnCode);            
        }
        catch (System.Exception exc)
        {
            // Any failure after validation is logged with the request path and reported as
            // UnknownError, including an S3 upload that failed five times.
            Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, exc, (int)LogEvents.EXECUTION_EVENT, 0);
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UnknownError);
            return;
        }
        finally
        {
            // Runs on every path, including the early return for a bad post, so the client always
            // gets an XML body; Response.End stops further page processing.
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }

    /// <summary>
    /// Stores the log file through SaveUserLogfile, logs a warning when the returned code is not
    /// OK, and hands that code back to Page_Load unchanged.
    /// </summary>
    private void UpdateDatabase(string logfile, out ReturnCodes returnCode)
    {
        returnCode = ReturnCodes.UnknownError;
        String returnPath = SaveUserLogfile(logfile, accountTokenUnEncrypted.token.accountID, accountTokenUnEncrypted.token.installationID, out returnCode);
        if (returnCode != ReturnCodes.OK)
        {
            Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Error while uploading loggile for account <" + accountTokenUnEncrypted.token.accountID + "> error code: " + returnCode.ToString(), EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
        }
    }

    /// <summary>
    /// Returns the S3 key or local file path it used, and sets returnCode to OK only after the
    /// write succeeded, so failures surface as exceptions rather than as a code. The useS3 setting
    /// must parse as a Boolean, and installationID must be a parseable GUID string.
    /// </summary>
    public String SaveUserLogfile(string logContent, String accountID, String installationID, out ReturnCodes returnCode)
    {
        returnCode = ReturnCodes.UnknownError;
        String filepath = "";

        if (Boolean.Parse(Pilot.Access["useS3"]))
        {
            filepath = GetS3Path(new Guid(installationID), accountID);
            int loopCount = 0;
            bool uploadSuccess = false;
            // Makes up to five attempts. A ThreeSharpException on attempts one to four waits 100
            // ms and retries, and the fifth is rethrown to Page_Load's catch. Other exception
            // types are not caught here and end the loop at once.
            while ((loopCount < 5) && !uploadSuccess)
            {
                try
                {
                    // A new wrapper is built for each attempt from the configured credentials, and
                    // the key from GetS3Path stays the same, so every retry targets the same
                    // object.
                    ThreeSharpWrapper api = new ThreeSharpWrapper(Pilot.Access["awsAccessKeyId"], Pilot.Access["awsSecretAccessKey"]);
                    api.AddStringObject(Pilot.Access["DevLogsBucket"], filepath, logContent, true);
                    uploadSuccess = true;
                }
                catch (Affirma.ThreeSharp.ThreeSharpException tsExp)
                {
                    if (++loopCount < 5)
                        System.Threading.Thread.Sleep(100);
                    else
                        throw tsExp; 
                }
            }
        }
        else
        {
            // In local mode the text is written with File.WriteAllText's default UTF-8 encoding to
            // a fresh GUID-named file in the cache tree.
            filepath = GetUploadFilename(new Guid(installationID), accountID);
            File.WriteAllText(filepath, logContent);
        }

        returnCode = ReturnCodes.OK;
        return filepath;
        
    }

    /// <summary>
    /// Builds a unique local path from a new GUID in 32-digit N form plus the log extension, which
    /// FilesHelper places under the global cache directory for this installation and account. The
    /// folder is created if it is missing, so the later File.WriteAllText does not fail on a
    /// missing directory.
    /// </summary>
    private String GetUploadFilename( Guid installationID, String accountID)
    {
        Guid logGuid = System.Guid.NewGuid();
        string cacheDirectory = Pilot.Access["globalCacheDirectory"];
        string folderPath = String.Empty;
        string filePath = String.Empty;
        string fileName = logGuid.ToString("N") + "." + Constants.EXT_LOG;

        FilesHelper.GetFilePath(cacheDirectory, fileName, FileTypes.LOG, installationID, accountID, out folderPath, out filePath);
        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }

        return filePath;
    }

    /// <summary>
    /// Each upload gets a fresh GUID name, so repeated uploads from one installation never collide.
    /// FilesHelper combines that name with the configured upload prefix, the file type, the
    /// installation and the account.
    /// </summary>
    private String GetS3Path( Guid installationID, String accountID)
    {
        String fileName = System.Guid.NewGuid().ToString("N");
        String prefix = Pilot.Access["uploadPrefix"];

        return FilesHelper.GetS3Path(prefix, fileName, FileTypes.LOG, installationID, accountID);
    }

    /// <summary>
    /// Returns false when installationID is malformed, because the Guid constructor throws, or when
    /// TokenHelper.CheckToken rejects the token. Exceptions are logged and turned into false, and
    /// the logging call has its own guard so a logger failure cannot escape.
    /// </summary>
    private bool IsValidPostFormat()
    {
        try
        {
            _installationID = new Guid(Request.Params["installationID"]);
            _emailAddress = Request.Params["email"];
            
            // The out parameters fill accountTokenUnEncrypted for the storage step and resultXML
            // with the rejection reply.
            if (TokenHelper.CheckToken(Request.Params["token"], _installationID, out accountTokenUnEncrypted, out resultXML, false) != ReturnCodes.OK)
            {
                return false;
            }
            
            return true;
        }
        catch (System.Exception e)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, e, (int)LogEvents.EXECUTION_EVENT, 0);
            }
            catch
            {
            }

            return false;
        }
    }

    protected override void OnInit(EventArgs e)
    {
        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
        base.OnInit(e);
    }

    /// <summary>
    ///		Required method for Designer support - do not modify
    ///		the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
    }
}
