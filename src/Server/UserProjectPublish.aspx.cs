/*
 * Publishes a user project for a client and version on behalf of the token's account, and replies
 * with a result XML code. IsValidPostFormat requires installationID, a valid token, clientID and
 * versionID, and optionally reads projectID, storing the IDs as 32-digit N-format strings.
 * Page_Load then resolves the owning account, calls DALUserProject.PublishUserProject and turns
 * its code into resultXML. Early returns and exceptions all reach the finally block that writes
 * resultXML.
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
    public class UserProjectPublish : System.Web.UI.Page
    {
        #region Local

        /// Counter variable
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref Int64 ticks);

        AccountToken accountTokenUnEncrypted;
        /// <summary>
        /// Kept as an N-format string because PublishUserProject takes it as text. It is parsed
        /// back into a Guid for CheckToken.
        /// </summary>
        private String _installationID = string.Empty; // installationID passed on querystring or argument
        private String clientID;
        /// <summary>
        /// -1 means no project was named, and the caller's own account is used.
        /// </summary>
        private Int64 projectID = -1;
        private String versionID = string.Empty;
        private String resultXML = string.Empty;
        #endregion

        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(Object sender, EventArgs e)
        {
            #region [Comments]
            Int64 queryPerfCounter1 = 0;
            Int64 queryPerfCounter2 = 0;
            Response.ContentType = "text/xml";

            try
            {
                // Starts a stop watch
                QueryPerformanceCounter(ref queryPerfCounter1);

                MonitoringClass monitoringCounter = new MonitoringClass();
                monitoringCounter.ProjectPublishCall();
                if (!IsValidPostFormat())
                {
                    try
                    {
                        VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                            "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT);
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileUpload);
                    }
                    catch { }
                    return;
                }

                ReturnCodes returnCodes = ReturnCodes.InvalidFileUpload;
                DALUserProject dalProject = new DALUserProject();

                //getting proper user account
                string projectAccountID = accountTokenUnEncrypted.token.accountID;
                // Only a positive projectID triggers the owner lookup, which may return another
                // account or null.
                if (projectID > 0)
                {
                    projectAccountID = dalProject.GetUserProjectOwner(projectID, accountTokenUnEncrypted.token.accountID);
                }

                // A null owner returns early with the not-found code.
                if (projectAccountID == null)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(returnCodes);
                    return;
                }

                // clientID and versionID are always set by this point, because validation fails
                // without them.
                dalProject.PublishUserProject(projectAccountID, clientID, _installationID, versionID, out returnCodes, true, true, false);
                // A non-OK code is returned unchanged and skips the success counter and timing.
                if (returnCodes != ReturnCodes.OK)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(returnCodes);
                    return;
                }

                monitoringCounter.ProjectPublishSuccessCall();

                // Stop the stop watch
                QueryPerformanceCounter(ref queryPerfCounter2);
                monitoringCounter.ProjectPublishResponseTime(queryPerfCounter2 - queryPerfCounter1);

                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OK);
            }
            catch (Exception exc)
            {
                try
                {
                    VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc, (int)LogEvents.EXECUTION_EVENT);
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileUpload);
                }
                catch { }
            }
            finally
            {
                // Clear internal ASP buffers then output your data
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                Response.End();
            }
            #endregion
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
                if (TokenHelper.CheckToken(Request.Params["token"], new Guid(_installationID), out accountTokenUnEncrypted, out resultXML,false) != ReturnCodes.OK)
                    return false;

                // The token is checked before clientID is read, so a bad token fails first
                // whatever the other parameters hold.
                requestParam = Request.Params["clientID"];
                if (requestParam == null || requestParam == string.Empty)
                    return false;
                else
                    /// Convert the string representation of the clientID (passed byt the client) to a Uuid <see cref="Guid"/>
                    clientID = new Guid(requestParam).ToString("N");

                // projectID is optional, but a non-numeric value makes Int64.Parse throw and fails
                // validation.
                requestParam = Request.Params["projectID"];
                if (requestParam != null && requestParam != string.Empty)
                    projectID = Int64.Parse(requestParam);

                requestParam = Request.Params["versionID"];
                // versionID is required here, unlike GetProjectPublished, where a missing or
                // malformed one is ignored.
                if (requestParam == null || requestParam == string.Empty)
                    return false;
                else
                    versionID = new Guid(requestParam).ToString("N");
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
