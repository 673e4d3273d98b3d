/*
 * Asks the data layer to export ads for one project on behalf of the account in the caller's
 * token, and replies with a result XML document. Page_Load starts a performance-counter timer,
 * counts the call, then runs IsValidPostFormat, which fills accountTokenUnEncrypted and projectID,
 * so validation must run before the export. Every path ends in the finally block that writes
 * resultXML, including early returns and caught exceptions.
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
	public class ExportProjectAds : System.Web.UI.Page
	{

        #region [ Local Instance variables]
        /// <summary>
        /// Filled by TokenHelper.CheckToken inside IsValidPostFormat; its token.accountID is the
        /// account the export runs for.
        /// </summary>
        AccountToken accountTokenUnEncrypted;
        /// <summary>
        /// Reply body that the finally block writes. CheckToken may fill it on a failed check, but
        /// Page_Load then replaces it with InvalidFileUpload.
        /// </summary>
        private String resultXML = string.Empty;
        /// <summary>
        /// Stays -1 until validation runs. After that, TryParse leaves either the parsed projectPK
        /// or 0.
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
            #region [comments]
            Int64 queryPerfCounter1 = 0;
            Int64 queryPerfCounter2 = 0;
            Response.ContentType = "text/xml";
            try
            {
                // Starts a stop watch
                QueryPerformanceCounter(ref queryPerfCounter1);

                MonitoringClass monitoringCounter = new MonitoringClass();
                monitoringCounter.ProjectShareCall();

                #region[comments]

                if (!IsValidPostFormat())
                {
                    try
                    {
                        VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                            "ExportProjectAds.Page_Load: invalid post format: <" + Request.RawUrl + ">", EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT);
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileUpload);
                    }
                    catch { }
                    return;
                }

                #endregion

                ReturnCodes returnCodes = ReturnCodes.InvalidFileUpload;
                DALUserProject dalUserProject = new DALUserProject();

                // Exported project
                dalUserProject.ExportProjectAds(projectID, accountTokenUnEncrypted.token.accountID, out returnCodes);
                // A non-OK code from the export is returned unchanged, and the success counter and
                // response time are then not recorded.
                if (returnCodes != ReturnCodes.OK)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(returnCodes);
                    return;
                }

                monitoringCounter.ProjectShareSuccessCall();

                // Stop the stop watch
                QueryPerformanceCounter(ref queryPerfCounter2);
                // The difference is in raw performance-counter ticks, not a time unit. Converting
                // it needs the counter frequency, which this page never reads.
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
                // The content type is set again here so the reply is text/xml whichever path
                // reached the finally block.
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                // Because this sits in finally, the write and End also run after the early returns
                // inside the try block.
                Response.End();
            }
            #endregion [comments]
        }

		private bool IsValidPostFormat()
		{
			try
			{
                //FYI : string token returned by this check is encrypted
                String accountToken = Request.Params["token"] ?? Request["tokenData"];
                // The installation ID comes from the Pilot.Access setting, not from the request.
                // The token is read from the token parameter, or from tokenData when token is
                // absent.
                if (TokenHelper.CheckToken(accountToken,
                    Guid.Parse(VellevanX.Core.Utility.Pilot.Access["vellevanInstallationID"]), out accountTokenUnEncrypted, out resultXML,true) != ReturnCodes.OK)
                {
                    return false;
                }

                // The TryParse result is ignored. A missing or non-numeric projectPK sets
                // projectID to 0 and validation still succeeds.
                Int64.TryParse(Request.Params["projectPK"], out projectID);
				return true;
			}
			catch (Exception exc)
			{
				try
				{
					VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc, (int)LogEvents.EXECUTION_EVENT);
				}
				catch{}
				// Any exception, such as Guid.Parse rejecting the configured installation ID, is
				// logged and turned into a validation failure.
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
