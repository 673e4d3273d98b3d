/*
 * Combines the work-in-progress listings for themes and for layouts into one ServiceResult XML
 * document, answering only GET and POST. Themes are fetched and added first, then layouts. An
 * exception from either appends Result -1 and its message after whatever was already added, so a
 * response can hold partial data beside the error.
 */
using System;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

using VellevanX.Core;
using VellevanX.Core.Helpers;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;
using VellevanX.Core.DataAccessServices;

namespace Server.Services
{
    public partial class MDSWorkInProgress : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            String[] Methods = { "GET", "POST" };
            if (Methods.Contains(Request.HttpMethod))
            {
                XElement response = new XElement("ServiceResult");

                try
                {
                    DALThemes themes = new DALThemes();
                    DALLayout layout = new DALLayout();
                    response.Add(themes.GetThemeWorkInProgress());
                    response.Add(layout.GetLayoutWorkInProgress());
                }
                catch (Exception ex)
                {
                    response.Add(new XElement("Result", "-1"));
                    response.Add(new XElement("Message", ex.Message));
                }

                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(response.ToString());
                Response.End();
            }
        }
    }
}
