/*
 * Accepts an uploaded project XML and either shares the project or, when a proof type is posted,
 * requests a proof render of the chosen pages. IsValidPostFormat checks the token and clientID and
 * reads the optional proof settings. A shared request, one without a proof type, must also pass a
 * captcha check. Page_Load then reads the posted file, calls the matching data-access method,
 * records timing with QueryPerformanceCounter ticks, and builds resultXML. The finally block
 * always writes resultXML as the response and ends it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using Newtonsoft.Json;

using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Utility;
using VellevanX.Core.Schemas;
using System.Net;
using VellevanX.Core.Helpers;

public class UserProjectShare : System.Web.UI.Page
{
    /// <summary>
    /// Gives raw high-resolution counter ticks. The response time recorded below is a difference of
    /// these ticks.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);

    /// <summary>
    /// Any value of 0 or more selects a proof request. Any negative value selects sharing.
    /// </summary>
    private int proofType = -1;      // -1 = no proof render
    private string fbUID = string.Empty;
    private string resultXML = string.Empty;
    private string pagesToRender = string.Empty;
    /// <summary>
    /// Filled from serverProjectID and used only by the proof request.
    /// </summary>
    private long projectID = -1;

    private AccountToken accountTokenUnEncrypted;
    private string clientID;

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
            perf.ProjectShareCall();

            if (!IsValidPostFormat())
            {
                try
                {
                    SystemEventLog.WriteMessage(Pilot.Access["applicationName"], "UserProjectShare.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                    // An error result that IsValidPostFormat already set, such as a token failure
                    // or Locked from the captcha, is kept. Only an empty result is filled in with
                    // InvalidPostFormat.
                    if (String.IsNullOrEmpty(resultXML))
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidPostFormat);
                }
                catch
                {
                }
                return;
            }

            // extract and read xml
            HttpPostedFile postedXMLFile = Request.Files["shareProjectXML"];
            // A missing shareProjectXML file gives a null reference here, which the outer catch
            // turns into Failed.
            var bytes = new byte[postedXMLFile.ContentLength];
            postedXMLFile.InputStream.Read(bytes, 0, bytes.Length);
            var utf = new UTF8Encoding();
            var xml = utf.GetString(bytes);

            // An empty upload decodes to an empty string and is rejected before any database call.
            if (xml == string.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.XMLFileMissing);
                return;
            }

            // save share data in DB
            var retCode = ReturnCodes.Failed;
            var userProject = new DALUserProject();
            var userProjectSharedPK = 0L;
            // The proof path never sets userProjectSharedPK, so a successful proof request reports
            // 0 as the shared key.
            if (proofType >= 0)
            {
                userProject.RequestUserProjectProof(projectID, accountTokenUnEncrypted.token.accountID, clientID, xml, pagesToRender, (ProofType)proofType, out retCode);
            }
            else
            {
                userProject.ShareUserProject(accountTokenUnEncrypted.token.accountID, clientID, xml, out retCode, out userProjectSharedPK);
            }

            if (retCode != ReturnCodes.Success)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(retCode);
                return;
            }

            perf.ProjectShareSuccessCall();
            QueryPerformanceCounter(ref end);
            // The time is recorded in raw counter ticks, not milliseconds.
            perf.ProjectShareResponseTime(end - start);
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, "<UserProjectSharedPK>" + userProjectSharedPK.ToString() + "</UserProjectSharedPK>");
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
            
            // The token may come from either the "token" or the "tokenData" parameter. The
            // installation ID comes from configuration, not from the request.
            var tokenResult = TokenHelper.CheckToken(Request.Params["token"] ?? Request["tokenData"], new Guid(Pilot.Access["vellevanInstallationID"]), out accountTokenUnEncrypted, out resultXML, true);
            if (tokenResult != ReturnCodes.Success)
            {
                return false;
            }

            varValue = Request.Params["clientID"];
            if (varValue == null || varValue == string.Empty)
            {
                return false;
            }
            // clientID is normalised to 32 hex digits with no hyphens. A value that is not a Guid
            // throws, and the method returns false.
            clientID = new Guid(varValue).ToString("N");

            fbUID = Request.Params["fbUID"];
            // A missing or non-numeric proofType makes this a share request, which then needs the
            // captcha.
            if (!int.TryParse(Request.Params["proofType"], out proofType))
            {
                proofType = -1;  // no proof render
            }
            pagesToRender = Request.Params["pagesToRender"] != null ? Request.Params["pagesToRender"] : String.Empty;
            // A missing or invalid serverProjectID leaves projectID at 0.
            long.TryParse(Request.Params["serverProjectID"], out projectID);

            // Only share requests are verified with the captcha service. Proof requests skip it.
            if (proofType < 0)
            {
                try
                {
                    string captchaResult;
                    using (var webClient = new WebClient())
                        captchaResult = webClient.DownloadString(
                            String.Format(
                                Pilot.Access["captchaVerifyURL"] + "?secret={0}&response={1}",
                                Pilot.Access["captchaSecret"], Request.Params["response"]));
                    // The service's JSON reply is mapped to CaptchaResponse, and only its Success
                    // flag is used.
                    var captchaResponse = JsonConvert.DeserializeObject<CaptchaResponse>(captchaResult);

                    //When using invisible captcha, failure is thrown as a google exception
                    if (!captchaResponse.Success) 
                    {
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Locked);
                        return false;
                    }
                }
                catch (WebException ex)
                {
                    SystemEventLog.WriteException(Pilot.Access["applicationName"], ex);
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Locked);
                    return false;
                }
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
