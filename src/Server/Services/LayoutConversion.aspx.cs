/*
 * On the first, non-postback request, passes the lang parameter to DALLayout.ConvertMDSLayouts and
 * writes a one-element XML result. A missing or empty lang converts nothing and writes an empty
 * body rather than a Fail result.
 */
using System;
using System.Data.SqlClient;

using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;
using VellevanX.Core.Helpers;
using VellevanX.Core.DataAccessServices;

namespace Server.Services
{
    public partial class LayoutConversion : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.IsPostBack)
            {
                string lang = Request["lang"];
                string response = "";
                DALLayout dalLayout = new DALLayout();
                if (!string.IsNullOrEmpty(lang))
                {
                    if (dalLayout.ConvertMDSLayouts(lang))
                        response = "<Result>Success</Result>";
                    else
                        response = "<Result>Fail</Result>";
                }
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(response);
                // Response.End stops the page here, so nothing from the page markup is added after
                // the XML.
                Response.End();
            }

        }
    }
}
