/*
 * Returns store pricing for one of the caller's projects. IsValidPostFormat reads an optional
 * numeric projectID and checks the token. DALUserProject.GetUserProjectStorePricing then builds
 * the whole XML response from the token's account id and that project id. A MonitoringClass
 * instance counts each call, each success and the elapsed counter ticks, and any exception becomes
 * a logged FAIL result written by the finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Xml.Serialization;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;


using VellevanX.Core;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;
using VellevanX.Core.VO;
using VellevanX.Core.DataAccessServices;

public partial class GetUserProjectStorePricing : System.Web.UI.Page
{
    /// <summary>
    /// Stays -1 when projectID is missing or empty, and that -1 is passed on to the pricing lookup.
    /// </summary>
    long _projectID = -1;
    string resultXML = string.Empty;
	
	[DllImport("Kernel32.dll")]
	public static extern void QueryPerformanceCounter(ref Int64 ticks);

	AccountToken accountTokenUnEncrypted = null;

	protected void Page_Load(object sender, System.EventArgs e)
	{		
		Int64 start = 0;
		Int64 end = 0;

		Response.ContentType = "text/xml";

		try
		{		
			QueryPerformanceCounter(ref start);
			
			MonitoringClass monitor = new MonitoringClass();
			monitor.ProjectGetUserProjectStorePricingCall();		

			// lets check the validity of the post object
			if( IsValidPostFormat() == false )
			{
				// unsuccessfull submission
				try
				{
					Logger.SystemEventLog.WriteMessage( "Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0 );

					// Replaces any result that CheckToken left in resultXML.
					resultXML = ReturnCodesHelper.BuildResultXML( ReturnCodes.FAIL );
				}
				catch {}

				return;
			}

            DALUserProject dalUserProject = new DALUserProject();
            // The DAL result is sent as it is, without ReturnCodesHelper wrapping.
            resultXML = dalUserProject.GetUserProjectStorePricing(this.accountTokenUnEncrypted.token.accountID, this._projectID);
			
			monitor.ProjectGetUserProjectStorePricingSuccessCall();

			// Wallclock
			QueryPerformanceCounter(ref end);

			// The difference is in raw counter ticks.
			monitor.ProjectGetUserProjectStorePricingResponseTime(end - start);
		}
		catch( Exception ex )
		{
			try 
			{ 
				Logger.SystemEventLog.WriteException( "Vellevan Server, Version 0.1.0", ex, (int)LogEvents.EXECUTION_EVENT, 0 );

				this.resultXML = ReturnCodesHelper.BuildResultXML( ReturnCodes.FAIL );
			}
			catch {}
		}
		finally
		{
			Response.Clear();
			Response.ContentType = "text/xml";

			Response.Write( resultXML );
			Response.End();
		}
	}

    bool IsValidPostFormat()
    {
        try
        {
            string temp = string.Empty;
            temp = Request.Params["projectID"];
            if (temp != null && temp != string.Empty)
            {
                // A non-numeric value makes Int64.Parse throw, and the catch turns that into false
                // before the token is checked.
                this._projectID = Int64.Parse(Request.Params["projectID"]);
            }

            // Guid.Empty is passed as the installation id.
            if (TokenHelper.CheckToken( Request.Params["token"], Guid.Empty, out accountTokenUnEncrypted, out resultXML ) != ReturnCodes.Success)
                return false;

            
            return true;
        }
        catch (Exception unhandledEx)
        {
            try { Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", unhandledEx, (int)LogEvents.EXECUTION_EVENT, 0); }
            catch { }
            return false;
        }
    }
}
