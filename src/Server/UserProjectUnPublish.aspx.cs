/*
 * Unpublishes a client's project for the token's account, purging its cached copy first, and
 * replies in XML or JSON. IsValidPostFormat requires installationID, a valid token and clientID.
 * Page_Load then calls PurgeCachedProject and, only if that succeeds, UnPublishUserProject. Each
 * outcome builds resultXML and resultJSON with the same code, and the finally block picks one by
 * the responseFormat parameter, so both must be set wherever a reply is built.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions; // Required for Regex
using System.Web.SessionState;
using System.Security.Cryptography;
using VellevanX.Core;
using System.Diagnostics;
using System.Web.UI.WebControls;
using VellevanX.Core.Logger;
using System.Web;
using VellevanX.Core.Helpers;
using VellevanX.Core.Utility;
using VellevanX.Core.DataAccessServices;

namespace Server
{
    public class UserProjectUnPublish : System.Web.UI.Page
    {
        #region Local

        /// Counter variable
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref Int64 ticks);

        AccountToken accountTokenUnEncrypted;
        /// <summary>
        /// N-format string, parsed back into a Guid for CheckToken and passed as text to
        /// UnPublishUserProject.
        /// </summary>
        private String _installationID = String.Empty; // installationID passed on querystring or argument
        /// <summary>
        /// Set only when validation succeeds, as 32 hex digits with no hyphens.
        /// </summary>
        private String clientID;
        private String resultXML = string.Empty;
        /// <summary>
        /// The reply for responseFormat=json, set beside resultXML with the same code.
        /// </summary>
        private String resultJSON = string.Empty;

        #endregion

        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(Object sender, EventArgs e)
        {
            Int64 queryPerfCounter1 = 0;
            Int64 queryPerfCounter2 = 0;
            Response.ContentType = "text/xml";

            try
            {
                // Starts a stop watch
                QueryPerformanceCounter(ref queryPerfCounter1);

                MonitoringClass monitoringCounter = new MonitoringClass();
                monitoringCounter.ProjectUnPublishCall();
                if (!IsValidPostFormat())
                {
                    try
                    {
                        VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT);
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileUpload);
                        resultJSON = ReturnCodesHelper.BuildResultJSON(ReturnCodes.InvalidFileUpload);
                    }
                    catch { }
                    return;
                }

                ReturnCodes returnCodes = ReturnCodes.InvalidFileUpload;
                DALUserProject dalUserProject = new DALUserProject();

                //Purge cached project - WebCache
                if (!dalUserProject.PurgeCachedProject(accountTokenUnEncrypted.token.accountID, clientID))
                {
                    // A failed purge stops before unpublishing, so the project stays published and
                    // both replies say Failed.
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Failed);
                    resultJSON = ReturnCodesHelper.BuildResultJSON(ReturnCodes.Failed);
                    return;
                }

                // Unpublish the project
                dalUserProject.UnPublishUserProject(accountTokenUnEncrypted.token.accountID, clientID, _installationID, out returnCodes);
                // Non-OK codes from the unpublish pass unchanged into both replies and skip the
                // success counter.
                if (returnCodes != ReturnCodes.OK)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(returnCodes);
                    resultJSON = ReturnCodesHelper.BuildResultJSON(returnCodes);
                    return;
                }

                monitoringCounter.ProjectUnPublishSuccessCall();

                // Stop the stop watch
                QueryPerformanceCounter(ref queryPerfCounter2);
                monitoringCounter.ProjectUnPublishResponseTime(queryPerfCounter2 - queryPerfCounter1);

                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OK);
                resultJSON = ReturnCodesHelper.BuildResultJSON(ReturnCodes.OK);
            }
            catch (Exception exc)
            {
                try
                {
                    VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc, (int)LogEvents.EXECUTION_EVENT);
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileUpload);
                    resultJSON = ReturnCodesHelper.BuildResultJSON(ReturnCodes.InvalidFileUpload);
                }
                catch { }
            }
            finally
            {
                // Clear internal ASP buffers then output your data
                Response.Clear();

                // Request[...] searches the query string, form, cookies and server variables. Only
                // the exact value json selects JSON; anything else, including absence, gives XML.
                if (Request["responseFormat"] == "json")
                {
                    Response.ContentType = "application/json";
                    Response.Write(resultJSON);
                }
                else
                {
                    Response.ContentType = "text/xml";
                    Response.Write(resultXML);
                }

                Response.End();
            }
        }

        private bool IsValidPostFormat()
        {
            try
            {
                String requestParam = string.Empty;

                requestParam = Request.Params["installationID"];
                if (requestParam == null || requestParam == string.Empty)
                    return false;
                else
                    /// Convert the string representation of the installationID (passed byt the client) to a Uuid <see cref="Guid"/>
                    _installationID = new Guid(Request.Params["installationID"]).ToString("N");

                ///FYI : string token returned by this check is encrypted 
                String accountToken = Request.Params["token"] ?? Request["tokenData"];
                // The token comes from the token parameter, or from tokenData when token is
                // absent. The stored N-format installation ID is parsed back into a Guid for the
                // check.
                if (TokenHelper.CheckToken(accountToken, new Guid(_installationID), out accountTokenUnEncrypted, out resultXML, false) != ReturnCodes.OK)
                    return false;

                requestParam = Request.Params["clientID"];
                // clientID is required. A malformed value throws in the Guid constructor and is
                // caught below as a validation failure.
                if (requestParam == null || requestParam == string.Empty)
                    return false;
                else
                    /// Convert the string representation of the clientID (passed byt the client) to a Uuid <see cref="Guid"/>
                    clientID = new Guid(requestParam).ToString("N");
                return true;
            }
            catch (Exception exc)
            {
                try
                {
                    VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc, (int)LogEvents.EXECUTION_EVENT);
                }
                catch { }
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
}
