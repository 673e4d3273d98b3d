/*
 * Handles a request to export a project. It checks the installation and the account token, reads a
 * project key and a comma-separated recipient list from the request, and passes them to
 * DALUserProject.ExportPSPA under the token's account. IsValidPostFormat must run first, because
 * it fills the fields that Page_Load reads afterwards. Every outcome, thrown exceptions included,
 * ends as a result XML document written by the finally block.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.InteropServices;
using VellevanX.Core;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;
using VellevanX.Core.VO;
using VellevanX.Core.DataAccessServices;

public partial class ExportPSPA : System.Web.UI.Page
{
    /// <summary>
    /// Holds the response body, which comes either from ReturnCodesHelper or from
    /// TokenHelper.CheckToken through its out parameter.
    /// </summary>
    private string resultXML = string.Empty;

    /// <summary>
    /// Stays -1 only until IsValidPostFormat runs; long.TryParse then sets it to 0 when projectPK
    /// is missing or not numeric.
    /// </summary>
    private long projectPK = -1;
    private AccountToken accountTokenUnEncrypted = null;

    /// <summary>
    /// Stays null when no recipients parameter was sent.
    /// </summary>
    private string[] emails;

    /// <summary>
    /// Reads the high-resolution performance counter into the given tick variable.
    /// </summary>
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

            // Check the validty of the post object
            if (IsValidPostFormat() == false)
            {
                // Unsuccessful submission
                try { Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "ExportProjectAds.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0); }
                catch { }

                // Any result that CheckToken wrote into resultXML is replaced here with
                // BadPostFormat.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.BadPostFormat);
                // The finally block still runs after this return, so a response is always written.
                return;
            }
                        
            string recipients = string.Empty;
            if (emails != null)
            {
                foreach (string email in emails)
                {
                    if (email.Contains("@"))
                    {
                        recipients += "," + email;
                    }
                }
            }

            ReturnCodes resultCode = ReturnCodes.Unknown;
            DALUserProject dalUserProject = new DALUserProject();
            // The export reports its outcome through resultCode rather than by throwing.
            dalUserProject.ExportPSPA(this.projectPK, this.accountTokenUnEncrypted.token.accountID, recipients, out resultCode);
            if (resultCode != ReturnCodes.Success)
            {
                this.resultXML = ReturnCodesHelper.BuildResultXML(resultCode);
                return;
            }

            // Wallclock
            QueryPerformanceCounter(ref end);

            this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success);
        }
        catch (Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LogEvents.EXECUTION_EVENT, 0);

                this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAIL);
            }
            catch { }
        }
        finally
        {
            // Clearing first drops anything already buffered, so the XML document is the whole
            // body; Response.End then stops further page processing.
            Response.Clear();
            Response.ContentType = "text/xml";

            Response.Write(resultXML);
            Response.End();
        }
    }

    private bool IsValidPostFormat()
    {
        try
        {
            if (!InstallationHelper.ValidateInstallation(this.Request))
            {
                return false;
            }

            // A token parameter takes precedence over tokenData, and useTestToken is set to true
            // for this call.
            if (TokenHelper.CheckToken(Request.Params["token"] ?? Request["tokenData"], new Guid(Pilot.Access["vellevanInstallationID"]), out this.accountTokenUnEncrypted, out this.resultXML, useTestToken: true) != ReturnCodes.Success)
                return false;

            long.TryParse(Request.Params["projectPK"], out projectPK);

            string emailAddresses = Request.Params["recipients"];
            // Blank or whitespace-only input leaves emails null; empty pieces between commas are
            // dropped.
            if (!string.IsNullOrWhiteSpace(emailAddresses))
                emails = emailAddresses.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            return true;
        }
        catch (Exception unhandledEx)
        {
            // Errors raised while logging are swallowed so the method can still return false.
            try { Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", unhandledEx, (int)LogEvents.EXECUTION_EVENT, 0); }
            catch { }
            return false;
        }
    }
}
