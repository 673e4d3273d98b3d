/*
 * Diagnostic page that writes plain HTML lines: the request host, the contents of a build number
 * file when it exists, and whether a database connection through DALBaseDataAccessService
 * succeeds. Failures are reported as text in the response instead of raising an error page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using VellevanX.Core.Utility;
using VellevanX.Core.Objects;
using VellevanX.Core.DataAccessServices;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using VellevanX.Core;
using System.IO;
using System.Web.Configuration;

namespace Server
{
    public class Blarg : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // One catch covers file reading and the connection attempt, so an exception from
            // either writes its message after whatever lines were already written.
            try
            {
                Response.Clear();
                Response.Write("Cookie Domain: " + Request.Url.Host + "<br /><br />");
                
                if(System.IO.File.Exists(@"c:\inetpub\wwwroot\Server\BUILD_NUMBER.txt"))
                {
                    var version = System.IO.File.ReadAllText(@"c:\inetpub\wwwroot\Server\BUILD_NUMBER.txt");
                    Response.Write("CONFIG:" + version + "<br /><br />");
                }
                else
                {
                    Response.Write("Could not find build number<br /><br />");
                }

                Response.Write("Blarg hit, connecting to database...<br /><br />");

                DALBaseDataAccessService db = new DALBaseDataAccessService();
                // "Database Connection Successful" is written only if DBConn returns without
                // throwing.
                db.DBConn();
                Response.Write("Database Connection Successful ");

            }
            catch (Exception ex)
            {
                Response.Write("Database connection failed: " + ex.Message);
            }

            // Response.End stops further page processing; any exception it throws is caught and
            // ignored here.
            try
            {
                Response.End();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Writes Pilot.Access as text under a heading, with CRLF pairs turned into HTML breaks so
        /// each line of settings shows separately.
        /// </summary>
        private void showPilotSettings()
        {
            String output = Pilot.Access.ToString();
            // Replace newlines with html break char
            output = output.Replace("\r\n", "<br>");

            Response.Write("<h2>Pilot Settings</h2>" + output);
        }
    }
}
