/*
 * Removes members from a project's collaboration team. IsValidPostFormat checks the installation
 * id, the token and a numeric projectID. Page_Load then reads the uploaded collaborationRequestXML
 * file as UTF-8 text and hands it to DALUserProject.UserProjectCollaborationTeamDelete, together
 * with the account id, project id and installation id. The return code from that call becomes the
 * response. A MonitoringClass instance counts calls, completions and elapsed counter ticks, and
 * every path ends in the finally block that writes resultXML.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;

using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using VellevanX.Core;
using VellevanX.Core.Objects;
using VellevanX.Core.VO;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;
using VellevanX.Core.DataAccessServices;

public partial class UserProjectCollaborationTeamDelete : System.Web.UI.Page
{
    /// <summary>
    /// Holds the installation id as 32 hex digits without hyphens, as produced by ToString("N").
    /// </summary>
    string _installationID = string.Empty;
    /// <summary>
    /// Set only by IsValidPostFormat; a request that reaches the delete always has a parsed value.
    /// </summary>
    long projectID = -1;
    string resultXML = string.Empty;

    AccountToken accountTokenUnEncrypted = null;

    [DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref Int64 ticks);

    protected void Page_Load(object sender, System.EventArgs e)
    {
        Int64 start = 0;
        Int64 end = 0;

        Response.ContentType = "text/xml";

        try
        {
            QueryPerformanceCounter(ref start);

            MonitoringClass monitor = new MonitoringClass();
            monitor.ProjectCollaborationTeamDeleteCall();

            // lets check the validity of the post object
            if (IsValidPostFormat() == false)
            {
                // unsuccessfull submission
                try { Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0); }
                catch { }

                // Keeps the result CheckToken wrote on a token failure; other validation failures
                // report BadPostFormat.
                if (String.IsNullOrEmpty(resultXML))
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.BadPostFormat);
                return;
            }

            // load file
            System.Web.HttpPostedFile collaborationRequestXMLPostedFile = Request.Files["collaborationRequestXML"];
            // Sized from the declared ContentLength, and ReadBytes then returns at most that many
            // bytes. If no file by that name was posted, the lookup yields null and the resulting
            // exception lands in the outer catch as FAIL.
            byte[] data = new Byte[collaborationRequestXMLPostedFile.ContentLength];

            data = new System.IO.BinaryReader(collaborationRequestXMLPostedFile.InputStream).ReadBytes(data.Length);
            string collaborationRequestXML = new System.Text.UTF8Encoding().GetString(data);

            // An empty upload is reported as BadCollaborationRequestXML without calling the
            // delete.
            if (collaborationRequestXML == string.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.BadCollaborationRequestXML);
                return;
            }

            ReturnCodes returnCode = ReturnCodes.Unknown;           

            DALUserProject dalUserProject = new DALUserProject();
            // The outcome comes back through returnCode rather than as an exception.
            dalUserProject.UserProjectCollaborationTeamDelete(this.accountTokenUnEncrypted.token.accountID, this.projectID, _installationID, collaborationRequestXML, out returnCode);

            // form xml results page
            resultXML = ReturnCodesHelper.BuildResultXML(returnCode);

            // Counted as a success whatever returnCode the delete reported.
            monitor.ProjectCollaborationTeamDeleteSuccessCall();

            // Wallclock
            QueryPerformanceCounter(ref end);

            monitor.ProjectCollaborationTeamDeleteResponseTime(end - start);
        }
        catch (Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LogEvents.EXECUTION_EVENT, 0);

                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAIL);
            }
            catch { }
        }
        finally
        {
            Response.Clear();
            Response.ContentType = "text/xml";

            Response.Write(resultXML);
            Response.End();
        }
    }

    bool IsValidPostFormat()
    {
        try
        {
            String tempInstallationID = string.Empty;

            tempInstallationID = this.Request.Params["installationID"];
            if (tempInstallationID == null || tempInstallationID == string.Empty)
            {
                return false;
            }
            else
            {
                // Parsing and reformatting normalizes the id, so braced or hyphenated input yields
                // the same string; a malformed id throws, and the catch returns false.
                _installationID = new Guid(Request.Params["installationID"]).ToString("N");
            }

            // A token parameter takes precedence over tokenData; the normalized id is parsed back
            // into a Guid for the check.
            if (TokenHelper.CheckToken(Request.Params["token"] ?? Request["tokenData"], new Guid(_installationID), out this.accountTokenUnEncrypted, out this.resultXML) != ReturnCodes.Success)
                return false;

            string tempProjectID = Request.Params["projectID"];

            // projectID is required here; a non-numeric value makes Int64.Parse throw, and the
            // request fails validation.
            if (tempProjectID == null || tempProjectID == string.Empty)
            {
                return false;
            }

            projectID = System.Int64.Parse(tempProjectID);

            return true;
        }
        catch (Exception unhandledEx)
        {
            try { Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", unhandledEx, (int)LogEvents.EXECUTION_EVENT, 0); }
            catch { }
            return false;
        }
    }

    #region Web Form Designer generated code
    override protected void OnInit(EventArgs e)
    {
        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
        base.OnInit(e);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {

    }
    #endregion
}
