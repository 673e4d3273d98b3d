/*
 * Updates the status of one render job or of several comma-separated render jobs, and always
 * answers with a small ServiceResult XML. Bad or missing inputs give Failed with a message. An
 * update that touches no rows, or one that throws, gives a plain Failed.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Security;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Helpers;

public class UpdateRendererJobStatus : System.Web.UI.Page
{   
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        string jobIDString = Request["jobID"];
        string status = Request["status"];
        string message = Request["message"];
        // When the parameter is absent, "0" is passed on to the update.
        string rendererManagerOverride = Request["rendererManagerOverride"] != null ? Request["rendererManagerOverride"] : "0";


        // This default is what the client gets if the update below throws, because the catch only
        // logs.
        string result = "<ServiceResult><Result>" + ReturnCodes.Failed.ToString() + "</Result></ServiceResult>";

        if (jobIDString != null && status != null && status.Length > 0)
        {
            // Only the first character of status is used, so "Rxyz" sends 'R'.
            char newStatus = status[0];

            // An ID list with no comma splits into one element, so a single ID takes the else
            // branch below.
            string[] jobIDs = jobIDString.Split(new char[] { ',' } );
            int updatedCount = 0;
            try
            {
                if(jobIDs.Length > 1)
                {
                    updatedCount = new DALRendererJob().UpdateRenderJobStatus(jobIDs, newStatus, message, rendererManagerOverride, false);
                }
                else
                {
                    // A non-numeric ID throws here and is caught below, so the client gets the
                    // default Failed result.
                    long jobID = int.Parse(jobIDString);
                    updatedCount = new DALRendererJob().UpdateRenderJobStatus(jobID, newStatus, message, rendererManagerOverride, false);
                }
                // Success needs at least one updated row. A valid call that matches no job still
                // reports Failed.
                result = "<ServiceResult><Result>" + (updatedCount > 0 ? ReturnCodes.Success : ReturnCodes.Failed).ToString() + "</Result></ServiceResult>";
            }
            catch(Exception ex)
            {
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
            }
        }        
        else
        {
            result = "<ServiceResult><Result>" + ReturnCodes.Failed.ToString() + "</Result><Message>Bad or missing inputs</Message></ServiceResult>";
        }
        Response.Clear();
        Response.ContentType = "text/xml";
        Response.Write(result);
        Response.End(); 
    }
}
