/*
 * Returns the list of projects published by the account in the caller's token, inside the standard
 * result XML. IsValidPostFormat requires installationID, checks the token against it and reads
 * projectVersion into the fields that Page_Load passes to DALUserProject.UserProjectPublishList.
 * The returned list string goes into the result document as it is. The finally block writes
 * resultXML on every path, including validation failures and exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions; // Required for Regex
using System.Web.SessionState;
using System.Security.Cryptography;
using VellevanX.Core;
using System.Web.UI.WebControls;
using VellevanX.Core.Logger;
using System.Web;
using VellevanX.Core.Helpers;
using VellevanX.Core.Utility;
using VellevanX.Core.DataAccessServices;

namespace Server
{
    public class UserProjectPublishList : System.Web.UI.Page
    {
        #region [Local variables]
        AccountToken accountTokenUnEncrypted;
        private Guid _installationID = Guid.Empty; // installationID passed on querystring or argument
        private String resultXML = string.Empty;
        /// <summary>
        /// Holds -1 only until validation. A missing or empty projectVersion becomes 3.
        /// </summary>
        private Int32 projectVersion = -1;
        #endregion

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
                monitoringCounter.ProjectPublishListCall();

                #region [comment]
                // Unlike the sibling pages, an invalid request is not written to the event log
                // here. It only produces an InvalidFileUpload reply.
                if (!IsValidPostFormat())
                {
                    try
                    {
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileUpload);
                    }
                    catch { }
                    return;
                }
                #endregion

                ReturnCodes returnCodes = ReturnCodes.InvalidFileUpload;
                DALUserProject dalUserProject = new DALUserProject();

                // On a non-OK code the list is discarded and only the code is returned.
                String projectList = dalUserProject.UserProjectPublishList(accountTokenUnEncrypted.token.accountID, projectVersion, out returnCodes);
                if (returnCodes != ReturnCodes.OK)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(returnCodes);
                    return;
                }

                monitoringCounter.ProjectPublishListSuccessCall();

                // Stop the stop watch
                QueryPerformanceCounter(ref queryPerfCounter2);
                monitoringCounter.ProjectPublishListResponseTime(queryPerfCounter2 - queryPerfCounter1);

                // returnCodes is OK at this point, so the reply carries the list.
                resultXML = ReturnCodesHelper.BuildResultXML(returnCodes, projectList);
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

                // Convert the string representation of the installationID (passed byt the client) to a Uuid <see cref="Guid"/>
                requestParam = Request.Params["installationID"];
                // A missing installationID fails at once. A malformed one throws in the Guid
                // constructor and is caught below.
                if (requestParam == null || requestParam == string.Empty)
                    return false;
                else
                    _installationID = new Guid(Request.Params["installationID"]);

                ///FYI : string token returned by this check is encrypted 
                if (TokenHelper.CheckToken(Request.Params["token"], _installationID, out accountTokenUnEncrypted, out resultXML, false) != ReturnCodes.OK)
                    return false;

                // projectVersion is read only after the token passes. A missing or empty value
                // defaults to 3, while a non-numeric one makes Int32.Parse throw and validation
                // fail.
                requestParam = Request.Params["projectVersion"];
                if (requestParam == null || requestParam == string.Empty)
                    projectVersion = 3;    
                else 
                    projectVersion = Int32.Parse(Request.Params["projectVersion"]);

				return true;
			}
			catch (Exception exc)
			{
				try
				{
					VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc, (int)LogEvents.EXECUTION_EVENT);
				}
				catch{}
				return false;
			}
		}
	
	}
}
