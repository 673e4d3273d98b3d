/*
 * Saves a client's uploaded log file into the configured cache directory and answers with a
 * ServiceResult holding a return-code name. The from value, the message value and the logs file
 * must all be present. from and message are only checked for presence and are never stored.
 */
using System;
using System.Web;

using Server.Web;

using VellevanX.Core;
using VellevanX.Core.Utility;

namespace Server.Tools
{
    public partial class SubmitBug : System.Web.UI.Page
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.ContentType = "text/xml";

            // Enum ToString writes the code's name, not its number, into Result.
            string response = "<ServiceResult><Result>" + ReturnCodes.UNDEFINED_ERROR.ToString() +
                              "</Result></ServiceResult>";

            string pilot = Request["from"];

            string message = Request["message"];

            HttpPostedFile logXml = Request.Files["logs"];
            
            if (pilot != null && message != null && logXml != null)
            {
                // The timestamp goes down to ten-thousandths of a second, so uploads at different
                // moments get different names. The directory setting is joined by plain
                // concatenation, so it needs a trailing separator for the file to land inside it.
                string xmlFileName = "Bug_Log_" + DateTime.Now.ToString("yyyy-MM-dd_HH.mm.ss.ffff") + ".txt";
                logXml.SaveAs(Pilot.Access["globalCacheDirectory"] + xmlFileName);

                response = "<ServiceResult><Result>" + ReturnCodes.SUCCESS.ToString() + "</Result></ServiceResult>";
            }
            else
            {
                response = "<ServiceResult><Result>" + ReturnCodes.UNDEFINED_ERROR.ToString() +
                           "</Result><Message>Missing required inputs</Message></ServiceResult>";
            }

            // Return the result
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(response);
            Response.End();
        }

    }
}
