/*
 * Application lifecycle handlers for the server. At startup the code makes sure an event log
 * source exists under the Application log. It then initialises Pilot with the file path from the
 * pilotFilePath app setting. The other handlers do nothing.
 */
using System;
using System.Data.Common;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using VellevanX.Core.Logger;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Schemas;
using VellevanX.Core.Utility;


namespace Server
{
    public class Global : System.Web.HttpApplication
    {
        #region Begin of eventhandlers

        #region protected void Application_Start(Object sender, EventArgs e)
        protected void Application_Start(Object sender, EventArgs e)
        {
            //create event log
            if (!System.Diagnostics.EventLog.SourceExists("Vellevan Server, Version 0.1.0"))
            {
                // CreateEventSource throws if the source is already registered and needs
                // administrative rights, hence the SourceExists check first. ViewImages and
                // ViewProjects log under this same source name.
                System.Diagnostics.EventLog.CreateEventSource("Vellevan Server, Version 0.1.0", "Application");
            }


            // Pilot.Initialize runs once per application start, before any request is served, with
            // the path taken from configuration.
            Pilot.Initialize(ConfigurationManager.AppSettings["pilotFilePath"], "VellevanX.Server.Web" , false );
        }
        #endregion

        #region protected void Application_BeginRequest(Object sender, EventArgs e)
        protected void Application_BeginRequest(Object sender, EventArgs e)
        {
            
        }
        #endregion

        #region protected void Application_EndRequest(Object sender, EventArgs e)
        protected void Application_EndRequest(Object sender, EventArgs e)
        {
        }
        #endregion

        #region protected void Application_End(Object sender, EventArgs e)
        protected void Application_End(Object sender, EventArgs e)
        {
        }
        #endregion

        #endregion End of eventhandlers
    }
}
