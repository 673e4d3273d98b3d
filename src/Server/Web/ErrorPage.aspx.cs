/*
 * Shows an error page for the message passed in the msg query parameter. Any non-empty message is
 * logged as a warning and rendered HTML-encoded through a render delegate on the error panel.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Runtime.InteropServices;
using VellevanX.Core;
using VellevanX.Core.Logger;

namespace Server.Web
{
	/// <summary>
	/// Summary description for ErrorPage.
	/// </summary>
	public class ErrorPage : System.Web.UI.Page
	{
		private string _errorMessage = "";

		protected System.Web.UI.HtmlControls.HtmlForm form1;
		protected System.Web.UI.WebControls.Panel Panel_Body;
		protected System.Web.UI.WebControls.Panel Panel_ProblemMessage;
		protected System.Web.UI.WebControls.Panel Panel_ErrorMessage;
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

		protected void Page_Load(object sender, System.EventArgs e)
		{
            MonitoringClass counter = new MonitoringClass();
            counter.ErrorPageCall();
            // The panel's content is written by RenderErrorMessage instead of by child controls.
            Panel_ErrorMessage.SetRenderMethodDelegate(new RenderMethod(RenderErrorMessage));
            
			string err = Request["msg"];
			if (err != null)
			{
				_errorMessage = err.Trim();
				try
				{
					// A message that is empty after trimming is not logged; logging failures are
					// ignored so the page still renders.
					if(_errorMessage != "")
					{
						Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", _errorMessage, System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
					}
				}
				catch(Exception)
				{

				}
			}

			Panel_ErrorMessage.Visible = false;
		}

		private void RenderErrorMessage(HtmlTextWriter textWriter, Control theControl)
		{
			if(_errorMessage.Length > 0)
			{
				// Encoding happens before the replacement, so the only tags produced are the br
				// tags that replace CRLF line breaks.
				string innerHTML = HttpUtility.HtmlEncode(_errorMessage).Replace("\r\n", "<br>");
				textWriter.Write(innerHTML);
			}
		} //
	} //class
} //namespace
