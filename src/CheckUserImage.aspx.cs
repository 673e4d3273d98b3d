/*
 * Tells a client whether the server's stored copy of an image is still current, and answers with
 * an XML result code. Page_Load times the request with the Windows high-resolution performance
 * counter. It reports a check call, a success call and the elapsed ticks to MonitoringClass.
 * IsValidPostFormat parses the client ID, quality, installation ID and optional file hash, and
 * decrypts the token. QueryDatabase then loads the stored image record and compares it with those
 * values. The finally block always writes resultXML.
 */
using System;
using System.Web;
using System.Web.UI;

using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using System.Runtime.InteropServices;

public partial class CheckUserImage : System.Web.UI.Page
{
    private Guid _clientID = Guid.Empty;
    private Guid _installationID = Guid.Empty;
    /// <summary>
    /// Quality level the client holds; the stored image counts as outdated when its own quality is
    /// lower than this.
    /// </summary>
    private int _quality;
    /// <summary>
    /// Upper-cased hash sent by the client, or empty when none was sent; an empty value turns the
    /// hash comparison off.
    /// </summary>
    private string _fileHash = string.Empty;
    private String resultXML = String.Empty;
    private AccountToken accountTokenUnEncrypted;

    /// <summary>
    /// Fills ticks with the current performance-counter value; the difference between two readings
    /// is in raw counter ticks, not in milliseconds.
    /// </summary>
    [DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);

    protected void Page_Load(object sender, System.EventArgs e)
    {
        long startLong = 0;
        long endLong = 0;

        Response.ContentType = "text/xml";

        try
        {
            QueryPerformanceCounter(ref startLong);
            var monitoringClass = new MonitoringClass();
            monitoringClass.ImageUploadCheckCall();

            // Parse and validate post
            if (!IsValidPostFormat())
            {
                try
                {
                    // resultXML is not set on this path. After a token failure it already holds an
                    // InvalidToken reply; after a parse error it keeps its initial empty string.
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "CheckUserImage: invalid post format", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                }
                catch
                {
                }
               
                return;
            }

            ReturnCodes returnCode = ReturnCodes.UnknownError;
            QueryDatabase(out returnCode);

            // Counted as a success whenever QueryDatabase returns normally, including when the
            // result is ImageOutdated.
            monitoringClass.ImageUploadCheckSuccessCall();

            QueryPerformanceCounter(ref endLong);
            // Elapsed time is measured in raw counter ticks and is recorded only for requests that
            // pass validation and the lookup.
            monitoringClass.ImageUploadCheckResponseTime(endLong - startLong);

            resultXML = ReturnCodesHelper.BuildResultXML(returnCode);
        }
        catch (System.Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LogEvents.EXECUTION_EVENT, 0);
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UnknownError);
            }
            catch
            {
            }
        }
        finally
        {
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }

    /// <summary>
    /// Sets ImageOutdated when the stored quality is below the requested one, or when a hash was
    /// sent and differs from the stored hash; otherwise it sets OK. Example: stored quality 50 and
    /// requested quality 80 give ImageOutdated even if the hashes match. A lookup that does not
    /// return OK throws, and Page_Load reports that as UnknownError.
    /// </summary>
    private void QueryDatabase(out ReturnCodes returnCode)
    {
        DALUserImage dbImageHelper = new DALUserImage();
        returnCode = ReturnCodes.UnknownError;

        // Get information from the database, returnDB should not be null
        UserImage returnDB = dbImageHelper.GetImage(accountTokenUnEncrypted, _clientID, out returnCode);
        if (returnCode != ReturnCodes.OK)
        {
            throw new Exception("Error while updating UserImage. Error code: " + returnCode.ToString());
        }

        String dbClientID = returnDB.ClientID;
        // The hash comparison is case-sensitive, and the request value was already upper-cased in
        // IsValidPostFormat.
        if (returnDB.Quality < _quality || (_fileHash != string.Empty && _fileHash != returnDB.FileHash))
        {
            returnCode = ReturnCodes.ImageOutdated;
            return;
        }
        returnCode = ReturnCodes.OK;
    }

    private bool IsValidPostFormat()
    {
        try
        {
            _clientID = new Guid(Request.Params["clientID"]);
            // A missing quality parameter fails at ToString, and a non-numeric one fails in
            // Int32.Parse; the catch turns both into false.
            _quality = Int32.Parse(Request.Params["quality"].ToString().ToUpper());
            _installationID = new Guid(Request.Params["installationID"]);
            if (Request.Params["fileHash"] != null)
            {
                _fileHash = Request.Params["fileHash"].ToString().ToUpper();
            }
            else
            {
                _fileHash = string.Empty;
            }

            // A token that cannot be decrypted is answered with InvalidToken. So is a token whose
            // installationID differs from the posted one in 32-digit form without dashes.
            accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["token"]);
            if (accountTokenUnEncrypted == null)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
                return false;
            }
            else if (accountTokenUnEncrypted.token.installationID != _installationID.ToString("N"))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
                return false;
            }
            
            return true;
        }
        catch (System.Exception e)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", e, (int)LogEvents.EXECUTION_EVENT, 0);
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
