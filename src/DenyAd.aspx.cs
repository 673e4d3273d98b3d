/*
 * Handles a request to deny an ad for a project. It validates the token and the reason, asks
 * ProjectAd to send the parent-ad-denied email, and always answers with return-code XML.
 * IsValidPostFormat must run first, because it fills projectID, denyReason and the account token
 * that Page_Load reads next. Every exit path, including exceptions, leaves its answer in
 * resultXML, and the finally block writes that as the whole response body. Monitoring counts every
 * call, but records success and elapsed counter ticks only when the email step reports SUCCESS.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;

using VellevanX.Core;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;
using SystemEventLog = VellevanX.Core.Logger.Logger.SystemEventLog;

public class DenyAd : System.Web.UI.Page
{
    /// <summary>
    /// Holds the reply built by whichever path leaves Page_Load. During validation it also receives
    /// CheckToken's own output.
    /// </summary>
    private string resultXML = string.Empty;
    private VellevanX.Core.DataAccessServices.AccountToken accountTokenUnEncrypted;
    /// <summary>
    /// Deny text taken from the r parameter. It is set only after the token check passes, and it is
    /// never empty on a valid request.
    /// </summary>
    public string denyReason = "";
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    /// <summary>
    /// Stays -1 until validation overwrites it with the parsed projectPK.
    /// </summary>
    private long projectID = -1;

    /// <summary>
    /// Reads the high-resolution performance counter. The difference of two readings is elapsed
    /// time in counter ticks, not milliseconds.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);

    protected void Page_Load(object sender, EventArgs e)
    {
        long ticks0 = 0;
        long ticks1 = 0;

        Response.ContentType = "text/xml";

        try
        {
            QueryPerformanceCounter(ref ticks0);

            MonitoringClass monitoring = new MonitoringClass();
            monitoring.ProjectShareCall();

            // On failure the reply is always replaced with UNKNOWN_ERROR, which discards any XML
            // that CheckToken put in resultXML.
            if (!IsValidPostFormat())
            {
                // The inner try keeps a logging or XML failure from escaping, and the return still
                // passes through the finally block.
                try
                {
                    SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                     "DenyAd.Page_Load: invalid post format: <" + Request.Path + ">",
                        System.Diagnostics.EventLogEntryType.Warning,
                        (int)LogEvents.EXECUTION_EVENT,
                        (short)0
                        );
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UNKNOWN_ERROR);
                }
                catch { }
                return;
            }

            ProjectAd projectAd = new ProjectAd();

            // Starts as UNKNOWN_ERROR, so a send that never sets the code is reported as a
            // failure.
            ReturnCodes returnCodes = ReturnCodes.UNKNOWN_ERROR;

            projectAd.SendParentAdDeniedEmail(projectID, denyReason, ref returnCodes);

            // Failures return before the success counter and timing, so only successful sends are
            // timed.
            if (returnCodes != ReturnCodes.SUCCESS)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(returnCodes);
                return;
            }

            monitoring.ProjectShareSuccessCall();
            QueryPerformanceCounter(ref ticks1);
            monitoring.ProjectShareResponseTime(ticks1 - ticks0);


            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS);
            return;
        }
        catch (Exception ex)
        {
            try
            {
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0",
                    ex,
                   (int)LogEvents.EXECUTION_EVENT,
                   (short)0);

                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UNKNOWN_ERROR);
            }
            catch { }
            return;
        }
        finally
        {
            // Clear drops anything buffered earlier, so the body is exactly resultXML. End then
            // stops the page so nothing is appended.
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
            // The token comes from the token parameter, or from tokenData when token is absent.
            // The installation Guid is read from configuration, and a malformed value throws into
            // the catch below.
            if (TokenHelper.CheckToken(Request.Params["token"] ?? Request["tokenData"], new Guid(Pilot.Access["vellevanInstallationID"]), out accountTokenUnEncrypted, out resultXML, true) != ReturnCodes.SUCCESS)
                return false;

            // TryParse writes 0 on failure. A missing or non-numeric projectPK therefore gives
            // projectID 0 rather than -1, and validation does not reject it.
            long.TryParse(Request.Params["projectPK"], out projectID);

            // The reason is required: a null or empty r rejects the request.
            if (string.IsNullOrEmpty(Request["r"]))
                return false;

            denyReason = Request["r"];

            return true;
        }
        catch (Exception e)
        {
            // Any exception here, such as a bad Guid, is logged and treated as an invalid post.
            try
            {
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0",
                    e,
                    (int)LogEvents.EXECUTION_EVENT,
                    (short)0);
            }
            catch { }
            return false;
        }
    }

    #region Web Form Designer generated code
    /// <summary>
    /// InitializeComponent is empty, so this override only passes through to base.OnInit.
    /// </summary>
    override protected void OnInit(EventArgs e)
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
    #endregion
}
