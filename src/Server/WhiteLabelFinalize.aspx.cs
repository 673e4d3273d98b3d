/*
 * Asks the data layer to finalize white-label processing of one project for the account in the
 * caller's token, and replies with a result XML code. IsValidPostFormat checks the token against
 * the configured installation ID and reads projectPK into projectID. Page_Load then passes both to
 * DALUserProject.WhiteLabelFinalization and records the call on the ProjectShare monitoring
 * counters. Every path ends in the finally block that writes resultXML.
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
    public class WhiteLabelFinalize : System.Web.UI.Page
    {
        #region [ Local Instance variables]
        /// <summary>
        /// Filled by CheckToken during validation. Its token.accountID is the account the
        /// finalization runs for.
        /// </summary>
        AccountToken accountTokenUnEncrypted;
        private String resultXML = string.Empty;
        /// <summary>
        /// After validation this holds the parsed projectPK, or 0 when projectPK is missing or not
        /// a number.
        /// </summary>
        private long projectID = -1;
        #endregion

        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Counter variable
        /// </summary>
        /// <param name="ticks">pass by reference, not value</param>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref Int64 ticks);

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
                monitoringCounter.ProjectShareCall();

                if (!IsValidPostFormat())
                {
                    try
                    {
                        VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                            "WhiteLabelFinalize.Page_Load: invalid post format: <" + Request.RawUrl + ">", EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT);
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileUpload);
                    }
                    catch { }
                    return;
                }

                ReturnCodes returnCodes = ReturnCodes.InvalidFileUpload;
                DALUserProject dalUserProject = new DALUserProject();

                // WhiteLabel Finalization
                dalUserProject.WhiteLabelFinalization(projectID, accountTokenUnEncrypted.token.accountID, out returnCodes);
                // A non-OK code goes back unchanged, and the success counter and timing are
                // skipped.
                if (returnCodes != ReturnCodes.OK)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(returnCodes);
                    return;
                }

                monitoringCounter.ProjectShareSuccessCall();

                // Stop the stop watch
                QueryPerformanceCounter(ref queryPerfCounter2);
                // The difference is raw performance-counter ticks. The counter frequency is not
                // read, so no time unit applies.
                monitoringCounter.ProjectShareResponseTime(queryPerfCounter2 - queryPerfCounter1);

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
                // The content type is set again so the reply is text/xml whichever path reached
                // the finally block.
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
                //FYI : string token returned by this check is encrypted
                String accountToken = Request.Params["token"] ?? Request["tokenData"];
                // The installation ID comes from the Pilot.Access setting, not the request.
                // Guid.Parse throws if that setting is not a valid Guid, and the catch turns this
                // into a validation failure.
                if (TokenHelper.CheckToken(accountToken,
                    Guid.Parse(VellevanX.Core.Utility.Pilot.Access["vellevanInstallationID"]), out accountTokenUnEncrypted, out resultXML, true) != ReturnCodes.OK)
                {
                    return false;
                }

                // The TryParse result is ignored, so a missing or malformed projectPK gives 0 and
                // validation still succeeds.
                Int64.TryParse(Request.Params["projectPK"], out projectID);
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
