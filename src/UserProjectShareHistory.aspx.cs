/*
 * Returns the caller's project share history for an optional date range as result XML.
 * IsValidPostFormat checks the installation ID and token and reads the optional from and to dates
 * into fields. Page_Load passes the account and the range to the data layer and wraps the returned
 * XML. The finally block always writes resultXML and ends the response.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Utility;
using VellevanX.Core.Schemas;

public class UserProjectShareHistory : System.Web.UI.Page
{
    /// <summary>
    /// Gives raw counter ticks. The response time recorded below is a difference of two readings.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);

    private Guid _installationID = Guid.Empty;
    /// <summary>
    /// With no from or to parameter, the range is unbounded at that end (MinValue to MaxValue).
    /// </summary>
    private DateTime fromDate = DateTime.MinValue;
    private DateTime toDate = DateTime.MaxValue;
    private string resultXML = string.Empty;

    private AccountToken accountTokenUnEncrypted;

    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        long start = 0;
        long end = 0;

        Response.ContentType = "text/xml";

        try
        {
            // log performance start counter
            QueryPerformanceCounter(ref start);

            var perf = new MonitoringClass();
            perf.ProjectShareHistoryCall();

            if (!IsValidPostFormat())
            {
                try
                {
                    SystemEventLog.WriteMessage(Pilot.Access["applicationName"], "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                    // A token failure already stored in resultXML is kept. Otherwise
                    // InvalidPostFormat is sent.
                    if (String.IsNullOrEmpty(resultXML))
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidPostFormat);
                }
                catch
                {
                }
                return;
            }

            // extract and read xml
            var retCode = ReturnCodes.Failed;
            var userProject = new DALUserProject();
            var projectsXML = string.Empty;
            // retCode is filled by the call. Any result other than Success returns that code with
            // no payload.
            projectsXML = userProject.ShareUserProjectHistory(accountTokenUnEncrypted.token.accountID, fromDate, toDate, out retCode);

            if (retCode != ReturnCodes.Success)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(retCode);
                return;
            }

            perf.ProjectShareHistorySuccessCall();
            QueryPerformanceCounter(ref end);
            perf.ProjectShareHistoryResponseTime(end - start);

            // retCode is Success at this point, so this wraps the history XML as a success result.
            resultXML = ReturnCodesHelper.BuildResultXML(retCode, projectsXML);
            return;
        }
        catch (Exception ex)
        {
            try
            {
                SystemEventLog.WriteException(Pilot.Access["applicationName"], ex);
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Failed);
            }
            catch
            {
            }
            return;
        }
        finally
        {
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
            string varValue = string.Empty;
            
            varValue = Request.Params["installationID"];
            if (varValue == null || varValue == string.Empty)
            {
                return false;
            }
            // A value that is not a Guid throws, and the catch below turns that into false.
            _installationID = new Guid(Request.Params["installationID"]);

            if (TokenHelper.CheckToken(Request.Params["token"], _installationID, out accountTokenUnEncrypted, out resultXML, false) != ReturnCodes.Success)
            {
                return false;
            }

            // Dates are parsed with DateTime.Parse, which uses the server's current culture. An
            // unparseable value throws, and the method returns false.
            varValue = Request.Params["from"];
            if (varValue != null && varValue != string.Empty)
            {
                fromDate = DateTime.Parse(varValue);
            }

            varValue = Request.Params["to"];
            if (varValue != null && varValue != string.Empty)
            {
                toDate = DateTime.Parse(varValue);
            }

            return true;
        }
        catch (Exception ex)
        {
            try
            {
                SystemEventLog.WriteException(Pilot.Access["applicationName"], ex);
            }
            catch
            {
            }
            return false;
        }
    }

    protected override void OnInit(EventArgs e)
    {
        InitializeComponent();
        base.OnInit(e);
    }

    private void InitializeComponent()
    {
    }
}
