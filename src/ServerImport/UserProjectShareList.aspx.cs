/*
 * Returns the list of projects shared for the account identified by a token, wrapped in
 * result-code XML. Page_Load calls IsValidPostFormat, which checks installationID and decrypts the
 * token through TokenHelper, storing the account token and possibly an error result in the shared
 * fields. It then asks DALUserProject for that account's share list and reports call, success and
 * response time to monitoring. Every exit path ends in the finally block, which writes resultXML
 * as the whole response.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Diagnostics;
using System.Runtime.InteropServices;

using VellevanX.Core;
using VellevanX.Core.Objects;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;

namespace ServerImport
{
	/// <summary>
	///		Returns the list of shared projects for an account.
	/// </summary>
	public class UserProjectShareList : System.Web.UI.Page
	{
		//--------------------------------------------------------------------------------
		/*Access to the QueryPerformanceCounter function in kernel32.dll*/
		[DllImport("Kernel32.dll")]
		public static extern void QueryPerformanceCounter(ref long ticks);
		
		//--------------------------------------------------------------------------------
		//	Event handlers.
		//--------------------------------------------------------------------------------
		#region Event Handlers


		//--------------------------------------------------------------------------------
		//	Page_Load
		//--------------------------------------------------------------------------------
		/// <summary> 
		///		Page Load event handler.
		/// </summary>
		///	<param name="sender"></param>
		///	<param name="e"></param>
		/// <returns>
		///		void
		/// </returns>
		//--------------------------------------------------------------------------------
		protected void Page_Load(object sender, System.EventArgs e)
		{

			// Raw performance-counter ticks; the difference is reported only when the list is
			// fetched successfully.
			long start = 0;
			long end = 0;

			Response.ContentType = @"text/xml";
			try
			{
				QueryPerformanceCounter(ref start);

				// Monitoring..
				MonitoringClass mc = new MonitoringClass();
				mc.ProjectShareListCall();

				if(!this.IsValidPostFormat())
				{
					// Logging and the fallback code are guarded so a logging failure still returns
					// through finally.
					try
					{
						VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, (int)VellevanX.Core.Logger.Events.AttentionRequired, (short)Category.None);
						// resultXML may already hold the error built by TokenHelper.CheckToken.
						// The generic invalid-post-format code is used only when nothing was set,
						// as with a missing or malformed installationID.
						if (String.IsNullOrEmpty(this.resultXML))
							this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeInvalidPostFormat);
					}
					catch
					{
					}
					return;
				}

                ReturnCodes returnCode = ReturnCodes.ReturnCodeUnknown;
                // returnCode starts as unknown and is set by the DAL through the ref parameter;
                // the payload is used only when it comes back as success.
                string payload = new DALUserProject().UserProjectShareList(this.accountTokenUnEncrypted.token.accountID, ref returnCode);
				if (returnCode != ReturnCodes.ReturnCodeSuccess)
				{
					// Failure skips the success monitoring and returns the code without a payload.
					this.resultXML = ReturnCodesHelper.BuildResultXML(returnCode);
					return;
				}

				// Monitoring..
				mc.ProjectShareListSuccessCall();
				QueryPerformanceCounter(ref end);
				mc.ProjectShareListResponseTime(end - start);

				this.resultXML = ReturnCodesHelper.BuildResultXML(returnCode, payload);
			}
			catch (Exception ex)
			{
				// A failing logger is ignored so that finally still writes a response.
				try
				{
					VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)VellevanX.Core.Logger.Events.AttentionRequired, (short)Category.None);
					this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeUnknown);
				}
				catch
				{
				}
			}
			finally
			{
				// Clear drops any buffered page output so the body is exactly resultXML.
				Response.Clear();
				Response.ContentType = @"text/xml";
				Response.Write(resultXML);
				Response.End();
			}
		} //Page_Load


		#endregion
		
		//--------------------------------------------------------------------------------
		//	Private methods.
		//--------------------------------------------------------------------------------
		#region Private Methods


		//--------------------------------------------------------------------------------
		//	IsValidPostFormat
		//--------------------------------------------------------------------------------
		/// <summary> 
		///		Checks message format.
		/// </summary>
		/// <returns>
		///		bool
		/// </returns>
		//--------------------------------------------------------------------------------
		private bool IsValidPostFormat()
		{
			// A missing installationID returns false with resultXML untouched; a malformed one
			// throws, is logged in the catch below, and also returns false.
			try
			{
				string param = string.Empty;
				param = Request.Params["installationID"];
				if (param == null || param == string.Empty)
				{
					return false;
				}
				this._installationID = new System.Guid(Request.Params["installationID"]);

				//get the token to identify the account
				if (TokenHelper.CheckToken(Request.Params["token"], this._installationID, out this.accountTokenUnEncrypted, out this.resultXML, false) != ReturnCodes.ReturnCodeSuccess)
				{
					// CheckToken's out parameters fill accountTokenUnEncrypted and resultXML; on
					// any non-success code, that resultXML is what Page_Load sends back.
					return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				try
				{
					VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)VellevanX.Core.Logger.Events.AttentionRequired, (short)Category.None);
				}
				catch
				{
				}
				return false;
			}
		} //IsValidPostFormat

		#endregion

		#region Web Form Designer generated code

		#endregion
		
		//--------------------------------------------------------------------------------
		//	Private Members
		//--------------------------------------------------------------------------------
		#region Private Members

		private AccountToken accountTokenUnEncrypted;
		private System.Guid _installationID = Guid.Empty;
		/// <summary>
		/// Written as the whole body by Page_Load's finally block; when it is still empty after a
		/// validation failure, Page_Load falls back to the invalid-post-format code.
		/// </summary>
		private string resultXML = string.Empty;
        #endregion
	}
}
